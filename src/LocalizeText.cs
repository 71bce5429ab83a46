/*
 * Puts the localized string into each Text, TypogenicText or TextMeshProUGUI on this object, using
 * the text it started with as the key. RefreshText repeats the lookup after a locale change.
 */
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using TMPro;

namespace BrisaTec.Ccg
{
	public class LocalizeText : MonoBehaviour, IRefreshText
	{
		private string key;

		/// <summary>
		/// Public access to the translation key.
		/// </summary>
		public string Key
		{
			get
			{
				return key;
			}

			set
			{
				key = value;
				RefreshText();
			}
		}

		private Text text;
		private global::TypogenicText typogenicText; //TypogenicEffects plugin
		private TextMeshProUGUI textTMP;

		/// <summary>
		/// If more than one text component is present, the last one found supplies the key.
		/// </summary>
		void Start()
		{
			text = GetComponent<Text>();
			if (text != null)
				Key = text.text;

			typogenicText = GetComponent<global::TypogenicText>();
			if (typogenicText != null)
				Key = typogenicText.Text;

			textTMP = GetComponent<TextMeshProUGUI>();
			if (textTMP != null)
				Key = textTMP.text;

			RefreshText();
		}

		public void
			RefreshText()
		{
			if (text != null)
				text.text = Localization.Get(key);
			if (typogenicText != null)
				typogenicText.Text = Localization.Get(key);
			if (textTMP != null)
				textTMP.text = Localization.Get(key);
		}
	}
}

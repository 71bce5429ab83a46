using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class AnimatedNumberCounter : MonoBehaviour
	{
		public Text Text;
		public TMP_Text TextMeshPro;

		/// <summary>
		/// Seconds a count takes, whatever the difference.
		/// </summary>
		public float CountSeconds = 1f;

		private int targetValue;
		private float displayValue;
		private float countStart;
		private float countElapsed;
		private int nextToken = 1;
		private readonly HashSet<int> holds = new HashSet<int>();

		/// <summary>
		/// The value counted to; the label follows over CountSeconds unless animation is held.
		/// </summary>
		public int TargetValue
		{
			get { return targetValue; }
			set
			{
				targetValue = value;
				countStart = displayValue;
				countElapsed = 0f;
			}
		}

		/// <summary>
		/// The value shown; setting it jumps the label there.
		/// </summary>
		public int DisplayValue
		{
			get { return Mathf.RoundToInt(displayValue); }
			set
			{
				displayValue = value;
				countStart = value;
				countElapsed = 0f;
				refresh();
			}
		}

		/// <summary>
		/// Holds the shown value until ReenableAnimation is called with the returned token.
		/// </summary>
		public int DisableAnimation()
		{
			int token = nextToken++;
			holds.Add(token);
			return token;
		}

		/// <summary>
		/// Releases a hold (and clears the token); counting resumes when no hold is left.
		/// </summary>
		public void ReenableAnimation(ref int token)
		{
			if (token != 0)
				holds.Remove(token);
			token = 0;
			countStart = displayValue;
			countElapsed = 0f;
		}

		protected void Update()
		{
			if (holds.Count > 0 || Mathf.Approximately(displayValue, targetValue))
				return;
			countElapsed += Time.deltaTime;
			float t = CountSeconds > 0f ? Mathf.Clamp01(countElapsed / CountSeconds) : 1f;
			displayValue = Mathf.Lerp(countStart, targetValue, t);
			if (t >= 1f)
				displayValue = targetValue;
			refresh();
		}

		private void refresh()
		{
			string text = DisplayValue.ToString("N0");
			if (Text != null)
				Text.text = text;
			if (TextMeshPro != null)
				TextMeshPro.text = text;
		}
	}
}

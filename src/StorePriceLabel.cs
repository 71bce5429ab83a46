/*
 * Shows a price as CurrencySymbol followed by the decimal's default string form, and hides the
 * label when the price is zero or negative.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Security.Policy;

namespace BrisaTec.Ccg
{
	public class StorePriceLabel : MonoBehaviour
	{
		public Text ValueText;
		public string CurrencySymbol;

		public void Initialize(decimal price)
		{
			if (price > 0)
			{
				SetActive(true);

				ValueText.text = CurrencySymbol + price.ToString();
			}
			else
				SetActive(false);
		}

		public void SetActive(bool active)
		{
			this.gameObject.SetActive(active);
		}
	}
}

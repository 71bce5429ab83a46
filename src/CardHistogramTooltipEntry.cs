/*
 * Draws one histogram row: a gem icon for each unit of cost, plus the card count, placed at height
 * posy.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CardHistogramTooltipEntry : MonoBehaviour
	{
		public Image[] Gems;
		public Text Count;
		
		public void Init(CardHistogramTooltipBase.TooltipKey gemCounts, int count, float posy)
		{
			if (!XDebug.Verify(Gems != null && (Gems.Length > 0) && (Count != null)))
			{
				return;
			}

			int i = 0;
			// Icons fill in slot order using each slot's mana symbol, and leftover icons are
			// hidden. For example, counts {2,0,1} on four icons show two slot-0 symbols, one
			// slot-2 symbol and one hidden icon. Gems beyond the icon count are dropped.
			for (int manaIndex=0; manaIndex<gemCounts.GemCounts.Length; manaIndex++)
			{
				for (int j=0; j<gemCounts.GemCounts[manaIndex] && i < Gems.Length; j++, i++)
				{
					Gems[i].sprite = GameDatabase.Instance.uiData.manaSymbols[manaIndex];
					Gems[i].gameObject.SetActive(true);
				}
			}

			for (; i < Gems.Length; i++)
			{
				Gems[i].gameObject.SetActive(false);
			}
			
			Count.text = count.ToString();

			RectTransform rt = GetComponent<RectTransform>();
			if (rt != null)
			{
				rt.anchoredPosition = new Vector2(0.0f, posy);
			}
		}
	}
}

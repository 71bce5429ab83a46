/*
 * Draws a pie chart of a card list's copies per card type, using one radially filled image per
 * type. InitEntries totals copies per type from CardDatabase, sizes each slice to its share and
 * rotates it to begin where the previous slice ended.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardHistogramPieType : MonoBehaviour
    {
        /// <summary>One radial-fill image per card type, indexed by CardType (Creature to Item).</summary>
        public Image[] Slices;

        public int[] TypeTotals { get; private set; } = new int[0];

        /// <summary>Fills the pie from the cards' types; hides it and returns false when there are no cards.</summary>
        public bool InitEntries(CardList cards)
        {
            int slots = Slices != null ? Slices.Length : 0;
            TypeTotals = new int[slots];
            int total = 0;
            if (cards != null)
            {
                foreach (var entry in cards)
                {
                    CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(entry.Key);
                    if (card == null || entry.Value == 0)
                    {
                        continue;
                    }
                    int index = (int)card.type;
                    // Types with no matching slice are left out of both TypeTotals and total, so
                    // the shown shares still add up to one.
                    if (index >= 0 && index < slots)
                    {
                        TypeTotals[index] += (int)entry.Value;
                        total += (int)entry.Value;
                    }
                }
            }
            // Also hides the pie when Slices is null; in that case TypeTotals has already been
            // reset to an empty array.
            if (!XDebug.Verify(Slices != null) || total <= 0)
            {
                gameObject.SetGameObjectActive(false);
                return false;
            }
            gameObject.SetGameObjectActive(true);
            float start = 0f;
            for (int i = 0; i < slots; i++)
            {
                float share = TypeTotals[i] / (float)total;
                Image slice = Slices[i];
                if (slice != null)
                {
                    slice.gameObject.SetActive(share > 0f);
                    slice.fillAmount = share;
                    // The rotation is the running start as a fraction of a turn, negated; e.g.
                    // totals 2, 1, 1 give shares 0.5, 0.25, 0.25 starting at 0°, -180° and -270°.
                    slice.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -360f * start);
                }
                start += share;
            }
            return true;
        }
    }
}

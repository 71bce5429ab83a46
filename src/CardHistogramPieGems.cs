using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardHistogramPieGems : MonoBehaviour
    {
        /// <summary>One radial-fill image per cost slot (mana colour), in cost-slot order.</summary>
        public Image[] Slices;

        public int[] GemTotals { get; private set; } = new int[0];

        /// <summary>Fills the pie from gem costs and their card counts; hides it and returns false when there are none.</summary>
        public bool InitEntries(SortedList<CardHistogramTooltipBase.TooltipKey, int> counts)
        {
            int slots = Slices != null ? Slices.Length : 0;
            GemTotals = new int[slots];
            int total = 0;
            if (counts != null)
            {
                foreach (var entry in counts)
                {
                    int[] gems = entry.Key.GemCounts;
                    for (int i = 0; i < gems.Length && i < slots; i++)
                    {
                        GemTotals[i] += gems[i] * entry.Value;
                        total += gems[i] * entry.Value;
                    }
                }
            }
            if (!XDebug.Verify(Slices != null) || total <= 0)
            {
                gameObject.SetGameObjectActive(false);
                return false;
            }
            gameObject.SetGameObjectActive(true);
            float start = 0f;
            for (int i = 0; i < slots; i++)
            {
                float share = GemTotals[i] / (float)total;
                setSlice(Slices[i], start, share);
                start += share;
            }
            return true;
        }

        /// <summary>A clockwise radial fill from the top, turned to begin where the previous slice ended.</summary>
        private static void setSlice(Image slice, float start, float share)
        {
            if (slice == null)
            {
                return;
            }
            slice.gameObject.SetActive(share > 0f);
            slice.fillAmount = share;
            slice.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -360f * start);
        }
    }
}

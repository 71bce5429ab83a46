/*
 * Shows three bonus pools (PvE, PvP and persistent), each as a fill gauge and a number. Every
 * setter stores its value and redraws its own gauge and text at once. The PvE and PvP maximums are
 * read again from the client's GameSettings on each set, and the persistent maximum comes from
 * PersistentPoolMax.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class BonusPoolProgressBar : MonoBehaviour
    {
        public Image PveFill;
        public Image PvpFill;
        public Image PersistentFill;
        public Text PveText;
        public Text PvpText;
        public Text PersistentText;
        /// <summary>The persistent bonus that fills its gauge completely.</summary>
        public int PersistentPoolMax = 3 * 3600;

        private int pvePool;
        private int pvpPool;
        private int persistentPool;

        /// <summary>Bonus gold still to earn today in PvE.</summary>
        public int PvePool
        {
            get { return pvePool; }
            set
            {
                pvePool = value;
                show(PveFill, PveText, value, dailyMax(true));
            }
        }

        /// <summary>Bonus gold still to earn today in PvP.</summary>
        public int PvpPool
        {
            get { return pvpPool; }
            set
            {
                pvpPool = value;
                show(PvpFill, PvpText, value, dailyMax(false));
            }
        }

        public int PersistentPool
        {
            get { return persistentPool; }
            set
            {
                persistentPool = value;
                show(PersistentFill, PersistentText, value, PersistentPoolMax);
            }
        }

        private static int dailyMax(bool pve)
        {
            // Before the client exists, or while it has no settings, the maximum is 0, and show
            // then draws the gauge full for any positive value.
            if (!GlobalSingleton<ClientController>.IsInstantiated)
            {
                return 0;
            }
            GameSettings settings = GlobalSingleton<ClientController>.Instance.GameSettings;
            if (settings == null)
            {
                return 0;
            }
            return pve ? settings.PveBonusPerDay : settings.PvpBonusPerDay;
        }

        private static void show(Image fill, Text text, int value, int max)
        {
            if (fill != null)
            {
                // Value 50 with max 200 fills 0.25, and any value above max fills 1. With max 0
                // the gauge is full when the value is positive and empty otherwise.
                fill.fillAmount = max > 0 ? Mathf.Clamp01(value / (float)max) : (value > 0 ? 1f : 0f);
            }
            if (text != null)
            {
                // The text shows the raw value, unclamped, even when the gauge is full.
                text.text = value.ToString();
            }
        }
    }
}

/*
 * Labels one tracked zone's section in the card tracker, storing the zone and showing the
 * localized text for the given key.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardTrackerSectionHeader : MonoBehaviour
    {
        public CardTracker.TrackedZone Zone { get; set; }
        public Text Text;

        public void Init(CardTracker.TrackedZone zone, string key)
        {
            Zone = zone;
            if (XDebug.Verify(Text != null))
            {
                Text.text = Localization.Get(key);
            }
        }
    }
}

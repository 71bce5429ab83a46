/*
 * Labels a partner player's hand with that player's name. `Init` fills the localized text and
 * leaves the label inactive. `UpdateMinimized` hides the panel when minimized and shows it
 * otherwise.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PartnerHandLabel : XPanel
    {
        public Text Text;

        public void Init(Player player)
        {
            if (XDebug.Verify(Text != null))
            {
                Text.text = Localization.GetFormatted("PlayerHandLabel", player.Name);
            }
            gameObject.SetActive(false);
        }

        public void UpdateMinimized(bool minimized)
        {
            if (minimized)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }
    }
}

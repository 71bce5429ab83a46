/*
 * Shows the store inside this band panel by creating the store panel under Container on Show and
 * closing it on Hide, passing along the show parameter.
 */
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class StoreBandPanel : XBandPanel<StoreBandPanel>
    {
        public Transform Container;

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            if (XDebug.Verify(Container != null))
            {
                StorePanel.InstantiateAndShow(Container, true, param);
            }
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            // Checked first, so hiding a band that never opened the store does nothing extra.
            if (StorePanel.IsInstantiated)
            {
                StorePanel.Instance.Close(true);
            }
        }
    }
}

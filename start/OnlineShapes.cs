// The start's shapes for the screens of the online economy: what their prefabs hold beyond their fields.
using UnityEngine;

namespace BrisaTec.Ccg.Start
{
    public static class OnlineShapes
    {
        public static void Register()
        {
            // The rewards display's portrait animator carries the portrait it shows; the display covers the canvas it
            // opens in, taking the click that goes on across it.
            SceneKit.Shape<RewardsController>(rewards =>
            {
                if (rewards.PortraitAnimator != null && rewards.PortraitAnimator.GetComponent<RewardsControllerPortrait>() == null)
                    SceneKit.Add<RewardsControllerPortrait>(rewards.PortraitAnimator.gameObject);
                MenuShapes.FillsItsParent((RectTransform)rewards.transform);
                if (rewards.GetComponent<BrisaTec.Util.TouchableGraphic>() == null)
                    rewards.gameObject.AddComponent<BrisaTec.Util.TouchableGraphic>();
            });
        }
    }
}

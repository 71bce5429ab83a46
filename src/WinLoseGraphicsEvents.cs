/*
 * Reacts to the end of a match with visuals: it plays a defeated animation on the portraits of
 * losing players, spawns a screen shake effect and forces blur and darkening on the full-screen
 * overlay. The three methods share no state beyond the two fields and the scene singletons, and
 * none needs another to run first.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class WinLoseGraphicsEvents : MonoBehaviour
    {
        public FxRoot ScreenShakeFxPrefab;
        public string PortraitDefeatedTrigger = "Defeated";

        public void TriggerPortraitDefeated(int winningSide)
        {
            for (int i = 0; i < SceneSingleton<GameController>.Instance.SGame.players.Count; i++)
            {
                Player player = GameController.GetPlayer(i);
                if (XDebug.Verify(player != null))
                {
                    // Hostile to the front player counts as side 1, otherwise side 0, and only
                    // players off the winning side animate; with winningSide 0, each hostile
                    // player's portrait gets the trigger.
                    if ((GlobalExt.IsRelationHostile(SceneSingleton<GameController>.Instance.GetRelation(player.Index, SceneSingleton<GameController>.Instance.FrontPlayerIdx)) ? 1 : 0) != winningSide)
                    {
                        Animator component = player.Portrait.GetComponent<Animator>();
                        if (XDebug.Verify(component != null))
                        {
                            component.SetTrigger(PortraitDefeatedTrigger);
                        }
                    }
                }
            }
        }

        public void TriggerScreenShake(AnimationEvent animationEvent)
        {
            // With no prefab assigned the shake is skipped, and the event argument is not read.
            if (ScreenShakeFxPrefab != null)
            {
                FxRoot.PlayFromPrefab(ScreenShakeFxPrefab, new FxParams());
            }
        }

        public void TriggerBlurDarken()
        {
            SceneSingleton<FullScreenOverlay>.Instance.ForceBlur = true;
            SceneSingleton<FullScreenOverlay>.Instance.ForceDarken = true;
            SceneSingleton<FullScreenOverlay>.Instance.ForceDarkenAlpha = GameDatabase.UiData.DarkAlphaLvl1;
        }
    }
}

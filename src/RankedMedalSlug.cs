/*
 * Shows a ranked season medal: SetData looks up the season for a ranking node, maps its RP to a
 * tier, then shows the localized season name in the tier colour and the season's medal sprite for
 * that tier. A null node, a missing season or a tier of None hides both the label and the image.
 * LoadIcon picks a sprite by case-insensitive name from one sprite bundle path. RankedPanelParams
 * holds ranked panel settings given to its constructor.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RankedMedalSlug : MonoBehaviour
    {
        public Text text;
        public Image image;

        public void SetData(Ranking.Node ranking)
        {
            // A null ranking yields null season data, so the check below fails and control falls
            // to the code that hides both widgets.
            var seasonData = ranking != null ? MTSingleton<WorldDatabase>.Instance.GetSeasonData(ranking.Season) : null;

            if (XDebug.Verify(seasonData != null))
            {
                RankTier tier = Ranking.GetRankTierFromRP(ranking.RP);
                if (tier > RankTier.None)
                {
                    if (XDebug.Verify(text != null)) {
                        text.text = Localization.Get(seasonData.Name);
                        text.color = Ranking.GetRankColor(tier);
                        text.gameObject.SetActive(true);
                    }

                    if (XDebug.Verify(image != null)) {
                        Sprite iconSprite = null;
                        // Medals are indexed from the first tier above None, so a tier with value
                        // 1 reads element 0.
                        var index = (int)tier - 1;
                        if (seasonData.ShowcaseMedals != null &&
                            index < seasonData.ShowcaseMedals.Length &&
                            !string.IsNullOrEmpty(seasonData.ShowcaseMedals[index]))
                        {
                            iconSprite = LoadIcon(seasonData.ShowcaseMedals[index]);
                        }

                        // A missing entry or unmatched sprite hides only the image; the label
                        // stays shown.
                        if (iconSprite != null) {
                            image.sprite = iconSprite;
                            image.gameObject.SetActive(true);
                        } else {
                            image.gameObject.SetActive(false);
                        }
                    }

                    // Returning here skips the hide-all fallback below.
                    return;
                }
            }

            if (XDebug.Verify(text != null)) {
                text.gameObject.SetActive(false);
            }

            if (XDebug.Verify(image != null)) {
                image.gameObject.SetActive(false);
            }
        }

        public static Sprite LoadIcon(string file)
        {
            var sprites = GlobalSingleton<AssetBundleLoader>.Instance.LoadAssetWithSubAssets("Sprites/Ranked/medals");

            if (XDebug.Verify(sprites != null)) {
                // The cast yields null when nothing matches or the match is not a Sprite.
                return System.Array.Find(sprites, s => (string.Compare(s.name, file, true) == 0)) as Sprite;
            }

            return null;
        }
    }

    public class RankedPanelParams
    {
        public int Tab;
        public int SelectedSeasonIndex;
        public RankTier Tier;
        public DBID League;
        public float ScrollPos;
        public ShowPlayerProfileParams PlayerProfilePanelParams;

        public RankedPanelParams(int tab, int selectedSeasonIndex, RankTier tier, DBID league, float scrollPos,
                                 ShowPlayerProfileParams playerProfilePanelParams)
        {
            Tab = tab;
            SelectedSeasonIndex = selectedSeasonIndex;
            Tier = tier;
            League = league;
            ScrollPos = scrollPos;
            PlayerProfilePanelParams = playerProfilePanelParams;
        }
    }
}

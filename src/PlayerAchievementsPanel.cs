using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The Quests band's achievements page: one AchievementSlug per enabled achievement of the
    /// database, showing the player's state of it (a fresh one where the player has none).
    /// </summary>
    public class PlayerAchievementsPanel : MonoBehaviour
    {
        public ScrollRect      AchievementsScroll;
        public AchievementSlug AchievementSlugPrefab;

        List<AchievementSlug> achievementSlugs = new List<AchievementSlug>();

        void Start()
        {
            // New player data (after a claim, or a new login) brings new achievement states.
            ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onPlayerDataLoaded);
            refreshAchievements();
        }

        void OnDestroy()
        {
            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onPlayerDataLoaded);
            }
        }

        void onPlayerDataLoaded(NetMessage unused)
        {
            refreshAchievements();
        }

        /// <summary>
        /// Binds a slug to each achievement in the database's order; slugs made earlier are
        /// reused and only the shortfall is instantiated under the scroll's content.
        /// </summary>
        void refreshAchievements()
        {
            if (!XDebug.Verify(AchievementsScroll != null && AchievementsScroll.content != null && AchievementSlugPrefab != null)) { return; }
            CAchievementCollection collection = ClientController.Instance.AchievementCollection;
            var count = 0;
            foreach (AchievementSpec spec in AchievementDatabase.Instance.ByGuid.Values)
            {
                if (spec == null || !spec.Enabled) { continue; }
                if (count == achievementSlugs.Count)
                {
                    achievementSlugs.Add(Instantiate(AchievementSlugPrefab, AchievementsScroll.content));
                }
                achievementSlugs[count++].Initialize(spec, collection?.Get(spec.Guid) ?? new AchievementState(spec.Guid));
            }
        }
    }
}

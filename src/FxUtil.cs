/*
 * Keeps an entity's hover or persistent fx lists in step with its abilities and plays one-shot fx
 * from resource data. The shared update collects the wanted prefab names from live, revealed
 * abilities, either directly from ability data or through keywords. It stops and removes listed fx
 * that are no longer wanted or have left the scene, then creates the missing ones with AddFx.
 * Lists are matched by game object name and passed by ref, because helpers create them when null
 * and set them to null when emptied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public static class FxUtil
    {
        /// <summary>
        /// Hover and persistent updates differ only in which prefab name they read from the ability
        /// data.
        /// </summary>
        public static void UpdateHoverFx(Entity entity, SAbilities abilities, ref List<FxRoot> fxs)
        {
            UpdatePersistenceFxInternal(entity, abilities, ref fxs, GetHoverFx);
        }

        public static void UpdatePersistentFx(Entity entity, SAbilities abilities, ref List<FxRoot> persistentFxs)
        {
            UpdatePersistenceFxInternal(entity, abilities, ref persistentFxs, GetPersistentFx);
        }

        private static string GetHoverFx(CardAbilityData abilityData)
        {
            if (abilityData == null) {
                return null;
            }
            return abilityData.HoverFx;
        }

        private static string GetPersistentFx(CardAbilityData abilityData)
        {
            if (abilityData == null) {
                return null;
            }
            return abilityData.PersistentFx;
        }

        private static void UpdatePersistenceFxInternal(Entity entity, SAbilities sabilities, ref List<FxRoot> fxs,
            Func<CardAbilityData, string> getFxPrefab)
        {
            var cardData = (entity as IEntity)?.CardData;
            var abilities = sabilities.GetAbilities(cardData);
            if (!XDebug.Verify(abilities != null))
            {
                return;
            }

            // Maps each wanted prefab name to the entity that owns the ability. A name shared by
            // several abilities keeps the last ability's source.
            var fxNamesCache = new Dictionary<string, Entity>();

            // First set names to be created
            foreach (var ability in abilities)
            {
                // Dead or unrevealed abilities add no names, so their fx are removed in the
                // clean-up below.
                if (!ability.IsAlive || !Player.IsAbilityRevealedToLocalPlayer(ability)) {
                    continue;
                }
                var fxName = getFxPrefab(ability.Data);
                // A prefab named on the ability itself takes precedence, and the keyword scan is
                // skipped for that ability.
                if (!string.IsNullOrEmpty(fxName)) {
                    fxNamesCache[fxName] = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(ability.Source);
                    continue;
                }

                // A keyword's fx applies if the ability shares any effect flag with the keyword,
                // or has an effect with the keyword's cache index.
                foreach (var keyword in CardEffect.KeywordList) {
                    fxName = getFxPrefab(keyword.data);
                    if (string.IsNullOrEmpty(fxName)) {
                        continue;
                    }

                    // Only the keyword's first effect supplies the flags and cache index used for
                    // matching.
                    var keywordFlag = keyword.data.effects[0].Effect.Flags;
                    var keywordCacheIndex = keyword.data.effects[0].Effect.CacheIndex;

                    var hasRevealedKeyword = (ability.Data.effectFlags & keywordFlag).HasAnyFlags;
                    if (hasRevealedKeyword)
                    {
                        fxNamesCache[fxName] = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(ability.Source);
                        continue;
                    }

                    // A keyword with no cache index can match only through flags.
                    if (keywordCacheIndex == CardEffect.EffectCache.None) {
                        continue;
                    }
                    foreach (var effect in ability.Data.effects) {
                        if (effect == null || effect.Effect == null || effect.Effect.CacheIndex != keywordCacheIndex) {
                            continue;
                        }
                        fxNamesCache[fxName] = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(ability.Source);
                        break;
                    }
                }
            }

            // Remove other fx
            if (fxs != null)
            {
                // The index advances only when an entry is kept, since RemoveAt shifts the later
                // entries down.
                for (int i = 0; i < fxs.Count; ) {
                    if (!fxs[i].ExistsInScene() || !fxNamesCache.ContainsKey(fxs[i].gameObject.name)) {
                        fxs[i].StopFx();
                        fxs.RemoveAt(i);
                    } else {
                        ++i;
                    }
                }
                // The list is dropped only when it is empty and nothing is wanted. Otherwise it is
                // kept, possibly empty, for the additions below.
                if (fxs.Count == 0 && fxNamesCache.Count == 0) {
                    fxs = null;
                }
            }

            bool isLaneEnchantment = entity is LaneEnchantment;
            var isCreature = entity is Creature;

            // Creatures and lane enchantments get new fx only while their lane is not -1. Other
            // entities always do. Removal above runs either way.
            if ((!isCreature && !isLaneEnchantment) || entity.IEntity.Lane != -1)
            {
                foreach (var pair in fxNamesCache)
                {
                    if (!HasFx(fxs, pair.Key)) {
                        AddFx(entity, ref fxs, pair.Key, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The game object is renamed to the prefab name because HasFx, RemoveFx and the update's
        /// clean-up all match on that name. Parenting keeps the world position, and the list is
        /// created if it is null.
        /// </summary>
        public static void AddFx(Entity entity, ref List<FxRoot> fxs, string name, Entity source)
        {
            var fx = FxRoot.CreateFromResource(name);
            if (!XDebug.Verify(fx != null))
            {
                return;
            }

            var fxParams = new FxParams(source, entity);
            fx.Initialize(fxParams);
            fx.gameObject.name = name;
            fx.transform.SetParent(SceneSingleton<GameController>.Instance.CreaturePersistentFxParent, true);
            fx.StartFx();

            XList.GetAndCreateIfNull(ref fxs).Add(fx);
        }

        /// <summary>
        /// Each fx gets a non-hard StopFx, and the caller's list reference is cleared.
        /// </summary>
        public static void RemoveAllFxs(ref List<FxRoot> fxs)
        {
            if (fxs != null)
            {
                foreach (var fx in fxs)
                {
                    fx.StopFx(false);
                }
                fxs = null;
            }
        }

        public static bool HasFx(List<FxRoot> fxs, string name)
        {
            if (fxs != null)
            {
                foreach (var fx in fxs)
                {
                    if (fx.gameObject.name == name)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only the first fx with the given name and reports whether one was found.
        /// </summary>
        public static bool RemoveFx(List<FxRoot> fxs, string name, bool hardStop = false)
        {
            if (fxs != null)
            {
                for (int i = 0; i < fxs.Count; ++i)
                {
                    if (fxs[i].gameObject.name == name)
                    {
                        fxs[i].StopFx(hardStop);
                        fxs.RemoveAt(i);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the caller's reference after stopping, so repeated calls are harmless.
        /// </summary>
        public static void SafeStopFx(ref FxRoot fx)
        {
            if (fx != null)
            {
                fx.StopFx(false);
                fx = null;
            }
        }

        /// <summary>
        /// The Moona resource and the fx are tried independently; each is skipped when its path is
        /// empty.
        /// </summary>
        public static void Play(FxResourceData fxResourceData, int playerIndex, Vector3 location)
        {
            if (fxResourceData == null)
                return;

            tryPlayMoonaFxResourceData(fxResourceData);

            // The location target is built with fixed zero and one vectors for its remaining
            // arguments.
            tryPlayFxResourceData(fxResourceData, new FxEntity(playerIndex, location, Vector3.zero, Vector3.one));
        }

        public static void Play(FxResourceData fxResourceData, Entity entity)
        {
            if (fxResourceData == null)
                return;

            tryPlayMoonaFxResourceData(fxResourceData);

            tryPlayFxResourceData(fxResourceData, new FxEntity(entity));
        }

        private static void tryPlayMoonaFxResourceData(FxResourceData fxResourceData) {
            if (!XDebug.Verify(fxResourceData != null) || string.IsNullOrEmpty(fxResourceData.MoonaPath)) {
                return;
            }
            MoonaResourceLoader.PlayFromResource(fxResourceData.MoonaPath);
        }

        private static void tryPlayFxResourceData(FxResourceData fxResourceData, FxEntity fxEntity) {
            if (XDebug.Verify(fxResourceData != null) && !string.IsNullOrEmpty(fxResourceData.FxPath)) {
                // The same FxEntity is used as both source and target.
                FxRoot.PlayFromResource(fxResourceData.FxPath, new FxParams(fxEntity, fxEntity));
            }
        }
    }
}

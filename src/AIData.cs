/*
 * Holds the settings for the computer opponent: scoring weights, a search depth, think-time
 * limits, a flag for moving, and per-card rating overrides. The override list is the serialized
 * form. Initialize rebuilds the overrideLookup dictionary from that list. It runs for the shared
 * Default instance from the static constructor, and after every Unity or Json deserialization, so
 * GetRating sees the loaded overrides. GetRating answers from that dictionary first and falls back
 * to the card's own rating.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;
using static BrisaTec.Util.Json;
using UnityEngine;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class AIData : ISerializationCallbackReceiver, IJsonSerializeReceiver
    {
        /// <summary>
        /// One serialized override: the rating that GetRating returns for the card with this GUID
        /// in place of the card's own rating.
        /// </summary>
        [Serializable]
        public struct CardRating
        {
            public BrisaTec.GUID cardguid;
            public float     rating;
        };

        public AIType aiType;

        public int   halfDepths               = 4;
        public float scoreIfDead              = -100000;
        public float scorePerUnplayableCard   = 0.25f;
        public float scorePerPlayableCard     = 0.35f;
        public float scorePerUnknownCard      = 3f;
        public float scorePerCardInLane       = 1f;
        public float scorePerCreatureHealthBuff      = 0.25f;
        public float scorePerCreatureAttackBuff      = 0.25f;
        public float scorePerEnergy           = 0.1f;
        public float scorePerOccupiedEnchantment = 0.5f;
        public float scorePerHealthM          = 3f;
        public float scorePerHealthP          = 0.5f;
        public float scorePerManaGemM         = 1.1f;
        public float scorePerManaGemP         = 0.25f;
        public float scorePerManaGemB         = -0.33f;
        public float scorePerHealthB;
        public float scorePerOppHealthB       = 0f;
        public float scoreIfOpponentDead      = 100000f;
        public float scorePerOppHealthM       = -2f;
        public float scorePerOppHealthP       = 0.5f;
        public float quickKillScoreFactor     = 0.99f;
        public float aiPruneThreshold = -100000f;

        static public readonly AIData Default = new AIData();

        public List<CardRating> ratingOverrides = new List<CardRating>();
        /// <summary>
        /// Built from ratingOverrides by Initialize and read by GetRating. Edits made to
        /// ratingOverrides after Initialize are not seen until Initialize runs again.
        /// </summary>
        [OmitFromChecksum]
        public Dictionary<BrisaTec.GUID, float> overrideLookup = new Dictionary<GUID, float>();

        public bool considerMoving = true;

        public long AIThinkTime = 4000;
        public long AIThinkMin = 1000;
        public long AIThinkThreshold = 500;
        public long AIThinkTimeEndTurnBuffer = 100;
        public long AIMoveDelay = 750;

        /// <summary>
        /// Static field initializers run before this body, so Default already exists here. Its
        /// override list is empty, so its lookup ends up empty.
        /// </summary>
        static AIData()
        {
            Default.Initialize();
        }

        public void Initialize()
        {
            if (overrideLookup == null)
                overrideLookup = new Dictionary<GUID, float>();

            // Clearing before refilling makes Initialize safe to repeat. A GUID listed twice in
            // ratingOverrides makes Dictionary.Add throw ArgumentException, and the entries added
            // before it stay in place.
            overrideLookup.Clear();
            if (ratingOverrides != null)
            {
                for (int i = 0; i < ratingOverrides.Count; i++)
                {
                    overrideLookup.Add(ratingOverrides[i].cardguid, ratingOverrides[i].rating);
                }
            }
        }

        public void OnBeforeSerialize()
        {

        }

        public void OnAfterDeserialize()
        {
            Initialize();
        }

        #region Json callbacks
        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
            OnBeforeSerialize();
        }

        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            OnAfterDeserialize();
        }

        #endregion

        /// <summary>
        /// Example: an override of 2.5 for a card whose own rating is 1 yields 2.5, and a card with
        /// no override yields 1. cardData must be non-null because its guid is read first.
        /// </summary>
        public float GetRating(CardData cardData)
        {
            if (overrideLookup.TryGetValue(cardData.guid, out var rating))
            {
                return rating;
            }

            return cardData.rating;
        }
    }
}

using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class MobData : IJsonSerializeReceiver
    {
        public GUID guid;

        /// <summary>
        /// Name of the mob
        /// </summary>
        public string name;

        public string[] Emotes = new string[12];

        public string NameKey;

        /// <summary>
        /// Level of the mob used for hero library.  Also used to calc MMR.
        /// </summary>
        public int Level;

        /// <summary>
        /// For example, Level 12 gives an MMR of 120.
        /// </summary>
        public int MMR
        {
            get
            {
                return Level * 10;
            }
        }

        /// <summary>
        /// Hit points of the mob.
        /// </summary>
        public int HitPoints;

        /// <summary>
        /// Value added to HitPoints, if the gameSetup indicates Easy mode
        /// </summary>
        public int HitPointModifierEasy;

        public int StartingHandSize;
        public int StartingHandSizeModifierEasy;

        public int Initiative;
        public int InitiativeModifierEasy;

        /// <summary>
        /// Is mob not in Release builds?
        /// </summary>
        public bool editorOnly;

        /// <summary>
        /// Is mob in Release builds?
        /// </summary>
        public bool IsEnabledInRelease;

        /// <summary>
        /// The minimum rank allowed when selecting mob for Brawls MatchType.
        /// This uses the mob level.
        /// </summary>
        public int BrawlMin;

        /// <summary>
        /// The maximum rank allowed when selecting mob for Brawls MatchType.
        /// This uses the mob level.
        /// </summary>
        public int BrawlMax;

        public int BrawlWeight;

        public GUID portrait;

        /// <summary>
        /// Lore of the mob.
        /// </summary>
        public string Lore;

        public AIType aiType;

        public string deck1;
        public string deck2;
        public string deck3;

        public GUID[] StartingInPlayCards;

        public float EmoteReactionDelay;

        public float EmoteDisplayTime;

        public float EmoteDisplayIncrement;

        public string EmoteFont;

        public int EmoteFontSize;

        public uint EmoteColor;

        public uint EmoteBackgroundColor;
        
        public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }
        
        /// <summary>
        /// Pads Emotes to at least 12 slots, filling new slots with null, so that code can index 0
        /// to 11. Longer arrays are kept as they are.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            if (Emotes == null)
            {
                Emotes = new string[12];
            }
            else if (Emotes.Length < 12)
            {
                // Resize the array
                string[] newEmotes = Emotes;
                Emotes = new string[12];
                for (int j = 0; j < newEmotes.Length; ++j)
                    Emotes[j] = newEmotes[j];
            }
        }
    }

	[Serializable]
	public class MobDatabase
    {
        public Dictionary<GUID, MobData> byguid;

        [NonSerialized, OmitFromChecksum]
        private const string filename = "MobDb";

        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        [NonSerialized, OmitFromChecksum]
        public Dictionary<string, MobData> byname;

        /// <summary>
        /// Mob names must be unique, because Dictionary.Add throws on a duplicate while building
        /// byname.
        /// </summary>
        void PostSerialize()
        {
            if (byguid == null)
                byguid = new Dictionary<GUID, MobData>();

            checksum = CRC32.AddObject(this);
            XDebug.Log("MobDb mobs: {0}   crc: {1:x}",
                byguid.Count, checksum);

            byname = new Dictionary<string, MobData>();
            foreach (var kvp in byguid)
                byname.Add(kvp.Value.name, kvp.Value);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static MobDatabase LoadFromResource(WorldDatabase wdb)
        {
            var result = Json.FromJsonResouceFile<MobDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            result.PostSerialize();
            return result;
        }

        public MobData Get(GUID guid)
        {
            MobData data;
            if (byguid.TryGetValue(guid, out data))
                return data;
            return null;
        }

        /// <summary>
        /// Behaves the same as Get(GUID) and returns null for an unknown guid.
        /// </summary>
        public MobData TryGet(GUID guid)
        {
            MobData data;
            if (byguid.TryGetValue(guid, out data))
                return data;
            return null;
        }

        /// <summary>
        /// Rebuilds the name index only if it is null; PostSerialize normally fills it already.
        /// </summary>
        public MobData Get(string name)
        {
            MobData data;
            if (byname == null)
            {
                byname = new Dictionary<string, MobData>();
                foreach (var kvp in byguid)
                {
                    byname.Add(
                        kvp.Value.name,
                        kvp.Value);
                }
            }
            if (byname.TryGetValue(name, out data))
                return data;
            return null;
        }
    }

	[Serializable]
	public class GauntletMobData
	{
		/// <summary>
		/// Mob portrait
		/// </summary>
		public GUID Portrait;

		/// <summary>
		/// Emote Like Effect
		/// </summary>
		public GUID EmoteLike;

		/// <summary>
		/// Name Style
		/// </summary>
		public string NameStyle;

		/// <summary>
		/// Name Traits
		/// </summary>
		public string NameTraits;

		/// <summary>
		/// Hero cardback
		/// </summary>
		public DeckCardback Cardback;

		/// <summary>
		/// Always six entries unless the data replaces the array.
		/// </summary>
		public bool[] Mana = new bool[6];
	}
}

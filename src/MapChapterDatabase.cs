/*
 * Loads mission records from the "MissionDb" resource and links them into chapters and episode
 * trees. PostSerialize walks inorder once. It sets each mission's Index, indexes it by GUID, and
 * groups it by its (Chapter, Episode) pair. The first mission seen for a pair is added to that
 * chapter's Episodes. Each later mission with the same pair becomes a child of that first one.
 * PostProcess is a separate, later call: it loads each mission's scenario script and parses its
 * OnLoad expression.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;

using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class ChapterData
    {
        public int Chapter;
        public string Name;

        /// <summary>
        /// Filled at load with the first mission of each episode number in this chapter. It stays
        /// null when no mission points at this chapter.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public List<MissionData> Episodes;

        /// <summary>
        /// Derived at load, not read from data: true only when every episode in Episodes is hidden.
        /// DevOnly is derived the same way.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public bool Hide;

        [NonSerialized, OmitFromChecksum]
        public bool DevOnly;
    }

	[Serializable]
    public class MissionData
    {
        public GUID Guid;

        /// <summary>
        /// For non-first missions of an episode, PostSerialize overwrites this with the GUID of
        /// that episode's first mission. For first missions it keeps whatever value was loaded.
        /// </summary>
        public GUID Parent;

        /// <summary>
        /// Filled by MissionDatabase.PostSerialize with the later missions that share this
        /// mission's chapter and episode, in inorder order.
        /// </summary>
        [NonSerialized]
        private List<MissionData> children = new List<MissionData>();

        /// <summary>
        /// Overwritten at load with the mission's position in MissionDatabase.inorder.
        /// </summary>
        public int Index;

        public int Chapter;

        public int Episode;

        public bool Hide;

        public bool DevOnly;

        public string Name;

        public string Synopsis;

        public string State;
        
        public GUID QuicklaunchFraming;

        public GUID StoryPanelFraming;

        public MissionType Type;

        public CardBurnStyle CardBurnStyle;

        public string OnLoad;

        public IEval<long> OnLoadEval;

        public GUID Player;

        public GUID Mob;

        public string OnComplete;

        public GUID FollowedBy;

        public Rewards Rewards;

        public string AssetBundle;

        public string GameScriptFile;

        public List<GUID> PlayerCardOrder;

        public List<GUID> MobCardOrder;

        public string ReminderNotification;

        [NonSerialized]
        public ScenarioScript GameScript;

        public List<MissionData> Children
        {
            get {
                return children;
            }
        }

        /// <summary>
        /// Script or OnLoad errors only log a warning. GameScript may then be null and OnLoadEval
        /// holds whatever TryParse left, so callers must check both.
        /// </summary>
        public void PostProcess()
        {
            if (!string.IsNullOrEmpty(GameScriptFile))
            {
                GameScript = Json.FromJsonResouceFile<ScenarioScript>(GameScriptFile, true, Json.OptionFlags.PerformVersioning);
                XDebug.VerifyWarn(GameScript != null,
                    "Invalid game script file for mission='{0}' file='{1}'",
                    Name,
                    GameScriptFile);
            }

            if (!string.IsNullOrEmpty(OnLoad))
            {
                if (!EvalParser.TryParse(OnLoad, out OnLoadEval))
                {
                    XDebug.LogWarning("Error parsing OnLoad for mission='{0}' state={1} [guid={2}]",
                        Name, State, Guid);
                }
            }

        }

        /// <summary>
        /// True whenever Parent equals GUID.Invalid. Because PostSerialize never resets Parent on
        /// the first mission of an episode, that mission counts as a parent only if its loaded
        /// Parent was invalid.
        /// </summary>
        public bool IsParent
        {
            get
            {
                return Parent == GUID.Invalid;
            }
        }


        public enum MissionType
        {
            None,
            Tutorial,
            Battle
        }
    }

	/// <summary>
	/// Call LoadFromResource first, which links everything through PostSerialize, and PostProcess
	/// afterwards.
	/// </summary>
	public class MissionDatabase
    {
        /// <summary>
        /// The order of this list decides each mission's Index and which mission of a shared
        /// (Chapter, Episode) becomes the episode head: the earliest one.
        /// </summary>
        public List<MissionData> inorder;

        public List<ChapterData> chapters;

		[NonSerialized, OmitFromChecksum]
		public MissionData Tutorial001;

		/// <summary>
		/// This field is serializable, but PostSerialize overwrites it with the mission found under
		/// Story001Guid.
		/// </summary>
		public MissionData Story001;

        [NonSerialized, OmitFromChecksum]
        public Dictionary<GUID, MissionData> byguid;

        [NonSerialized, OmitFromChecksum]
        public Dictionary<GUID, GUID> relicFixup;

        /// <summary>
        /// Of these fixed GUIDs, PostSerialize resolves only Tutorial001Guid and Story001Guid.
        /// </summary>
        public static GUID Tutorial001Guid = new GUID(948544854019091576UL);
        public static GUID Story001Guid = new GUID(913967330543814102UL);
        public static GUID Story002Guid = new GUID(219977449237408625UL);
        public static GUID Story003Guid = new GUID(924114967927450839UL);
        public static GUID Story004Guid = new GUID(547112841959225048UL);
        public static GUID Story005Guid = new GUID(15388707396463905UL);
        public static GUID Story006Guid = new GUID(554575473067635457UL);
        public static GUID Story007Guid = new GUID(703980184074308433UL);
        public static GUID Story008Guid = new GUID(900913522762823248UL);
        public static GUID Story009Guid = new GUID(309673492751431320UL);
        public static GUID Story010Guid = new GUID(637278239513064456UL);

        [NonSerialized, OmitFromChecksum]
        private const string filename = "MissionDb";

        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        void PostSerialize()
        {
            // Missing lists or dictionaries are replaced with empty ones, so an empty resource
            // still loads.
            if (inorder == null)
                inorder = new List<MissionData>();
            if (byguid == null)
                byguid = new Dictionary<GUID, MissionData>();
            if (chapters == null)
                chapters = new List<ChapterData>();

            // Maps each (Chapter, Episode) pair to the first mission seen with it.
            var episodeMap = new Dictionary<STuple<int, int>, MissionData>();

            for (int i = 0; i < inorder.Count; ++i)
            {
                var data = inorder[i];
                data.Index = i;

                // A mission whose GUID is already indexed fails the check and is skipped entirely.
                // It is not indexed and not grouped, yet it stays in inorder with an Index.
                if (XDebug.Verify(
                    !byguid.ContainsKey(data.Guid)))
                {
                    byguid.Add(data.Guid, data);

                    var tuple = new STuple<int, int>(data.Chapter, data.Episode);
                    // Example: inorder A(1,2), B(1,2), C(1,3). A and C are added to
                    // chapters[1].Episodes, B gets Parent = A.Guid, and B is added to A.Children.
                    if (!episodeMap.ContainsKey(tuple)) {
                        episodeMap.Add(tuple, data);

                        // Coalesce episodes together with their respective chapter
                        if (XDebug.Verify(data.Chapter < chapters.Count)) 
                        {
                            // When Chapter is not below chapters.Count, the mission still becomes
                            // an episode head but joins no chapter's Episodes.
                            ChapterData chapter = chapters[data.Chapter];
                            // The first episode added sets Hide and DevOnly to true, and any
                            // visible or non-dev episode clears them. Example: episodes with Hide
                            // true, false, true leave chapter.Hide false.
                            if (chapter.Episodes == null) 
                            {
                                chapter.Episodes = new List<MissionData>();
                                chapter.Hide = true;
                                chapter.DevOnly = true;
                            }

                            chapter.Episodes.Add(data);

                            // Clear ChapterData.Hide if this Mission Data is NOT hidden
                            if (!data.Hide)
                            {
                                chapter.Hide = false;
                            }

                            if (!data.DevOnly)
                            {
                                chapter.DevOnly = false;
                            }
                        }
                    }
                    else {
                        // Assign children to parents
                        data.Parent = episodeMap[tuple].Guid;
                        episodeMap[tuple].Children.Add(data);
                    }
                }
            }

			// Make sure tutorial 001 is in here
			XDebug.Verify(byguid.TryGetValue(Tutorial001Guid, out Tutorial001));

			// A missing Tutorial001 or Story001 mission is only reported by Verify, and the field
			// is left null.
			XDebug.Verify(byguid.TryGetValue(Story001Guid, out Story001));

            // For diagnostic purposes
            checksum = CRC32.AddObject(this);
            XDebug.Log("MissionDb missions: {0}   crc: {1:x}",
                byguid.Count, checksum);
            
            // The backup is written after linking, so it includes the derived Index and Parent
            // values.
            WorldDatabase.Backup(filename, this, checksum);
        }

        public static MissionDatabase LoadFromResource(WorldDatabase wdb)
        {
            var result = Json.FromJsonResouceFile<MissionDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            result.PostSerialize();
            return result;
        }

        /// <summary>
        /// Must run after LoadFromResource and goes through the missions in list order. It covers
        /// every mission in inorder, including duplicates that were skipped during indexing.
        /// </summary>
        public void PostProcess()
        {
            foreach (var mission in inorder)
            {
                mission.PostProcess();
            }
        }

        /// <summary>
        /// Unlike AreaDatabase.Get, an unknown GUID here also fails a Verify check before returning
        /// null.
        /// </summary>
        public MissionData Get(GUID guid)
        {
            if (!XDebug.Verify(byguid != null))
                return null;

            if (!XDebug.Verify(byguid.ContainsKey(guid)))
                return null;
            
            return byguid[guid];
        }
    }
}

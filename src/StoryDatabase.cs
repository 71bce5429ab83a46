/*
 * Loads story rows from the "StoryDb" resource and groups them into StorySequence objects keyed by
 * mission GUID and trigger event. PostSerialize builds the groups and then gives each row with a
 * negative TimeEnd the length of its whole sequence. PostProcess is a later, separate step. It
 * turns each row's AbilitySpecs into SCardAbility instances via CardAbilityDatabase, so that
 * database must be loaded first.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System.Collections.Generic;
using UnityEngine;
using System;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class StoryData
	{
		public GUID Mission;
		public StoryTriggerEvent Trigger;
		public string Asset;
		public float TimeStart;
		public float TimeEnd;
		public AnchorType Anchor;
		public Vector2 PositionStart;
		public Vector2 PositionEnd;
		public Vector2 Velocity;
		public float FadeIn;
		public float FadeOut;
		public bool Pause;
		public float Scale;

		public string Text;
		
		/// <summary>
		/// Source specs for Abilities. PostProcess turns entry i into Abilities[i].
		/// </summary>
		public List<AbilitySpec> AbilitySpecs = new List<AbilitySpec>();

		// This is calculated when data is post-processed
		[NonSerialized]
		public SCardAbility[] Abilities;

		public bool EnableDialogLines;
		public Vector2 DialogLineTargetCoord;
		public uint DialogLineColor;
		public uint DialogLineGlowColor;
		public AnchorType DialogLineAnchor;

		public enum AnchorType {
			None = 0,
			TopLeft,
			TopCenter,
			TopRight,
			MiddleLeft,
			MiddleCenter,
			MiddleRight,
			BottomLeft,
			BottomCenter,
			BottomRight,
			PrevRight,
			PrevBottom,
		}

		/// <summary>
		/// Each spec is post-processed before it is converted. A spec whose ability GUID is not
		/// found in CardAbilityDatabase leaves a null slot in Abilities.
		/// </summary>
		public void PostProcess()
		{
			if (AbilitySpecs != null)
			{
				foreach (var ability in AbilitySpecs)
					ability.PostProcess();
			}
			
			// A null AbilitySpecs list gives an empty array rather than null.
			Abilities = new SCardAbility[AbilitySpecs == null ? 0 : AbilitySpecs.Count];
			for (int i = 0; i < Abilities.Length; ++i)
			{
				var scriptItem = AbilitySpecs[i];
				var abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(scriptItem.guid);

				if (XDebug.Verify(
					abilityData != null))
				{
					// Every ability gets exactly four values: missing strings are padded with null
					// and extra ones are dropped. Example: value ["3"] becomes ["3", null, null,
					// null].
					var valueArray = new AbilityValue[4];
					for (int v = 0; v < valueArray.Length; ++v)
					{
						string value = null;
						if (scriptItem.value != null && v < scriptItem.value.Length)
							value = scriptItem.value[v];

						valueArray[v] = new AbilityValue(value);
					}

					// The ability is built with GUID.Invalid, no flags and 0 for the last
					// argument.
					Abilities[i] = new SCardAbility(
						abilityData, GUID.Invalid, SCardAbility.Flags.None, valueArray, 0);
				}
			}
		}
	}

	public class StoryDatabase
	{
		public List<StoryData> inorder = new List<StoryData>();

		[NonSerialized, OmitFromChecksum]
		public Dictionary<StorySequenceId, StorySequence> storySequences = new Dictionary<StorySequenceId, StorySequence>();

		[NonSerialized, OmitFromChecksum]
		private const string filename = "StoryDb";
		
		[NonSerialized, OmitFromChecksum]
		public uint checksum;

		void PostSerialize()
		{
			// Create Story sequences using TriggerTypes
			for (int i = 0; i < inorder.Count; ++i)
			{
				StoryData story = inorder[i];
				var storyId = new StorySequenceId();
				storyId.Mission = story.Mission;
				storyId.Trigger = story.Trigger;

				// Rows that share a Mission and Trigger are collected into one sequence, in the
				// order they appear in inorder.
				var storySequence = storySequences.GetOrAdd(storyId);
				storySequence.Sequence.Add(story);
			}

			// Calc sequence lengths for those with negative TimeEnd (which ties to length)
			foreach (StoryData story in inorder)
			{
				// A negative TimeEnd means "end of sequence". Example: rows in one sequence with
				// TimeEnd 2.5, -1 and 4 give the -1 row a TimeEnd of 4. If every row in a sequence
				// is negative, the first one becomes 0 and later ones also become 0.
				if (story.TimeEnd < 0.0f)
				{
					StorySequence ss = GetStorySequence(story.Mission, story.Trigger);
					if (XDebug.Verify(ss != null))
						story.TimeEnd = ss.CalcSequenceLength();
				}
			}

            // The checksum is computed after the negative TimeEnd values are replaced, so it
            // reflects the derived end times.
            checksum = CRC32.AddObject(this);
            XDebug.Log("StoryDb rows: {0} sequences: {1}   crc: {2:x}",
                inorder.Count, storySequences.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

		/// <summary>
		/// Must run after CardAbilityDatabase is available, because each row looks up its abilities
		/// there.
		/// </summary>
		public void PostProcess()
		{
			foreach (var story in inorder)
			{
				story.PostProcess();
			}
		}

		public static StoryDatabase LoadFromResource(WorldDatabase wdb)
		{
			var result = Json.FromJsonResouceFile<StoryDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			result.PostSerialize();
			return result;
		}
		
		/// <summary>
		/// Returns null for a mission and trigger pair that has no rows.
		/// </summary>
		public StorySequence GetStorySequence(GUID missionGuid, StoryTriggerEvent storyTriggerEvent)
		{
            if (!XDebug.Verify(
                storySequences != null))
                return null;

			var storyId = new StorySequenceId();
			storyId.Mission = missionGuid;
			storyId.Trigger = storyTriggerEvent;

			if (storySequences.ContainsKey(storyId))
				return storySequences[storyId];
			return null;
		}
	}
}

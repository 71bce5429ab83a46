/*
 * Tracks a player's missions as a map from in-progress mission GUIDs to a ulong value plus a set
 * of completed GUIDs. After JSON deserialization the state is repaired against WorldDatabase:
 * missing collections are recreated, each completed mission's follow-up is queued if not yet
 * tracked, completed missions leave InProgress, and hidden missions are dropped along with their
 * children. The queries resolve GUIDs through WorldDatabase.Instance and skip any GUID with no
 * mission data.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
	#region struct MissionState

	[System.Serializable]
	public class MissionState : IJsonSerializeReceiver
	{
		public		Dictionary< GUID, ulong >	InProgress = new Dictionary< GUID, ulong >();
		public		HashSet< GUID >				Complete = new HashSet< GUID >();

		public				MissionState()
		{}

		/// <summary>
		/// Both collections are copied into new instances, so changing the clone does not change
		/// the source; a null source keeps the empty defaults.
		/// </summary>
		public				MissionState( MissionState other )
		{
			if ( other != null )
			{
				this.InProgress = new Dictionary< GUID, ulong >( other.InProgress );
				this.Complete = new HashSet< GUID >( other.Complete );
			}
		}

		public MissionState	Clone()
		{
			return new MissionState( this );
		}

		public void OnBeforeJsonSerialize( OptionFlags flags )
		{}

		public void OnAfterJsonDeserialize( OptionFlags flags )
		{
			// make sure all our sets exist
			if ( this.InProgress == null )
				this.InProgress = new Dictionary< GUID, ulong >();
			XHashSet.GetOrCreate( ref this.Complete );

			foreach ( GUID missionGuid in this.Complete )
			{
				// A completed GUID with no mission data fails the Verify and is skipped entirely,
				// so it also stays in InProgress.
				MissionData missionData = WorldDatabase.Instance.GetMission( missionGuid );
				if ( XDebug.Verify( missionData != null ) )
				{
					// if the next mission isn't complete or in-progress, insert it
					if ( missionData.FollowedBy.IsValid && ! this.InProgress.ContainsKey( missionData.FollowedBy ) && ! this.Complete.Contains( missionData.FollowedBy ) )
						MissionController.TryAddMission( this, missionData.FollowedBy );

					// a completed mission is no longer in progress
					this.InProgress.Remove( missionGuid );
				}
			}

			// remove in-progress items that aren't available - maybe from other versions
			foreach ( GUID missionGuid in this.InProgress.Keys.ToArray() )
			{
				// if progressing through a hidden mission, remove it and its children
				if ( WorldDatabase.Instance.IsMissionHidden( missionGuid ) )
				{
					// The keys were copied with ToArray, so removing entries inside this loop does
					// not break the enumeration.
					this.InProgress.Remove( missionGuid );
					MissionData missions = WorldDatabase.Instance.GetMission( missionGuid );

					if ( missions != null && missions.Children != null )
					{
						// Children are removed whether or not they are in progress; Remove on an
						// absent key does nothing.
						foreach ( MissionData child in missions.Children )
							this.InProgress.Remove( child.Guid );
					}
				}
			}
		}

		public bool			HasCombatMission
		{
			// Stops at the first in-progress mission of type Battle.
			get
			{
				foreach ( KeyValuePair< GUID, ulong > kvp in this.InProgress )
				{
					MissionData missionData = WorldDatabase.Instance.GetMission( kvp.Key );

					if ( XDebug.Verify( missionData != null ) )
					{
						if ( missionData.Type == MissionData.MissionType.Battle )
							return true;
					}
				}

				return false;
			}
		}

		public MissionData		GetFirstInProgress(
			// only return combat missions
			bool combatMission )
		{
			// find the in-progress mission with the lowest index
			MissionData leastMission = null;

			foreach ( KeyValuePair< GUID, ulong > kvp in this.InProgress )
			{
				MissionData missionData = WorldDatabase.Instance.GetMission( kvp.Key );

				if ( XDebug.Verify( missionData != null ) )
				{
					if ( combatMission == false || missionData.Type == MissionData.MissionType.Battle )
					{
						// The comparison is strict, so with equal Index values the first one met
						// in dictionary order is kept; e.g. Index values 5, 2, 2 return the first
						// mission with Index 2.
						if ( leastMission == null || missionData.Index < leastMission.Index )
							leastMission = missionData;
					}
				}
			}

			// Null when nothing is in progress or no mission matched the filter.
			return leastMission;
		}

		public bool				IsComplete( GUID missionGuid )
		{
			if ( ! XDebug.Verify( missionGuid != GUID.Invalid ) )
				return false;
			if ( ! XDebug.Verify( WorldDatabase.Instance.GetMission( missionGuid ) != null ) )
				return false;

			return this.Complete.Contains( missionGuid );
		}

		public bool				IsComplete( MissionData missionData )
		{
			// Unlike the GUID overload, this does not check that the mission exists in
			// WorldDatabase.
			if ( ! XDebug.Verify( missionData != null ) )
				return false;

			return this.Complete.Contains( missionData.Guid );
		}

		public bool				IsInProgress( GUID missionGuid )
		{
			if ( ! XDebug.Verify( missionGuid != GUID.Invalid ) )
				return false;
			if ( ! XDebug.Verify( WorldDatabase.Instance.GetMission( missionGuid ) != null ) )
				return false;

			return this.InProgress.ContainsKey( missionGuid );
		}
	}

	#endregion
}

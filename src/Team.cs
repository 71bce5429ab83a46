/*
 * Sets up one team's side of the board. Init picks the lanes zone for the game mode, hides the
 * other zone, and activates and initializes the Lanes found under the chosen one. In four-player
 * games it also shows both hand buttons when both teammates are local. Lane lookups, indicator and
 * shadow updates, and validation then go through that Lanes instance, so Init must run before
 * them.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class Team : MonoBehaviour, ILinkedChildren
    {
        public GameObject lanesZone1v1;
        
		public GameObject lanesZone2v2;

		int teamIndex;
		Lanes lanes;

        /// <summary>
        /// Init appends the Lanes object each time it runs.
        /// </summary>
        readonly List<GameObject> links = new List<GameObject>();

		//Properties
		public int TeamIndex { get { return teamIndex; } }
		public Lanes Lanes { get { return lanes; } }
		public List<GameObject> Links { get { return links; } }
		/// <summary>
		/// In four-player mode teammates take consecutive indices, so team 1 gives primary 2;
		/// otherwise the primary index equals the team index.
		/// </summary>
		public int PrimaryPlayerIndex {
			get {
				if (!GameController.Instance.IsFourPlayer) {
					return teamIndex;
				}
				return teamIndex * 2;
			}
		}
		/// <summary>
		/// Team 1 in four-player mode gives 3; without a second teammate the result is -1.
		/// </summary>
		public int SecondaryPlayerIndex {
			get {
				if (!GameController.Instance.IsFourPlayer) {
					return -1;
				}
				return (teamIndex * 2) + 1;
			}
		}

		public void Init(GameSetup gameSetup, int teamIndex, int laneCount) {
			this.teamIndex = teamIndex;

			// The zone choice reads gameSetup, but the player-index properties used below read
			// GameController.Instance, so both must report the same mode when Init runs.
			var isFourPlayer = gameSetup.IsFourPlayer;
			GameObject lanesZone = null;
			if (isFourPlayer) {
				lanesZone = lanesZone2v2;
				if (XDebug.Verify(lanesZone1v1 != null && lanesZone1v1 != lanesZone)) {
					lanesZone1v1.gameObject.SetActive(false);
				}
			}
			else {
				lanesZone = lanesZone1v1;
				if (XDebug.Verify(lanesZone2v2 != null && lanesZone2v2 != lanesZone)) {
					lanesZone2v2.gameObject.SetActive(false);
				}
			}
			if (XDebug.Verify(lanesZone != null)) {
				lanesZone.gameObject.SetActive(true);
				// The search includes inactive children, since the Lanes object may still be
				// disabled.
				if (XDebug.Verify((lanes = lanesZone.GetComponentInChildren<Lanes>(true)) != null)) {
					lanes.gameObject.SetActive(true);
					links.Add(lanes.gameObject);
					lanes.Init(this, laneCount);
				}
			}


			if (isFourPlayer) {
				var primaryPlayer = GameController.GetPlayer(PrimaryPlayerIndex);
				var secondaryPlayer = GameController.GetPlayer(SecondaryPlayerIndex);
				if (XDebug.Verify(primaryPlayer != null && secondaryPlayer != null)) {
					// Hand buttons are shown only when both players of the team are local, and a
					// null button is skipped.
					if (primaryPlayer.IsLocal && secondaryPlayer.IsLocal) {
						if (primaryPlayer.HandButton != null) {
							primaryPlayer.HandButton.gameObject.SetActive(true);
						}

						if (secondaryPlayer.HandButton != null) {
							secondaryPlayer.HandButton.gameObject.SetActive(true);
						}
					}
				}
			}
		}

		/// <summary>
		/// True only for index 6 in a four-player game; no index is shared otherwise.
		/// </summary>
		public bool IsSharedLane(int laneIndex) {
			return
				GameController.Instance.IsFourPlayer &&
				laneIndex == 6;
		}

		/// <summary>
		/// These lookups throw if Init never found a Lanes component, since lanes stays null.
		/// </summary>
		public Creature GetCreatureInLaneByIndex(int index) {
			return lanes.GetCreature(index);
		}

		public LaneEnchantment GetEnchantmentInLaneByIndex(int index) {
			return lanes.GetEnchantment(index);
		}

		public Lane GetLaneByIndex(int index) {
			return lanes.Get(index);
		}

		public void UpdateCreatureActionIndicators() {
			foreach (var creature in Lanes.Creatures) {
				creature.UpdateActionIndicators();
			}
		}

		public void ChangedShadowQuality() {
			foreach (var creature in Lanes.Creatures) {
				creature.ChangedShadowQuality();
			}
		}

		/// <summary>
		/// The result is only the lane comparison against steam.lanes.
		/// </summary>
		public bool Validate(STeam steam) {
			bool result = true;

			result &= lanes.Validate(steam.lanes);

			return result;
		}

		public override string ToString() {
			return string.Format("Team {0}", teamIndex);
		}
	}
}

/*
 * Shows a player's path relic in the 3D scene and on the portrait icon. Init or CreateDefault
 * looks up the card's relic data by GUID and spawns a front- or back-facing prefab under
 * PathTargetTransform, plus optional special-event scenery. destroyWorldObject removes both before
 * each respawn and when this object is destroyed. Play-phase and game-end callbacks set the prefab
 * animator's turn flag. UpdateEnergy sends energy to the animator and writes a per-card label on
 * the portrait icon, touching only the animator parameters that were found when the prefab was
 * spawned.
 */
using BrisaTec.Util;
using System;
using System.Linq;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class PathObject : RelicObject, IBeginPlayPhaseHandler, IEndPlayPhaseHandler, IEndGameHandler
    {
        /// <summary>
        /// Spawned path prefab under PathTargetTransform; it stays null when spawning fails and is
        /// reset to null by destroyWorldObject.
        /// </summary>
        private GameObject worldObject;
        private Animator worldObjectAnimator;
        private GameObject specialEventObject;

        /// <summary>
        /// Parent for both spawned objects; Init checks that it is set before spawning.
        /// </summary>
        public Transform PathTargetTransform;
        public bool InstantiateInWorld;
        public BoxCollider Collider;

        /// <summary>
        /// Set at spawn time from the animator's declared parameters, so UpdatePhase and
        /// UpdateEnergy write only parameters that exist.
        /// </summary>
        private bool hasIsOwnerTurnParam;
        private bool hasEnergyParam;

        protected override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Queues spawning of the default path asset on the presentation. Only the player index is
        /// captured, and the player is fetched again when the step runs. Nothing is spawned unless
        /// that player's Path exists, a default path is configured and the Path has
        /// InstantiateInWorld set.
        /// </summary>
        public static void CreateDefault(Presentation presentation, SPlayer splayer)
        {
            if (!XDebug.Verify(presentation.IsActive))
            {
                return;
            }

            var playerIndex = splayer.Index;

            presentation.Sequence(splayer.Iid, 0f, () =>
            {
                var player = GameController.GetPlayer(playerIndex);
                if (XDebug.Verify(player.Path != null && MTSingleton<CardDatabase>.Instance.Relics.DefaultPath != null) && player.Path.InstantiateInWorld)
                {
                    player.Path.instanceWorldObject(player, MTSingleton<CardDatabase>.Instance.Relics.DefaultPath.guid);
                }
            });
        }

        private static readonly int ParamIsOwnerTurn = Animator.StringToHash("IsOwnerTurn");
        private static readonly int ParamEnergy = Animator.StringToHash("Energy");

        public override void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
        {
            base.Init(player, iid, card, tooltipTarget);

            // Clears objects left by an earlier Init, so initialising again doesn't leave a second
            // prefab in the scene.
            destroyWorldObject();

            if (InstantiateInWorld)
            {
                if (XDebug.Verify(Owner != null && PathTargetTransform != null))
                {
                    instanceWorldObject(Owner, card.CardGuid);

                    // instanceWorldObject leaves worldObject null when the card has no relic entry
                    // or its asset fails to load.
                    if (worldObject == null)
                    {
                        XDebug.LogWarning("Path card {0} missing world asset.", card.Name);
                    }
                }
            }

            if (XDebug.Verify(player != null && player.Portrait != null) && player.Portrait.PathIcon != null)
            {
                player.Portrait.PathIcon.InitTooltipCard(card);
            }
        }

        /// <summary>
        /// Picks the back or front asset depending on which side the player sits, loads it and
        /// parents the instance under PathTargetTransform. Special-event scenery is added only
        /// after the main prefab has been created.
        /// </summary>
        private void instanceWorldObject(Player player, GUID cardGuid)
        {
            destroyWorldObject();

            if (MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.TryGetValue(cardGuid, out var seasonData))
            {
                var assetPath = player.IsBackPlayer ? seasonData.assetback : seasonData.assetfront;
                var seasonPrefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(assetPath);

                if (seasonPrefab != null)
                {
                    worldObject = Instantiate(seasonPrefab, PathTargetTransform);
                    if (worldObject != null)
                    {
                        worldObjectAnimator = worldObject.GetComponentInChildren<Animator>();
                        if (worldObjectAnimator != null && worldObjectAnimator.parameterCount > 0)
                        {
                            // Each parameter's nameHash is compared with the precomputed hashes,
                            // so a match means the parameter has that exact name.
                            hasEnergyParam = worldObjectAnimator.parameters.Any(value => value.nameHash == ParamEnergy);
                            hasIsOwnerTurnParam = worldObjectAnimator.parameters.Any(value => value.nameHash == ParamIsOwnerTurn);
                        }
                        initSpecialEvents(player, cardGuid);
                    }
                }
            }
        }

        private void destroyWorldObject()
        {
            if (worldObject != null)
            {
                Destroy(worldObject);
                worldObject = null;
                worldObjectAnimator = null;
            }
            if (specialEventObject != null)
            {
                Destroy(specialEventObject);
                specialEventObject = null;
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Spawned objects hang under PathTargetTransform, which need not be under this object,
            // so they are destroyed explicitly.
            destroyWorldObject();
        }

        /// <summary>
        /// Writes the collider's footprint as an axis-aligned rectangle in the XZ plane at the
        /// transform's height, scaled by lossyScale, in the order (-x,-z), (-x,+z), (+x,+z),
        /// (+x,-z). Example: position (0,0,0), lossyScale (2,1,2) and size (1,1,1) give
        /// half-extents of 1, so corners[0] is (-1,0,-1) and corners[2] is (1,0,1). Returns false
        /// and leaves the array untouched if its length isn't 4 or Collider is unset.
        /// </summary>
        public bool GetGetWorldCorners(Vector3[] corners, Camera camera)
        {
            if (XDebug.Verify(corners != null) && XDebug.Verify(corners.Length == 4) &&
                Collider != null)
            {
                corners[0] = new Vector3(transform.position.x - transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z - transform.lossyScale.z * Collider.size.z * 0.5f);
                corners[1] = new Vector3(transform.position.x - transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z + transform.lossyScale.z * Collider.size.z * 0.5f);
                corners[2] = new Vector3(transform.position.x + transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z + transform.lossyScale.z * Collider.size.z * 0.5f);
                corners[3] = new Vector3(transform.position.x + transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z - transform.lossyScale.z * Collider.size.z * 0.5f);
                return true;
            }
            return false;
        }

        public void OnBeginPlayPhase(bool resume, SGame presentationSGame)
        {
            UpdatePhase();
        }

        public void OnEndPlayPhase()
        {
            UpdatePhase();
        }

        public void OnEndGame(int winnerIndex)
        {
            UpdatePhase();
        }

        private void UpdatePhase()
        {
            if (worldObjectAnimator != null && hasIsOwnerTurnParam)
            {
                // True only while the owner holds the turn and the game is running.
                var isOwnerTurn = Owner.IsCurrentTurn && GameController.Instance.SGame.IsGameOn;
                worldObjectAnimator.SetBool(ParamIsOwnerTurn, isOwnerTurn);
            }
        }

        private static readonly string[] TurnOfSeasonsLookup = new string[] { "F", "Sp", "Su", "F", "W" };

        public override void UpdateEnergy(int energy)
        {
            base.UpdateEnergy(energy);

            if (worldObjectAnimator != null && hasEnergyParam)
            {
                worldObjectAnimator.SetInteger(ParamEnergy, energy);
            }

            if (Controller != null && Controller.Portrait != null && Controller.Portrait.PathIcon != null)
            {
                if (XDebug.Verify(Controller.Portrait.PathIcon.Text != null))
                {
                    // The label depends on the path card's GUID. Some cards show the raw energy
                    // and two use the lookups below. The grouped cases leave the text unchanged,
                    // and any unlisted GUID logs an error.
                    switch (CardData.guid.value)
                    {
                        case 772182121413973265ul:
                            {
                                Controller.Portrait.PathIcon.Text.text = energy.ToString();
                                break;
                            }
                        case 831228504288151294ul: //Turn of Season
                            {
                                // Energy is clamped to 0–4 before indexing, so 7 reads as "W" and
                                // -2 reads as "F".
                                Controller.Portrait.PathIcon.Text.text = TurnOfSeasonsLookup[XMath.Clamp(energy, 0, 4)];
                                break;
                            }
                        case 744025280027763960ul:
                            {
                                // Even energy shows "N" and odd shows "D", so 4 gives "N" and 3
                                // gives "D". Negative odd values also give "D", because their
                                // remainder is -1.
                                Controller.Portrait.PathIcon.Text.text = (energy % 2 == 0) ? "N" : "D";
                                break;
                            }
                        case 283432959796209129ul:
                            {
                                Controller.Portrait.PathIcon.Text.text = energy.ToString();
                                break;
                            }
                        case 442063504234410832ul:
                        case 874803450809321704ul:
                        case 969589472071753652ul:
                        case 1022784975247314530ul:
                            {
                                break;
                            }
                        default:
                            {
                                XDebug.LogError($"Unrecognized path: {CardData.guid}");
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Returns without spawning if any of these is missing: a valid game, the setup data, an
        /// event (GUID.Invalid), an event record for the match type, an entry for this path card,
        /// or a non-empty asset name for the player's side.
        /// </summary>
        private void initSpecialEvents(Player player, GUID cardGuid)
        {
            if (!XDebug.Verify(GameController.IsGameValid))
            {
                return;
            }

            var gameSetup = GameController.Instance.GameSetup;
            var playerSetup = player.SetupData;

            if (!XDebug.Verify(gameSetup != null && playerSetup != null) ||
                gameSetup.SpecialEvent == GUID.Invalid)
            {
                return;
            }

            var specialEvent = WorldDatabase.SpecialEventsDatabase.GetByGuid(gameSetup.SpecialEvent, playerSetup.MatchType);
            if (specialEvent == null)
            {
                return;
            }

            var pathEvent = specialEvent.GetPathInfo(cardGuid);
            if (pathEvent == null)
            {
                return;
            }

            var path = player.IsFrontPlayer ? pathEvent.Front : pathEvent.Back;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var assetPath = "SpecialEvents/" + path;
            var prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(assetPath);
            if (XDebug.Verify(prefab != null))
            {
                // Event scenery is tracked apart from worldObject and removed with it by
                // destroyWorldObject.
                specialEventObject = Instantiate(prefab, PathTargetTransform);
                XDebug.Verify(specialEventObject != null);
            }
        }
    }
}

/*
 * Shows one player's power relic on the game board and turns pointer input into activating that
 * power. Init or CreateDefault loads a front or back prefab for the relic. Its Animator and a cost
 * label are then kept in step with whether the relic in the current SGame can activate any
 * ability. A click activates at once when no target is needed; otherwise a click or drag starts
 * targeting. The targeting callbacks check each target against the SGame, preview the action on
 * hover, and on release either perform it or reverse the ready animation. powerObject and animator
 * are set and cleared together.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class PowerObject : RelicObject, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IBeginPlayPhaseHandler, IEndPlayPhaseHandler
	{
		public TouchableGraphic touchable;

		public Transform Container;

		public RectTransform Cost;

		public bool HideIfEmpty;

		/// <summary>
		/// Prefab instance owned by this component; destroyPowerObject clears it and animator
		/// together, so animator is null whenever no prefab exists.
		/// </summary>
		private GameObject powerObject;

		private Animator animator;

		/// <summary>
		/// Pending long-press timer; pointer down starts it and pointer up stops it, so a short
		/// press never zooms the tooltip.
		/// </summary>
		private Coroutine tooltipLongClickCoroutine;

		/// <summary>
		/// Animator parameter IDs are hashed once; CanUse is a bool, the other three are triggers.
		/// </summary>
		private static readonly int AnimatorParamCanUse = Animator.StringToHash("CanUse");

		private static readonly int AnimatorParamThreatenUse = Animator.StringToHash("ThreatenUse");

		private static readonly int AnimatorParamUnthreatenUse = Animator.StringToHash("UnthreatenUse");

		private static readonly int AnimatorParamBeginUse = Animator.StringToHash("BeginUse");

		public RectTransform PointerHitRect => touchable?.rectTransform;

		/// <summary>
		/// False when there is no card or controller, or when the tutorial blocks casting.
		/// Otherwise true only if the controller may take normal turn actions and the relic entity
		/// in the current SGame can activate at least one ability.
		/// </summary>
		public bool CanActivate
		{
			get
			{
				bool result = false;
				if (Card == null || Controller == null)
				{
					return false;
				}
				if (!TutorialController.CanCast(Card))
				{
					return false;
				}
				if (GameController.CanPerformNormalTurnActions(Controller.Index))
				{
					SGame sGame = GameController.Instance.SGame;
					SRelic entity = sGame.GetEntity<SRelic>(base.Iid);
					result = entity != null && entity.CanActivateAnyAbilities(sGame);
				}
				return result;
			}
		}

		protected override void Start()
		{
			base.Start();
		}

		private void OnEnable()
		{
			UpdateActionIndicators();
		}

		public static void CreateDefault(Presentation presentation, SPlayer splayer)
		{
			if (!BrisaTec.XDebug.Verify(presentation.IsActive))
			{
				return;
			}
			int playerIndex = splayer.Index;
			// Captures the index rather than the Player, so the player is looked up only when the
			// sequenced step runs, with zero delay after earlier steps for this Iid.
			presentation.Sequence(splayer.Iid, 0f, delegate
			{
				Player player = GameController.GetPlayer(playerIndex);
				if (BrisaTec.XDebug.Verify(player.Power != null && MTSingleton<CardDatabase>.Instance.Relics.DefaultPower != null))
				{
					player.Power.instancePowerObject(player, MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid);
					player.Power.UpdateCost();
				}
			});
		}

		public override void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
		{
			// Base init runs first because instancePowerObject below reads Owner, and the old
			// prefab is removed before the new one is made.
			base.Init(player, iid, card, tooltipTarget);
			destroyPowerObject();
			if (BrisaTec.XDebug.Verify(Owner != null))
			{
				instancePowerObject(Owner, card.CardGuid);
			}
			UpdateCost();
		}

		private void instancePowerObject(Player player, BrisaTec.GUID cardGuid)
		{
			destroyPowerObject();
			if (MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.TryGetValue(cardGuid, out var value))
			{
				// Back-seat players get the back asset; the prefab goes under Container, or under
				// this transform when Container is null.
				string assetId = (player.IsBackPlayer ? value.assetback : value.assetfront);
				GameObject gameObject = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(assetId);
				if (gameObject != null)
				{
					powerObject = UnityEngine.Object.Instantiate(gameObject, Container ?? base.transform);
					if (powerObject != null)
					{
						animator = powerObject.GetComponent<Animator>();
					}
				}
			}
			else
			{
				BrisaTec.XDebug.LogWarning("Path card {0} missing world asset.", (Card != null) ? Card.Name : cardGuid.ToHexString());
			}
			// The default power, or an invalid guid, counts as empty; with HideIfEmpty the whole
			// object is deactivated, which also makes UpdateActionIndicators do nothing.
			if (cardGuid == BrisaTec.GUID.Invalid || cardGuid == MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid)
			{
				if (HideIfEmpty)
				{
					base.gameObject.SetActive(value: false);
				}
			}
		}

		private void destroyPowerObject()
		{
			if (powerObject != null)
			{
				UnityEngine.Object.Destroy(powerObject);
				powerObject = null;
				animator = null;
			}
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			destroyPowerObject();
		}

		public void OnBeginPlayPhase(bool resume, SGame spresentationSGamegame)
		{
			UpdateActionIndicators();
		}

		public void OnEndPlayPhase()
		{
			UpdateActionIndicators();
		}

		/// <summary>
		/// Only runs while active and enabled. It refreshes the cost, then sets CanUse only on the
		/// controller's turn after the turn has begun. When not usable, pending Threaten/Unthreaten
		/// triggers are cleared so a stale trigger cannot play later.
		/// </summary>
		public void UpdateActionIndicators()
		{
			if (base.isActiveAndEnabled)
			{
				UpdateCost();
				if (animator != null)
				{
					bool flag = false;
					SGame sGame = GameController.Instance.SGame;
					SRelic entity = sGame.GetEntity<SRelic>(base.Iid);
					if (Controller.IsCurrentTurn && GameController.IsGameValid && GameController.Instance.HasTurnBegun)
					{
						flag = entity != null && entity.CanActivateAnyAbilities(sGame);
					}
					if (flag)
					{
						animator.SetBool(AnimatorParamCanUse, value: true);
						Hints.OnPowerReady();
					}
					else
					{
						animator.ResetTrigger(AnimatorParamThreatenUse);
						animator.ResetTrigger(AnimatorParamUnthreatenUse);
						animator.SetBool(AnimatorParamCanUse, value: false);
					}
				}
			}
		}

		/// <summary>
		/// Base state changes re-evaluate the indicators, so the animator and cost follow action
		/// and free-activation updates.
		/// </summary>
		public override void UpdateHasAction(bool hasAction)
		{
			base.UpdateHasAction(hasAction);
			UpdateActionIndicators();
		}

		public override void UpdateFreeActivations(int freeActivations)
		{
			base.UpdateFreeActivations(freeActivations);
			UpdateActionIndicators();
		}

		public override void OnSelected(SelectionController controller)
		{
			ShowCardTooltip(show: true);
		}

		public override void OnUnselected(SelectionController controller)
		{
			ShowCardTooltip(show: false);
		}

		public void EnableRaycast(bool value)
		{
			if (BrisaTec.XDebug.Verify(touchable != null))
			{
				touchable.raycastTarget = value;
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (!GameController.IsGameValid || Controller == null || !BrisaTec.XDebug.Verify(Card != null))
			{
				return;
			}
			base.OnPointerEnter(eventData);
			if (Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
			{
				GlobalSingleton<AudioData>.Instance.GameplayButtonHover?.Play2D();
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (!GameController.IsGameValid || Controller == null || !BrisaTec.XDebug.Verify(Card != null))
			{
				return;
			}
			// The long-press timer starts for any button before the activation checks, so holding
			// still shows the tooltip when the power cannot be used.
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref tooltipLongClickCoroutine, ShowCardTooltipDelayed());
			if (eventData.button == PointerEventData.InputButton.Left && Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
			{
				GlobalSingleton<AudioData>.Instance.GameplayButtonClick?.Play2D();
			}
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref tooltipLongClickCoroutine);
		}

		private IEnumerator ShowCardTooltipDelayed()
		{
			yield return new WaitForSeconds(InputNormalizer.LongPressSeconds);
			// The game may have ended during the wait, so the zoom is skipped if no controller or
			// front player remains.
			if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
			{
				yield break;
			}
			if (CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting))
			{
				SelectionController.FrontPlayer.TrySelect(this);
				Zoom();
			}
		}

		public override void OnPointerClick(PointerEventData eventData)
		{
			if (!GameController.IsGameValid || Controller == null || !BrisaTec.XDebug.Verify(Card != null))
			{
				return;
			}
			switch (eventData.button)
			{
			case PointerEventData.InputButton.Left:
				// Only a usable left click acts; it hides the tooltip, then activates directly or
				// starts click targeting. Right click does nothing.
				if (Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
				{
					ShowCardTooltip(show: false);
					if (!Card.RequiresTargetSelection(Trigger.Activate))
					{
						Activate();
					}
					else
					{
						SceneSingleton<TargetingController>.Instance.StartTargeting(GameController.GetActiveController(this), this, TargetingStyle.Default, ignoreEntityPositioning: true, IsValidTarget, delegate(TargetingController.TargetingEndParams args)
						{
							OnEndTargeting(args.target);
						}, onEnterTargetFn, onExitTargetFn);
					}
				}
				break;
			case PointerEventData.InputButton.Right:
				break;
			}
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			if (!BrisaTec.XDebug.Verify(Controller != null && Card != null))
			{
				return;
			}
			// Drag targeting starts only when a target is needed; isLocalUIAction true skips
			// casting lines. The modal state set next is cleared in OnEndTargeting.
			if (Controller.IsUiEnabled && CanActivate && Card.RequiresTargetSelection(Trigger.Activate))
			{
				BeginActivateAbility(0.1f, null, isLocalUIAction: true);
				ModalStates.Instance.Set(ModalState.PowerActivateTargeting);
				SceneSingleton<TargetingController>.Instance.StartDragTargeting(GameController.GetActiveController(this), this, TargetingStyle.Default, ignoreEntityPositioning: true, IsValidTarget, delegate(TargetingController.TargetingEndParams args)
				{
					OnEndTargeting(args.target);
				}, onEnterTargetFn, onExitTargetFn);
			}
			else
			{
				// Clearing pointerDrag cancels the drag, so the event system sends no further drag
				// events to this object.
				eventData.pointerDrag = null;
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			// The drag session ends on the target released over, or is cancelled.
			SceneSingleton<TargetingController>.Instance.EndDragTargeting();
		}

		private bool IsValidTarget(IEntity target)
		{
			SGame sGame = GameController.Instance.SGame;
			// Sets ActingPlayer on the shared SGame to the owner before the trigger check. A
			// target is valid only if both entities exist and the relic's Activate trigger accepts
			// it.
			sGame.ActingPlayer = Owner.Index;
			SRelic entity = sGame.GetEntity<SRelic>(base.Iid);
			if (entity != null)
			{
				SEntity entity2 = sGame.GetEntity<SEntity>(target.Iid);
				if (entity2 != null)
				{
					return entity.IsTriggeredOnTarget(sGame, entity2.ISEntity, Trigger.Activate);
				}
			}
			return false;
		}

		private void onEnterTargetFn(IEntity target)
		{
			// Previews run only when the extended combat preview option is on.
			if (!GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview)
			{
				return;
			}
			SGame sGame = GameController.Instance.SGame;
			SRelic entity = sGame.GetEntity<SRelic>(base.Iid);
			if (!BrisaTec.XDebug.Verify(entity != null))
			{
				return;
			}
			// A target with no action target type is previewed as NullSEntity, so untargeted
			// activations still get a preview.
			ISEntity iSEntity = ((target.ActionTargetType == ActionTarget.None) ? NullSEntity.Instance : sGame.GetEntity(target.Iid));
			if (iSEntity != null)
			{
				sGame.ActingPlayer = entity.GetPlayerIdx(sGame);
				GameActionPreview gameActionPreview = new GameActionPreview(sGame, sGame.ActingPlayer, iSEntity.Lane, showAll: true);
				GameAction actionInfo = GameAction.BuildActivateAbility(entity, iSEntity.BuildActionTarget());
				gameActionPreview.SpecificOnly = false;
				string text = gameActionPreview.ApplyAction(PlayerIdx, actionInfo);
				// ApplyAction returns null on success; a non-null string is the error and is
				// logged as a warning instead of showing the preview.
				if (BrisaTec.XDebug.VerifyWarn(text == null, "Failed to preview activate power: {0}", text))
				{
					gameActionPreview.Show();
				}
			}
		}

		private void hidePreview()
		{
			// Removes every persistent effect whose key starts with "$preview_" as well as the
			// preview overlay.
			GameController.Instance.RemoveKeyedPersistentFx((string key) => key.StartsWith("$preview_"));
			GameActionPreview.Hide();
		}

		private void onExitTargetFn(IEntity target)
		{
			hidePreview();
		}

		private void OnEndTargeting(IEntity target)
		{
			hidePreview();
			ModalStates.Instance.Clear(ModalState.PowerActivateTargeting);
			// A null or NullEntity target means targeting was cancelled, so the ready animation is
			// reversed and casting arrows are removed.
			if (target != null && target != NullEntity.Instance)
			{
				Activate(target);
			}
			else
			{
				EndActivateAbility(0.1f);
			}
		}

		public void BeginActivateAbility(float animLength, IEnumerable<ISEntity> targets, bool isLocalUIAction)
		{
			if (animator != null)
			{
				animator.SetTrigger(AnimatorParamThreatenUse);
			}
			// Casting lines are drawn only for actions not started by local UI, and only when both
			// the game setting and the card data allow them.
			if (!isLocalUIAction && GameController.Instance.ShowCastingArrows && CardData.TargetingLine)
			{
				ShowTargetingLines(Owner, targets);
			}
		}

		public void EndActivateAbility(float animLength)
		{
			if (animator != null)
			{
				animator.SetTrigger(AnimatorParamUnthreatenUse);
			}
			SceneSingleton<TargetingController>.Instance.CancelCastingArrows(base.Iid);
		}

		private void Activate()
		{
			Activate(NullEntity.Instance);
		}

		private void Activate(IEntity target)
		{
			// CanActivate is checked again because state may have changed while targeting.
			if (BrisaTec.XDebug.Verify(Controller != null && Controller.IsUiEnabled && CanActivate))
			{
				SGame sGame = GameController.Instance.SGame;
				SRelic entity = sGame.GetEntity<SRelic>(base.Iid);
				if (entity == null)
				{
					return;
				}
				// NullEntity resolves to no SGame entity, giving ActionTarget.None, so this path
				// also serves untargeted activation.
				ISEntity entity2 = sGame.GetEntity(target.Iid);
				GameAction actionInfo = GameAction.BuildActivateAbility(entity, (entity2 != null) ? entity2.BuildActionTarget() : ActionTarget.None);
				GamePerformer.Instance.Perform(Controller, actionInfo);
				if (animator != null)
				{
					animator.SetTrigger(AnimatorParamBeginUse);
				}
				TutorialController.OnCastSpell(Controller, Card, (entity2 != null) ? new ISEntity[1] { entity2 } : null);
			}
		}

		/// <summary>
		/// Needs the Cost rect, a started game and the relic entity, and returns quietly otherwise.
		/// The label is shown only when activationCount is above zero.
		/// </summary>
		public void UpdateCost()
		{
			if (!(Cost != null))
			{
				return;
			}
			SGame sGame = GameController.Instance.SGame;
			if (sGame == null || !sGame.IsGameStarted)
			{
				return;
			}
			SRelic entity = sGame.GetEntity<SRelic>(base.Iid);
			if (entity == null)
			{
				return;
			}
			int num = entity.CastingCostClear(sGame, out var activationCount);
			if (activationCount > 0)
			{
				Cost.gameObject.SetActive(value: true);
				if (!sGame.IsFourPlayer && GameController.GetPlayer(entity.GetPlayerIdx(sGame)).IsBackPlayer)
				{
					// For back players outside four-player games the label's y is made positive,
					// e.g. -40 becomes 40.
					Cost.anchoredPosition = new Vector2(Cost.anchoredPosition.x, Mathf.Abs(Cost.anchoredPosition.y));
				}
				Text componentInChildren = Cost.GetComponentInChildren<Text>();
				if (BrisaTec.XDebug.Verify(componentInChildren != null))
				{
					// Any free activation shows the cost as 0; e.g. a cost of 2 with 1 free
					// activation shows "0".
					int num2 = ((entity.FreeActivations > 0) ? 0 : num);
					componentInChildren.text = $"{num2}";
				}
			}
			else
			{
				Cost.gameObject.SetActive(value: false);
			}
		}
	}
}

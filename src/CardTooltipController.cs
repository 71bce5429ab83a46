/*
 * Shows one hover tooltip card at a time near a target transform, either the caller's own card or
 * a temporary card built from card data, a game entity, or a copy of another card. Each public
 * entry point checks that the singleton exists and that tooltips are allowed, and skips the call
 * if the same behaviour already shows that card. It then records a Node in cur and either shows
 * the card at once or after a coroutine delay, and shows the card's secondary tooltip collection
 * after a second delay. When a temporary card is hidden or dropped, it goes into hiding. Update
 * moves it, once inactive, into a cache keyed by prefab type, and getOrCreateCard draws on that
 * cache. Every new show first hides whatever cur holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

public class CardTooltipController : SceneSingleton<CardTooltipController> {
	
	/// <summary>
	/// State of the single tooltip currently shown or pending. temp marks a card this controller
	/// created and must recycle through hiding; when temp is false the card belongs to the caller
	/// and is never cached.
	/// </summary>
	private class Node {
		public MonoBehaviour behaviour;
		public Transform target;
		public BaseCard card;
		/// <summary>
		/// Optional extra condition checked after each delay; null adds no condition.
		/// </summary>
		public Func<bool> stillShow;
		public bool reposition;
		/// <summary>
		/// When set, stillShow() fails as soon as ModalStates reports selection disabled. The
		/// immediate show path never sets it, so it stays false there.
		/// </summary>
		public bool checkModalStateSelectionDisabled;
		public bool temp;
	}
	
	/// <summary>
	/// Picks which prefab to instantiate and keys cardCache; None means the object is not a
	/// recognisable card and is never cached.
	/// </summary>
	enum CardPrefabType {
		None,
		Card,
		CardEx,
		PathCard,
		DepletionCard
	}
	
	public static Vector3 Offset { get { return GameDatabase.UiData.TooltipOffset; } }
	public float ShowCardDelay { get { return GameDatabase.UiData.TooltipDelay; } }
	public float ShowTooltipsDelay { get { return GameDatabase.UiData.SecondaryTooltipDelay; } }

	/// <summary>Get whether card tooltips are enabled per the current <see cref="TutorialController"/> state.</summary>
	public bool CardTooltipsEnabled { 
		get { 
			return TutorialController.AllowHoverTooltips();
		}
	} 

	/// <summary> If one card is displayed overlapping another card, this function and <see cref="BaseCard.CardZOffset"/> help make sure them minimize overlap </summary>
	public static float CameraZOffset { get { return Card.GetSelectionCameraPlaneOffset(); } }
	
	/// <summary>
	/// Both coroutine handles are kept so hide can stop a pending show; each coroutine clears its
	/// own field once its wait ends.
	/// </summary>
	private Coroutine showCardDelayedCoroutine;
	private Coroutine showTooltipsDelayedCoroutine;

	/// <summary>
	/// Null means no tooltip is shown or pending.
	/// </summary>
	private Node cur;

	/// <summary>
	/// Checked in order: path flag, then the depletion event matched by guid, then full art. For
	/// example, an Event whose guid equals DepletionCardData's guid yields DepletionCard even if it
	/// is full art; a non-full-art card otherwise yields Card.
	/// </summary>
	private static CardPrefabType getCardType(CardData cardData) {
		if (cardData.UsePathCard)
			return CardPrefabType.PathCard;
		
		if (cardData.type == CardType.Event &&
			MTSingleton<CardDatabase>.Instance.DepletionCardData != null &&
			cardData.guid == MTSingleton<CardDatabase>.Instance.DepletionCardData.guid)
			return CardPrefabType.DepletionCard;
		
		if (!cardData.IsFullArt)
			return CardPrefabType.Card;

		return CardPrefabType.CardEx;
	}
	
	/// <summary>
	/// Same classification as the CardData overload, but read from a live object's components;
	/// Update uses it to file a recycled object under the type getOrCreateCard will later ask for.
	/// A PathCard component wins, an object without a Card component gives None, and a Card missing
	/// its CardData falls back to Card.
	/// </summary>
	private static CardPrefabType getCardType(BaseCard baseCard) {
		if (!XDebug.Verify(baseCard != null)) return CardPrefabType.None; 

		var go = baseCard.gameObject;
		if (go.GetComponent<PathCard>() != null)
			return CardPrefabType.PathCard;
		
		if (go.GetComponent<Card>() != null) {
			if (!XDebug.Verify(baseCard.CardData != null)) 
				return CardPrefabType.Card;
			if (baseCard.CardData.type == CardType.Event 
				&& MTSingleton<CardDatabase>.Instance.DepletionCardData != null 
				&& baseCard.CardData.guid == MTSingleton<CardDatabase>.Instance.DepletionCardData.guid)
				return CardPrefabType.DepletionCard;
			if (!baseCard.CardData.IsFullArt)
				return CardPrefabType.Card;
			return CardPrefabType.CardEx;
		}
		
		return CardPrefabType.None;
	}
	
	/// <summary>
	/// Builds a fresh object for the type, initialised with IID.Invalid and -1 instead of a real id
	/// and owner; None or any other unhandled value logs a warning and returns null.
	/// </summary>
	private static BaseCard instantiateCard(CardPrefabType cardPrefabType) {
		switch (cardPrefabType) {
		case CardPrefabType.Card:
			var newCard = UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.card);
			newCard.Init(IID.Invalid, -1);
			return newCard;
		case CardPrefabType.CardEx:
			var newCardEx = UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CardEx);
			newCardEx.Init(IID.Invalid, -1);
			return newCardEx;
		case CardPrefabType.PathCard:
			var newPath = PathCard.Instantiate();
			newPath.Init(IID.Invalid, null, -1, CardFlags.None, false);
			return newPath;
		case CardPrefabType.DepletionCard:
			var newCardEvent = Card.Instantiate(MTSingleton<CardDatabase>.Instance.DepletionCardData);
			newCardEvent.Init(IID.Invalid, null, -1, CardFlags.None, false);
			return newCardEvent;
		default:
			XDebug.LogWarning("CardTooltipController.instantiateCard() unhandled CardPrefabType.");
			return null;
		}
	}
	
	/// <summary>
	/// Hidden temporary card objects per prefab type, filled by Update and taken front first by
	/// getOrCreateCard.
	/// </summary>
	Dictionary<CardPrefabType, List<GameObject>> cardCache = new Dictionary<CardPrefabType, List<GameObject>>();

	/// <summary>
	/// Reuses the first cached object of the matching type after calling Clear on it. A cached
	/// entry that has lost its BaseCard component is destroyed, and a null entry is simply dropped;
	/// both then fall through to instantiating a new card.
	/// </summary>
	private BaseCard getOrCreateCard(Transform parent, CardData cardData) {
		var cardType = getCardType(cardData);
		
		List<GameObject> cachedCards;
		if (cardCache.TryGetValue(cardType, out cachedCards) && cachedCards != null && cachedCards.Count > 0) {
			var card = cachedCards[0];
			cachedCards.RemoveAt(0);
			if (XDebug.Verify(card != null)) {
				var preexistingCard = card.GetComponent<BaseCard>();
				if (XDebug.Verify(preexistingCard != null)) {
					preexistingCard.Clear();
					return preexistingCard;
				} else {
					Destroy(card);
				}
			}
		}

		var newCard = instantiateCard(cardType);
		if (!XDebug.Verify(newCard != null))
			return null;
		
		return newCard;
	}
	
	/// <summary>
	/// Resets the local transform so the card starts exactly at the parent; showInternal may move
	/// it later when reposition is set.
	/// </summary>
	private static void setCardParent(BaseCard card, Transform parent) {
		if (!XDebug.Verify(card != null)) return;
		card.transform.SetParent(parent);
		card.transform.localPosition = Vector3.zero;
		card.transform.localRotation = Quaternion.identity;
		card.transform.localScale = Vector3.one;
	}
	
	/// <summary>
	/// While a game with an SGame is running, builds a new in-play SCard for playerIndex, reveals
	/// it to all players, and fires the InitCard script event so scenario scripts can adjust it. It
	/// then hands off to the entity overload. Without a game it applies the raw data. Either way
	/// the object ends inactive, which matters because Update treats an inactive object in hiding
	/// as ready to recycle.
	/// </summary>
	private static void setCardData(BaseCard baseCard, CardData cardData, int playerIndex) {
		if (!XDebug.Verify(baseCard != null && cardData != null)) return;
		if (GameController.IsGameValid) {
			var sgame = SceneSingleton<GameController>.Instance.SGame;
			if (sgame != null) { // <[Note]> If available, use SGame to create an imposter (card data, needs sentity) and then set it up with setCardData(baseCard, sentity);
				var scard = new SCard(sgame, cardData.guid, playerIndex, TargetZone.InPlay, CardFlags.None, false, false);
				if (scard != null) {
					scard.revealedStealth = scard.revealed = sgame.AllPlayersRevealedFlags; //<[AllPlayersRevealedFlag]>
					ScenarioScript.FireEvent(GameScriptContext.InitCard(sgame, scard, null));
					// <[Note]> We don't have to clear the sentity like we do for the display only card because we're using a brand new one here.
					setCardData(baseCard, scard);
					return;
				}
			}
		}
		
		// Fallback for when no game is running: plain data with the given owner, revealed only if
		// a GameController with an SGame exists.
		baseCard.SetOwnerIndex(playerIndex);
		baseCard.SetData(cardData);
		var card = baseCard as Card;
		if (card != null && SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.SGame != null) {
			// This reads GameController's SGame, so it only runs when a game controller instance
			// and its SGame exist.
			var rf = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags; //<[AllPlayersRevealedFlag]>
			card.SetReveal(rf, rf);
		}
		
		baseCard.SetDisplayOnly(null);
		baseCard.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show, true);
		baseCard.RebuildFaceImposter();

		baseCard.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// Copies identity, owner, flags, burn state, abilities and, for creatures, attack and health
	/// from the entity's SCard. It reads GameController's SGame without checking it, so it needs a
	/// running game. The object ends inactive.
	/// </summary>
	private static void setCardData(BaseCard baseCard, ISEntity sentity) {
		if (!XDebug.Verify(baseCard != null && sentity != null)) return;
		var sc = sentity.SCard;
		if (!XDebug.Verify(sc != null && sc.CardData != null)) return;

		baseCard.SetIid(sc.Iid);
		baseCard.SetOwnerIndex(sc.GetPlayerIdx(sc.SGame));
		baseCard.SetData(sc);
		baseCard.CardFlags = sc.Flags;
		
		var card = baseCard as Card;
		if (card != null) {
			var rf = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags; //<[AllPlayersRevealedFlag]>
			card.SetReveal(rf, rf, false, sentity, CardTracker.TrackedZone.NoChange);
			card.BurnState = sc.BurnState;
			// Only creatures carry extra stats here; every other target type keeps the values set
			// by SetData.
			switch(sentity.ActionTargetType) {
			case ActionTarget.Type.Creature:
				var sc2 = sentity as SCreature;
				if (XDebug.Verify(sc2 != null)) {
					card.Attack = sc2.UnclampedAttack;
					card.SetHealth(sc2.CurHealth, sc2.MaxHealth);
				}
				break;
			}
		}
			
		baseCard.OverwriteAbilities(sc);
		baseCard.Setup(sc);
		baseCard.SetDisplayOnly(sc);
		baseCard.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show, true);
		baseCard.RebuildFaceImposter();

		baseCard.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// Copies a displayed card into a tooltip card, with no entity behind it, so Setup and
	/// SetDisplayOnly receive null.
	/// </summary>
	private static void setCardData(BaseCard baseCard, BaseCard other) {
		if (!XDebug.Verify(baseCard != null && other != null)) return;
		if (!XDebug.Verify(other.CardData != null)) return;

		baseCard.SetIid(other.Iid);
		baseCard.SetOwnerIndex(other.Owner.Index);
		baseCard.SetData(other.CardData);
		baseCard.CardFlags = other.CardFlags;
		
		var card = baseCard as Card;
		if (card != null) {
			var rf = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags; //<[AllPlayersRevealedFlag]>
			card.SetReveal(rf, rf);
			var otherCard = other as Card;
			// BurnState is copied only when the source is also a Card.
			if (XDebug.Verify(otherCard != null))
				card.BurnState = otherCard.BurnState;
		}

		baseCard.OverwriteAbilities(other.Abilities.Clone());
		
		baseCard.Setup(null);
		baseCard.SetDisplayOnly(null);
		baseCard.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show, true);
		baseCard.RebuildFaceImposter();

		baseCard.gameObject.SetActive(false);
	}

	/// <summary>
	/// True when the same behaviour already holds this card. It matches by Iid when one is given,
	/// and otherwise by CardData reference. Because the data check runs even after an Iid mismatch,
	/// two instances with different Iids but the same CardData object still count as showing.
	/// </summary>
	private bool isShowing(MonoBehaviour behaviour, IID iid, CardData cardData) {
		if (cur == null || cur.behaviour != behaviour || cur.card == null) return false;
		if (iid != IID.Invalid && cur.card.Iid == iid) // Check for card equality before bothering to update the data
			return true;
		if (cur.card.CardData == cardData)
			return true;
		return false;
	}

	/// <summary>
	/// Shows the caller's own card immediately; temp is false, so the card is never recycled.
	/// </summary>
	public static void Show(
		MonoBehaviour behaviour,
		Transform target,
		BaseCard card,
		bool reposition = true) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && card != null)) return;
		if (!SceneSingleton<CardTooltipController>.Instance.CardTooltipsEnabled) return;
		if (SceneSingleton<CardTooltipController>.Instance.isShowing(behaviour, card.Iid, card.CardData))
			return;
			
		SceneSingleton<CardTooltipController>.Instance.show(behaviour, target, card, false, reposition);
	}
	
	/// <summary>
	/// Builds a temporary card from data and shows it immediately.
	/// </summary>
	public static void Show(
		MonoBehaviour behaviour, 
		Transform target, 
		CardData cardData,
		int playerIndex,
		bool reposition = true) {
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && cardData != null)) return;
		if (!SceneSingleton<CardTooltipController>.Instance.CardTooltipsEnabled) return;
		if (SceneSingleton<CardTooltipController>.Instance.isShowing(behaviour, IID.Invalid, cardData))
			return;
			
		var tempCard = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard(target, cardData);
		if (!XDebug.Verify(tempCard != null)) return;
		setCardParent(tempCard, target);
		setCardData(tempCard, cardData, playerIndex);
		
		SceneSingleton<CardTooltipController>.Instance.show(behaviour, target, tempCard, true, reposition);
	}
	
	/// <summary>
	/// With clone false, the caller's card itself is shown later and is not recycled. With clone
	/// true, a temporary copy is shown and later recycled.
	/// </summary>
	public static void ShowDelayed(
		MonoBehaviour behaviour,
		Transform target,
		BaseCard card,
		bool clone = false,
		Func<bool> stillShow = null,
		bool checkModalStateSelectionDisabled = true,
		bool reposition = true) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && card != null)) return;
		if (!SceneSingleton<CardTooltipController>.Instance.CardTooltipsEnabled) return;
		if (SceneSingleton<CardTooltipController>.Instance.isShowing(behaviour, card.Iid, card.CardData))
			return;

		if (clone) {
			var originalCard = card;
			card = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard(target, originalCard.CardData);
			if (!XDebug.Verify(card != null)) return;
			setCardParent(card, target);
			setCardData(card, originalCard);
		}
			
		SceneSingleton<CardTooltipController>.Instance.showDelayed(behaviour, target, card, clone, stillShow, checkModalStateSelectionDisabled, reposition);
	}
	
	public static void ShowDelayed(
		MonoBehaviour behaviour, 
		Transform target, 
		CardData cardData,
		int playerIndex,
		Func<bool> stillShow = null,
		bool checkModalStateSelectionDisabled = true,
		bool reposition = true) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && cardData != null)) return;
		if (!SceneSingleton<CardTooltipController>.Instance.CardTooltipsEnabled) return;
		if (SceneSingleton<CardTooltipController>.Instance.isShowing(behaviour, IID.Invalid, cardData))
			return;

		var tempCard = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard(target, cardData);
		if (!XDebug.Verify(tempCard != null)) return;
		setCardParent(tempCard, target);
		setCardData(tempCard, cardData, playerIndex);
		
		SceneSingleton<CardTooltipController>.Instance.showDelayed(behaviour, target, tempCard, true, stillShow, checkModalStateSelectionDisabled, reposition);
	}
	
	/// <summary>
	/// Entity tooltips are always temporary cards filled from the entity's SCard.
	/// </summary>
	public static void ShowDelayed(
		MonoBehaviour behaviour, 
		Transform target, 
		ISEntity sentity,
		Func<bool> stillShow = null,
		bool checkModalStateSelectionDisabled = true,
		bool reposition = true) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && sentity != null)) return;
		var sc = sentity.SCard;
		if (!XDebug.Verify(sc != null)) return;
		if (!SceneSingleton<CardTooltipController>.Instance.CardTooltipsEnabled) return;
		if (SceneSingleton<CardTooltipController>.Instance.isShowing(behaviour, sc.Iid, sc.CardData))
			return;
			
		var card = SceneSingleton<CardTooltipController>.Instance.getOrCreateCard(target, sc.CardData);
		if (!XDebug.Verify(card != null)) return;
		setCardParent(card, target);
		setCardData(card, sentity);
			
		SceneSingleton<CardTooltipController>.Instance.showDelayed(behaviour, target, card, true, stillShow, checkModalStateSelectionDisabled, reposition);
	}
	
	/// <summary>
	/// The UpdateCard overloads refill the current tooltip card in place, and only when behaviour
	/// matches cur; otherwise they do nothing.
	/// </summary>
	public static void UpdateCard(
		MonoBehaviour behaviour, 
		Transform target, 
		CardData cardData,
		int playerIndex) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && cardData != null)) return;
		SceneSingleton<CardTooltipController>.Instance.updateCard(
			behaviour, 
			target, 
			cardData,
			playerIndex);
	}
	
	public static void UpdateCard(
		MonoBehaviour behaviour, 
		Transform target, 
		ISEntity sentity) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && sentity != null)) return;
		SceneSingleton<CardTooltipController>.Instance.updateCard(
			behaviour, 
			target, 
			sentity);
	}
	
	public static void UpdateCard(
		MonoBehaviour behaviour, 
		Transform target, 
		BaseCard card) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && target != null && card != null)) return;
		SceneSingleton<CardTooltipController>.Instance.updateCard(
			behaviour, 
			target, 
			card);
	}
	
	/// <summary>
	/// Refreshes the text of the current card only if it still shows the given data and, when iid
	/// is valid, the same instance.
	/// </summary>
	public static void RefreshCardText(
		MonoBehaviour behaviour, 
		IID iid,
		CardData cardData) {
		
		if (!SceneSingleton<CardTooltipController>.IsInstantiated || !XDebug.Verify(behaviour != null && cardData != null)) return;
		SceneSingleton<CardTooltipController>.Instance.refreshCardText(
			behaviour, 
			iid,
			cardData);
	}

	private bool recursionGuard; // prevent infinite loop since VisualHistory.ShowCardTooltip automatically calls back to this class

	/// <summary>
	/// VisualHistory.HideTooltip can call back into this class, so the flag makes a nested call
	/// return at once; finally clears it even if HideTooltip throws.
	/// </summary>
	private void hideOthers() {
		if (recursionGuard) return;
		try {
			recursionGuard = true;
			
			// hide any visual history tooltips
			if (SceneSingleton<VisualHistory>.IsInstantiated)
				SceneSingleton<VisualHistory>.Instance.HideTooltip();
		} finally {
			recursionGuard = false;
		}
	}

	/// <summary>
	/// Hides the previous tooltip first, so a temporary predecessor is queued for recycling, then
	/// records the new Node and shows it without delay.
	/// </summary>
	private void show(MonoBehaviour behaviour, Transform target, BaseCard card, bool temp, bool reposition) {
		hideOthers();
		hideAll();
		cur = new Node();
		cur.behaviour = behaviour;
		cur.target = target;
		cur.reposition = reposition;
		cur.card = card;
		cur.temp = temp;
		showInternal();
	}
	
	private void showDelayed(
		MonoBehaviour behaviour,
		Transform target,
		BaseCard card,
		bool temp,
		Func<bool> stillShow = null,
		bool checkModalStateSelectionDisabled = true,
		bool reposition = true) {
		
		// The same behaviour already has a tooltip pending or shown, so the new card is not shown.
		// If it is a different temporary card it was just built for nothing and goes straight to
		// hiding.
		if (cur != null && cur.behaviour == behaviour) {
			if (temp && card != cur.card)
				hiding.Add(card);
			return; // Already showing
		}
		
		hideOthers();
		hideAll();
		cur = new Node();
		cur.behaviour = behaviour;
		cur.card = card;
		cur.temp = temp;
		cur.target = target;
		cur.stillShow = stillShow;
		cur.checkModalStateSelectionDisabled = checkModalStateSelectionDisabled;
		cur.reposition = reposition;
		// The card is not displayed until doShowCardDelayed finishes its wait.
		MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref showCardDelayedCoroutine, doShowCardDelayed());
	}

	private void updateCard(
		MonoBehaviour behaviour, 
		Transform target, 
		CardData cardData,
		int playerIndex) {
		
		// A missing card or game object means the current card is being destroyed, so the update
		// is skipped.
		if (cur == null || cur.behaviour != behaviour || !XDebug.Verify(cardData != null)) return;
		var card = cur.card;
		if (card == null || card.gameObject == null) return; // card is being destroyed
		setCardParent(card, target);
		setCardData(card, cardData, playerIndex);
	}
	
	private void updateCard(
		MonoBehaviour behaviour, 
		Transform target, 
		ISEntity sentity) {
		
		if (cur == null || cur.behaviour != behaviour || !XDebug.Verify(sentity != null)) return;
		var card = cur.card;
		if (card == null || card.gameObject == null) return; // card is being destroyed
		setCardParent(card, target);
		setCardData(card, sentity);
	}
	
	private void updateCard(
		MonoBehaviour behaviour, 
		Transform target, 
		BaseCard other) {
		
		if (cur == null || cur.behaviour != behaviour || !XDebug.Verify(other != null)) return;
		var card = cur.card;
		if (card == null || card.gameObject == null) return; // card is being destroyed
		setCardParent(card, target);
		setCardData(card, other);
	}
	
	private void refreshCardText(
		MonoBehaviour behaviour, 
		IID iid,
		CardData cardData) {
		
		if (cur == null || cur.behaviour != behaviour || !XDebug.Verify(cardData != null)) return;
		var card = cur.card;
		if (card == null || card.gameObject == null) return; // card is being destroyed
		// Both conditions must hold: same CardData reference and, when iid is valid, the same Iid.
		if (card.CardData != cardData || iid != IID.Invalid && card.Iid != iid) return;
		var card2 = card as Card;
		if (card2 != null)
			card2.RefreshCardText(null);
	}

	/// <summary>
	/// Also hides any CardTooltipCollection tooltips, which the instance-level hideAll does not
	/// touch.
	/// </summary>
	public static void HideAll() { 
		if (!SceneSingleton<CardTooltipController>.IsInstantiated) return;
		SceneSingleton<CardTooltipController>.Instance.hideAll();
		CardTooltipCollection.HideAll();
	}
	
	public static void Hide(MonoBehaviour behaviour, bool lerp = true) {
		if (!SceneSingleton<CardTooltipController>.IsInstantiated) return;
		SceneSingleton<CardTooltipController>.Instance.hide(behaviour, lerp);
	}

	/// <summary>
	/// Hides whatever tooltip cur holds, whichever behaviour owns it.
	/// </summary>
	private void hideAll(bool lerp = true) {
		hideOthers();
		if (cur != null)
			hide(cur.behaviour, lerp);
	}

	/// <summary>
	/// Only the behaviour that owns cur can hide it. Both coroutines are stopped so a pending show
	/// cannot fire afterwards. A temporary card is queued for recycling, and the card fades to 0
	/// unless it is zoom-locked. cur is cleared in every case.
	/// </summary>
	private void hide(MonoBehaviour behaviour, bool lerp) {
		if (cur == null || cur.behaviour != behaviour)
			return;
		MonoBehaviourUtil.SafeStopCoroutine(this, ref showCardDelayedCoroutine);
		MonoBehaviourUtil.SafeStopCoroutine(this, ref showTooltipsDelayedCoroutine);
		var card = cur.card;
		if (card != null) {
			if (cur.temp)
				hiding.Add(card);
			card.HideTooltipCollection(true);
			if (XDebug.VerifyWarn(!card.ZoomLocked))
				if (XDebug.VerifyWarn(card.gameObject != null))
					card.ShowCard(0f, lerp);
		}
		cur = null;
	}
	
	/// <summary>
	/// Walks hiding backwards so RemoveAt does not skip entries. Null entries are dropped. A card
	/// whose object is destroyed or inactive is removed, filed in cardCache under its type, and
	/// reparented under this controller. Active entries stay and are checked again next frame.
	/// </summary>
	private void Update() {
		for (int i = (hiding.Count - 1); i >= 0; --i) {
			var card = hiding[i];
			if (card == null) {
				hiding.RemoveAt(i);
				continue;
			}
			var go = card.gameObject;
			if (go == null || !go.activeSelf) {
				hiding.RemoveAt(i);
				var type = getCardType(card);
				// A None-typed card leaves hiding but is not cached.
				if (type != CardPrefabType.None) {
					List<GameObject> cachedCards;
					if (!cardCache.TryGetValue(type, out cachedCards)) {
						cachedCards = new List<GameObject>();
						cardCache.Add(type, cachedCards);
					}
					cachedCards.Add(card.gameObject);
					card.transform.SetParent(transform);
				}
			}
		}
	}
	
	/// <summary>
	/// Returns null when nothing is current or when the current card no longer exists in the scene.
	/// </summary>
	private BaseCard getCard() {
		if (cur == null) return null;
		var card = cur.card;
		if (card == null || !card.ExistsInScene<BaseCard>() || card.gameObject == null) return null;
		return card;
	}

	/// <summary>
	/// False when nothing is current, when a modal state disables selection (if that check is
	/// enabled), or when the caller's predicate says no.
	/// </summary>
	private bool stillShow() {
		if (cur == null) return false;
		if (cur.checkModalStateSelectionDisabled && ModalStates.Instance.IsSelectionDisabled()) return false; // Hide the tooltip as soon as a modal state is displayed - this effectively checks after coroutine yields
		if (cur.stillShow != null && !cur.stillShow()) return false;
		return true;
	}

	/// <summary>
	/// Waits ShowCardDelay, then shows the card only if stillShow() still passes. On failure, a
	/// temporary card is recycled and cur cleared, while a caller-owned card leaves cur set, so
	/// isShowing keeps reporting it until it is hidden.
	/// </summary>
	private IEnumerator doShowCardDelayed() {
		yield return new WaitForSeconds(ShowCardDelay);
		showCardDelayedCoroutine = null;
		var card = getCard();
		if (card == null || card.gameObject == null) yield break; // card is being destroyed
		if (!stillShow()) {
			if (cur.temp) {
				hiding.Add(card);
				cur = null;
			}
			yield break;
		}
		showInternal();
	}

	/// <summary>
	/// Skipped while the GameEnd modal is active and unsuppressed. With no target or no main
	/// camera, a temporary card is recycled but cur is kept. Otherwise the card is positioned if
	/// requested, shown at full proportion, and its secondary tooltips are scheduled.
	/// </summary>
	private void showInternal() {
		if (ModalStates.Instance.IsActiveAndUnsuppressed(ModalState.GameEnd))
			return;
		var card = getCard();
		if (card == null || card.gameObject == null) return; // card is being destroyed
		if (cur.target == null) {
			if (cur.temp)
				hiding.Add(card);
			return;
		}
		if (Camera.main == null) {
			if (cur.temp)
				hiding.Add(card);
			return;
		}
		
		if (cur.reposition) 
			getCardPosition(card, cur.target, out Vector3 outPosition, out Quaternion outRotation, out Vector3 outLocalScale);

		card.SetCastsShadows(false);
		card.UpdateFaceActive();
		card.ShowCard(1f, true);
		
		if (card.HasTooltipCollection) {
			card.HideTooltipCollection(false); // Just making sure we've cleared the templates to start
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref showTooltipsDelayedCoroutine, doShowTooltipsDelayed());
		}
	}

	/// <summary>
	/// Waits ShowTooltipsDelay, then shows the collection only if the card still exists and
	/// stillShow() passes.
	/// </summary>
	private IEnumerator doShowTooltipsDelayed() {
		yield return new WaitForSeconds(ShowTooltipsDelay);
		showTooltipsDelayedCoroutine = null;
		var card = getCard();
		if (card == null || !stillShow()) yield break; // card is being destroyed
		card.ShowTooltipCollection(card.IsZoomed, true);
	}

	/// <summary>
	/// Positions a card in its tooltip position.
	/// </summary>
	public static void GetCardPosition(BaseCard card, Transform target, out Vector3 position, out Quaternion rotation, out Vector3 localScale) {
		if (!SceneSingleton<CardTooltipController>.IsInstantiated) {
			position = Vector3.zero;
			localScale = Vector3.one;
			rotation = Quaternion.identity;
			return;
		}
		SceneSingleton<CardTooltipController>.Instance.getCardPosition(card, target, out position, out rotation, out localScale);
	}

	/// <summary>
	/// Projects the target onto the camera plane at CameraZOffset, faces the card along the
	/// camera's rotation, and lets CardPositioning place it at Offset with vertical nudging
	/// disabled. It returns the resulting transform values. Without a camera, card, data or target,
	/// it returns identity values and leaves the card untouched.
	/// </summary>
	private void getCardPosition(BaseCard card, Transform target, out Vector3 position, out Quaternion rotation, out Vector3 localScale) {
		var cam = Camera.main;
		if (cam == null || card == null || !card.ExistsInScene<BaseCard>() || card.CardData == null || target == null) {
			position = Vector3.zero;
			localScale = Vector3.one;
			rotation = Quaternion.identity;
			return;
		}

		// CameraZOffset is the distance from the camera plane at which the tooltip is placed.
		Vector3 targetPos = cam.ProjectToCameraPlane(target.position, CameraZOffset);
		
		// Reset scale before applying the transform offset or the relative rotations will be off
		card.transform.localScale = Vector3.one;
		card.transform.rotation = cam.transform.rotation;
		var cardData = card.CardData;
		var aparams = new CardPositioningParams { AllowNudgeY = false };
		card.TooltipPosition = CardPositioning.PositionCard(
			card.gameObject, 
			cardData,
			card.Abilities,
			card.Energy, 
			card.PlayerIdx, 
			false, 
			false, // Note: not a hidden card
			targetPos, 
			Offset, 
			new CardPosition(card), 
			card.Collider.size,
			card.HasOrAddCustomTooltips,
			aparams);
		
		position = card.transform.position;
		localScale = card.transform.localScale;
		rotation = card.transform.rotation;
	}

	/// <summary>
	/// True when the card's lerp proportion is not negative and its object is active.
	/// </summary>
	public static bool CardShown(BaseCard card) {
		return card.LerpToggleCard.ConversionProportion >= 0f && card.gameObject.activeSelf;
	}

	/// <summary>
	/// Also true while the card is the current one, including during the delay before it appears.
	/// </summary>
	public bool CardShownOrPendingShow(BaseCard card) {
		return 
			card.LerpToggleCard.ConversionProportion >= 0f && card.gameObject.activeSelf
			|| cur != null && cur.card == card;
	}

	public bool IsCurrentCard(BaseCard card) {
		return cur != null && cur.card == card;
	}

	/// <summary>
	/// Temporary cards waiting to become inactive before Update moves them into cardCache.
	/// </summary>
	private List<BaseCard> hiding = new List<BaseCard>();
}

}

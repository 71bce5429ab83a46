/*
 * Presents one card in the scene. It holds the card's data, owner, abilities and flags, and
 * mirrors them into an art material, a name label and a TextMeshPro rules box. It moves the card
 * through its states: hidden, in play, dragging, zooming, zoomed, alt-zoomed and unzooming. Init
 * or Clear reset identity, while SetData and Setup rebuild art through SetupArt and
 * RefreshArtMaterial and text through UpdateText, which feeds the static SetupText layout routine.
 * Zoom animates to the zoom target and leaves a placeholder in a hand; it also registers a
 * card-zoom modal state whose clearing leads back through the logical container to the unzoom
 * path. Fades run through the lerp toggle and an imposter texture, and every state change
 * re-evaluates the collider, the face object and the prestige text box.
 */
namespace BrisaTec.Ccg
{

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using TMPro;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using Moona;

public abstract class BaseCard : Entity, IEntity, ISelectableObject, IZoomableObject, IRefreshFraming, IRefreshText
{
	/// <summary>
	/// Point size written into the size tag that wraps flavor text in the TextMeshPro markup built
	/// by SetupText.
	/// </summary>
	static float flavorTextSize = 18f;

	/// <summary>
	/// Palette for standard cards; these values fill cardTextColors, which is handed to the markup
	/// converter for cards that are not full-art.
	/// </summary>
	public static Color textcolor = new Color32 (0, 0, 0, 255);
	public static Color keywordcolor = new Color32 (177, 70, 0, 255);
	public static Color textgray = new Color32 (0, 0, 0, 100);
	public static Color linkgray = new Color32 (88, 88, 88, 100);
	public static Color glyphsgray = new Color32 (192, 192, 192, 100);

	/// <summary>
	/// Brighter palette for full-art layouts (vanity, Power, Path and Brand cards), where text sits
	/// over artwork instead of a light text box.
	/// </summary>
	public static Color fullarttextcolor = new Color32 (232, 232, 232, 255);
	public static Color fullartkeywordcolor = new Color32 (238, 142, 0, 255);
	public static Color fullarttextgray = new Color32 (192, 192, 192, 221);
	public static Color fullartlinkgray = new Color32 (238, 120, 0, 221);
	public static Color fullartglyphsgray = new Color32 (192, 192, 192, 221);


	/// <summary>
	/// Both palette arrays list their colors in the same order, so a given position picks the
	/// matching color in either layout; keep the order aligned when adding entries.
	/// </summary>
	static Color[] cardTextColors = new Color[] {
		textcolor,
		keywordcolor,
		Color.white,
		textgray,
		linkgray,
		glyphsgray,
	};
	static Color[] fullartTextColors = new Color[] {
		fullarttextcolor,
		fullartkeywordcolor,
		Color.white,
		fullarttextgray,
		fullartlinkgray,
		fullartglyphsgray,
	};

	/// <summary>
	/// Cached once through Shader.PropertyToID so SetTextBoxAlpha, which runs every frame during a
	/// fade, avoids string lookups on the art material.
	/// </summary>
	public static readonly string ShaderKeywordEnableTextBoxBlend = "ENABLE_TEXTBOXBLEND";
	public static readonly int ShaderParamTextBoxBlend = Shader.PropertyToID("_TextBoxBlend");
	public static readonly int ShaderParamTextBoxTexture = Shader.PropertyToID("_TextBox");

	public Transform AnimationRoot;
	public BoxCollider Collider;
	/// <summary>
	/// Set by Init and SetIid, and made invalid by Clear and ClearIid; Desc and game lookups read
	/// it.
	/// </summary>
	protected IID iid;
	/// <summary>
	/// Framing GUID last chosen by SetupArt; while invalid, CurrentFraming falls back to the card
	/// data's own art.
	/// </summary>
	GUID _currentFraming;
	protected CardData data;
	public MeshRenderer backMesh;
	public GameObject Face;
	public MeshRenderer Blank;
	public MeshRenderer artMesh;
	public LerpToggleCard LerpToggleCard;
	public MeshRenderer FaceImposter;
	public TextMeshPro nameText;
	public TextMeshPro cardText;
	public TextMeshPro typeText;
	public ButtonSprite GalleryButton;
	public SpriteRenderer overflowEllipses;
    /// <summary>
    /// Rules text entries that did not fit the card text box, joined with newlines by SetupText;
    /// null when everything fit.
    /// </summary>
    public string OverflowCardText { get; set; }
	/// <summary>
	/// -1 after Clear; Owner returns null for any negative value instead of asking the game
	/// controller.
	/// </summary>
	protected int ownerIdx;
    SAbilities abilities;
	public abstract bool IsOwned {get;}
	public abstract bool IsSelectable(SelectionController controller);
    protected int energy;
	/// <summary>
	/// Built lazily through GetBuildCardTextData the first time getActivationContext or UpdateText
	/// needs it; Clear resets it to null.
	/// </summary>
	public IBuildCardTextData CardTextData;
    public abstract Vector3 CardSize { get; }
    public abstract float ArtInverseAspectRatio { get; }
	public abstract IBuildCardTextData GetBuildCardTextData();
	/// <summary>
	/// The logical container is where the card belongs in game terms; the visual container is where
	/// it is drawn. The two differ while the card is zoomed or shown inside a hint.
	/// </summary>
	protected ICardContainer logicalContainer;
	protected ICardContainer visualContainer;
	protected CardState state;
	protected CardFlags cardFlags = CardFlags.None;
	/// <summary>
	/// Together these remember the result of the last ShowTooltipCollection and which ability
	/// revision it was computed for; TriedToShowTooltipsButHadNone compares them with
	/// abilityChangedIndex.
	/// </summary>
	int tooltipsComputedForAbilityChangeIndex;
	bool computedHasTooltips;

	bool awakeCalled;
	/// <summary>
	/// Guarded by awakeCalled, so Init can call this on every reuse while HighlightSelector is
	/// fetched only once.
	/// </summary>
	protected void awake()
	{
		if (!awakeCalled) {
			awakeCalled = true;
			HighlightSelector = this.GetComponent<HighlightSelector> ();
		}
	}

	/// <summary>
	/// Captured on the first UpdateText while still zero, so shrinking a long name always starts
	/// from the original scale instead of compounding earlier shrinks.
	/// </summary>
	Vector3 defaultNameTextLocalScale;
	/// <summary>
	/// Per-renderer copy obtained through artMesh.material; cached so repeated reads do not create
	/// more copies, and destroyed when a new material is assigned or the card is destroyed.
	/// </summary>
	Material artMaterialInstance;
	/// <summary>
	/// A card counts as valid only when it exists, has data, and that data has a valid GUID; a
	/// cleared card fails all three.
	/// </summary>
	public static  bool IsValid(BaseCard card) {
		return (card != null) && (card.CardData != null) && (card.CardGuid != GUID.Invalid);
	}

	public override IEntity IEntity { get { return this; } }
	public IID Iid {
		get {
			return iid;
		}
	}
	/// <summary>
	/// Prefers the framing picked by SetupArt, then the data's base art, and returns GUID.Invalid
	/// when the card has no data at all.
	/// </summary>
	public GUID CurrentFraming {
		get {
			if (_currentFraming.IsValid) {
				return _currentFraming;
			}
			if (data != null) {
				return data.art;
			}
			return GUID.Invalid;
		}
	}
	/// <summary>
	/// ClearIid stores the outgoing iid here so the card's last identity can still be read after it
	/// is unregistered.
	/// </summary>
	public IID KnownIid { get; set; }
	public bool IsDestroyed {
		get;
		set;
	}
	/// <summary>
	/// Produces text such as "Name[iid]"; ToString and the placeholder's object name both build on
	/// it.
	/// </summary>
	public string Desc {
		get {
			return string.Format( "{0}[{1}]", this.Name, this.iid );
		}
	}
	public int PlayerIdx {
		get {
			return ownerIdx;
		}
	}
	public bool HasCard {
		get {
			return true;
		}
	}
	public BaseCard Card {
		get {
			return this;
		}
	}
	public GUID CardGuid {
		get {
			if (data == null) {
				return GUID.Invalid;
			}

			return data.guid;
		}
	}

	public CardData CardData {
		get {
			return data;
		}
	}

	/// <summary>
	/// Cards themselves occupy no lane, so this is fixed at -1.
	/// </summary>
	public int Lane {
		get {
			return -1;
		}
	}

	public SAbilities Abilities {
		get {
			return abilities;
		}
	}

	public ActionTarget.Type ActionTargetType {
		get { return ActionTarget.Type.Card; }
	}

	public ActionTarget BuildActionTarget() {
		return ActionTarget.BuildCard( this );
	}

	public MonoBehaviour ToMonoBehaviour() {
		return this;
	}
	public Transform Transform {
		get {
			return transform;
		}
	}

	public Placeholder Placeholder {
		get;
		private set;
	}

	public CardFlags CardFlags {
		get {
			return cardFlags;
		}
		set {
			cardFlags = value;
		}
	}
	// objects
	public MeshRenderer ArtMesh {
		get {
			return artMesh;
		}
	}
	public MeshRenderer BackMesh {
		get {
			return backMesh;
		}
	}
	public MeshRenderer Imposter {
		get {
			return FaceImposter;
		}
	}
	public LerpToggleCard LerpToggle {
		get {
			return LerpToggleCard;
		}
	}
	// data members
	public string Name {
		get {
			if (this.CardData == null) {
				return "";
			}

			return this.CardData.name;
		}
	}
	/// <summary>
	/// Reads CardData without a null check, so callers need data set first; Name, in contrast,
	/// returns an empty string on null data.
	/// </summary>
	public CardType CardType {
		get {
			return this.CardData.type;
		}
	}
	public int Energy {
		get {
			return energy;
		}
		set {
			energy = value;
		}
	}
	/// <summary>
	/// Resolves the player through the game controller on every read; a negative index, as after
	/// Clear, yields null.
	/// </summary>
	public Player Owner {
		get {
			if (ownerIdx < 0) {
				return null;
			} else {
				return GameController.GetPlayer (ownerIdx);
			}
		}
	}
	public int OwnerIndex {
		get {
			return ownerIdx;
		}
	}
	public HighlightSelector HighlightSelector {
		get;
		private set;
	}
    public ICardContainer LogicalContainer {
		get {
			return logicalContainer;
		}
	}
    public ICardContainer VisualContainer {
		get {
			return visualContainer;
		}
	}
    public bool InPlay {
		get {
			return state == CardState.InPlay;
		}
	}
    public bool Targeting {
		get {
			return state == CardState.Targeting;
		}
	}
    public bool Zooming {
		get {
			return state == CardState.Zooming;
		}
	}
    public bool Zoomed {
		get {
			return state == CardState.Zoomed;
		}
	}
    public bool Unzooming {
		get {
			return state == CardState.Unzooming;
		}
	}
    public bool AltZoomed {
		get {
			return state == CardState.AltZoomed;
		}
	}
    /// <summary>
    /// Counts zooming, zoomed and unzooming but not alt-zoomed, whereas ZoomLocked below counts
    /// alt-zoomed and excludes unzooming; pick the one matching the intent.
    /// </summary>
    public bool IsZoomed {
		get {
			return Zooming || Zoomed || Unzooming;
		}
	}
    /// <summary>
    /// While zoom-locked, SetContainerZoomAware moves only the logical container and leaves the
    /// card on the zoom target.
    /// </summary>
    public bool ZoomLocked {
		get {
			return (state == CardState.Zooming) || (state == CardState.Zoomed) || (state == CardState.AltZoomed);
		}
	}

    /// <summary>
    /// Recomputed from the current abilities against the card data on each read, so it reflects
    /// ability changes immediately.
    /// </summary>
    public CardEffectFlagSet CardEffectFlags
    {
        get
        {
            return Abilities.GetEffectFlags(CardData);
        }
    }

    /// <summary>
    /// Every bit in the argument must be present; for a combined flag set, a card having only one
    /// of the flags returns false.
    /// </summary>
    public bool HasEffectFlag(CardEffectFlagSet flag)
    {
        return (CardEffectFlags & flag) == flag;
    }

    public int GetCachedValue(CardEffect.EffectCache cacheIndex)
    {
        return Abilities.GetCachedValue(CardData, cacheIndex);
    }

    public HashSet<string> Tags
    {
        get
        {
            return Abilities.GetTags(CardData);
        }
    }

    /// <summary>
    /// Delegates the comparison to TagCollection using the tag set derived from current abilities.
    /// </summary>
    public bool HasTags(IEnumerable<string> tags)
    {
        return TagCollection.HasTags(Tags, tags);
    }

    public bool HasTooltipCollection
    {
        get
        {
            // Asks the tooltip collection whether this card would have tooltips, passing
            // HasOrAddCustomTooltips so subclasses can contribute their own.
            return gameObject != null && CardTooltipCollection.HasTooltips(gameObject, CardData, Abilities, energy, false, HasOrAddCustomTooltips);
        }
    }
    public bool IsTooltipCollectionShown
    {
        get
        {
            return gameObject != null && CardTooltipCollection.IsTooltipVisible(gameObject);
        }
    }
    /// <summary>
    /// True only when the last ShowTooltipCollection ran after the latest ability change and found
    /// nothing; OnAddOrRemoveAbilities bumps abilityChangedIndex, which turns this back to false.
    /// </summary>
    public bool TriedToShowTooltipsButHadNone
    {
        get
        {
            return tooltipsComputedForAbilityChangeIndex == abilityChangedIndex && !computedHasTooltips;
        }
    }
    /// <summary>
    /// Requires both an active object and the lerp toggle being on, so a card fading out after
    /// ShowCard(0) reports not shown.
    /// </summary>
    public bool IsCardShown
    {
        get
        {
            return gameObject.activeSelf && LerpToggle.IsOn;
        }
    }

    public bool IsPhantom {
		get {
			return 0 != (cardFlags & CardFlags.Phantom);
		}
	}

	public bool HasStealth {
		get {
			return HasEffectFlag(CardEffectFlag.Stealth);
		}
	}

	/// <summary>
	/// Base cards never hide identity; subclasses override this, and CardDataOrStealthCardData
	/// swaps in the stealth placeholder data when it is true.
	/// </summary>
	public virtual bool HasStealthAndIdentityHidden {
		get {
			return false;
		}
	}

	public virtual bool IsVisible {
		get {
			return true;
		}
	}

	public CardState State {
		get {
			return state;
		}
	}

	public CardTooltipPosition TooltipPosition { get; set; }

	/// <summary>
	/// Default defers to selection, zoom and tooltip rules in updatePrestigeTextEnabled; Hide and
	/// Show force the text box off or on.
	/// </summary>
	public enum PrestigeShowTextOption
	{
		Default,
		Hide,
		Show,
	}

	/// <summary>
	/// Action counts passed through UpdateText into SetupText for building the rules text; base
	/// cards report zero of each.
	/// </summary>
	protected virtual ushort StandardActions {
		get {
			return 0;
		}
	}

	protected virtual ushort MoveActions {
		get {
			return 0;
		}
	}

	public virtual bool IsFullArt {
		get {
			if (data == null)
				return false;
			return data.IsFullArt;
		}
	}

	/// <summary>
	/// When the identity is hidden, swaps in the database's stealth data, picking the vanity
	/// variant for vanity cards so the layout matches. Otherwise, or with no database instance, the
	/// real data is returned.
	/// </summary>
	public CardData CardDataOrStealthCardData {
		get {
			if (CardDatabase.IsInstantiated && HasStealthAndIdentityHidden) {
				if (!CardData.IsVanity) {
					return CardDatabase.Instance.StealthCreatureCardData;
				} else {
					return CardDatabase.Instance.StealthCreatureCardDataVanity;
				}
			} else {
				return CardData;
			}
		}
	}

	/// <summary>
	/// The getter creates the per-renderer copy on first read. The setter assigns the new shared
	/// material and destroys the cached copy, so the next read makes a fresh copy from the new
	/// material.
	/// </summary>
	public Material ArtMaterial {
		get {
			if (artMaterialInstance == null) {
				artMaterialInstance = artMesh.material;
			}
			return artMaterialInstance;
		}
		set {
            artMesh.sharedMaterial = value;

            GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
        }
	}

	#region Unity Methods
	/// <summary>
	/// isActiveAndEnabled changes on enable and disable, and updatePrestigeTextEnabled depends on
	/// it, so both hooks re-run it.
	/// </summary>
	protected virtual void OnEnable() {
	    this.updatePrestigeTextEnabled();
    }

    protected virtual void OnDisable() {
        this.updatePrestigeTextEnabled();
    }

    /// <summary>
    /// Marks the card destroyed, unhooks the lerp handler, and frees the art material copy and the
    /// imposter texture and material. If a game controller exists, it also releases any zoom and
    /// unregisters the entity.
    /// </summary>
    protected void onDestroy() {
		this.IsDestroyed = true;

		LerpToggle.OnLerpComplete -= onCardLerpComplete;

		GameObjectUtil.SafeDestroyMaterial( ref artMaterialInstance );

		// cleanup imposter image
		if ( Imposter != null && Imposter.material != null ) {
			// The texture goes first while the material still references it; the references are
			// then cleared so nothing points at destroyed objects.
			UnityEngine.Object.Destroy( Imposter.material.mainTexture );
			Imposter.material.mainTexture = null;
			UnityEngine.Object.Destroy( Imposter.material );
			Imposter.material = null;
		}

		// Unzoom only clears the card-zoom modal when CanBeUnzoomed holds; RemoveEntity then drops
		// the card from the controller's entity list.
		if ( SceneSingleton<GameController>.IsInstantiated ) {
			this.Unzoom();
			GameController.RemoveEntity( this.Iid );
		}
	}
	#endregion

	#region Public Methods
	/// <summary>
	/// Plays the fx with this card as both its source and its target.
	/// </summary>
	public FxRoot PlayFxFromPrefab(FxRoot fxPrefab) {
		// A null prefab yields null instead of failing, so callers can pass optional effect fields
		// directly.
		if (fxPrefab == null) {
			return null;
		}
		return FxRoot.PlayFromPrefab(fxPrefab, new FxParams(this, this));
	}

	public void SetOwnerIndex(int ownerIndex) {
		this.ownerIdx = ownerIndex;
	}

	/// <summary>
	/// Sets identity and data before registering with the game controller, then resets state and
	/// fades the card in instantly through initLerpToggle. It does not call Setup, so art and text
	/// come from a later SetData or Setup.
	/// </summary>
	public void Init(IID iid, CardData cardData, int ownerIndex, CardFlags flags, bool addToGame = true) {
        awake();
		this.iid = iid;
		this.data = cardData;
		this.ownerIdx = ownerIndex;
		this.cardFlags = flags;

		if ( addToGame ) {
			GameController.AddEntity( this );
		}

		// SetState only acts on a change, so a card already in None skips its collider and face
		// refresh here; initLerpToggle's ShowCard then refreshes the collider.
		this.SetState(CardState.None);
		this.initLerpToggle();
		refreshObjectName();

		// Face and destroyed flags are reset because Init can run again on an existing object
		// after Clear.
		IsFaceDisabled = false;
		IsDestroyed = false;
	}

	void refreshObjectName()
	{
	}

	public void SetIid( IID iid )
	{
		this.iid = iid;
		refreshObjectName();
	}

	/// <summary>
	/// Keeps the old identity in KnownIid before invalidating iid.
	/// </summary>
	public void ClearIid() {
		KnownIid = iid;
		iid = IID.Invalid;
		refreshObjectName();
	}

	/// <summary>
	/// Returns every per-card field to its empty value. abilityChangedIndex 1 against
	/// tooltipsComputedForAbilityChangeIndex 0 leaves TriedToShowTooltipsButHadNone false until
	/// tooltips are shown again.
	/// </summary>
	public virtual void Clear() {
		this.iid = IID.Invalid;
		this.data = null;
		this.ownerIdx = -1;
		this.abilities = new SAbilities();
		this.energy = 0;
		this.CardTextData = null;
		this.logicalContainer = null;
		this.visualContainer = null;
		this.state = CardState.None;
		this.cardFlags = CardFlags.None;
		this._currentFraming = GUID.Invalid;

		this.abilityChangedIndex = 1;
		this.tooltipsComputedForAbilityChangeIndex = 0;
		this.computedHasTooltips = false;
		this.highlightedAbilityIndex = -1;

		this.KnownIid = IID.Invalid;
	}

	/// <summary>
	/// Passing the same data reference does nothing, so this cannot force a rebuild; call Setup
	/// directly for that. Null data still runs Setup, which skips art and text but clears
	/// highlights.
	/// </summary>
	public void SetData(CardData cardData) {
		if (data != cardData) {
			data = cardData;
			Setup();
			if (cardData != null) {
				gameObject.name = ToString();
			}
		}
	}

	/// <summary>
	/// Ignored for a null entity or one without a card. The SCard goes on to Setup so art overrides
	/// and the activation context are evaluated for that specific entity.
	/// </summary>
	public void SetData(SCard scard) {
		if (scard != null && scard.HasCard && data != scard.CardData) {
			data = scard.CardData;
			Setup(scard);
			if (data != null) {
				gameObject.name = ToString();
			}
		}
	}
	#endregion

	#region Object Methods
	public override string ToString()
	{
		return string.Format("Card ({0})", this.Desc);
	}

	#endregion
	#region Event Handlers

	/// <summary>
	/// The selection highlight appears only for the front player's controller. Both containers are
	/// told, but the visual one only when it differs, so a container never receives the same select
	/// twice.
	/// </summary>
	public void OnSelected( SelectionController controller ) {
        if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
            return;

        if (controller == SelectionController.FrontPlayer) {
			HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
		}
		if (this.LogicalContainer != null) {
			this.LogicalContainer.Select(this, controller);
		}
        if (this.VisualContainer != null && this.VisualContainer != this.LogicalContainer) {
            this.VisualContainer.Select(this, controller);
        }

        updatePrestigeTextEnabled();
	}

	/// <summary>
	/// Prestige text is refreshed before the alt-zoom early return, so even an alt-zoomed card
	/// re-evaluates its text box; the alt-zoomed card otherwise keeps its highlight and container
	/// selection.
	/// </summary>
	public void OnUnselected( SelectionController controller ) {
        updatePrestigeTextEnabled();

        if (AltZoomed)
			return;

		if( controller == SelectionController.FrontPlayer ) {
			HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
			if (this.IsZoomed) {
				// Clearing the modal runs the callback registered in Zoom, which sends the card
				// back through its logical container.
				ModalStates.Instance.Clear (ModalState.CardZoom);
			}
			HideTooltipCollection ();
		}
		if (this.LogicalContainer != null) {
			this.LogicalContainer.Unselect(this, controller);
		}
        if (this.VisualContainer != null && this.VisualContainer != this.LogicalContainer) {
            this.VisualContainer.Unselect(this, controller);
        }

    }

	public bool IsPointerInside() {
		return GetRaycastResult().isValid;
	}

    public RaycastResult GetRaycastResult()
    {
        // List.Find returns a default RaycastResult when nothing under the pointer hit this
        // collider, and that default's isValid is false, which IsPointerInside relies on.
        return FramePointerData.Current.GetRaycastResults().Find( raycastResult => raycastResult.gameObject == Collider.gameObject );
    }

    /// <summary>
    /// Determines if we are in a state that we can zoom.
    /// Currently restricted to zoom when no card zoom is active
    /// </summary>
    /// <returns></returns>
    public virtual bool CanBeZoomed()
    {
        // Only one card zoom can be active at a time, tracked through the CardZoom modal state.
        return !ModalStates.Instance.IsActive(ModalState.CardZoom);
    }

    /// <summary>
    /// Determines if we are in a state where we can unzoom.
    /// Currently restricted from unzooming when the gallery is enabled
    /// </summary>
    /// <returns></returns>
    public virtual bool CanBeUnzoomed()
    {
        // Blocked while the gallery modal is active, so a card opened in the gallery stays zoomed.
        return (this.Zoomed || this.Zooming || this.AltZoomed) && !ModalStates.Instance.IsActive(ModalState.Gallery);
    }

    /// <summary>
    /// Zoom this card to the front player's gaze point. Hints may or may not appear as HintCards depending on the situation.
    /// </summary>
    public void Zoom() {
        // A hint zoom needs a live game controller with hints, permission from ZoomHint, and a
        // hint available for this card; any missing piece falls back to a normal zoom with
        // tooltips allowed.
        bool hintZoom = SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.Hints != null && ZoomHint.AllowZoomHint() && SceneSingleton<GameController>.Instance.Hints.ZoomHintAvailable(this);
		Zoom(hintZoom, true);
	}

    /// <summary>
    /// Zoom this card to the front player's gaze point.
    /// Card will appear as a HintCard if 'hintZoom' is true.
    /// </summary>
    /// <param name="hintZoom"></param>
    /// <param name="allowTooltips"></param>
    public void Zoom(bool hintZoom, bool allowTooltips = true) {
        if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
            return;

        if (!XDebug.Verify(gameObject != null))
            return;

        // Selecting first lets the highlight and the containers react before the card leaves its
        // slot.
        SelectionController.FrontPlayer.TrySelect(this);
		// Any running path is cancelled because the zoom path below is created with
		// DisallowAppend.
		AnimPath.Cancel(gameObject);
		HideTooltipCollection (false);

		ShowCard(1,true);

        // card we're swapping out
        ICardContainer other = this.VisualContainer != null ? this.VisualContainer : this.LogicalContainer;
		// Read before SetVisualContainer or the zoom target can reparent the card, because the
		// placeholder must take this exact slot.
		int placeholderPos = transform.GetSiblingIndex();

        // start zooming card, on completion, reroute to target zoom and make a placeholder for our container
        Vector3 startPos, targetScale;
        Quaternion startRot;
        if (hintZoom) {
            var hint = SceneSingleton<GameController>.Instance.Hints.LoadZoomHint();
            // note that we're swapping the other card with the hint intentionally; in all cases when
            // we're zooming one card over another, we want it to take the other's place, and when the player
            // grabs it, or when it is removed from it's container, it already does this automatically.
			this.SetVisualContainer(hint, 0);
			// The hint now owns the card visually and supplies the pose to animate to.
			hint.GetCardPosition(this, out startPos, out startRot, out targetScale);
        } else {
			// The zoom target supplies the end pose for a normal zoom.
			GameController.ZoomTarget.SetMain(this);
            GameController.ZoomTarget.GetMainCardPosition(out startPos, out startRot, out targetScale);
        }

		// A single node animates from the current pose to the target over the configured zoom
		// time.
		var path = new AnimPath.Node[] { new AnimPath.Node( startPos, startRot, targetScale, GameDatabase.UiData.ZoomTime ) };
        // Tooltips are never shown on a hint zoom, even when allowTooltips is true.
        Action action = delegate() {
            goZoom(hintZoom, !hintZoom && allowTooltips);
        };
        // The CallFinish flags make goZoom run however the path ends (destroyed, disabled,
        // cancelled or appended), so the state still reaches Zoomed unless the game is inactive.
        AnimPath.Animate(gameObject, path, action,
            AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel
            | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable
            | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
		// Zooming before the placeholder: its hand adjustment skips a zoom-locked card.
		SetState(CardState.Zooming);
		// Only hands get a placeholder; other containers just lose the card visually until it
		// returns.
		if( other is BaseHand ) {
			// if errors are getting thrown, it's likely because this other
			// is non-null, but not the visual container
			CreatePlaceholder( other, placeholderPos );
        }

		// The clear callback is the single route back from a zoom: Unzoom(), OnUnselected and
		// click-to-clear all end up here, which hands the card to its logical container.
		ModalStates.Instance.Set(ModalState.CardZoom, this, () => {
			if(LogicalContainer != null) {
                LogicalContainer.Unzoom( this );
            }
        });
		// A click anywhere puts the card away (a zoom hint's tips turn this off while they are up).
		ModalStates.Instance.EnableClickToClear(ModalState.CardZoom);

		// Raised above the overlay so the zoomed card draws over the board UI; SetLayer leaves the
		// back mesh alone.
		SetLayer(Layers.AboveOverlay);

		GlobalSingleton<AudioData>.Instance.GameplayCardZoom?.Play2D();
	}

	/// <summary>
	/// Runs when the zoom path finishes. It does nothing once the game is inactive, so a path
	/// finishing during teardown does not reach Zoomed.
	/// </summary>
	protected virtual void goZoom(bool hintZoom, bool allowTooltips) {
		if (!GameController.IsActive) {
			return;
		}

        SetState(CardState.Zoomed);
        SetCastsShadows(false);
        zoomEnableDetail(allowTooltips);

        if (hintZoom && SceneSingleton<GameController>.IsInstantiated) {
            SceneSingleton<GameController>.Instance.Hints.OnZoom();
        }
    }

    /// <summary>
    /// Unzoom this card if it can be unzoomed. <see cref="CanBeUnzoomed"/>
    /// </summary>
	public virtual void Unzoom() {
        // Only clears the modal state; the animation back happens through the callback registered
        // in Zoom, not here.
        if (this.CanBeUnzoomed()) {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }
    }

    /// <summary>
    /// Unzooms this card and triggers the next state
    /// </summary>
    /// <param name="state">State to set after unzooming</param>
    /// <param name="endFn">Action to fire at the end of unzooming sequence</param>
    public void Unzoom(CardState state, int layer, bool hideCardDuringUnzoom, Action endFn = null) {
        // Wraps endFn so the requested state, shadow setting and placeholder removal apply only
        // after the return animation completes, with endFn running last.
        this.Unzoom(layer, hideCardDuringUnzoom, () => {
            SetState(state);
            SetCastsShadows(false);
            DestroyPlaceholder();
            if (endFn != null) {
                endFn();
            }
        });

        GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom?.Play2D();
    }

    /// <summary>
    /// Unzooms this card and triggers the supplied endfunction.
    /// This should only be used directly by the ZoomTarget and subclasses who do not have access to the backing cardstate - Others should use Unzoom(CardState,int,bool,Action)
    /// </summary>
    /// <param name="endFn"></param>
    public virtual void Unzoom(int layer, bool hideCardDuringUnzoom, Action endFn) {
        // Sets Unzooming before notifying the zoom target and hiding detail, so state checks
        // during those calls already see the card leaving.
        if (!XDebug.Verify(gameObject != null))
            return;

        AnimPath.Cancel(gameObject);
        SetState(CardState.Unzooming);

        GameController.ZoomTarget.OnUnzoom(this);
        this.zoomDisableDetail();
        SetLayer(layer);

        //if we have a placeholder around still, just destroy it
        DestroyPlaceholder();

        // Returns false to stop here; the base version moves the card back into its logical
        // container first, so the next lookup targets that container.
        if (!this.handleUnzoomSpecialCases(false, ref hideCardDuringUnzoom))
            return;

        // animate back to container
        Vector3 pos, cardScale;
        Quaternion rot;
        // Needs a visual container at this point; in the base flow handleUnzoomSpecialCases has
        // just set it to the logical container.
        VisualContainer.GetCardPosition(this, out pos, out rot, out cardScale);
        AnimPath.Animate(gameObject, pos, rot, GameDatabase.UiData.UnzoomTime, endFn);
		// When requested, the fade-out runs alongside the move, and reaching zero alpha
		// deactivates the card in onCardLerpComplete.
		if (hideCardDuringUnzoom) {
        	ShowCard(0,true);
		}
		GameController.ZoomTarget.Unzoom ();
        GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom?.Play2D();
    }

    /// <summary>
    /// Perform the zoom-animation without changing CardState, and without applying the DefaultAltZoomLocation or moving to the ZoomTarget
    /// </summary>
    public void AltZoom() {
        // Activates the card and registers it as the zoom target's alternate before setupAltZoom
        // sets the state and pose.
        this.SetActive(true);
        this.SetCastsShadows(false);
        GameController.ZoomTarget.SetAlt(this);
        GameController.ZoomTarget.EnableClick(true);

        this.setupAltZoom();
    }

	/// <summary>
	/// The base implementation always returns true. For a normal unzoom it needs a non-null
	/// LogicalContainer, whose index for this card becomes the visual slot.
	/// </summary>
	protected virtual bool handleUnzoomSpecialCases(bool altUnzoom, ref bool hideCardDuringUnzoom) {
        XDebug.Log("handleUnzoomSpecialCases: {0}", this);
        
		if (!altUnzoom) { //alt unzooms don't hand off the card they only take it over
			SetVisualContainer( LogicalContainer, LogicalContainer.LogicalIndex( this ) );
		}
        
		return true;
	}

    /// <summary>
    /// This is a function called by the ZoomTarget when the player requests an Unzoom of the main card.
    /// </summary>
    public void OnZoomTargetUnzoom()
    {
        // Does nothing when the card has no logical container; otherwise it restores the visual
        // slot before asking the container to unzoom.
        if (this.LogicalContainer != null)
        {
            this.SetVisualContainer(this.LogicalContainer, this.LogicalContainer.LogicalIndex(this));
            this.LogicalContainer.Unzoom(this);
        }
    }

    /// <summary>
    /// Promotes an alt-zoomed card to the main zoom, leaving a placeholder at index 0 of its
    /// logical container and snapping to its visual container's pose.
    /// </summary>
    public void SwapToMainZoom() {
		SetState(CardState.Zoomed);

		// switch over to placeholder
		CreatePlaceholder(LogicalContainer, 0);
		setPositionToVisualContainer();
        zoomEnableDetail(true);
    }

    /// <summary>
    /// Drops the placeholder of the main zoom before switching to the alternate layout.
    /// </summary>
    public void SwapToAltZoom() {
        DestroyPlaceholder();

        this.setupAltZoom();
    }

    /// <summary>
    /// Alt zoom hides the gallery button and tooltips and snaps straight into the visual
    /// container's pose with full alpha, without an animation.
    /// </summary>
    void setupAltZoom()
    {
        if (!XDebug.Verify(gameObject != null))
            return;

        SetState(CardState.AltZoomed);
        SetLayer(Layers.AboveOverlay);

        this.zoomDisableDetail();
        setPositionToVisualContainer();
        ShowCard(1, true);
    }

    /// <summary>
    /// The gallery button is hidden for cards whose data uses a path card; on a zoom it is
    /// otherwise shown.
    /// </summary>
    protected virtual void zoomEnableDetail(bool showTooltips = true)
    {
        if (GalleryButton != null)
        {
            var show = !this.CardData.UsePathCard;
            MonoBehaviourUtil.SetGameObjectActive(GalleryButton, show);
        }

        if (showTooltips)
        {
            ShowTooltipCollection(true, false);
        } else
        {
            HideTooltipCollection();
        }
    }

    protected virtual void zoomDisableDetail()
    {
        if (GalleryButton != null)
        {
            MonoBehaviourUtil.SetGameObjectActive(GalleryButton, false);
        }

        HideTooltipCollection();
    }

    /// <summary>
    /// Only the back mesh changes its shadow mode; TwoSided lets the thin card cast from either
    /// side.
    /// </summary>
    public void SetCastsShadows( bool castShadows ) {
		BackMesh.shadowCastingMode = castShadows ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;
	}

	/// <summary>
	/// Repeating the current state does nothing. On a real change the collider, face visibility and
	/// prestige text are re-evaluated, since all three depend on state.
	/// </summary>
	public virtual void SetState(CardState newState) {
		if( state != newState ) {
			if( XDebug.Verify(gameObject != null) ) {
				state = newState;
				updateColliderActive();
                UpdateFaceActive();
                updatePrestigeTextEnabled();
			}
		}
	}

	/// <summary>
	/// Snaps to in-play without shadows and starts a fade to zero alpha, which deactivates the card
	/// once it completes.
	/// </summary>
	public virtual void GoIdleInPlay() {
		this.SetState(CardState.InPlay);
		this.SetCastsShadows(false);
		this.ShowCard(0,true);

		this.DestroyPlaceholder();
	}

	public void SetActive( bool active ) {
		this.gameObject.SetActive( active );
	}

	/// <summary>
	/// Only deactivation can cancel animation; activation never touches running paths.
	/// </summary>
	public void SetActive( bool active, bool cancelAnimation ) {
		if( active == false && cancelAnimation ) {
			AnimPath.Cancel(this.gameObject);
		}
		this.SetActive( active );
	}

	public void SetPosition ( Vector3 newPosition ) {
		this.transform.position = newPosition;
	}

	/// <summary>
	/// Snaps position, rotation and scale to the slot the visual container reports, and does
	/// nothing without a visual container.
	/// </summary>
	protected void setPositionToVisualContainer() {
		if( VisualContainer != null ) {
            Vector3 startPos, scale;
            Quaternion startRot;
			VisualContainer.GetCardPosition(this, out startPos, out startRot, out scale);
			SetPosition(startPos);
			transform.rotation = startRot;
			transform.localScale = scale;

		}
	}

	PrestigeShowTextOption prestigeShowTextOption;
	/// <summary>
	/// Stores the option used by the Default branch of updatePrestigeTextEnabled; immediate skips
	/// the fade.
	/// </summary>
	public void SetPrestigeShowText(PrestigeShowTextOption value, bool immediate = true) {
		prestigeShowTextOption = value;
		updatePrestigeTextEnabled(immediate);
	}

	/// <summary>
	/// DisplayOnly is one of the states that turn the collider off, so the card cannot be picked.
	/// </summary>
	public virtual void SetDisplayOnly(ISEntity entity = null) {
		SetLayer(Layers.AboveOverlay);
		SetCastsShadows(false);

		SetState(CardState.DisplayOnly);
	}

	/// <summary>
	/// Recursive layer change; the callback returns false for the back mesh, so that object keeps
	/// its layer.
	/// </summary>
	public void SetLayer( int layer ) {
		CcgUtil.SetLayerRecursively( this.gameObject, layer, (GameObject obj, int newLayer) => {
			// don't update the back mesh
			if( BackMesh != null && obj.GetComponent<MeshRenderer>() == BackMesh ) {
				return false;
			}			
			obj.layer = newLayer;
			return true;
		} );
	}

	/// <summary>
	/// Detaches the visual container first, then the logical one, so each old container receives
	/// its remove call before the card is added logically and then visually to the new container.
	/// </summary>
	public void SetContainer(ICardContainer container, int index = 0) {
		SetVisualContainer( null, 0 );
		SetLogicalContainer( null );
		SetLogicalContainer( container );
		SetVisualContainer( container, index );
	}

    /// <summary>
    /// Returns true when only the logical move happened because the card is zoom-locked; the visual
    /// slot catches up when the unzoom hands the card back to its logical container.
    /// </summary>
    public bool SetContainerZoomAware(ICardContainer container, int index = 0) {
		if (ZoomLocked) {
            SetLogicalContainer( container );
			return true;
		} else {
	        SetContainer(container, index);
			return false;
		}
    }

	/// <summary>
	/// Assigning the same container still removes and re-adds the card, so containers see a remove
	/// and add pair.
	/// </summary>
	public void SetLogicalContainer( ICardContainer container ) {
		if( LogicalContainer != null ) {
			LogicalContainer.RemoveLogical( this );
		}

		this.logicalContainer = container;

		if( LogicalContainer != null ) {
			LogicalContainer.AddLogical( this );
		}
	}

	/// <summary>
	/// Skipped only when both container and index already match. For example, a card at index 2 in
	/// a hand moved to index 0 of the same hand is removed and re-added at 0.
	/// </summary>
	public void SetVisualContainer(ICardContainer container, int index = 0) {
		if (VisualContainer == container && (container == null || container.VisualIndex(this) == index))
			return;

		if( VisualContainer != null ) {
			VisualContainer.RemoveVisual( this );
		}

		this.visualContainer = container;

		if( VisualContainer != null ) {
			VisualContainer.AddVisual( this, index );
		}
	}

	/// <summary>
	/// Uses the stealth substitute data when identity is hidden, so art and text never show the
	/// real card. Highlights and the gallery button reset even when there is no data.
	/// </summary>
	public virtual void Setup( ISEntity entity = null ) {

		CardData data = CardDataOrStealthCardData;

		if (data != null) {
            SetupArt(data, entity);

            this.UpdateText(entity);

			// Set Card Text Visibility
			if (data.IsVanity || data.IsEvent) {
				// prestige cards are hidden by default
				updatePrestigeTextEnabled(true);
			} else {
			    if(data != null && data.type == CardType.Wild) {
			        ShowCardText(false, true);
                }
                else {
                    ShowCardText(true, true);
                }
			}

            // A live imposter holds a snapshot of the old face, so it is re-rendered after art and
            // text change.
            RebuildFaceImposter ();
        }

        HighlightSelector.ClearFlags();

        if (GalleryButton != null)
        {
            MonoBehaviourUtil.SetGameObjectActive(GalleryButton, false);
        }
	}

    /// <summary>
    /// Starts from the data's base art. An art override is evaluated only in a valid game and then
    /// mapped through the card database, and an invalid result keeps the base art. The material is
    /// rebuilt only when the framing changed or force is set.
    /// </summary>
    protected virtual void SetupArt(CardData carddata, ISEntity entity = null, bool force = false) {
        if( XDebug.Verify( ArtMesh != null ) ) {
            GUID framing = carddata.art;
            if(carddata.artOverride != null && GameController.IsGameValid) {
                SActivationContext activationContext = getActivationContext(entity);
                GUID optionalFraming = carddata.artOverride.Evaluate(ref activationContext);
                optionalFraming = CardDatabase.Instance.GetOptionalCardVariantFraming(carddata.guid, optionalFraming);
                if (optionalFraming.IsValid){
                    framing = optionalFraming;
                }
            }

            if(framing == this._currentFraming && !force) {
                return;
            }

           
            // setup framing
            this._currentFraming = framing;

            RefreshArtMaterial(false);
        }
    }

    /// <summary>
    /// The gray flag selects the material variant. Assigning through the ArtMaterial setter drops
    /// the old copy, and the getter's fresh copy is then set up with the texture. The text box
    /// blend is reapplied because the new copy has no keyword or blend value yet.
    /// </summary>
    public void RefreshArtMaterial(bool gray) {
        var texture = CardUtil.LoadTexture(CurrentFraming);
        var material = CardUtil.GetMeshArtMaterial(gray, this.CardData.IsVanity);

        this.ArtMaterial = material;

        if(this.ArtMaterial != null) {
            CardUtil.SetupMeshArt(ArtMaterial, this.CurrentFraming, texture, this.ArtInverseAspectRatio);
            this.refreshTextBoxMaterial();
        }
    }

    public void RefreshFraming()
    {
    }
	
	/// <summary>
	/// Static so it can lay out text for any card data. When TextMeshPro output is given, the
	/// legacy typogenic components are switched off. Each entry of the built text list is treated
	/// as one line for fitting, and whatever does not fit becomes the card's OverflowCardText.
	/// </summary>
	public static void SetupText( CardData cardData,
		SActivationContext activationContext,
		ushort standardActions,
		ushort moveActions,
		int energy,
		SAbilities abilities,
		TypogenicText text,
		TypogenicText flavor,
		TextMeshPro cardText,
		IBuildCardTextData cardTextData,
		out string cardTextPlain,
		out string flavorPlain,
        BaseCard card = null )
    {
        cardTextPlain = null;
        flavorPlain = null;

        // With a TextMeshPro box present, the typogenic components are deactivated and the locals
        // nulled, which makes every later typogenic branch skip.
        if( cardText != null ) {
			// switch old text system off if applicable
			if( text != null ) {
				MonoBehaviourUtil.SetGameObjectActive( text, false );
				text = null;
			}
			if( flavor != null ) {
				MonoBehaviourUtil.SetGameObjectActive( flavor, false );
				flavor = null;
			}
		}

        if(card != null)
        {
            // Overflow is reset first so a card whose text now fits does not keep stale overflow.
            card.OverflowCardText = null;
        }

		CardTextMaterials cardTextMaterials = new CardTextMaterials();
		// With an ability highlighted, the normal, link and glyph text are built with alternate
		// material codes, and the rules text below is converted to its gray variant.
		if (cardTextData.HighlightedAbilityIndex >= 0) { 
			cardTextMaterials.NormalTextMaterial = "\\3";
			cardTextMaterials.LinkTextMaterial = "\\4";
			cardTextMaterials.GlyphTextMaterial = "\\5";
		}

		StringBuilder sb = new StringBuilder();
		List<string> cardTextStrings = new List<string>();
		// Fills cardTextStrings with the ability text entries; sb is only scratch space here and
		// is cleared before reuse.
		CardAbilities.BuildCardText( sb, cardTextStrings, cardData, 
			activationContext, abilities, standardActions, moveActions, energy, cardTextMaterials, cardTextData);

		// if there's a rules text section, add it
		if( !string.IsNullOrEmpty(cardData.text) ) {
			// The card's own rules text is appended as one more entry after the abilities,
			// localized first and skipped when localization yields nothing.
			sb.Clear();
			string cardDataText = Localization.Get( cardData.text );

			if (!string.IsNullOrEmpty(cardDataText)) {
				if (cardTextData.HighlightedAbilityIndex >= 0) { 
					cardDataText = CardTextMaterials.ReplaceWithGrayMaterials (cardDataText);
				}
				cardTextStrings.Add( cardDataText );
			}
		}

		// linesUsed counts how many entries of cardTextStrings ended up displayed; the rest become
		// overflow.
		int linesUsed = 0;
		float height = 0f;
		float x = 0f;
		// create working text material from text's renderer's material
		if (text != null) {
			MeshRenderer renderer = text.gameObject.GetComponent<MeshRenderer>();
			if (XDebug.Verify(renderer != null && renderer.materials != null && renderer.materials.Length > 0)) {
                if(cardData.type == CardType.Wild) {
                    if (XDebug.Verify(GameDatabase.UiData.CardTextMaterialInverse != null)) {
                        renderer.materials[0] = GameDatabase.UiData.CardTextMaterialInverse;
                    }
                }

                else {
                    if (XDebug.Verify(GameDatabase.UiData.CardTextMaterialDefault != null)) {
                        renderer.materials[0] = GameDatabase.UiData.CardTextMaterialDefault;
                    }
                }
            }

			float areaHeight = cardTextData.CardTextAreaHeight;
			linesUsed = text.ComputeTypogenicTextSizeBestFit(
				cardTextStrings,
				cardTextData.CardTextMinFontSize, cardTextData.CardTextFontSize, areaHeight, out height, out x);
        }
		// prep for card text (if it exists)
		if( cardText != null ) {
			// Full-art layouts (vanity, Power, Path, Brand) use the bright palette and the
			// dark-mode flavor material.
			bool vanityOrPowerOrPathOrBrand = cardData.IsVanity
				|| cardData.type == CardType.Power
				|| cardData.type == CardType.Path
                || cardData.type == CardType.Brand;
			Color[] colors = vanityOrPowerOrPathOrBrand
				? fullartTextColors
				: cardTextColors;
			string defaultMaterial = vanityOrPowerOrPathOrBrand
				? "Roboto-Regular SDF CardFlavorTextDarkMode"
				: "Roboto-Regular SDF CardFlavorText";

            StringBuilder sbText = new StringBuilder();
            for (int i = 0; i < cardTextStrings.Count; ++i) {
                if (i > 0) sbText.Append('\n');
                sbText.Append(cardTextStrings[i]);
            }
            string cardTextString = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(sbText.ToString(), colors, vanityOrPowerOrPathOrBrand, false);
            string cardTextFlavorString = string.Empty;
			if( !string.IsNullOrEmpty(cardData.flavor) ) {
				if( cardTextStrings.Count > 0 ) {
					cardTextFlavorString += "\n";
				}
				// Flavor goes in a separate italic block, preceded by a newline only when there is
				// rules text above it.
				cardTextFlavorString += string.Format( "<font=\"Roboto-Regular SDF\" material=\"{1}\"><size={2}><i>{0}</size></i></font>",
					Localization.Get(cardData.flavor),
                    defaultMaterial,
					flavorTextSize );
			}

			string q = cardTextString + cardTextFlavorString;

            cardTextPlain = cardTextString;
            flavorPlain = cardTextFlavorString;

            // layout card text box
			float width  = cardText.rectTransform.rect.width;
            float height1 = cardText.rectTransform.rect.height;

            // Assume everything fits; only the last fallback below lowers this.
            linesUsed = cardTextStrings.Count;

            // all the text is fit, but adding flavor may fail.
            Vector2 textsize = cardText.GetPreferredValues(q, width, height1);
	        if( textsize.y <= height1 ) {
				cardText.text = q;
                cardText.ForceMeshUpdate(true);
            }
            else {
				// try dropping the flavor text
				q = cardTextString;
				textsize = cardText.GetPreferredValues(q, width, height1);
		        if(textsize.y <= height1) {
					cardText.text = q;
	                cardText.ForceMeshUpdate(true);
	            }
	            else {
                    // check how many lines fit
                    for(int i = cardTextStrings.Count; i >= 0; --i) {
                        sb.Clear();
                        for(int j=0; j<i; ++j) {
                            if (j > 0) sb.Append('\n');
                            sb.Append(cardTextStrings[j]);
                        }
                        q = sb.ToString();
                        q = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(q, colors, vanityOrPowerOrPathOrBrand, false);
                        cardText.text = q;
                        cardText.ForceMeshUpdate(true);
                        if(cardText.renderedHeight <= height1) {
                            linesUsed = i;
                            break;
                        }
                    }
                }
            }
        }

        // Overflow entries keep their order and are joined with newlines, starting from the first
        // one that did not fit.
        if(linesUsed < cardTextStrings.Count)
        {
            // Add overflow text to card
            if(card != null)
            {
                sb.Clear();
                for(int j = linesUsed; j < cardTextStrings.Count; ++j)
                {
                    if (j > linesUsed) sb.Append('\n');
                    sb.Append(cardTextStrings[j]);
                }
                card.OverflowCardText = sb.ToString();
            }
        }

        if (card != null && card.overflowEllipses != null)
        {
            // The ellipsis marker shows exactly when some entries were cut.
            MonoBehaviourUtil.SetGameObjectActive(card.overflowEllipses, linesUsed < cardTextStrings.Count);
        }

        // Legacy path: flavor is shown below the rules only if both heights together stay under
        // the area height, and it is hidden otherwise.
        if ( text != null && flavor != null ) {

			float maxHeight = cardTextData.CardTextAreaHeight;
            bool hasFlavor = false;
            if (height < maxHeight && !string.IsNullOrEmpty(cardData.flavor)) {
				flavor.Text =  Localization.Get(cardData.flavor);
                float _, flavorHeight;
                flavor.ComputeTypogenicTextSize( out flavorHeight, out _ ); 
                if( (height + flavorHeight) < maxHeight ) {
                    flavor.gameObject.SetActive( true );
                    // Placed directly under the rules text, scaling the measured height by the
                    // flavor's own local scale.
                    flavor.transform.localPosition = text.transform.localPosition + new Vector3( 0, -height * flavor.transform.localScale.y, 0);
                    hasFlavor = true;

                    // set font, etc
                    MeshRenderer mr = flavor.GetComponent<MeshRenderer>();
					if (XDebug.Verify(mr != null)) {
						if( cardTextData.HighlightedAbilityIndex >= 0 ) {
							mr.sharedMaterial = cardTextData.HighlightedAbilityFlavorMaterial;
						} else {
							mr.sharedMaterial = cardTextData.FlavorMaterial;
						}
					}
                }
            }

			if( !hasFlavor ) {
				flavor.gameObject.SetActive( false );
			}
		}
	}

    public void RefreshText()
    {
	}

	/// <summary>
	/// Stores the index that BuildCardTextDataBaseCard reports to text building, where -1 means
	/// none, then rebuilds the text so the dimming applies.
	/// </summary>
	public void HighlightAbility( int abilityIndex ) {
        
        this.highlightedAbilityIndex = abilityIndex;

		UpdateText();
	}

	/// <summary>
	/// Without editor data, it looks for a game: first the one owning the given SCard, then the
	/// controller's. It makes the owner the acting player, then builds a context for the container
	/// entity when that container wraps this card, otherwise for the card's own entity. Anything
	/// missing falls back to a dummy context.
	/// </summary>
	SActivationContext getActivationContext(ISEntity entity = null) {
		if (CardTextData == null) {
			CardTextData = GetBuildCardTextData();
		}
		
        // Try to build an activation context from active game
		if( !CardTextData.IsEditor ) {
            SGame game = null;
            SCard selfCard = null;
            if( entity != null ) {
                selfCard = entity as SCard;
                if( selfCard != null ) {
                    game = selfCard.SGame;
                }
            }
            if( game == null ) {
                game = GameController.IsGameValid ? SceneSingleton<GameController>.Instance.SGame : null;
            }
            if( game != null ) {
                // set the active player of the game
                int playerIdx = this.PlayerIdx;
                var player = game.GetPlayer( playerIdx );
                if( player != null ) {
                    // This changes the acting player on the shared game object as a side effect of
                    // building text.
                    game.ActingPlayer = player.Index;
				    if (selfCard == null) {
                        selfCard = game.GetEntity<SCard>(Iid);
                    }
                    IEntity containerEntity = LogicalContainer as IEntity;
                    // The container entity is used only when it holds exactly this card, so
                    // effects evaluated for text see the on-board entity.
                    SEntity containerSEntity = containerEntity != null && containerEntity.HasCard && containerEntity.Card == this ? game.GetEntity<SEntity>(containerEntity.Iid) : null;
                    SEntity actionEntity = containerSEntity ?? selfCard;
                    if (actionEntity != null) {
                        var context = new SActivationContext(game, actionEntity.ISEntity, null);
                        return context;
                    }
                }
            }
                
        }
        
        // We get here if the card needs a dummy instance
        return CardData.CreateDummyActivationContext(this.CardData);
    }

	/// <summary>
	/// Refreshes the name label, rebuilds the rules text through SetupText, reapplies the text box
	/// blend for the new text height, and lets the subclass update its type line.
	/// </summary>
	public void UpdateText( ISEntity entity = null ) {
        CardData data = this.CardDataOrStealthCardData;

        if(XDebug.Verify(nameText != null)) {
            // Wild cards show no name label.
            MonoBehaviourUtil.SetGameObjectActive(nameText, data.type != CardType.Wild);
            nameText.text = Localization.Get(data.name).ToUpper();
            
            // Reset to the captured scale before measuring, so the shrink below is computed afresh
            // each time.
            if (defaultNameTextLocalScale == Vector3.zero) {
				defaultNameTextLocalScale = nameText.transform.localScale;
			}
            nameText.transform.localScale = defaultNameTextLocalScale;
            
            // Only horizontal scale shrinks. For a rect width of 2 and a preferred width of 2.5,
            // the x scale is multiplied by 0.8 and the height is unchanged.
            if(nameText.preferredWidth > 0.0f) {
                if (nameText.preferredWidth > nameText.rectTransform.rect.width) {
                    var scaleFactor = nameText.rectTransform.rect.width / nameText.preferredWidth;
                    var localScale = nameText.transform.localScale;
                    localScale.x *= scaleFactor;
                    nameText.transform.localScale = localScale;
                }    
            }

            var defaultNameTextColor = GameDatabase.UiData.DefaultCardNameColor;
            var phantomTextColor = GameDatabase.UiData.CardNameColorPhantom;
            
            nameText.color = IsPhantom ? phantomTextColor : defaultNameTextColor;
            
        }

		if (CardTextData == null) {
			CardTextData = GetBuildCardTextData();
		}

        var activationContext = this.getActivationContext(entity);
        string cardTextString, flavorTextString;
        BaseCard.SetupText( data, activationContext, StandardActions, MoveActions, this.Energy, this.Abilities, null, null, cardText, CardTextData, out cardTextString, out flavorTextString, this );
        // SetTextBoxAlpha offsets the art's text-box texture using the rendered text height, which
        // has just changed.
        this.refreshTextBoxMaterial();

        updateType();
	}

	protected abstract void updateType();

	/// <summary>
	/// Clamps alpha to 0..1 and fades or snaps the card toward it. With ignoreEffectiveZoom false,
	/// zoomed and alt-zoomed cards are left alone.
	/// </summary>
	public virtual void ShowCard( float alpha = 1f, bool lerp = true, bool ignoreEffectiveZoom = true )
	{
        if (!XDebug.Verify(gameObject != null))
            return;
		if (!ignoreEffectiveZoom && (IsZoomed || AltZoomed))
			return;

		// An inactive card is snapped to zero first, so a fade-in starts from hidden instead of a
		// stale value.
		if (!gameObject.activeSelf) {
			LerpToggle.SnapTo( 0 );
		}

		alpha = Mathf.Clamp01( alpha );
		// Activation happens here for any visible target; deactivation happens only when a fade to
		// zero completes in onCardLerpComplete.
		if( alpha > 0 ) {
			SetActive( true );
		}
        // Work is done only when a fade is running or the target differs, so repeated calls with
        // the same alpha are cheap.
        if (LerpToggle.IsLerping || !Mathf.Approximately(alpha, LerpToggle.TargetConversion)) {
			// The imposter stands in for the face during fades and partial alpha, and
			// updateColliderActive then turns the collider off.
			if( lerp || (alpha > 0 && alpha < 1) ) {
				EnableFaceImposter(true);
				updateColliderActive();
			}
            if (!lerp)
            {
                LerpToggle.SnapTo(alpha);
            } else
            {
                LerpToggle.LerpTo(alpha);
            }
            // A snap ends immediately, so completion handling is run here because the lerp toggle
            // may not report it.
            if (!LerpToggle.IsLerping)
            {
                //in case we didn't lerp inside the if statement, because we were lerping, but now we snapped, make sure to run the onCardLerp.
                onCardLerpComplete();
            }
		}
	}
	#endregion

	#region Private Methods
    /// <summary>
    /// Bumped on every ability change; tooltip caching compares against it. Clear resets it to 1.
    /// </summary>
    int abilityChangedIndex = 1;

	/// <summary>
	/// Links the toggle to this card and snaps it fully visible before subscribing to completion
	/// events.
	/// </summary>
	void initLerpToggle()
	{
        if (!XDebug.Verify(gameObject != null))
            return;

		LerpToggle.Card = this;
		ShowCard (1, false);
		LerpToggle.OnLerpComplete += onCardLerpComplete;
	}

	void onCardLerpComplete( object sender, LerpCompleteArgs args ) {
		onCardLerpComplete();

	}
	/// <summary>
	/// At zero the card cancels animation, drops the imposter and deactivates; at one it re-enables
	/// highlights and drops the imposter. Any other target only refreshes the collider.
	/// </summary>
	void onCardLerpComplete()
	{
        if (!XDebug.Verify(gameObject != null))
            return;

		if ( LerpToggle.TargetConversion == 0 ) {
			AnimPath.Cancel(this.gameObject);
			EnableFaceImposter(false, ImposterRenderMode.WorldSpace);
			SetActive( false );
		} else if( LerpToggle.TargetConversion == 1 ) {
			HighlightSelector.EnableHighlights = true;
			EnableFaceImposter(false, ImposterRenderMode.WorldSpace);
		}
		updateColliderActive();
	}

	/// <summary>
	/// Clicks are blocked in transitional and non-interactive states, and also while an imposter or
	/// partial fade is showing, except while Zooming.
	/// </summary>
	protected void updateColliderActive() {
		bool active = true;

		switch(state) {
		case CardState.Drawing:
		case CardState.Dragging:
		case CardState.Zooming:
		case CardState.Zoomed:
		case CardState.Unzooming:
		case CardState.Burning:
		case CardState.Casting:
		case CardState.InPlay:
		case CardState.Animating:
		case CardState.DisplayOnly:
			{
				active = false;
			}
			break;
		}
        // ConversionProportion below 1 means the card is fading or hidden.
        if ((IsFaceImposterEnabled || LerpToggle.ConversionProportion < 1) && (state != CardState.Zooming)) {
			active = false;
		}
		if( active != Collider.enabled ) {
			Collider.enabled = active;
		}
	}
	#endregion

    /// <summary>
    /// The real face is shown only when no imposter covers it and neither the face-disabled nor the
    /// hidden flag is set.
    /// </summary>
    protected virtual bool getDesiredFaceActive() {
        return !IsFaceImposterEnabled && this.IsFaceDisabled == false && this.isHidden == false;
    }
	
	/// <summary>
	/// SetActive is called only on an actual change, so repeated refreshes do not toggle the
	/// object.
	/// </summary>
	public void UpdateFaceActive()
	{
        var desiredActive = getDesiredFaceActive();

        if(desiredActive != Face.gameObject.activeSelf) {
            Face.SetActive(desiredActive);
        }
	}

	public bool IsFaceImposterEnabled {
		get {
			return FaceImposter != null && FaceImposter.gameObject != null && FaceImposter.gameObject.activeSelf;
		}
	}

	public bool IsFaceDisabled {
        get;
        set;

    }

    protected bool isHidden {
        get;
        set;
    }

    /// <summary>
    /// Only re-renders a live imposter, by turning it off and on; a disabled one stays off.
    /// </summary>
    public void RebuildFaceImposter() {
		if( IsFaceImposterEnabled ) {
			EnableFaceImposter(false);
			EnableFaceImposter(true);
		}
	}

	/// <summary>
	/// Enabling activates the real face and settles the text before rendering it to a texture, then
	/// shows the imposter; UpdateFaceActive then hides the face behind it. Disabling destroys the
	/// texture. Requesting the current state does nothing.
	/// </summary>
	public void EnableFaceImposter( bool enable = true, ImposterRenderMode mode = ImposterRenderMode.WorldSpace )
	{
		if( enable == IsFaceImposterEnabled ) {
			return;
		}
		if( enable && SceneSingleton<ImposterRenderer>.IsInstantiated ) {
			Vector3 standardCardSize = Vector3.Scale(CardSize, transform.lossyScale);

			int textureSize;

			// determine texture size
			if ( mode == ImposterRenderMode.ScreenSpace ) {
				// Screen space uses half the screen height rounded up to a power of two; for
				// example 1080 gives 540, which becomes 1024.
				textureSize = Mathf.NextPowerOfTwo( Screen.height/2 );
			} else {
				textureSize = computeFaceImposterTextureSize();
                // Zero means no main camera; the imposter is not enabled and the face stays as it
                // was.
                if (textureSize == 0)
                    return;
            }

			Face.SetActive( true );

            updatePrestigeTextEnabled(true);
            cardText?.ForceMeshUpdate();

            int renderScale;
			switch ( mode ) {
			// Screen-space captures use a render scale of 512 and world-space captures 128.
			case ImposterRenderMode.ScreenSpace: renderScale = 512; break;
			case ImposterRenderMode.WorldSpace: renderScale = 128; break;
			default: renderScale = -1; break;
			}

			Imposter.material.mainTexture = SceneSingleton<ImposterRenderer>.Instance.Render(Face, transform.forward, transform.up, standardCardSize, textureSize, textureSize, renderScale);

			FaceImposter.gameObject.SetActive( true );
		} else {
			// The texture was created by the imposter renderer for this card, so it is destroyed
			// here, not just unassigned.
			FaceImposter.gameObject.SetActive( false );
			Destroy( Imposter.material.mainTexture );
			Imposter.material.mainTexture = null;
		}
		UpdateFaceActive();
	}

	/// <summary>
	/// Projects the imposter's world height at the screen center, at the card's distance, into
	/// pixels and rounds up to a power of two. A half-height of 150 px doubles to 300, which
	/// becomes 512; without a camera the result is 0.
	/// </summary>
	int computeFaceImposterTextureSize()
	{
		if (Camera.main == null)
			return 0;
		
		float distance = Vector3.Distance(transform.position, Camera.main.transform.position);
		Vector3 viewport = new Vector3(0.5f, 0.5f, distance);
		Vector3 cardOrigin = Camera.main.ViewportToWorldPoint(viewport);
		var cardheight = FaceImposter.transform.lossyScale[1];
		Vector3 cardTop = cardOrigin + (Camera.main.transform.up * (cardheight / 2));

		Vector3 cardOriginPixels = Camera.main.WorldToScreenPoint(cardOrigin);
		int heightPixels = Mathf.RoundToInt( Camera.main.WorldToScreenPoint( cardTop ).y - cardOriginPixels.y ) * 2;
		if( !Mathf.IsPowerOfTwo( heightPixels ) ) {
 			heightPixels = Mathf.NextPowerOfTwo(heightPixels);
		}
		return heightPixels;
	}

	#region Placeholder

	/// <summary>
	/// Reuses an existing placeholder. It is slotted into the container only when the card is
	/// logically listed there, and in a hand it also becomes the front card and the hand re-lays
	/// its cards. Otherwise it copies the card's local pose.
	/// </summary>
	public Placeholder CreatePlaceholder(ICardContainer container, int position) {
		if( Placeholder == null ) {
			GameObject placeholder_go = (GameObject)UnityEngine.Object.Instantiate( GlobalSingleton<GameDatabase>.Instance.prefabs.placeholder );
			placeholder_go.name = "Placeholder (" + this.Desc + ")";

			this.Placeholder = placeholder_go.GetComponent<Placeholder>();
			this.Placeholder.card = this;
		}

		// try to fit placeholder into the container where the outline is it if the card is a child of a container
		if( XDebug.Verify(container != null) && container.LogicalIndex( this ) != -1) {
			Placeholder.transform.SetParent( container.PlaceholderParent );
			Placeholder.transform.SetSiblingIndex( position );
			Vector3 outlinePosition;
			Quaternion outlineRotation;
			Vector3 scale;
			container.GetCardPosition( Placeholder, out outlinePosition, out outlineRotation, out scale );

			Placeholder.transform.position = outlinePosition;
			Placeholder.transform.rotation = outlineRotation;
			Placeholder.transform.localScale = scale;

			// fit into hand
			BaseHand hand = container as BaseHand;
			if( hand != null ) {
				hand.FrontCardIdx = position;
				hand.AdjustCardPositions(false);
			}
		} else {
			// stay here
			Placeholder.transform.localPosition = this.transform.localPosition;
			Placeholder.transform.localRotation = this.transform.localRotation;
		}
		return Placeholder;
	}

	/// <summary>
	/// Unparented before Destroy because Unity defers destruction to the end of the frame;
	/// detaching removes it from the container's hierarchy right away.
	/// </summary>
	public void DestroyPlaceholder()
	{
		if( Placeholder != null ) {
			Placeholder.transform.SetParent( null );
			UnityEngine.Object.Destroy(Placeholder.gameObject);
			Placeholder = null;
		}
	}
	#endregion

	/// <summary>
	/// The state change turns the collider off, and the object is forced active so the animation is
	/// visible.
	/// </summary>
	public void BeginAnimating() {
		// an animating card is outside of a container.
		HideTooltipCollection();
		AnimPath.Cancel(gameObject);
		SetState(CardState.Animating);
		gameObject.SetActive(true);
	}

	int highlightedAbilityIndex = -1;

	/// <summary>
	/// Reads the card's highlighted index live, so changing the highlight needs only a text
	/// rebuild, not a new data object.
	/// </summary>
	protected class BuildCardTextDataBaseCard : BuildCardTextDataBase {
		readonly BaseCard Card;

		public override int HighlightedAbilityIndex {
			get {
				return Card.highlightedAbilityIndex;
			}
		}
		public BuildCardTextDataBaseCard( BaseCard card ) {
			Card = card;
		}
	}

	#region Card Abilities
    /// <summary>
    /// Each mutator that goes through OnAddOrRemoveAbilities bumps the change index and rebuilds
    /// the text.
    /// </summary>
    public void RemoveInPlayAbilities(ref AddOrRemoveAbilityContext context) {
        abilities.RemoveInPlayAbilities(CardData, ref context);
        OnAddOrRemoveAbilities();
    }

    /// <summary>
    /// Tooltip placement is reset because the tooltip set may differ after overwriting abilities.
    /// </summary>
    public void OverwriteAbilities(SAbilities source) {
        abilities.Overwrite(source);
		TooltipPosition = null;
        OnAddOrRemoveAbilities();
    }

    /// <summary>
    /// Passing the entity through OnAddOrRemoveAbilities lets text evaluation use that entity's
    /// activation context.
    /// </summary>
    public void OverwriteAbilities(ISEntity entity) {
        if (!XDebug.Verify(entity != null && entity.HasCard))
            return;

        abilities.Overwrite(entity.Abilities.Clone());
		TooltipPosition = null;
        OnAddOrRemoveAbilities( entity );
    }

	/// <summary>
	/// Leaves abilityChangedIndex and the text untouched, so a caller that needs them updated calls
	/// OnAddOrRemoveAbilities.
	/// </summary>
	public bool AddAbility( SCardAbility ability, ref AddOrRemoveAbilityContext context ) {
		if( abilities.AddAbility( CardData, ability, ref context ) ) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Bumping the index invalidates TriedToShowTooltipsButHadNone before the text is rebuilt.
	/// </summary>
	public virtual void OnAddOrRemoveAbilities( ISEntity entity = null ) {
		++abilityChangedIndex;
		UpdateText( entity );
	}

	/// <summary>
	/// The first living ability fired by the trigger that needs a target decides the result. Creatures
	/// and lane enchantments always use the targeting controller. An ability targeting the
	/// activator is skipped and the loop continues.
	/// </summary>
	public CardTargetingStyle GetTargetingStyle( Trigger trigger, out Player targetPlayer ) {
		// Owner-targeting flags resolve targetPlayer to the owner. With a single enemy, opposing
		// or enemy-only relations resolve it to the opponent. A Player-only target that resolved a
		// player needs no selection and returns None.
		targetPlayer = null;
		if( CardData.type == CardType.Creature 
			|| CardData.type == CardType.LaneEnchantment ) {
			return CardTargetingStyle.TargetingController;
		}
		var sgame = SceneSingleton<GameController>.Instance.SGame;
        foreach (SCardAbility ability in Abilities.GetAbilities(CardData)) {
			if( ability.IsAlive && ability.Data.IsTriggered( trigger ) ) {
				targetPlayer = null;
				TargetFlagSet allFlags = ability.Data.targetFlags;
				TargetFlagSet relationFlags = allFlags & TargetFlagPreset.AnyRelation;
				if( allFlags.TargetsEffectController || allFlags.TargetsActivator || relationFlags == TargetFlagPreset.Owner ) {
					// targets owner
					targetPlayer = Owner;
				}
                if(sgame.SinglularEnemy) {
                    if(allFlags.TargetsOpposingPlayer || ((relationFlags & TargetFlagPreset.Enemy).HasAnyFlags() && !(relationFlags & TargetFlagPreset.Friendly).HasAnyFlags())) {
                        int oppositePlayerIdx = sgame.GetOppositePlayerIndex(Owner.Index);
                        targetPlayer = GameController.GetPlayer(oppositePlayerIdx);
                    }
                }

                if (!allFlags.TargetsActivator) {
                    if ( allFlags.HasAnyFlags( TargetFlagPreset.CardsInHand ) ) {
                        return CardTargetingStyle.CardInHand;
                    } else if( allFlags.HasAnyFlags( TargetFlagPreset.CardsInGraveyard ) ) {
                        return CardTargetingStyle.CardInGraveyard;
                    } else {
                        var targetingControllerFlags = new TargetFlagSet(
                                TargetFlag.Creature,
                                TargetFlag.Lane,
                                TargetFlag.LaneEnchantment,
                                TargetFlag.PlayerModifier,
                                TargetFlag.PlayerModifierSlot,
                                TargetFlag.Library,
                                TargetFlag.Graveyard);
                        // Any board, lane, modifier, library or graveyard target flag sends the
                        // selection to the targeting controller.
                        if( (allFlags & targetingControllerFlags).HasAnyFlags() ) {
                            return CardTargetingStyle.TargetingController;
                        } else if( ( allFlags & TargetFlag.Player ).HasAnyFlags() ) {
                            if (targetPlayer == null) {
                                return CardTargetingStyle.TargetingController;
                            } else {
                                return CardTargetingStyle.None;
                            }
                        }
                    }
                }
			}
        }
		return CardTargetingStyle.None;
	}
    
	/// <summary>
	/// True for any style other than None; the resolved player is discarded.
	/// </summary>
	public bool RequiresTargetSelection( Trigger trigger ) {
		Player targetPlayer;
		return GetTargetingStyle( trigger, out targetPlayer ) != CardTargetingStyle.None;
	}

	/// <summary>
	/// Opens the gallery on this card only when the gallery is not already active.
	/// </summary>
	public void OnGalleryButtonClicked()
	{
		if ( !SceneSingleton<GalleryController>.Instance.IsActive )
		{
			SceneSingleton<GalleryController>.Instance.Enable(this);
		}
	}

	/// <summary>
	/// Records the ability revision before showing, so TriedToShowTooltipsButHadNone reflects this
	/// attempt. A full zoom discards the saved position so tooltips take their default placement.
	/// </summary>
	public void ShowTooltipCollection( bool fullZoom, bool immediate ) {
		tooltipsComputedForAbilityChangeIndex = abilityChangedIndex;
		if (fullZoom) {
			TooltipPosition = null;
		}
		computedHasTooltips = CardTooltipCollection.Show(gameObject, CardData, Abilities, Energy, PlayerIdx, false, fullZoom, immediate, TooltipPosition, HasOrAddCustomTooltips);
        updatePrestigeTextEnabled();
	}

    /// <summary>
    /// The base version accepts any non-null collection without adding anything; subclasses
    /// override it to add their own tooltips.
    /// </summary>
    public virtual bool HasOrAddCustomTooltips(CardTooltipCollection tooltips) {
        if(tooltips == null) {
            return false;
        }

        return true;
    }

	public void UpdateTooltipCollection( bool fullZoom = false ) {
		CardTooltipCollection.Update( gameObject, CardData, Abilities, Energy, PlayerIdx, false, fullZoom );
	}

	public void HideTooltipCollection(bool hideVanityCardText = true) {
		CardTooltipCollection.Hide(gameObject);

        updatePrestigeTextEnabled();
	}

    /// <summary>
    /// Alpha above zero enables the blend keyword and text object; zero disables both. The keyword
    /// is toggled only on change, and the art's text-box texture is offset according to how much of
    /// the rect the text fills.
    /// </summary>
    public static void SetTextBoxAlpha(Material artMaterial, TextMeshPro cardText, float alpha) {
        bool enableTextBox = alpha > 0;

        if (artMaterial != null)
        {
            bool currentlyEnabled = artMaterial.IsKeywordEnabled(ShaderKeywordEnableTextBoxBlend);
            if (enableTextBox && !currentlyEnabled)
            {
                artMaterial.EnableKeyword(ShaderKeywordEnableTextBoxBlend);
            }
            else if (!enableTextBox && currentlyEnabled)
            {
                artMaterial.DisableKeyword(ShaderKeywordEnableTextBoxBlend);
            }
            artMaterial.SetFloat(ShaderParamTextBoxBlend, alpha);
        }

        if (cardText != null)
        {
            MonoBehaviourUtil.SetGameObjectActive(cardText, enableTextBox);
            AlphaUtil.SetAlpha(cardText, alpha);
            if (artMaterial != null)
            {
                // Falls back to the preferred height when the text has not rendered yet and
                // reports zero height.
                float textHeight = cardText.renderedHeight > 0 ? cardText.renderedHeight : cardText.preferredHeight;
                var r = cardText.rectTransform.rect;
                float fullHeight = r.height;
                float offset = XMath.LerpRef(0.38f, 0f, textHeight, 0f,
                    fullHeight);

                artMaterial.SetTextureOffset(ShaderParamTextBoxTexture, new Vector2(0, offset));
            }
        }
    }
    bool showingTextBox;
    float lastTextBoxAlpha;
    Coroutine textBoxFader;
    /// <summary>
    /// Moves alpha by deltaTime over the delay each frame. With a 0.25 s delay at 60 fps that is
    /// about 0.067 per frame, roughly 15 frames. Clamping lands exactly on 0 or 1, so the exact
    /// comparison ends the loop.
    /// </summary>
    IEnumerator updateTextBoxFade() {
        float targetAlpha = showingTextBox ? 1f : 0f;
        float alpha = lastTextBoxAlpha;
        do {
            alpha = XMath.Clamp(alpha + Time.deltaTime/GameDatabase.UiDataCardTextBoxDelay * (showingTextBox ? 1f : -1f), 0f, 1f);
            setTextBoxAlpha(alpha);
            yield return null;
        } while (alpha != targetAlpha);
        setTextBoxAlpha(targetAlpha);
    }

    void setTextBoxAlpha(float alpha) {
        // Only vanity cards blend the text box into the art material; others pass null and only
        // the text object changes.
        var artMaterial = CardData != null && CardData.IsVanity ? ArtMaterial : null;
        SetTextBoxAlpha(artMaterial, cardText, alpha);
        lastTextBoxAlpha = alpha;
    }
    /// <summary>
    /// Immediate mode stops any running fade and applies the final alpha. Otherwise a fade starts
    /// from the last applied alpha, so reversing mid-fade continues from the current value;
    /// inactive cards or an unchanged target do nothing.
    /// </summary>
    public void ShowCardText(bool show, bool immediate = false) {
        if (immediate || GameDatabase.UiDataCardTextBoxDelay == 0) {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref textBoxFader);
            setTextBoxAlpha(show ? 1f : 0f);
            showingTextBox = show;
        } else {
            if (!isActiveAndEnabled || showingTextBox == show)
            {
                //isActiveAndEnabled ==> don't do animation transition between textbox showing and hiding
                return;
            }
            showingTextBox = show;
            setTextBoxAlpha(lastTextBoxAlpha);
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref textBoxFader, updateTextBoxFade());
        }
    }
    /// <summary>
    /// Applies only to vanity and event cards. Inactive cards hide the text immediately, events
    /// always show it and alt-zoom always hides it. Otherwise a forced option wins, and Default
    /// shows it when any of the listed conditions holds.
    /// </summary>
    void updatePrestigeTextEnabled(bool immediate = false) {
        if (CardData != null) {
            if (CardData.IsVanity || CardData.IsEvent) {
                if (isActiveAndEnabled) {
                    if (CardData.IsEvent) {
                        // events stay up like they do on phone
                        ShowCardText(true, true);
                    } else if (state == CardState.AltZoomed) {
                        // alt-zoom always hides since we don't get a gallery button
                        ShowCardText(false, true);
                    } else {
                        // prestige cards will show if:
                        // - selected
                        // - zoomed
                        // or do more complicated logic if default
                        if (prestigeShowTextOption != PrestigeShowTextOption.Default) {
                            ShowCardText(prestigeShowTextOption == PrestigeShowTextOption.Show, immediate);
                        } else {
							bool pluginAlwaysOn = ClientController.IsInstantiated && ClientController.Instance.AlwaysShowPrestigeText;
							bool frontSelected = SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.IsSelected(this);
							bool cardTooltip = CardTooltipController.Instance?.IsCurrentCard(this) ?? false;
							bool tooltipVisible = pluginAlwaysOn || frontSelected || cardTooltip || IsTooltipCollectionShown || IsZoomed;
							
                            ShowCardText(tooltipVisible, immediate);
                        }
                    }
                } else {
                    ShowCardText(false, true);
                }
            }
        }
    }

    /// <summary>
    /// Reapplies the last alpha to a newly built material or text, or zero when the box is meant to
    /// be hidden.
    /// </summary>
    void refreshTextBoxMaterial() {
        setTextBoxAlpha(showingTextBox ? lastTextBoxAlpha : 0f);
    }
	#endregion
    /// <summary>
    /// Compares identity, data and owner with the game's SCard and stops at the first mismatch.
    /// Ability differences are checked but do not change the return value.
    /// </summary>
    public bool Validate(SCard scard) {
        if (!XDebug.Verify(this.Iid == scard.Iid, "IID mismatch in card (Presentation:{0}  SGame:{1})", Desc, scard.Desc))
            return false;
        if (!XDebug.Verify(this.CardData == scard.CardData, "Data mismatch in card (Presentation:{0}  SGame:{1})", Desc, scard.Desc))
            return false;
        if (!XDebug.Verify(ownerIdx == scard.owner, "Controller mismatch in card {0} (Presentation:{1}  SGame:{2})", scard.Desc, this.ownerIdx, scard.owner))
            return false;
        Abilities.Validate(scard.Abilities, this, scard);
        return true;
    }
}
}

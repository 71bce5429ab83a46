/*
 * Drives the visible instance of a main-menu button. It finds art, glow and border graphics under
 * the instance's "Anchor" child or its "Mask" child, gives each art graphic its own material copy
 * carrying the chosen texture, and tints glow and border by whether the button is force-selected.
 * Art can be a direct texture or a GUID with an aspect ratio, in which case the texture is loaded
 * and offset and scale are set through the art database. Active, cue and locked states live in
 * fields and are pushed to the instance's animator, and replayed on enable. Nothing is drawn until
 * Start sets initialized; later setters and RefreshProxyInstance rerun the lookup and art update.
 */
using System;

using BrisaTec.Util;
using Hash128 =BrisaTec.GUID;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
public class MainMenuProxyButton : ProxyButton
{
    public Material ArtMaterial;
    public Texture2D ArtTexture;
    public Texture2D HighlightArtTexture;
    public Color InactiveGlowColor = Color.white;
    public Color ActiveGlowColor = Color.white;
    public Color InactiveBorderColor = Color.white;
    public Color HighlightBorderColor = Color.white;
    public Color ActiveBorderColor = Color.white;

    /// <summary>
    /// While the GUID is invalid the ArtTexture field is used as is; a valid GUID makes updateArt
    /// load the texture instead and ignore ArtTexture.
    /// </summary>
    private GUID ArtGuid = BrisaTec.GUID.Invalid;
    private float ArtAspectRatio = 1f;
    private GUID HighlightArtGuid = BrisaTec.GUID.Invalid;
    private float HighlightArtAspectRatio = 1f;

    /// <summary>
    /// Each original records the graphic's material the first time it is replaced, so every later
    /// copy starts from that material rather than from a previous copy.
    /// </summary>
    private Material ArtMaterialOriginal;
    private Material DisabledArtMaterialOriginal;
    private Material HighlightArtMaterialOriginal;
    /// <summary>
    /// Per-button copies owned here: each update destroys the previous copy, and OnDestroy destroys
    /// the last ones.
    /// </summary>
    private Material ArtMaterialInstance;
    private Material DisabledArtMaterialInstance;
    private Material HighlightArtMaterialInstance;

    private bool initialized = false;
    private bool forceSelected = false;
    private bool locked = false;
    private bool enableCue = false;

    private Graphic ArtDisabled;
    private Graphic Art;
    private Graphic ArtHighlight;
    private Graphic BorderGlow;
    private Graphic BorderGlowHover;
    private Graphic Border;
    private Graphic BorderHighlight;
    
    /// <summary>
    /// Animator parameter hashes are computed once and shared by all buttons.
    /// </summary>
    private static readonly int AnimatorBoolActive = Animator.StringToHash("Active");
    private static readonly int AnimatorBoolEnableCue = Animator.StringToHash("EnableCue");
    private static readonly int AnimatorBoolLocked = Animator.StringToHash("Locked");

    private static int sliceMaskedImage_BackTexID = Shader.PropertyToID("_BackTex");

    //
    // Misc Methods
    //
    
    public T FindAnchorChild<T>(string childName) where T : MonoBehaviour
    {
        // Children are looked up under the proxy's Instance, not this component's own transform; a
        // missing Anchor or child yields null.
        var anchor = Instance.transform.Find("Anchor");
        if (!XDebug.Verify(anchor != null))
        {
            return default;
        }
        var child = anchor.Find(childName);
        // When the child is not directly under Anchor, the lookup tries Anchor/Mask before giving
        // up.
        if (child == null) // check if we are in a mask
        {
            anchor = anchor.Find("Mask");
            if (anchor != null)
            {
                child = anchor.Find(childName);
            }
        }

        if (XDebug.Verify(child != null))
        {
            return child.GetComponent<T>();
        }
        
        return default;
    }

    private void setup()
    {
        // Without an instance the lookup is skipped silently, leaving the graphic fields as they
        // were.
        if (!IsInstantiated)
        {
            return;
        }
        if (!XDebug.Verify(Instance.transform.Find("Anchor") != null))
        {
            return;
        }

        ArtDisabled = this.FindAnchorChild<Graphic>("ArtDisabled");
        Art = this.FindAnchorChild<Graphic>("Art");
        ArtHighlight = this.FindAnchorChild<Graphic>("ArtHighlight");
        BorderGlow = this.FindAnchorChild<Graphic>("BorderGlow");
        BorderGlowHover = this.FindAnchorChild<Graphic>("BorderGlowHover");
        Border = this.FindAnchorChild<Graphic>("Border");
        BorderHighlight = this.FindAnchorChild<Graphic>("BorderHighlight");
    }

    //
    // Mono Behaviour methods
    //

    private void Start()
    {
        // initialized must be set before updateArt, which returns early otherwise; textures and
        // colors set before Start are only stored and get applied here.
        initialized = true;
        setup();
        updateArt();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Stored states are replayed so changes made while the instance was inactive still reach
        // its animator.
        if (Instance != null)
        {
            Instance.animator.SetBool(AnimatorBoolActive, forceSelected);
            Instance.animator.SetBool(AnimatorBoolEnableCue, enableCue);
            Instance.animator.SetBool(AnimatorBoolLocked, locked);
        }
    }

    private void OnDestroy()
    {
        MonoBehaviourUtil.SafeDestroyObject(ref ArtMaterialInstance);
        MonoBehaviourUtil.SafeDestroyObject(ref DisabledArtMaterialInstance);
        MonoBehaviourUtil.SafeDestroyObject(ref HighlightArtMaterialInstance);
    }

    public override void RefreshProxyInstance()
    {
        base.RefreshProxyInstance();
        setup();
        updateArt();
    }
    
    public bool IsForceSelected => forceSelected;

    public void SetButtonForceSelected(bool value)
    {
        // The animator is only written while the instance is active and enabled; the field is
        // stored either way and OnEnable applies it later.
        if (IsInstantiated && Instance.isActiveAndEnabled)
        {
            Instance.animator.SetBool(AnimatorBoolActive, value);
        }
        forceSelected = value;
        // Force-selection also changes glow and border colors, so art is refreshed here, unlike
        // for cue and lock, which only touch the animator.
        updateArt();
    }

    public void SetCueEnabled(bool value)
    {
        if (IsInstantiated && Instance.isActiveAndEnabled)
        {
            Instance.animator.SetBool(AnimatorBoolEnableCue, value);
        }
        enableCue = value;
    }

    public void SetLocked(bool value)
    {
        if (IsInstantiated && Instance.isActiveAndEnabled)
        {
            Instance.animator.SetBool(AnimatorBoolLocked, value);
        }
        locked = value;
    }

    public void SetArtTexture(Texture2D artTexture)
    {
        ArtTexture = artTexture;
        updateArt();
    }
    
    public void SetHighlightArtTexture(Texture2D highlightTexture)
    {
        HighlightArtTexture = highlightTexture;
        updateArt();
    }
    
    public void SetArtTexture(GUID artGuid, float aspectRatio)
    {
        ArtGuid = artGuid;
        ArtAspectRatio = aspectRatio;
        updateArt();
    }
    
    public void SetHighlightArtTexture(GUID artGuid, float aspectRatio)
    {
        HighlightArtGuid = artGuid;
        HighlightArtAspectRatio = aspectRatio;
        updateArt();
    }
    
    public void UpdateItem(string label, Texture2D artTexture, Texture2D highlightTexture, string tooltip2 = "", Color tooltip2Color = new (), int tooltipFontSize = 14) 
    {
        if (String.IsNullOrEmpty(tooltip2))
        {
            Text = Localization.Get(label);
        }
        else
        {
            // Two-line rich text: the localized label, then tooltip2 in the given size and color;
            // ToHtmlStringRGB drops alpha, so size 18 and red give <size=18><color=#FF0000>.
            Text = $"{Localization.Get(label)}\n<size={tooltipFontSize}><color=#{ColorUtility.ToHtmlStringRGB(tooltip2Color)}>{tooltip2}</color></size>";
        }
        // A null texture leaves the current art in place rather than clearing it.
        if (artTexture != null)
        {
           SetArtTexture(artTexture);
        }
        if (highlightTexture != null)
        {
           SetHighlightArtTexture(highlightTexture);
        }
    }

    public void SetArtMaterial(Material artMaterial, GUID artGuid, float aspectRatio)
    {
        ArtMaterial = artMaterial;
        ArtGuid = artGuid;
        ArtAspectRatio = aspectRatio;
        updateArt();
    }
    
    private static void updateArt(Graphic graphic, Material materialOverride, 
        ref Material materialOriginal, ref Material materialInstance,
        Texture2D texture, GUID guid, float aspectRatio)
    {
        // SliceMaskedImage takes its texture on the _BackTex property, RawImage takes it as its
        // own and the material's main texture; any other graphic type is left unchanged.
        if (graphic is SliceMaskedImage sliceMaskedImage)
        {
            if (materialOriginal == null)
            {
                materialOriginal = sliceMaskedImage.material;
            }
            
            // The previous copy is destroyed before a new one is made so repeated updates do not
            // accumulate materials.
            MonoBehaviourUtil.SafeDestroyObject(ref materialInstance);
            // An override material wins; otherwise the copy is made from the graphic's first
            // material.
            materialInstance = Instantiate(materialOverride != null ? materialOverride : materialOriginal);
            if (guid != GUID.Invalid)
            {
                // The art database is given 1 / aspectRatio, so an aspect ratio of 2 passes 0.5.
                ArtDatabase.Instance.SetMaterialTextureOffsetScale(sliceMaskedImage_BackTexID, materialInstance, texture, guid, 1f / aspectRatio);
            }
            else
            {
                materialInstance.SetTexture(sliceMaskedImage_BackTexID, texture);
            }
            sliceMaskedImage.material = materialInstance;
        }
        else if (graphic is RawImage rawImage)
        {
            if (materialOriginal == null)
            {
                materialOriginal = rawImage.material;
            }
            
            MonoBehaviourUtil.SafeDestroyObject(ref materialInstance);
            materialInstance = Instantiate(materialOverride != null ? materialOverride : materialOriginal);
            if (guid != GUID.Invalid)
            {
                ArtDatabase.Instance.SetMaterialOffsetScale(materialInstance, texture, guid, 1f / aspectRatio);
            }
            // For RawImage the texture is set in both cases, after any offset and scale from the
            // art database.
            materialInstance.mainTexture = texture;
            rawImage.texture = texture;

            rawImage.material = materialInstance;
        }
    }

    private void updateArt()
    {
        if (!IsInstantiated || !initialized)
        {
            return;
        }
        if (XDebug.Verify(Art != null))
        {
            var texture = ArtTexture;
            // A valid GUID takes priority over ArtTexture.
            if (ArtGuid != GUID.Invalid)
            {
                texture = CardUtil.LoadTexture(ArtGuid, ArtTextureQuality.Default);
            }
            updateArt(Art, ArtMaterial, 
                ref ArtMaterialOriginal, ref ArtMaterialInstance,
                texture, ArtGuid, ArtAspectRatio);

            // The disabled art uses the same texture and settings but keeps its own original and
            // copy, so the two graphics never share a material.
            if (XDebug.Verify(ArtDisabled != null))
            {
                updateArt(ArtDisabled, ArtMaterial, 
                    ref DisabledArtMaterialOriginal, ref DisabledArtMaterialInstance,
                    texture, ArtGuid, ArtAspectRatio);
            }
        }

        // Highlight art is optional and, unlike Art, is not verified; it still uses ArtMaterial as
        // its override.
        if (ArtHighlight != null)
        {
            var highlightTexture = HighlightArtTexture;
            if (HighlightArtGuid != GUID.Invalid)
            {
                highlightTexture = CardUtil.LoadTexture(HighlightArtGuid, ArtTextureQuality.Default);
            }
            updateArt(ArtHighlight, ArtMaterial, 
                ref HighlightArtMaterialOriginal, ref HighlightArtMaterialInstance,
                highlightTexture, HighlightArtGuid, HighlightArtAspectRatio);
        }
        
        if (XDebug.Verify(BorderGlow != null))
        {
            // Glow and hover glow share one color pair, and the border uses its own;
            // BorderHighlight always takes HighlightBorderColor regardless of selection.
            BorderGlow.color = forceSelected ? ActiveGlowColor : InactiveGlowColor;
        }

        if (XDebug.Verify(BorderGlowHover != null))
        {
            BorderGlowHover.color = forceSelected ? ActiveGlowColor : InactiveGlowColor;
        }

        if (XDebug.Verify(Border != null))
        {
            Border.color = forceSelected ? ActiveBorderColor : InactiveBorderColor;
            
        }
        
        if (BorderHighlight != null)
        {
            BorderHighlight.color = HighlightBorderColor;
        }
    }
}

} // namespace BrisaTec.Ccg

/*
 * Zooms a card's artwork into a full-screen gallery view and animates it back again. Enable saves
 * the card's layer, collider states and material, reparents its art mesh under the overlay camera
 * and works out target sizes from the camera's field of view and the screen and image aspect
 * ratios. It then animates the art mesh and the gallery frame toward the camera, while a coroutine
 * loads a higher-resolution image from a local cache or over HTTP. Every close request goes
 * through ModalStates, which calls OnGalleryEnd to restore the card; CurrentCard is cleared only
 * when the return path finishes. The saved layer, collider and material fields are shared between
 * Enable and the restore path, so one card is handled at a time.
 */
namespace BrisaTec.Ccg
{
  using BrisaTec.Util;
  using Moona;
  using System;
  using System.Collections;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Text;
  using TMPro;
  using UnityEngine;
  using UnityEngine.Networking;

  /// <summary>
  /// Controls the full art zoom when clicking artwork. Used by the GameplayUI as well as the Deck Editor.
  /// 
  /// This works on thinking of the artwork itself as a 3D object, a rectangle that is planar with the card's existing artwork location.
  /// The gallery frame is positioned around it in worldspace and then animated to move in front of the main camera.
  /// Lastly it creates a clone of it actual artwork at higher resolution when zoomed in.
  /// </summary>
  public class GalleryController : SceneSingleton<GalleryController>
  {
    /// <summary>
    /// Shown by lerping its conversion to 1 and hidden by lerping to 0; OnGalleryFrameLerp
    /// deactivates it once a lerp toward 0 completes.
    /// </summary>
    public LerpToggle GalleryFrame;
    /// <summary>
    /// Receives the downloaded high-resolution texture; it is parented under the card's art mesh
    /// while shown and moved back under the overlay camera when the gallery ends. Its LerpToggle
    /// fades it in and out.
    /// </summary>
    public MeshRenderer GalleryArt;
    public Canvas Canvas;
    public TextMeshProUGUI ArtistName;
    public TextMeshProUGUI Title;

    /// <summary>
    /// If not assigned in the inspector, Start searches for it by name. Enable uses it for
    /// reparenting and target positions without a null check.
    /// </summary>
    public Camera overlayCamera;

    public UnityEngine.UI.Button LeftButton;
    public UnityEngine.UI.Button RightButton;

    /// <summary>
    /// Kept so CancelGalleryFullArtCoroutine can stop a running download before a new one starts or
    /// when the gallery ends.
    /// </summary>
    private Coroutine GalleryFullArtCoroutine = null;
    private Coroutine GalleryArtMatchArtMeshUVCoroutine = null;
    /// <summary>
    /// The two requests are stored in fields rather than locals so a cancel can abort and dispose
    /// them from outside the coroutine.
    /// </summary>
    private UnityWebRequest GalleryArtHeadRequest = null;
    private UnityWebRequest GalleryArtGetRequest = null;
    /// <summary>
    /// The layer, the two collider flags and oldMaterial are captured in Enable and put back by
    /// OnGalleryEnd and restoreArtMeshPosition.
    /// </summary>
    private int OriginalArtMeshLayer = 0;
    private bool ColliderEnabled = false;
    private bool GalleryButtonColliderEnabled = false;
    /// <summary>
    /// Instantiated once from uiData.ArtMaterial and reused for every zoom; OnDestroy destroys it.
    /// </summary>
    private Material overrideMaterial = null;
    private Material oldMaterial = null;
    /// <summary>
    /// When true, every zoom duration becomes 0. Set by Enable and GalleryEnd(bool) and read when
    /// the zoom-out starts; GalleryEnd() leaves the previous value in place.
    /// </summary>
    private bool animImmediate = false;

    public IGalleryCard CurrentCard { get; private set; }
    /// <summary>
    /// Stays true through the zoom-out animation, because CurrentCard is cleared only in
    /// finishedRestoreArtMeshPosition, so Enable is rejected until the return finishes.
    /// </summary>
    public bool IsActive { get { return this.CurrentCard != null; } }
    public System.Action OnEnabledCallback { get; set; }
    public System.Action OnDisabledCallback { get; set; }
    public System.Action OnGalleryEndFinished { get; set; }

    private System.Action onGalleryPrev = null;
    /// <summary>
    /// Assigning a handler also shows or hides LeftButton, so setting null removes the button.
    /// </summary>
    public System.Action OnGalleryPrev
    {
      get { return onGalleryPrev; }
      set
      {
        onGalleryPrev = value;
        MonoBehaviourUtil.SetGameObjectActive(this.LeftButton, onGalleryPrev != null);
      }
    }

    private System.Action onGalleryNext = null;
    /// <summary>
    /// Same pattern as OnGalleryPrev, driving RightButton.
    /// </summary>
    public System.Action OnGalleryNext
    {
      get { return onGalleryNext; }
      set
      {
        onGalleryNext = value;
        MonoBehaviourUtil.SetGameObjectActive(this.RightButton, onGalleryNext != null);
      }
    }

    /// <summary>
    /// Subscribes to both lerp-complete events, starts with the frame hidden and syncs button
    /// visibility with any handlers assigned before Start ran.
    /// </summary>
    void Start()
    {
      if (XDebug.Verify(this.GalleryArt != null))
      {
        LerpToggle lerpToggle = this.GalleryArt.GetComponent<LerpToggle>();
        if (XDebug.Verify(lerpToggle != null))
        {
          lerpToggle.OnLerpComplete += this.OnGalleryMeshLerp;
        }
      }

      if (XDebug.Verify(this.GalleryFrame != null))
      {
        this.GalleryFrame.gameObject.SetActive(false);
        this.GalleryFrame.OnLerpComplete += this.OnGalleryFrameLerp;
      }

      if (overlayCamera == null)
      {
        GameObject go = GameObjectUtil.SlowFindByNameIncludeInactive("OverlayCamera");
        overlayCamera = go != null ? go.GetComponent<Camera>() : null;

        XDebug.VerifyWarn(overlayCamera != null, "GalleryController could not find OverlayCamera");
      }

      MonoBehaviourUtil.SetGameObjectActive(this.LeftButton, onGalleryPrev != null);
      MonoBehaviourUtil.SetGameObjectActive(this.RightButton, onGalleryNext != null);
    }

    void Update()
    {
      // Input counts only while the application has focus, the Gallery modal state is active and a
      // card is shown.
      if (Application.isFocused && ModalStates.Instance.IsActive(ModalState.Gallery) && this.CurrentCard != null)
      {
        handleInput();
      }
    }

    public void ClickGalleryPrev()
    {
      if (this.OnGalleryPrev != null)
      {
        this.OnGalleryPrev();
      }
    }

    public void ClickGalleryNext()
    {
      if (this.OnGalleryNext != null)
      {
        this.OnGalleryNext();
      }
    }

    /// <summary>
    /// A downward scroll (negative axis) or a Space press ends the gallery. It does this by
    /// clearing the modal state, which calls back into OnGalleryEnd.
    /// </summary>
    private void handleInput()
    {
      bool end = false;

      // Check for hold gallery zoom out
      if (Input.GetAxis("Mouse ScrollWheel") < 0f)
      {
        end = true;
      }

      //Check for hold gallery spacebar
      if (Input.GetKeyDown(KeyCode.Space))
      {
        end = true;
      }

      if (end)
      {
        ModalStates.Instance.Clear(ModalState.Gallery, null);
      }
    }

    /// <summary>
    /// Destroys the instantiated override material and detaches the GalleryArt lerp handler before
    /// the base singleton teardown.
    /// </summary>
    public override void OnDestroy()
    {
      GameObjectUtil.SafeDestroyMaterial(ref overrideMaterial);

      if (this.GalleryArt != null)
      {
        LerpToggle lerpToggle = this.GalleryArt.GetComponent<LerpToggle>();
        if (XDebug.Verify(lerpToggle != null))
        {
          lerpToggle.OnLerpComplete -= this.OnGalleryMeshLerp;
        }
      }
      
      base.OnDestroy();
    }

    /// <summary>
    /// Wraps a deck-editor card in the IGalleryCard adapter and forwards it.
    /// </summary>
    public void Enable(BaseEditorCard card, string title = null, bool immediate = false)
    {
      Enable(new EditorGalleryCard(card), title, immediate);
    }

    /// <summary>
    /// Wraps a gameplay card in the IGalleryCard adapter and forwards it.
    /// </summary>
    public void Enable(BaseCard card, string title = null, bool immediate = false)
    {
      Enable(new GalleryCard(card), title, immediate);
    }

    /// <summary>
    /// Starts the zoom. The art mesh moves from its place on the card to a point straight in front
    /// of the overlay camera, scaled to fill the screen inside the frame border, while the frame
    /// grows from the card's art rectangle to surround it.
    /// </summary>
    public void Enable(IGalleryCard card, string title = null, bool immediate = false)
    {
      // A second Enable while a card is shown or still zooming out is rejected.
      if (!XDebug.Verify(!this.IsActive))
      {
        return;
      }

      GameDatabase.UIData uiData = GlobalSingleton<GameDatabase>.Instance.uiData;

      MSound zoomCard = GlobalSingleton<AudioData>.Instance.GameplayCardZoom;
      if (zoomCard != null)
      {
        zoomCard.Play2D();
      }
      
      // Stop any existing animations.
      AnimPath.Cancel(card.ArtMesh.gameObject);
      AnimPath.Cancel(this.GalleryFrame.gameObject);

      // Registers OnGalleryEnd as the clear callback, so scroll, Space and both GalleryEnd
      // overloads all restore the card through one path.
      ModalStates.Instance.Set(ModalState.Gallery, null, this.OnGalleryEnd);
      
      card.OnGalleryShow(true);

      this.CurrentCard = card;

      // Parse the data out of the incoming card.
      GUID framing = card.Framing;
      MeshRenderer artMesh = card.ArtMesh;

      ArtData artData = ArtDatabase.Instance.GetArtDataFromFraming(framing, card.Name);
      if (!XDebug.Verify(artData != null))
      {
        return;
      }

      this.animImmediate = immediate;

      // Temporarily toggle the layer of the artMesh.
      artMesh.transform.SetParent(this.overlayCamera.transform, true);
      this.OriginalArtMeshLayer = artMesh.gameObject.layer;
      artMesh.gameObject.layer = Layers.AboveOverlay;

      // Only a collider that was enabled here is re-enabled at the end. Disabling it keeps clicks
      // from reaching the card while zoomed.
      this.ColliderEnabled = card.Collider != null ? card.Collider.enabled : false;
      if (this.ColliderEnabled)
      {
        card.Collider.enabled = false;
      }

      this.GalleryButtonColliderEnabled = card.GalleryButtonCollider != null ? card.GalleryButtonCollider.enabled : false;
      if (this.GalleryButtonColliderEnabled)
      {
        card.GalleryButtonCollider.enabled = false;
      }

      setArtMaterial(artMesh, card);

      // The frame starts 0.1 world units along the art's forward vector. The two planes below sit
      // 0.1 and 0.2 against that vector from the card.
      const float frameOffset = 0.1f;

      Vector3 camraDirection = artMesh.transform.rotation * Vector3.forward;
      this.GalleryFrame.transform.position = artMesh.transform.position + camraDirection * frameOffset;
      this.GalleryFrame.transform.rotation = artMesh.transform.rotation;
      // Matching the art's world scale makes the frame start exactly over the card's art
      // rectangle.
      this.GalleryFrame.transform.localScale = artMesh.transform.lossyScale;
      this.GalleryFrame.TransitionSec = this.animImmediate ? 0f : uiData.GalleryZoomSec;
      this.GalleryFrame.gameObject.SetActive(true);
      this.GalleryFrame.LerpTo(1f);

      // Calculate new art mesh size and transformations.
      Plane cardPlane = new Plane(camraDirection, card.Transform.position + camraDirection * -frameOffset);
      Plane artMeshPlane = new Plane(camraDirection, card.Transform.position + camraDirection * -frameOffset * 2);
      float artMeshPlaneDistance = Mathf.Abs(cardPlane.GetDistanceToPoint(this.overlayCamera.transform.position));
      float galleryFramePlaneDistance = Mathf.Abs(artMeshPlane.GetDistanceToPoint(this.overlayCamera.transform.position));
      Vector3 artMeshWorldPosition = this.overlayCamera.transform.position + this.overlayCamera.transform.rotation * Vector3.forward * artMeshPlaneDistance;
      Vector3 galleryFrameWorldPosition = this.overlayCamera.transform.position + this.overlayCamera.transform.rotation * Vector3.forward * galleryFramePlaneDistance;

      float imageAspect = (float)artData.fullw / (float)artData.fullh;
      float screenAspect = (float)Screen.width / (float)Screen.height;
      // Visible height at depth d is 2·d·tan(fov/2), with Unity's vertical field of view. For fov
      // 60 and d 10 that is 11.55. cardAreaTotalWidth uses the same formula at the other depth, so
      // it is also a height and is used to size the frame.
      float cardAreaTotalHeight = 2.0f * galleryFramePlaneDistance * Mathf.Tan(this.overlayCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
      float cardAreaTotalWidth = 2.0f * artMeshPlaneDistance * Mathf.Tan(this.overlayCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);

      // The image is width-limited when it is wider than the screen. Example: a 2000x1000 image
      // has aspect 2.0; on 1920x1080 (1.778) it touches the sides.
      bool isFullArtTouchingSides = imageAspect > screenAspect;

      Vector3 artScale;
      Vector3 artMeshScale;
      if (isFullArtTouchingSides)
      {
        // Full artwork will span the entire width of the camera view.
        float width = cardAreaTotalHeight * screenAspect;
        float height = cardAreaTotalHeight * screenAspect / imageAspect;

        // The art mesh is inside the art image have to take the frame into account too.
        Vector3 rightEdgeOfTextureOnMesh = galleryFrameWorldPosition + this.overlayCamera.transform.rotation * Vector3.right * (width / 2.0f);
        float frameToArtBorderRatio = (GetArtRightFromFrameRight(rightEdgeOfTextureOnMesh, artMeshPlane) - galleryFrameWorldPosition).magnitude / (rightEdgeOfTextureOnMesh - galleryFrameWorldPosition).magnitude;

        artMeshScale = new Vector3(width, height, 1f) * frameToArtBorderRatio;

        // Frame scale at its own depth, spanning the full visible width.
        artScale = new Vector3(cardAreaTotalWidth * screenAspect, cardAreaTotalWidth * screenAspect / imageAspect);
      }
      else // Full artwork will span the entire height of the camera view.
      {
        // Height-limited case: the art fills the visible height and the width follows from the
        // image aspect.
        float height = cardAreaTotalHeight;
        float width = cardAreaTotalHeight * imageAspect;

        // The art mesh would be inside the art image have to take the frame into account too.
        Vector3 topEdgeOfTextureOnMesh = galleryFrameWorldPosition + this.overlayCamera.transform.rotation * Vector3.up * (height / 2.0f);
        float frameToArtBorderRatio = (GetArtTopFromFrameTop(topEdgeOfTextureOnMesh, artMeshPlane) - galleryFrameWorldPosition).magnitude / (topEdgeOfTextureOnMesh - galleryFrameWorldPosition).magnitude;

        artMeshScale = new Vector3(width, height, 1f) * frameToArtBorderRatio;

        artScale = new Vector3(cardAreaTotalWidth * imageAspect, cardAreaTotalWidth);
      }

      // Start loading the full resolution artwork.
      this.CancelGalleryFullArtCoroutine();
      MonoBehaviourUtil.SafeStartCoroutine(this, ref this.GalleryFullArtCoroutine, GalleryFullArt(framing, artMesh, isFullArtTouchingSides));

      // Display the artwork meta info - title and artist.
      if (XDebug.Verify(this.ArtistName != null))
      {
        this.ArtistName.text = !string.IsNullOrEmpty(artData.artist) ? Moona.Localization.Get(artData.artist) : string.Empty;
      }
      if (XDebug.Verify(this.Title != null))
      {
        this.Title.text = title != null ? title : string.Empty;
      }

      // Animate the zoom in.
      Vector2 offset = Vector2.zero;
      Vector2 scale = Vector2.one;

      Transform transform = artMesh.transform;
      Material artMaterial = artMesh.material;

      AnimPath.Animate(
        artMesh.gameObject,
        new[]
        {
          // Start the path on the node representing the art's current position on the card in worldspace.
          new AnimPath.Node(
            transform.position,
            transform.rotation,
            transform.lossyScale,
            artMaterial.mainTextureOffset,
            artMaterial.mainTextureScale),
          new AnimPath.Node(
            galleryFrameWorldPosition,
            this.overlayCamera.transform.rotation,
            artMeshScale,
            offset,
            scale,
            this.animImmediate? 0f : uiData.GalleryZoomSec),
        },
        () =>
        {
          // Reads CurrentCard when the path completes rather than capturing the card, so nothing
          // is shown if the gallery was cleared meanwhile.
          IGalleryCard postConvertCard = this.CurrentCard;

          if (this.Canvas != null)
          {
            MonoBehaviourUtil.SetGameObjectActive(this.Canvas, true);
          }

          if (postConvertCard != null)
          {
            this.CurrentCard.ShowCard(0f, true);
          }
        });

      // Animate the frame to surround the artwork in-front of the camera
      AnimPath.Animate(
        this.GalleryFrame.gameObject,
        new[]
        {
          new AnimPath.Node(artMeshWorldPosition, this.overlayCamera.transform.rotation, artScale, this.animImmediate? 0f : uiData.GalleryZoomSec),
        });

      // Call on enabled - allows the UI to show any enabled state options.
      if (OnEnabledCallback != null)
      {
        this.OnEnabledCallback();
      }
    }

    /// <summary>
    /// Copies the card material's texture and UV crop onto the shared override material and
    /// remembers the old material so revertArtMaterial can restore it.
    /// </summary>
    private void setArtMaterial(MeshRenderer renderer, IGalleryCard card)
    {
      if (!XDebug.Verify(renderer.material != null))
      {
        return;
      }

      if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.uiData.ArtMaterial != null))
      {
        return;
      }

      if (this.overrideMaterial == null)
      {
        this.overrideMaterial = Material.Instantiate(GlobalSingleton<GameDatabase>.Instance.uiData.ArtMaterial);
      }

      this.oldMaterial = renderer.material;
      this.overrideMaterial.mainTexture = this.oldMaterial.mainTexture;
      this.overrideMaterial.mainTextureOffset = this.oldMaterial.mainTextureOffset;
      this.overrideMaterial.mainTextureScale = this.oldMaterial.mainTextureScale;
      renderer.material = this.overrideMaterial;
    }

    /// <summary>
    /// Does nothing when no material was captured, such as when setArtMaterial returned early.
    /// </summary>
    private void revertArtMaterial(MeshRenderer renderer)
    {
      if (this.oldMaterial != null)
      {
        renderer.material = this.oldMaterial;
      }
    }

    /// <summary>
    /// The configured border width in points, converted to screen pixels for the projection
    /// helpers.
    /// </summary>
    private float GalleryFrameBorderPixels
    {
      get { return InputNormalizer.PointsToPixels(GlobalSingleton<GameDatabase>.Instance.uiData.GalleryBorderPoints); }
    }

    /// <summary>
    /// Screen y grows upward, so a negative y offset moves the frame's top edge down to where the
    /// art's top edge belongs.
    /// </summary>
    private Vector3 GetArtTopFromFrameTop(Vector3 frameTop, Plane artPlane)
    {
      Vector2 borderOffset = new Vector2(0, -this.GalleryFrameBorderPixels);
      Vector3 newArtTop;
      GalleryController.OffsetByCameraPixels(this.overlayCamera, artPlane, frameTop, borderOffset, out newArtTop);
      return newArtTop;
    }

    private Vector3 GetFrameTopFromArtTop(Vector3 artTop, Plane artPlane)
    {
      Vector2 borderOffset = new Vector2(0, this.GalleryFrameBorderPixels);
      Vector3 newFrameOffset;
      GalleryController.OffsetByCameraPixels(this.overlayCamera, artPlane, artTop, borderOffset, out newFrameOffset);
      return newFrameOffset;
    }

    private Vector3 GetFrameRightFromArtRight(Vector3 artRight, Plane artPlane)
    {
      Vector2 borderOffset = new Vector2(this.GalleryFrameBorderPixels, 0);
      Vector3 newFrameOffset;
      GalleryController.OffsetByCameraPixels(this.overlayCamera, artPlane, artRight, borderOffset, out newFrameOffset);
      return newFrameOffset;
    }

    /// <summary>
    /// A negative x offset moves the frame's right edge left by the border width, giving the art's
    /// right edge.
    /// </summary>
    private Vector3 GetArtRightFromFrameRight(Vector3 frameRight, Plane artPlane)
    {
      Vector2 borderOffset = new Vector2(-this.GalleryFrameBorderPixels, 0);
      Vector3 newArtRight;
      GalleryController.OffsetByCameraPixels(this.overlayCamera, artPlane, frameRight, borderOffset, out newArtRight);
      return newArtRight;
    }

    /// <summary>
    /// Projects a world point to screen space, shifts it by a pixel offset and casts a camera ray
    /// back onto the plane. This turns a fixed pixel border into world units at that plane's depth.
    /// </summary>
    private static bool OffsetByCameraPixels(Camera camera, Plane plane, Vector3 worldPoint, Vector2 screenPixels, out Vector3 offsettedWorldPoint)
    {
      Vector3 artScreenMeshPoint = camera.WorldToScreenPoint(worldPoint);
      artScreenMeshPoint += (Vector3)screenPixels;
      Ray ray = camera.ScreenPointToRay(artScreenMeshPoint);
      return Raycast(plane, ray, out offsettedWorldPoint);
    }

    /// <summary>
    /// Plane.Raycast fails when the ray is parallel to the plane or the plane is behind the ray's
    /// origin; the intercept is then the zero vector and false is returned.
    /// </summary>
    private static bool Raycast(Plane plane, Ray ray, out Vector3 intercept)
    {
      float enter;
      if (plane.Raycast(ray, out enter))
      {
        intercept = ray.GetPoint(enter);
        return true;
      }
      intercept = default(Vector3);
      return false;
    }

    /// <summary>
    /// Closes through ModalStates, which calls OnGalleryEnd; the duration uses whatever
    /// animImmediate was last set to.
    /// </summary>
    public void GalleryEnd()
    {
      ModalStates.Instance.Clear(ModalState.Gallery, null);
    }

    public void GalleryEnd(bool immediate)
    {
      this.animImmediate = immediate;

      ModalStates.Instance.Clear(ModalState.Gallery, null);
    }

    /// <summary>
    /// Modal clear callback. It stops the download and the frame animation, hides the title and
    /// artist canvas and, if the card still exists, restores its layer, colliders and visibility
    /// before animating the art back.
    /// </summary>
    public void OnGalleryEnd()
    {
      if (this.CurrentCard == null)
      {
        return;
      }

      this.CancelGalleryFullArtCoroutine();
      AnimPath.Cancel(this.GalleryFrame.gameObject); // Stop all animations.

      if (this.Canvas != null)
      {
        MonoBehaviourUtil.SetGameObjectActive(this.Canvas, false);
      }

      // When the card object no longer exists, nothing is animated back; GalleryArt returns to the
      // camera and the gallery finishes at once.
      if (this.CurrentCard.GameObject != null)
      {
        AnimPath.Cancel(this.CurrentCard.ArtMesh.gameObject);

        this.CurrentCard.ArtMesh.gameObject.layer = this.OriginalArtMeshLayer;

        if (this.ColliderEnabled)
        {
          this.CurrentCard.Collider.enabled = true;
        }

        if (this.GalleryButtonColliderEnabled)
        {
          this.CurrentCard.GalleryButtonCollider.enabled = true;
        }

        this.CurrentCard.ShowCard(1f, true);
        this.restoreArtMeshPosition(this.CurrentCard, this.animImmediate ? 0f : GlobalSingleton<GameDatabase>.Instance.uiData.GalleryZoomSec);
      }
      else
      {
        // worldPositionStays is false, so GalleryArt keeps its local transform relative to the
        // camera.
        this.GalleryArt.transform.SetParent(this.overlayCamera.transform, false);
        this.finishedRestoreArtMeshPosition();
      }
      
      GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom.Play2D();
      
      if (this.OnDisabledCallback != null)
      {
        this.OnDisabledCallback();
      }
    }

    /// <summary>
    /// Reparents the art mesh back to the card, keeping its world pose, then animates it in local
    /// space to the prefab's local transform and the card's UV crop. The finish callback snaps the
    /// transform, returns GalleryArt, reverts the material and clears CurrentCard.
    /// </summary>
    private void restoreArtMeshPosition(IGalleryCard card, float transitionSec)
    {
      MeshRenderer artMesh = card.ArtMesh;

      Transform artMeshParent = card.ArtMeshParent;
      artMesh.transform.SetParent(artMeshParent, true);

      IGalleryCard prefabCard = card.Prefab;
      Vector3 artpos = prefabCard.ArtMesh.transform.localPosition;
      Vector3 artsca = prefabCard.ArtMesh.transform.localScale;
      Quaternion artrot = prefabCard.ArtMesh.transform.localRotation;

      // The frame's world target is the prefab art transform as seen under the current parent, so
      // it shrinks back over the card's art rectangle.
      Vector3 calculatedGalleryFramePosition = artMeshParent.TransformPoint(artpos);
      Quaternion calculatedGalleryFrameRotation = artMeshParent.rotation * artrot;
      Vector3 calculatedGalleryFrameScale = Vector3.Scale(artMeshParent.lossyScale, artsca);

      Vector2 newOffset;
      Vector2 newScale;
      // The cast needs mainTexture to be a Texture2D; GetMaterialOffsetScale uses it to compute
      // the crop for the card's aspect ratio.
      Texture2D texture = (Texture2D)artMesh.material.mainTexture;
      GUID framing = card.Framing;
      ArtDatabase.Instance.GetMaterialOffsetScale(texture, framing, card.ArtInverseAspectRatio, out newOffset, out newScale);

      AnimPath.Animate(
        artMesh.gameObject,
        new[]
        {
          new AnimPath.Node(artpos, artrot, artsca, newOffset, newScale, transitionSec),
        },
        () =>
        {
          artMesh.transform.localRotation = artrot;
          artMesh.transform.localScale = artsca;
          artMesh.transform.localPosition = artpos;

          this.GalleryArt.transform.SetParent(this.overlayCamera.transform, false);
          this.revertArtMaterial(artMesh);

          this.finishedRestoreArtMeshPosition();
        },
        AnimPath.PathFlags.CallFinishOnDestroy
        | AnimPath.PathFlags.CallFinishOnDisable
        | AnimPath.PathFlags.CallFinishOnCancel
        | AnimPath.PathFlags.CallFinishOnAppend
        | AnimPath.PathFlags.DisallowAppend
        | AnimPath.PathFlags.DestroyOnDisable
        | AnimPath.PathFlags.PositionLocal
        | AnimPath.PathFlags.RotationLocal);

      // Fades GalleryArt out while copying the mesh's animating UVs onto it, so both images crop
      // the same way as they shrink.
      LerpToggle galleryArtLerp = this.GalleryArt.GetComponent<LerpToggle>();
      galleryArtLerp.LerpTo(0f);
      MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.GalleryArtMatchArtMeshUVCoroutine, this.GalleryArtMatchArtMeshUV(artMesh, newOffset, newScale));

      // Dividing the target world scale by the frame parent's world scale gives a local scale;
      // e.g. (2,3,1) under a parent scaled 0.5 becomes (4,6,2).
      Vector3 calculatedArtMeshScale = new Vector3(calculatedGalleryFrameScale.x / this.GalleryFrame.transform.parent.lossyScale.x,
          calculatedGalleryFrameScale.y / this.GalleryFrame.transform.parent.lossyScale.y,
          calculatedGalleryFrameScale.z / this.GalleryFrame.transform.parent.lossyScale.z);

      this.GalleryFrame.LerpTo(0f);

      AnimPath.Animate(
        this.GalleryFrame.gameObject,
        new[]
             {
          new AnimPath.Node(calculatedGalleryFramePosition + new Vector3(0, 0, 0.001f), calculatedGalleryFrameRotation, calculatedArtMeshScale, transitionSec)
        });
    }

    /// <summary>
    /// Clearing CurrentCard makes IsActive false, and the card is told it is no longer in the
    /// gallery before OnGalleryEndFinished runs.
    /// </summary>
    private void finishedRestoreArtMeshPosition()
    {
      if (this.CurrentCard != null)
      {
        this.CurrentCard.OnGalleryShow(false);
        this.CurrentCard = null;
      }

      if (this.OnGalleryEndFinished != null)
      {
        this.OnGalleryEndFinished();
      }
    }

    /// <summary>
    /// Fires when either the fade-in or fade-out finishes, ending the per-frame UV copy.
    /// </summary>
    private void OnGalleryMeshLerp(object sender, LerpCompleteArgs args)
    {
      MonoBehaviourUtil.SafeStopCoroutine(this, ref this.GalleryArtMatchArtMeshUVCoroutine);
    }

    private void OnGalleryFrameLerp(object sender, LerpCompleteArgs args)
    {
      // The frame is deactivated only after a lerp toward 0, not after it finishes showing.
      if (this.GalleryFrame.TargetConversion == 0f)
      {
        this.GalleryFrame.gameObject.SetActive(false);
      }
    }

    /// <summary>
    /// Copies the art mesh's main texture offset and scale onto GalleryArt each frame while
    /// AnimPath changes them. It ends when the mesh is destroyed, when the loop condition fails,
    /// after 10 seconds with a warning, or when OnGalleryMeshLerp stops it.
    /// </summary>
    IEnumerator GalleryArtMatchArtMeshUV(MeshRenderer artMesh, Vector2 targetOffset, Vector2 targetScale)
    {
      float startTime = Time.time;

      Vector2 textureOffset;
      Vector2 textureScale;

      do
      {
        // Quit if the card was deleted out from under us.
        if (artMesh == null)
        {
          break;
        }

        textureOffset = artMesh.material.GetTextureOffset("_MainTex");
        textureScale = artMesh.material.GetTextureScale("_MainTex");

        GalleryArt.material.SetTextureOffset("_MainTex", textureOffset);
        GalleryArt.material.SetTextureScale("_MainTex", textureScale);

        // Failsafe
        if (Time.time > startTime + 10.0f)
        {
          XDebug.LogWarning("Gallery zoom didn't reach expected uv: {0} and scale: {1} actual uv: {2} actual scale: {3}", targetOffset, targetScale, textureOffset, textureScale);
          break;
        }

        yield return null;
      }
      while (textureOffset != targetOffset && textureScale != targetScale);
    }

    /// <summary>
    /// Server-side name: the art entry's file name plus ".jpg"; null when the framing or its art
    /// data is unknown.
    /// </summary>
    private static string GetArtFilename(GUID framingGuid)
    {
      FramingData framingData;
      if (ArtDatabase.Instance.FramingByGuid.TryGetValue(framingGuid, out framingData))
      {
        ArtData artData = ArtDatabase.Instance.GetArtData(framingData.art);
        if (artData != null)
        {
          return artData.file + ".jpg";
        }
      }
      return null;
    }

    /// <summary>
    /// Cache name comes from the framing GUID in hex plus ".dat", so cache files are keyed by
    /// framing rather than by art file.
    /// </summary>
    private static string GetArtFilenameOnDisk(GUID framingGuid)
    {
      FramingData framingData;
      if (ArtDatabase.Instance.FramingByGuid.TryGetValue(framingGuid, out framingData))
      {
        return framingGuid.ToHexString() + ".dat";
      }
      return null;
    }

    /// <summary>
    /// Picks a resolution, sends a HEAD request, then uses the cached file if it is current,
    /// otherwise downloads with GET and writes a compressed copy to disk. A texture from either
    /// source is shown on GalleryArt over the zoomed art mesh.
    /// </summary>
    IEnumerator GalleryFullArt(GUID framingGuid, MeshRenderer artMesh, bool isFullArtTouchingSides)
    {
      FramingData framingData;
      if (!ArtDatabase.Instance.FramingByGuid.TryGetValue(framingGuid, out framingData))
      {
        yield break;
      }

      ArtData artData = ArtDatabase.Instance.GetArtData(framingData.art);
      if (artData == null)
      {
        yield break;
      }

      const string DefaultGalleryUrlFormat = "http://10.1.10.100/gallery/{1}";
      // In the format string, {0} receives the resolution and {1} the file name; the constant is
      // used when the settings give null.
      string galleryUrlFormat = GlobalSingleton<ClientController>.Instance.GameSettings.GalleryUrlFormat ?? DefaultGalleryUrlFormat;

      // Figure out which resolution to use.
      int[] RESOLUTIONS = { 1024, 2048, 4096 };

      const float SCALE = 1.15f;
      // Walks from largest to smallest and overwrites while the display width is under resolution
      // × 1.15, ending at the smallest that fits. Width 1920: 4096 (4710) fits, 2048 (2355) fits,
      // 1024 (1177.6) does not, so 2048. Width 5000 fits none and keeps 4096.
      int resolution = RESOLUTIONS.Last();

      int artDisplayWidth = Screen.width;
      // When height-limited, the displayed width is screen height × image aspect; at 1080 and 1.5
      // that is 1620, which picks 2048.
      if (!isFullArtTouchingSides)
      {
        float imageAspect = (float)artData.fullw / (float)artData.fullh;
        artDisplayWidth = (int)(Screen.height * imageAspect);
      }

      for (int  i = RESOLUTIONS.Length - 1; i >= 0; i--)
      {
        if (artDisplayWidth < RESOLUTIONS[i] *  SCALE)
        {
          resolution = RESOLUTIONS[i];
        }
      }
      
      string artFilename = GetArtFilename(framingGuid);
      if (artFilename == null)
      {
        yield break;
      }

      string url;
      // A malformed format string from settings is logged and the load abandoned rather than
      // thrown.
      try
      {
        url = string.Format(galleryUrlFormat, resolution, artFilename);
      }
      catch (System.FormatException ex)
      {
        XDebug.LogWarning("Failed to format Gallery URL {0} {1} {2}: {3}", galleryUrlFormat, resolution, artFilename, ex);
        yield break;
      }

      // The finally block disposes and nulls both requests on every exit from this block, so a
      // later cancel does not touch disposed requests.
      try
      {
        // The HEAD response supplies content-length and last-modified, which decide whether the
        // cached file can be used.
        GalleryArtHeadRequest = UnityWebRequest.Head(url);
        yield return GalleryArtHeadRequest.SendWebRequest();

        if (GalleryArtHeadRequest.isNetworkError)
        {
          XDebug.LogWarning("Failed to send HTTP HEAD to {0}: {1}", url, GalleryArtHeadRequest.error);
          yield break;
        }
        // Any non-2xx status abandons the load and logs the headers.
        if (GalleryArtHeadRequest.responseCode < 200 || GalleryArtHeadRequest.responseCode >= 300)
        {
          XDebug.LogWarning("HTTP HEAD to {0} returned status code: {1} headers: {2}", url, GalleryArtHeadRequest.responseCode, this.FormatHeaders(GalleryArtHeadRequest.GetResponseHeaders()));
          yield break;
        }

        // Try loading from the local disk first.
        Texture2D texture = null;
        // The path includes the resolution, so each size is cached separately.
        string localPath = this.GetGalleryPath(framingGuid, resolution);
        if (IsCachedGalleryArtCurrent(localPath, GalleryArtHeadRequest, out texture) == false)
        {
          GalleryArtGetRequest = UnityWebRequestTexture.GetTexture(url);
          yield return GalleryArtGetRequest.SendWebRequest();

#pragma warning disable 0184
          DownloadHandlerTexture downloader = GalleryArtGetRequest.downloadHandler as DownloadHandlerTexture;
          if (XDebug.Verify(downloader != null))
          {
            DateTime lastModifiedTime;
            bool hastLastModifiedTime = TryGetLastModified(GalleryArtGetRequest, out lastModifiedTime);

            // Yields until the request or its download handler reports done before the texture and
            // data are read.
            while (!downloader.isDone && !GalleryArtGetRequest.isDone)
            {
              XDebug.Log("Waiting for downloader to finish downloading {0}", url);
              yield return null;
            }

            if (GalleryArtGetRequest.isHttpError)
            {
              XDebug.LogWarning("Failed to send HTTP GET to {0}: {1}, code: {2}", url, GalleryArtGetRequest.error, GalleryArtGetRequest.responseCode);
              yield break;
            }
            if (GalleryArtGetRequest.responseCode < 200 || GalleryArtGetRequest.responseCode >= 300)
            {
              XDebug.LogWarning("HTTP GET to {0} returned status code: {1} headers: {2}", url, GalleryArtGetRequest.responseCode, this.FormatHeaders(GalleryArtGetRequest.GetResponseHeaders()));
              yield break;
            }

            texture = downloader.texture;

            // The image bytes are compressed behind a four-byte header and written asynchronously;
            // the file's write time is set to the server's last-modified so the next HEAD check
            // finds it current.
            FileSystem.VerifyDirectoryExists(FileSystem.GetDirectoryFromFilePath(localPath));
            byte[] header = new byte[] { 0x6d, 0x79, 0x74, 0x68 };
            byte[] compressedData = FileSystem.Compress(downloader.data, 0, -1, header, 0, -1);
            if (compressedData != null)
            {
              XDebug.Log("Writing texture to disk:" + localPath);
              Stream writer = new BufferedStream(new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write));
              writer.BeginWrite(compressedData, 0, compressedData.Length, delegate (IAsyncResult asyncResult)
              {
                writer.EndWrite(asyncResult);
                writer.Close();
                if (hastLastModifiedTime)
                {
                  FileSystem.GetFileInfo(localPath).LastWriteTimeUtc = lastModifiedTime;
                }
              }, null);
            }
          }
        }
        else
        {
          XDebug.Log("Loaded texture from disk:" + localPath);
        }

        // Destroys the previous gallery texture, gives GalleryArt the art mesh's layer and parent,
        // fades it in from 0 and syncs its UVs toward the full-texture offset zero and scale one.
        if (texture != null)
        {
          if (GalleryArt.material.mainTexture != null)
          {
            UnityEngine.Object.Destroy(GalleryArt.material.mainTexture);
          }
          texture.wrapMode = TextureWrapMode.Clamp;
          GalleryArt.material.mainTexture = texture;
          GalleryArt.gameObject.layer = artMesh.gameObject.layer;
          GalleryArt.transform.SetParent(artMesh.transform, false);
          GalleryArt.gameObject.SetActive(true);

          LerpToggle lerp = GalleryArt.GetComponent<LerpToggle>();
          lerp.ConversionProportion = 0.0f;
          lerp.LerpTo(1f);

          MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.GalleryArtMatchArtMeshUVCoroutine, this.GalleryArtMatchArtMeshUV(artMesh, Vector2.zero, Vector2.one));
        }
      }
      finally
      {
        if (GalleryArtHeadRequest != null)
        {
          GalleryArtHeadRequest.Dispose();
          GalleryArtHeadRequest = null;
        }
        if (GalleryArtGetRequest != null)
        {
          GalleryArtGetRequest.Dispose();
          GalleryArtGetRequest = null;
        }
      }

      // Cleared only when the coroutine runs to this point; cancels clear it through
      // SafeStopCoroutine.
      GalleryFullArtCoroutine = null;
    }

    /// <summary>
    /// The cache counts as current only if content-length parses, last-modified parses, the file is
    /// not older than the server copy, the header bytes match, decompression works and the
    /// decompressed length equals content-length. Example: content-length 500000 needs exactly
    /// 500000 decompressed bytes.
    /// </summary>
    private bool IsCachedGalleryArtCurrent(string localPath, UnityWebRequest headRequest, out Texture2D texture)
    {
      texture = null;
      string contentLengthString = headRequest.GetResponseHeader("content-length");
      int contentLength;
      if (!Int32.TryParse(contentLengthString, out contentLength))
      {
        XDebug.LogWarning("Failed to parse content-length {0} as int in HTTP HEAD to {1}", contentLengthString, headRequest.url);
        return false;
      }

      DateTime serverLastModifiedTime;
      if (!TryGetLastModified(headRequest, out serverLastModifiedTime))
      {
        return false;
      }

      if (FileSystem.FileExists(localPath))
      {
        FileInfo fileInfo = FileSystem.GetFileInfo(localPath);
        if (serverLastModifiedTime > fileInfo.LastWriteTimeUtc)
        {
          return false;
        }

        byte[] saveData = FileSystem.ReadAllBytes(localPath);
        if (saveData == null || saveData.Length < 4)
        {
          return false;
        }

        byte[] header = new byte[] { 0x6d, 0x79, 0x74, 0x68 };
        for (int i = 0; i < header.Length; i++)
        {
          if (saveData[i] != header[i])
          {
            return false;
          }
        }

        saveData = FileSystem.Decompress(saveData, 4);
        if (saveData == null)
        {
          return false;
        }

        if (contentLength == saveData.Length)
        {
          // Created at 2x2; LoadImage resizes it to the decoded image.
          texture = new Texture2D(2, 2);
          texture.LoadImage(saveData);
          return texture != null;
        }
      }
      return false;
    }

    /// <summary>
    /// Builds PersistentDataPath/Gallery/&lt;resolution&gt;/&lt;GUID hex&gt;.dat, or null when the
    /// framing is unknown.
    /// </summary>
    private string GetGalleryPath(GUID framingGuid, int resolution)
    {
      string filename = GetArtFilenameOnDisk(framingGuid);
      if (filename != null)
      {
        return FileSystem.PathCombine(FileSystem.PersistentDataPath, "Gallery", resolution.ToString(), filename);
      }
      return null;
    }

    /// <summary>
    /// Parses the header as UTC so it compares directly with LastWriteTimeUtc. A missing header
    /// returns false quietly; an unparsable one is logged first.
    /// </summary>
    private static bool TryGetLastModified(UnityWebRequest request, out DateTime lastModifiedTime)
    {
      lastModifiedTime = default(DateTime);
      string lastModifiedString = request.GetResponseHeader("last-modified");
      if (!String.IsNullOrEmpty(lastModifiedString))
      {
        if (DateTime.TryParse(lastModifiedString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastModifiedTime))
        {
          return true;
        }
        XDebug.LogWarning("Failed to parse last-modified: {0} as DateTime in HTTP {1} to {2}", lastModifiedString, request.method, request.url);
      }
      return false;
    }

    /// <summary>
    /// Formats headers sorted by key for log messages, e.g. "a": "1", "b": "2".
    /// </summary>
    private string FormatHeaders(System.Collections.Generic.Dictionary<string, string> headers)
    {
      StringBuilder stringBuilder = new StringBuilder();
      if (XDebug.Verify(headers != null))
      {
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> sortedHeaders = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(headers);
        sortedHeaders.Sort(Algorithm.KeyValueCompare);

        bool start = true;
        foreach (var kvp in sortedHeaders)
        {
          if (!start)
          {
            stringBuilder.Append(", ");
          }
          stringBuilder.AppendFormat("\"{0}\": \"{1}\"", kvp.Key, kvp.Value);
          start = false;
        }
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Stops the coroutine first, then aborts and disposes any request it left in flight.
    /// </summary>
    private void CancelGalleryFullArtCoroutine()
    {
      MonoBehaviourUtil.SafeStopCoroutine(this, ref this.GalleryFullArtCoroutine);
      this.SafeAbort(ref this.GalleryArtHeadRequest);
      this.SafeAbort(ref this.GalleryArtGetRequest);
    }

    /// <summary>
    /// Aborts only a request that has not finished, then disposes it and nulls the field so later
    /// calls skip it.
    /// </summary>
    private void SafeAbort(ref UnityWebRequest request)
    {
      if (request != null)
      {
        if (!request.isDone)
        {
          request.Abort();
        }
        request.Dispose();
        request = null;
      }
    }
  }
}

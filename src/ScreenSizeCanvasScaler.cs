/*
 * Sets a canvas scale factor from the physical screen size rather than its pixel count. The screen
 * is measured in inches using an estimated DPI and compared with ReferenceResolution at
 * ReferenceDpi. The difference is damped by GrowthRate or ShrinkRate, capped so MinimumResolution
 * still fits, then converted back to pixels. Update recomputes when the screen size, the estimate
 * or the rect changes. Root canvases take the result as scaleFactor, and nested canvases as a
 * local scale.
 */
using System;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  [RequireComponent(typeof(Canvas))]
  [DisallowMultipleComponent]
  [BrisaTec.Util.ScriptOrder(-100)]
  public class ScreenSizeCanvasScaler : MonoBehaviour
  {
    public Vector2 ReferenceResolution = new Vector3( 1600.0f, 900.0f );
    public Vector2 MinimumResolution = new Vector3( 800.0f, 450.0f );
    [Range(1,1000)]
    public float ReferenceDpi = 96;
    [Tooltip("UI is scaled up by this rate multiplied by the ratio of the actual screen size to the ideal size.")]
    [Range( 0.0f, 1.0f )]
    public float GrowthRate = 0.8f;
    [Range( 0.0f, 1.0f )]
    public float ShrinkRate = 0.8f;
    public bool ScaleCanvasRect;
    public float CanvasScaleFactor { get; private set; }
    
    Canvas canvas;
    RectTransform rectTransform;
    int viewportWidth;
    int viewportHeight;
    float viewportDpi;
    bool dirtyRectTransform;
    /// <summary>
    /// Static, so the zero-DPI warning is logged once across all instances.
    /// </summary>
    static bool dpiWarningLogged;
    static float screenDiagonal;

    public static float ScreenDiagonal { 
      get 
      {
        return screenDiagonal; 
      }
    }
    
    public static float EstimateViewportDpi()
    {
      float dpi = Screen.dpi;
      if( dpi > 0 && Screen.fullScreen )
      {
        long secs = XTime.Seconds;
        // The estimate is cached and redone only when width, height, DPI or orientation changes,
        // or after more than ten seconds.
        if( Screen.width != evdScreenWidth ||
          Screen.height != evdScreenHeight ||
          dpi != evdScreenDpi ||
          Screen.orientation != evdScreenOrientation ||
          secs - evdLastEstimate > evdEstimatePeriodSecs )
        {
          evdScreenWidth = Screen.width;
          evdScreenHeight = Screen.height;
          evdScreenDpi = dpi;
          evdScreenOrientation = Screen.orientation;
          evdLastEstimate = secs;
          evdDpi = dpi;
          
          var resolutions = Screen.resolutions;
          if( resolutions != null && resolutions.Length != 0 )
          {
            // Handles running below native resolution: DPI is scaled by current width over the
            // widest supported width. For example, 1280 px on a 2560 px display at 220 dpi gives
            // 110.
            int maxWidth = resolutions.Max( r => r.width );
            if( maxWidth > 1 )
              evdDpi = (float)evdScreenWidth / maxWidth * dpi;
          }
        }

        if( evdDpi != 0.0f )
          dpi = evdDpi;
      }
      
      if( dpi == 0.0f )
      {
        dpi = 96;
        if( dpiWarningLogged == false )
        {
          XDebug.LogWarning( "UnityEngine.Screen.dpi is 0. Assuming 96." );
          dpiWarningLogged = true;
        }
      }
      
      return dpi;
    }
    
    public void Awake()
    {
      canvas = GetComponent< Canvas >();
      rectTransform = GetComponent< RectTransform >();
      UpdateCanvasScaleFactor();
    }
    
    void OnEnable()
    {
      dirtyRectTransform = true;
    }
    
    public void OnValidate()
    {
      dirtyRectTransform = true;
    }
    
    public void Update()
    {
      if( viewportWidth != Screen.width ||
        viewportHeight != Screen.height ||
        viewportDpi != EstimateViewportDpi() ||
        dirtyRectTransform == true )
      {
        UpdateCanvasScaleFactor();
        dirtyRectTransform = false;
      }
    }
    
    public void OnRectTransformDimensionsChange()
    {
      dirtyRectTransform = true;
    }
    
    public void UpdateCanvasScaleFactor()
    {
      if( canvas == null )
        canvas = GetComponent< Canvas >();
      
      if( canvas != null )
      {
        viewportWidth = Screen.width;
        viewportHeight = Screen.height;
        viewportDpi = EstimateViewportDpi();
        float screenWidth = viewportWidth / viewportDpi;
        float screenHeight = viewportHeight / viewportDpi;
        float idealWidth = ReferenceResolution.x / ReferenceDpi;
        float idealHeight = ReferenceResolution.y / ReferenceDpi;
        float scaleX = screenWidth / idealWidth;
        float scaleY = screenHeight / idealHeight;
        
        // Example: 1920x1080 against 1600x900, both at 96 dpi, gives scaleX = scaleY = 1.2; with
        // GrowthRate 0.8 the factor is 1 + 0.2 * 0.8 = 1.16.
        float worstScale = Mathf.Min( scaleX, scaleY );
        CanvasScaleFactor = 1.0f;
        float scaleRate = worstScale > 1.0f ? GrowthRate : ShrinkRate;
        CanvasScaleFactor = 1.0f + ( worstScale - 1.0f ) * scaleRate;
        
        if( MinimumResolution.x > 0 && MinimumResolution.y > 0 )
        {
          float minIdealWidth = MinimumResolution.x / ReferenceDpi;
          float minIdealHeight = MinimumResolution.y / ReferenceDpi;
          float minScaleX = screenWidth / minIdealWidth;
          float minScaleY = screenHeight / minIdealHeight;
          float minWorstScale = Mathf.Min( minScaleX, minScaleY );
          // Caps the factor at the scale where MinimumResolution would just fill the screen. For
          // 1920x1080 at 96 dpi that is 2.4, so the 1.16 above stands.
          CanvasScaleFactor = Mathf.Min( CanvasScaleFactor, minWorstScale );
        }
        
        // multiply at the end so constraints are kept relative to the actual viewport resolution
        CanvasScaleFactor *= viewportDpi / ReferenceDpi;
        
        screenDiagonal = Mathf.Sqrt( screenWidth * screenWidth + screenHeight * screenHeight );

        if( canvas.isRootCanvas == true )
        {
          if( canvas.scaleFactor != CanvasScaleFactor )
            canvas.scaleFactor = CanvasScaleFactor;
        }
        else
        {
          // A nested canvas inherits the parent's scaleFactor, so the local scale adds only the
          // remainder; a factor of 1.5 under 1.2 gives 1.25.
          float localScale = CanvasScaleFactor / canvas.scaleFactor;
          rectTransform.localScale = new Vector3( localScale, localScale, localScale );
          if( ScaleCanvasRect == true && localScale > Mathf.Epsilon )
          {
            Rect parentRect = rectTransform.parent.GetComponent< RectTransform >().rect;
            rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Horizontal, parentRect.width / localScale );
            rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, parentRect.height / localScale );
          }
        }
      }
    }

    static long evdLastEstimate = 0;
    const long evdEstimatePeriodSecs = 10;
    static int evdScreenWidth = 0;
    static int evdScreenHeight = 0;
    static float evdScreenDpi = 0;
    static float evdDpi = 0;
    static ScreenOrientation evdScreenOrientation;
  }
}

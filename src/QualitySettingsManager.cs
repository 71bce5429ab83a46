/*
 * Stores graphics preferences in PlayerPrefs and applies them to Unity's QualitySettings, the
 * frame rate and every camera. Init runs once: it loads the saved values, records the engine's
 * vsync and frame rate, and picks the throttling default from the screen size. Update reapplies
 * the settings every frame and raises QualitySettingsChangedEvent whenever anything actually
 * changed. A coroutine started in Start tracks focus and minimized state, and sleeps the main
 * thread to cut load while the window is in the background.
 */
using System.Collections;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class QualitySettingsManager : GlobalSingleton<QualitySettingsManager>
	{
		private const AntiAliasLevelT defaultAntiAliasLevel = AntiAliasLevelT.Disabled;

		private const AnisoLevelT defaultAnisoLevel = AnisoLevelT.ForceOn;

		private const ShadowQualityT defaultShadowQuality = ShadowQualityT.High;

		private const bool defaultSoftParticles = false;

		private const int UnfocusedTargetFrameRate = 60;

		private long lastRenderFrame;

		private ApplicationFocusState appFocusState;

		private AntiAliasLevelT antiAliasLevel;

		private AnisoLevelT anisoLevel;

		private ShadowQualityT shadowQuality;

		private bool softParticles;

		private bool throttleFramerate;

		private bool defaultThrottleFramerate;

		/// <summary>
		/// Replaced in Init by the engine's value; vsync is changed only when this is 1.
		/// </summary>
		private int defaultVSyncCount = 1;

		private int defaultTargetFrameRate = -1;

		private int throttledTargetFrameRate = 30;

		private DpiLevelT dpiLevel;

		private bool initialized;

		private Camera[] cameraArray;

		public bool LowMemoryDevice { get; set; }

		/// <summary>
		/// Each setter stores the value and persists it at once; the engine picks it up on the next
		/// Update.
		/// </summary>
		public AntiAliasLevelT AntiAliasLevel
		{
			get
			{
				return antiAliasLevel;
			}
			set
			{
				antiAliasLevel = value;
				PlayerPrefs.SetInt("AntiAliasLevel", (int)antiAliasLevel);
			}
		}

		public AnisoLevelT AnisoLevel
		{
			get
			{
				return anisoLevel;
			}
			set
			{
				anisoLevel = value;
				PlayerPrefs.SetInt("AnisoLevel", (int)anisoLevel);
			}
		}

		public ShadowQualityT ShadowQuality
		{
			get
			{
				return shadowQuality;
			}
			set
			{
				shadowQuality = value;
				PlayerPrefs.SetInt("ShadowQuality", (int)shadowQuality);
			}
		}

		public bool SoftParticles
		{
			get
			{
				return softParticles;
			}
			set
			{
				softParticles = value;
				PlayerPrefs.SetInt("SoftParticles", softParticles ? 1 : 0);
			}
		}

		public bool ThrottleFramerate
		{
			get
			{
				return throttleFramerate;
			}
			set
			{
				throttleFramerate = value;
				PlayerPrefs.SetInt("ThrottleFramerate", throttleFramerate ? 1 : 0);
			}
		}

		public ApplicationFocusState ApplicationFocusState
		{
			get
			{
				return appFocusState;
			}
			set
			{
				// Ignored before Init, and unchanged values are not stored again.
				if (initialized && appFocusState != value)
				{
					appFocusState = value;
				}
			}
		}

		public DpiLevelT DpiLevel
		{
			get
			{
				return dpiLevel;
			}
			set
			{
				dpiLevel = value;
				PlayerPrefs.SetInt("DpiLevel", (int)dpiLevel);
			}
		}

		public event System.Action QualitySettingsChangedEvent;

		public static bool IsNativeResolutionAtStandardDpi()
		{
			return true;
		}

		public static DpiLevelT GetDefaultDpiLevel()
		{
			return DpiLevelT.High;
		}

		public void Init()
		{
			// Runs once; stored integers not defined in their enum are ignored, leaving the
			// field's default.
			if (initialized)
			{
				return;
			}
			initialized = true;
			LowMemoryDevice = false;
			if (!LowMemoryDevice)
			{
				int @int = PlayerPrefs.GetInt("AntiAliasLevel", 0);
				if (System.Enum.IsDefined(typeof(AntiAliasLevelT), @int))
				{
					antiAliasLevel = (AntiAliasLevelT)@int;
				}
			}
			else
			{
				antiAliasLevel = AntiAliasLevelT.Disabled;
			}
			int int2 = PlayerPrefs.GetInt("AnisoLevel", 2);
			if (System.Enum.IsDefined(typeof(AnisoLevelT), int2))
			{
				anisoLevel = (AnisoLevelT)int2;
			}
			int int3 = PlayerPrefs.GetInt("ShadowQuality", 2);
			if (System.Enum.IsDefined(typeof(ShadowQualityT), int3))
			{
				shadowQuality = (ShadowQualityT)int3;
			}
			softParticles = PlayerPrefs.GetInt("SoftParticles", 0) != 0;
			defaultVSyncCount = QualitySettings.vSyncCount;
			defaultTargetFrameRate = Application.targetFrameRate;
			// Screen diagonal in inches, each side at least 1; e.g. 1920x1080 at 300 dpi gives 6.4
			// and 3.6, about 7.34, below 8, so throttling defaults on.
			float num = ScreenSizeCanvasScaler.EstimateViewportDpi();
			float num2 = Mathf.Max(1f, (float)Screen.width / num);
			float num3 = Mathf.Max(1f, (float)Screen.height / num);
			float num4 = Mathf.Sqrt(num2 * num2 + num3 * num3);
			defaultThrottleFramerate = num4 < 8f;
			throttleFramerate = PlayerPrefs.GetInt("ThrottleFramerate", defaultThrottleFramerate ? 1 : 0) != 0;
			// Throttled rate is half the default when that is 2 to 60, else 30; e.g. 60 gives 30,
			// 45 gives 22, -1 or 120 gives 30.
			throttledTargetFrameRate = ((defaultTargetFrameRate <= 1 || defaultTargetFrameRate > 60) ? 30 : (defaultTargetFrameRate / 2));
			applyQualitySettings();
		}

		public void Start()
		{
			Init();
			StartCoroutine(updateApplicationFocusState());
		}

		public void Update()
		{
			if (applyQualitySettings() && this.QualitySettingsChangedEvent != null)
			{
				this.QualitySettingsChangedEvent();
			}
		}

		public bool applyQualitySettings()
		{
			bool result = false;
			// MSAAx2 maps to 2 samples, MSAAx4 to 4, and every other level to 0.
			int num = ((AntiAliasLevel == AntiAliasLevelT.MSAAx2) ? 2 : ((AntiAliasLevel == AntiAliasLevelT.MSAAx4) ? 4 : 0));
			if (QualitySettings.antiAliasing != num)
			{
				QualitySettings.antiAliasing = num;
				result = true;
			}
			AnisotropicFiltering anisotropicFiltering = ((AnisoLevel == AnisoLevelT.PerTexture) ? AnisotropicFiltering.Enable : ((AnisoLevel == AnisoLevelT.ForceOn) ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable));
			if (QualitySettings.anisotropicFiltering != anisotropicFiltering)
			{
				QualitySettings.anisotropicFiltering = anisotropicFiltering;
				result = true;
			}
			UnityEngine.ShadowQuality shadows;
			switch (shadowQuality)
			{
			case ShadowQualityT.Disabled:
				shadows = UnityEngine.ShadowQuality.Disable;
				break;
			case ShadowQualityT.High:
				shadows = UnityEngine.ShadowQuality.All;
				break;
			default:
				shadows = UnityEngine.ShadowQuality.HardOnly;
				break;
			}
			if (QualitySettings.shadows != shadows)
			{
				QualitySettings.shadows = shadows;
				result = true;
			}
			// High shadow resolution is used only for High quality on devices not flagged
			// low-memory; all other cases get Medium.
			ShadowResolution shadowResolution = ((shadowQuality != ShadowQualityT.High) ? ShadowResolution.Medium : (LowMemoryDevice ? ShadowResolution.Medium : ShadowResolution.High));
			if (QualitySettings.shadowResolution != shadowResolution)
			{
				QualitySettings.shadowResolution = shadowResolution;
				result = true;
			}
			if (QualitySettings.softParticles != SoftParticles)
			{
				QualitySettings.softParticles = SoftParticles;
				result = true;
			}
			// The call comes first so the || does not skip it once result is already true.
			result = setTargetFrameRateAndVsync() || result;
			// Soft particles need a depth texture, so every camera gets Depth when they are on.
			// The array grows only when there are more cameras and is reused otherwise.
			DepthTextureMode depthTextureMode = (SoftParticles ? DepthTextureMode.Depth : DepthTextureMode.None);
			int allCamerasCount = Camera.allCamerasCount;
			if (cameraArray == null || allCamerasCount > cameraArray.Length)
			{
				cameraArray = new Camera[allCamerasCount];
			}
			Camera.GetAllCameras(cameraArray);
			for (int i = 0; i < allCamerasCount; i++)
			{
				Camera camera = cameraArray[i];
				if (camera.depthTextureMode != depthTextureMode)
				{
					camera.depthTextureMode = depthTextureMode;
					result = true;
				}
			}
			return result;
		}

		private bool setTargetFrameRateAndVsync()
		{
			bool result = false;
			// Nothing changes while unfocused. The vsync changes are not counted in the result,
			// and vsync is doubled to 2 when throttling only if the engine default was 1.
			if (Application.isFocused)
			{
				if (ThrottleFramerate)
				{
					if (Application.targetFrameRate != throttledTargetFrameRate)
					{
						Application.targetFrameRate = throttledTargetFrameRate;
						result = true;
					}
					if (defaultVSyncCount == 1)
					{
						QualitySettings.vSyncCount = 2;
					}
				}
				else
				{
					if (Application.targetFrameRate != defaultTargetFrameRate)
					{
						Application.targetFrameRate = defaultTargetFrameRate;
						result = true;
					}
					if (defaultVSyncCount == 1)
					{
						QualitySettings.vSyncCount = 1;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Checks state at the end of every frame. When unfocused it sleeps until at least 50 ms
		/// have passed since the last check, e.g. 20 ms elapsed gives a 30 ms sleep. When minimized
		/// it sleeps a flat 250 ms. Both sleeps block the main thread that runs the coroutine.
		/// </summary>
		private IEnumerator updateApplicationFocusState()
		{
			while (true)
			{
				yield return new WaitForEndOfFrame();
				if (Windows.IsMinimized())
				{
					ApplicationFocusState = ApplicationFocusState.Minimized;
				}
				else
				{
					ApplicationFocusState = (Application.isFocused ? ApplicationFocusState.Focused : ApplicationFocusState.Unfocused);
				}
				switch (appFocusState)
				{
				case ApplicationFocusState.Unfocused:
				{
					long num = XTime.Milliseconds - lastRenderFrame;
					Thread.Sleep((int)XMath.Max(50 - num, 0L));
					lastRenderFrame = XTime.Milliseconds;
					break;
				}
				case ApplicationFocusState.Minimized:
					Thread.Sleep(250);
					break;
				}
			}
		}
	}
}

using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	//----------------------------------------------------------------------------
	// Informs the player about their performance.
	//----------------------------------------------------------------------------
	public class PerformanceTracker : GlobalSingleton<PerformanceTracker>
	{
		public GameObject Panel;
		public Text CurFps;
		public Text MinFps;
		public Text MaxFps;
		public Graph Graph;
		public Text CurMem;
		public Text MaxMem;
		public Text Resolution;
		public Text Settings;

		float[] history;
		float timeInPeriod;
		float framesInPeriod;
		float watchBegin;
		int watchFrames;
		//------------------------------------------------------------------------
		public static new GlobalSingleton<PerformanceTracker>.CreationParams GetCreationParams()
		{
			return new GlobalSingleton<PerformanceTracker>.CreationParams
			{
				AutoInstantiate = false,
				DefaultPrefab = GameDatabase.Instance.prefabs.PerformanceTracker
			};
		}

		//------------------------------------------------------------------------
		// Returns whether an object was instantiated and Awake completed.
		//------------------------------------------------------------------------
		public override bool Awake()
		{
			if (!base.Awake())
				return false; // not the primary instance

			MemoryChecker.Initialize(200L * 1024L * 1024L, 10L * 1024L * 1024L);
			MemoryChecker.OnNewUsedMemoryHighwaterMark += Instance.onNewUsedMemoryHighwaterMark;
			long size = System.Math.Max(60L, 1L); // we want the history in 1s intervals
			history = new float[size];
			for (long i = 0L; i < history.Length; ++i)
				history[i] = 0f;
			timeInPeriod = 0f;
			framesInPeriod = 0f;
			watchBegin = Time.unscaledTime;

			return true;
		}

		//------------------------------------------------------------------------
		public void Start()
		{
			// Reset the UI visibility since we have to use prefabby things for GlobalSingleton
			if (Panel != null)
				Panel.SetActive(false);
		}

		//------------------------------------------------------------------------		
		public void SetVisible(bool visible)
		{
			if (XDebug.Verify(Panel != null))
			{
				Panel.SetActive(visible);
				if (Panel.activeSelf)
					updatePanelData();
			}
		}

		//------------------------------------------------------------------------		
		public bool IsVisible()
		{
			return Panel != null && Panel.activeSelf;
		}

		//------------------------------------------------------------------------		
		public void ToggleVisible()
		{
			SetVisible(!IsVisible());
		}

		//------------------------------------------------------------------------
		void updatePanelData()
		{
			float max = 0f;
			float min = 0f;
			foreach (float fps in history)
			{
				max = XMath.Max(fps, max);
				min = (min <= 0f) ? fps : (fps <= 0f) ? min : XMath.Min(fps, min);
			}

			if (XDebug.Verify(Graph != null))
			{
				Graph.UpdateData(history, 0f, max);
				var mesh = Graph.GetComponent<CanvasMesh>();
				if (mesh)
				{
					mesh.Reset();
				}
			}

			if (XDebug.Verify(CurFps != null))
			{
				float tfps = history[history.Length - 1];
				CurFps.text = string.Format("{0}<size=12> ({1}ms)</size>", tfps.ToString("0"), (1000f / Mathf.Max(tfps, .001f)).ToString("F1"));
			}
			if (XDebug.Verify(MaxFps != null))
			{
				MaxFps.text = max.ToString("0");
			}
			if (XDebug.Verify(MinFps != null))
			{
				MinFps.text = min.ToString("0");
			}

			MemoryStats mem = MemoryChecker.GetMemoryStats();
			if (XDebug.Verify(CurMem != null))
			{
				long val = mem.usedMemorySize / 1024L / 1024L;
				CurMem.text = val.ToString();
			}
			if (XDebug.Verify(MaxMem != null))
			{
				long val = mem.usedMemoryHighwaterMark / 1024L / 1024L;
				MaxMem.text = val.ToString();
			}
			if (XDebug.Verify(Resolution != null))
			{
				Resolution.text = string.Format("{0} x {1} x {2} ({3}dpi)", Screen.width, Screen.height, Screen.currentResolution.refreshRate, ScreenSizeCanvasScaler.EstimateViewportDpi());
			}

#if DEBUG || DEVELOP_PREVIEW_CHANGES
			if (XDebug.Verify(Settings != null))
			{
				Settings.text = Settingz.Instance.settingz.value(GameValueSubsystem.Debug).GetString(DebugGameValue.Default, null);
			}
#endif
		}

		//------------------------------------------------------------------------
		void Update()
		{
			MemoryChecker.UpdateMemoryStats(SceneManager.GetActiveScene().name);

			if (history != null)
			{
				timeInPeriod += Time.deltaTime;
				if (timeInPeriod > 1.0f)
				{
					for (int i = 1; i < history.Length; ++i)
					{
						history[i - 1] = history[i];
					}
					history[history.Length - 1] = framesInPeriod / timeInPeriod;

					timeInPeriod = 0f;
					framesInPeriod = 0f;
				}
				else
				{
					++framesInPeriod;
				}

				if (IsVisible())
				{
					updatePanelData();
				}
			}

			++watchFrames;
		}

		//------------------------------------------------------------------------
		public void BeginWatch()
		{
			watchBegin = Time.unscaledTime;
			watchFrames = 0;
		}

		//------------------------------------------------------------------------
		public void EndWatch(string context)
		{
			float watchTime = Time.unscaledTime - watchBegin;
			float watchFps = watchFrames / watchTime;
			ClientController.LogToServer(LogLevel.Info, "FPS for {0} = {1}, time = {2}, resolution = ({3}, {4})", context, Mathf.RoundToInt(watchFps), Mathf.RoundToInt(watchTime), Screen.width, Screen.height);
		}

		//------------------------------------------------------------------------
		void onNewUsedMemoryHighwaterMark(MemoryStats memoryStats)
		{
			ClientController.LogToServer(LogLevel.Warning, "New used memory highwater mark: {0} MB @ {1}", memoryStats.usedMemoryHighwaterMark / 1024L / 1024L, memoryStats.usedMemoryHighwaterContext ?? "unknown");
		}
	}
}

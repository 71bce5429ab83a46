/*
 * Runs the loading screen from launch to the next scene. It applies saved display settings,
 * rotates splash images, has the asset bundle loader download and load bundles, additively loads
 * and activates a post-download scene, runs the client's application initialization, and finally
 * loads the next scene, holding activation until the splash fades out. Start is one coroutine that
 * walks these stages in order. Each stage owns a weighted LoadingPart whose completion fraction is
 * summed by UpdateProportionComplete into an integer target, which Update eases the progress bar
 * toward with a damped spring. A loader error stops the sequence and shows a Quit/Retry dialog.
 */
using System;
using System.Collections;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = System.Diagnostics.Debug;

namespace BrisaTec.Ccg
{
    public class InitialLoadController : MonoBehaviour
    {
        public string NextScene;
        public string PostDownloadInitialLoad;
        /// <summary>
        /// Minimum seconds measured from Start before the next scene may activate; a key press
        /// skips this wait.
        /// </summary>
        public float SplashMinDelaySec = 2.0f;
        /// <summary>
        /// Seconds each splash image is shown before fading to the next one; only used when there
        /// are at least two images.
        /// </summary>
        public float SplashIntervalSec = 4.0f;

        public LerpToggleRawImage Logo;
        public Text LoadingText;
        public ProgressBar ProgressBar;
        public Texture2D[] SplashImages;
        public GameDialog ErrorDialog;
        public Text VersionText;

        private int SplashImageIndex = 0;
        /// <summary>
        /// Latched to true by any key press in Update and never cleared after Start, so one press
        /// shortens every later splash wait.
        /// </summary>
        private bool skipIntroScreen = false;

        /// <summary>
        /// Sum of each part's weight times its completion, truncated to an int, in the same units
        /// as ProgressBar.MaximumValue.
        /// </summary>
        private int progressBarTarget;
        private float progressBarVelocity;
        /// <summary>
        /// With damping 2*sqrt(k) = 4 in Update, the spring is critically damped, so the bar
        /// settles on the target without bouncing.
        /// </summary>
        private const int progressBarSpringConstant = 4;
        
        /// <summary>
        /// One stage of loading: Weight is its share of the bar, and ProportionComplete is a
        /// fraction in 0..1 once it has been set through UpdateProportionComplete.
        /// </summary>
        private class LoadingPart
        {
            public readonly float Weight;
            public float ProportionComplete;

            public LoadingPart(float weight) => Weight = weight;
        }

        /// <summary>
        /// The default weights add up to 1000 (850+10+30+10+80+20), so the download alone fills 85%
        /// of the bar.
        /// </summary>
        private LoadingPart LoadingPartDownload = new LoadingPart(850);
        private LoadingPart LoadingPartSplashSceneTransition = new LoadingPart(10);
        private LoadingPart LoadingPartPostDownloadInitialLoadLoad = new LoadingPart(30);
        private LoadingPart LoadingPartPostDownloadInitialLoadActivate = new LoadingPart(10);
        private LoadingPart LoadingPartApplicationInitialize = new LoadingPart(80);
        private LoadingPart LoadingPartNextSceneLoad = new LoadingPart(20);

        private LoadingPart[] LoadingParts;

        private Coroutine splashImageCoroutine;

        private void Awake()
        {
            // A "-resetprefs" argument wipes all PlayerPrefs before the resolution keys below and
            // setResolution in Start read them.
            string[] commandLine = Environment.GetCommandLineArgs();

            if (commandLine != null && commandLine.Length > 0)
            {
                foreach (string arg in commandLine)
                {
                    if (string.Compare(arg, "-resetprefs") == 0)
                    {
                        XDebug.Log("Deleting all player prefs from command line.");
                        PlayerPrefs.DeleteAll();
                    }
                }
            }

            // When the ResolutionPending flag is set, the stored screen mode and size keys and the
            // flag itself are deleted, so those saved values are not reapplied.
            if (PlayerPrefs.GetInt("ResolutionPending") != 0)
            {
                PlayerPrefs.DeleteKey("Screenmanager Is Fullscreen mode");
                PlayerPrefs.DeleteKey("Screenmanager Resolution Height");
                PlayerPrefs.DeleteKey("Screenmanager Resolution Width");
                PlayerPrefs.DeleteKey("ResolutionPending");
            }

            // instantiate UnityAttributionController with an empty callback, so that it's not null and we won't shoot ourselves in the foot
            GlobalSingleton<UnityAttributionController>.GetOrCreateInstance().RegisterCallback(null);

            // Built here because Start reads it to compute the bar maximum. The order only affects
            // the index printed in the progress log, since the total is a plain sum.
            LoadingParts = new LoadingPart[]
            {
                LoadingPartDownload,
                LoadingPartSplashSceneTransition,
                LoadingPartPostDownloadInitialLoadLoad,
                LoadingPartPostDownloadInitialLoadActivate,
                LoadingPartApplicationInitialize, 
                LoadingPartNextSceneLoad
            };
        }

        /// <summary>
        /// Exits at once with fewer than two images. Each cycle waits the interval, waits out any
        /// running fade, fades out, advances the index with wraparound (index 2 of 3 becomes 0),
        /// swaps the texture and fades back in.
        /// </summary>
        private IEnumerator updateSplashImage()
        {
            if (SplashImages.Length < 2)
            {
                yield break;
            }

            while (true)
            {
                yield return new WaitForSeconds(SplashIntervalSec);

                yield return new WaitUntil(() => Logo.IsLerpComplete);

                Logo.IsOn = false;
                yield return new WaitUntil(() => Logo.IsLerpComplete);

                SplashImageIndex = (SplashImageIndex + 1) % SplashImages.Length;
                Logo.Graphic.texture = SplashImages[SplashImageIndex];
                Logo.IsOn = true;
            }
        }

        private IEnumerator Start()
        {
            setResolution();
            float startTime = Time.time;
            // The logo is snapped to 0 before it is turned on, so it lerps in from that state.
            Logo.SnapTo(0);

            if (SplashImages.Length > 0)
            {
                System.Random rng = new System.Random();
                // Picks a random starting image; the rotation coroutine then advances from it.
                SplashImageIndex = rng.Next(0, SplashImages.Length);
                Logo.Graphic.texture = SplashImages[SplashImageIndex];
                splashImageCoroutine = StartCoroutine(updateSplashImage());
            }
            Logo.IsOn = true;

            skipIntroScreen = false;
            LoadingText.enabled = false;
            ProgressBar.gameObject.SetActive(false);

            // set maximum value
            float maximumValue = 0;
            // With the default weights the maximum is 1000.
            foreach (LoadingPart part in LoadingParts)
            {
                maximumValue += part.Weight;
            }
            ProgressBar.MaximumValue = maximumValue;

            if (VersionText != null)
            {
                VersionText.text = "v0.17.3.16";
            }

            // Keeps the screen awake during loading; OnDestroy restores the system setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            AssetBundleLoader assetBundleLoader = GlobalSingleton<AssetBundleLoader>.GetOrCreateInstance();
            assetBundleLoader.Reset();
            assetBundleLoader.UpdateAndLoadAssetBundlesAsync();

            ProgressBar.gameObject.SetActive(true);
            LoadingText.enabled = true;
            // Polls once per frame. The label switches between the Downloading and Loading texts,
            // and CompletionPercent is clamped to 0..1 as the download part's fraction.
            while (AssetBundleLoader.Instance.State == AssetBundleLoader.EState.Loading)
            {
                yield return null;

                if (assetBundleLoader.IsDownloading)
                    LoadingText.text = InitialLoadLocalization.Instance.Get("Downloading");
                else
                    LoadingText.text = InitialLoadLocalization.Instance.Get("Loading");
 
                UpdateProportionComplete(LoadingPartDownload, assetBundleLoader.CompletionPercent);

                // Checked after the yield, so an error reached during the frame is handled here
                // before the loop condition sees the state is no longer Loading.
                if (AssetBundleLoader.Instance.State == AssetBundleLoader.EState.Error)
                {
                    XResultError error = AssetBundleLoader.Instance.Error;
                    string errorText = InitialLoadLocalization.Instance.Get(error.ErrorMsg);
                    // HTTP failures replace the generic message with one formatted with the status
                    // code.
                    if (error is XResultErrorHttp httpError)
                    {
                        errorText = InitialLoadLocalization.Instance.GetFormatted("NetworkErrorHttp", httpError.StatusCode);
                    }
                    
                    ErrorDialog.Text.text = errorText;

                    // All dialog buttons are hidden first, then only the first two are re-enabled,
                    // as Quit and Retry, each guarded by a length check.
                    foreach (ProxyButton button in ErrorDialog.Buttons)
                    {
                        button.SetGameObjectActive(false);
                    }

                    bool verify1 = XDebug.Verify(ErrorDialog.Buttons.Length > 0);
                    if (verify1)
                        SetupErrorButton(ErrorDialog.Buttons[0], InitialLoadLocalization.Instance.Get("Quit"), Application.Quit);

                    bool verify2 = XDebug.Verify(ErrorDialog.Buttons.Length > 1);
                    if (verify2)
                        SetupErrorButton(ErrorDialog.Buttons[1], InitialLoadLocalization.Instance.Get("Retry"), DoRetry);

                    ErrorDialog.SetGameObjectActive(true);
                    // Ends Start; Update keeps running, but nothing further is loaded until Retry
                    // or Quit.
                    yield break;
                }
            }

            // final update just to be safe
            UpdateProportionComplete(LoadingPartDownload, assetBundleLoader.CompletionPercent);

            LoadingText.text = InitialLoadLocalization.Instance.Get("Loading");

            // Stops the rotation so the image cannot change during the transition; the coroutine
            // may be midway through a fade.
            MonoBehaviourUtil.SafeStopCoroutine(this, ref splashImageCoroutine);

            // Done when a key was pressed or the fade finished. Progress is 1 minus the remaining
            // distance: fading out at 0.3 toward 0 gives 0.7. While fading in, the value goes
            // above 1 and is clamped.
            WaitUntilUpdatingProgress waitForSplash = new WaitUntilUpdatingProgress(
                this,
                LoadingPartSplashSceneTransition,
                () => skipIntroScreen || Logo.IsLerpComplete,
                () => 1 - (Logo.ConversionProportion - Logo.TargetConversion));
            
            // If rotation stopped during a fade-out, this waits for it, shows the next image and
            // fades back in; the wait below then covers that fade-in.
            if (!Logo.IsOn)
            {
                yield return waitForSplash;

                SplashImageIndex = (SplashImageIndex + 1) % SplashImages.Length;
                Logo.Graphic.texture = SplashImages[SplashImageIndex];
                Logo.IsOn = true;
            }
            
            yield return waitForSplash;

            // Load other needed things immediately to avoid a hitch from a prefab loading half way through the splash scene transition.
            GlobalSingleton<AudioData>.GetOrCreateInstance();

            string initialLoadSceneAssetPath = AssetBundleLoader.Instance.GetSceneAssetPathForScene(PostDownloadInitialLoad);
            if (XDebug.Verify(!string.IsNullOrEmpty(initialLoadSceneAssetPath)))
            {
                // While allowSceneActivation is false, Unity's load progress stops at 0.9. The
                // load stage therefore maps 0..0.9 to 0..1 (0.45 gives 0.5), and the activation
                // stage maps 0.9..1 to 0..1 (0.95 gives 0.5).
                AsyncOperation postDownloadInitialLoadOperation = SceneManager.LoadSceneAsync(initialLoadSceneAssetPath, LoadSceneMode.Additive);
                
                postDownloadInitialLoadOperation.allowSceneActivation = false;

                yield return new WaitUntilUpdatingProgress(
                    this,
                    LoadingPartPostDownloadInitialLoadLoad,
                    () => postDownloadInitialLoadOperation.progress >= 0.9f,
                    () => postDownloadInitialLoadOperation.progress / 0.9f);

                postDownloadInitialLoadOperation.allowSceneActivation = true;

                System.Diagnostics.Stopwatch activationTimer = System.Diagnostics.Stopwatch.StartNew();
                yield return new WaitUntilUpdatingProgress(
                    this,
                    LoadingPartPostDownloadInitialLoadActivate,
                    () => postDownloadInitialLoadOperation.isDone,
                    () => (postDownloadInitialLoadOperation.progress - 0.9f) / 0.1f);

                XDebug.Log($"Activated post initial load scene in {activationTimer.Elapsed}");
            }

            // controllers which MUST be behind the load screen
            System.Diagnostics.Stopwatch applicationInitializeTimer = System.Diagnostics.Stopwatch.StartNew();

            // The enumerator is stepped by hand so the stage fraction can be read after each step;
            // each yielded Current is passed on to Unity unchanged.
            IEnumerator applicationInitializeEnumerator = ClientController.ApplicationInitializeAsync();

            while (applicationInitializeEnumerator.MoveNext())
            {
                LoadingPartApplicationInitialize.ProportionComplete = ClientController.ApplicationInitializeProgress;
                yield return applicationInitializeEnumerator.Current;
            }

            XDebug.Log($"application initialize {applicationInitializeTimer.Elapsed}");

            string nextSceneAssetPath = AssetBundleLoader.Instance.GetSceneAssetPathForScene(NextScene);
            if (XDebug.Verify(!string.IsNullOrEmpty(nextSceneAssetPath)))
            {
                // Loaded in single mode, so activation replaces the scenes loaded so far, this
                // controller's included.
                AsyncOperation loadSceneOperation = SceneManager.LoadSceneAsync(nextSceneAssetPath);
                loadSceneOperation.allowSceneActivation = false;
                yield return new WaitUntilUpdatingProgress(
                    this,
                    LoadingPartNextSceneLoad,
                    () => loadSceneOperation.progress >= 0.9f,
                    () => loadSceneOperation.progress / 0.9f);

                // Wait for at least two seconds after the splash image first loaded to give the player a chance to see it
                yield return new WaitUntil(() => skipIntroScreen || (Time.time - startTime) > SplashMinDelaySec);

                // Stopped again in case it was restarted; the image fades out before the new scene
                // is allowed to activate.
                MonoBehaviourUtil.SafeStopCoroutine(this, ref splashImageCoroutine);
                Logo.IsOn = false;
                yield return new WaitUntil(() => Logo.IsLerpComplete);
                loadSceneOperation.allowSceneActivation = true;
            }
        }

        /// <summary>
        /// Clamps the new fraction and recomputes the target from all parts. Example: download at
        /// 0.5 with nothing else gives 425; download and splash transition done gives 860.
        /// </summary>
        private void UpdateProportionComplete(LoadingPart toUpdate, float proportionComplete)
        {
            toUpdate.ProportionComplete = XMath.Clamp(proportionComplete, 0f, 1f);
            
            // update target
            float target = 0;
            int idx = 0;
            foreach (LoadingPart part in LoadingParts) 
            {
                target += (part.ProportionComplete * part.Weight);
                XDebug.Log($"UpdateProportionComplete i: {idx} {part.ProportionComplete}");
                idx++;
            }
            // Truncation drops the fraction, so 859.6 becomes 859.
            progressBarTarget = (int)target;
            
        }

        /// <summary>
        /// Localization is turned off so the already-localized label stays as given. The Action is
        /// wrapped in a UnityAction for the click handler, and press, release and hover sounds are
        /// cleared.
        /// </summary>
        private void SetupErrorButton(ProxyButton button, string localizedText, Action clickAction)
        {
            button.SetGameObjectActive(true);
            button.LocalizeText = false;
            button.Text = localizedText;
            button.SetButtonClickHandler(new UnityEngine.Events.UnityAction(clickAction.Invoke));
            button.Instance.PressSound = null;
            button.Instance.ReleaseSound = null;
            button.Instance.HoverSound = null;
        }

        private void DoRetry()
        {
            // Reloading the scene restarts the whole sequence, with Awake and Start running again
            // on a new instance.
            SceneManager.LoadScene("InitialLoad");
        }

        private void OnDestroy()
        {
            // Undoes the NeverSleep set in Start.
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }

        public void Update()
        {
            // Any key press in any frame latches the skip flag.
            skipIntroScreen |= Input.anyKeyDown;

            if (ProgressBar.gameObject.activeInHierarchy)
            {
                // The spring pulls the bar's value toward the target each frame, using
                // semi-implicit Euler steps scaled by deltaTime.
                float delta = progressBarTarget - ProgressBar.CurrentValue;

                // just in case, move a fixed amount past max value so we make sure we go off the progress bar and it gets removed
                if (progressBarTarget >= ProgressBar.MaximumValue)
                {
                    // At or above the maximum, the goal is pushed 10% past it (100 past 1000 by
                    // default), so the value crosses the maximum and the check below hides the
                    // bar.
                    delta += (ProgressBar.MaximumValue * .1f);
                }

                float dampingRatio = 2.0f * Mathf.Sqrt(progressBarSpringConstant);
                progressBarVelocity += ((progressBarSpringConstant * delta) - (dampingRatio * progressBarVelocity)) * Time.deltaTime;

                ProgressBar.CurrentValue += progressBarVelocity * Time.deltaTime;

                // Once hidden, the bar stops updating because of the activeInHierarchy check.
                if (ProgressBar.CurrentValue >= ProgressBar.MaximumValue)
                {
                    LoadingText.enabled = false;
                    ProgressBar.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// A yield instruction that Unity polls each frame through keepWaiting. Every poll reports
        /// the stage's progress, and completion forces it to exactly 1, so the bar is never left
        /// short when the condition clears early.
        /// </summary>
        private class WaitUntilUpdatingProgress : CustomYieldInstruction
        {
            private readonly InitialLoadController Controller;
            private readonly LoadingPart LoadingPart;
            private readonly Func<bool> IsComplete;
            private readonly Func<float> GetProgress;
            
            public WaitUntilUpdatingProgress(InitialLoadController _this, LoadingPart loadingPart, Func<bool> isComplete, Func<float> getProgress)
            {
                Controller = _this;
                LoadingPart = loadingPart;
                IsComplete = isComplete;
                GetProgress = getProgress;
            }

            public override bool keepWaiting
            {
                get
                {
                    // The completion condition is evaluated once per poll, so the progress written
                    // and the value returned agree.
                    bool isComplete = IsComplete();
                    if (isComplete)
                    {
                        Controller.UpdateProportionComplete(LoadingPart, 1);
                    }
                    else
                    {
                        Controller.UpdateProportionComplete(LoadingPart, GetProgress());
                    }
                    return !isComplete;
                }
            }
        }

        /// <summary>
        /// Reads "Resolution" as "width,height" text. In fullscreen it applies the size only if it
        /// matches a supported mode, otherwise it changes nothing. In a window each side is raised
        /// to at least 640, and a frame narrower than 4:3 is widened: 800,900 becomes 1200,900.
        /// </summary>
        private void setResolution()
        {
            string resolution = PlayerPrefs.GetString("Resolution");
            bool fullScreen = PlayerPrefs.GetInt("FullScreen") == 1;

            if (!string.IsNullOrEmpty(resolution))
            {
                string[] resvals = resolution.Split(',');
                if (resvals != null)
                {
                    if (resvals.Length == 2) // Verify that we have a stored width, and height.
                    {
                        int resWidth;
                        int resHeight;

                        // Returns without changes if either value is not an integer.
                        if (!int.TryParse(resvals[0], out resWidth) || !int.TryParse(resvals[1], out resHeight))
                            return;
                        if (fullScreen)
                        {
                            Resolution[] resolutions = Screen.resolutions;
                            foreach (Resolution resolutionOption in resolutions)
                            {
                                if (resolutionOption.width == resWidth && resolutionOption.height == resHeight)
                                {
                                    Screen.SetResolution(resWidth, resHeight, true);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            resWidth = XMath.Max(resWidth, 640);
                            resHeight = XMath.Max(resHeight, 640);
                            if ((float)resWidth / resHeight < 4f / 3)
                                resWidth = (int)(resHeight * (4f / 3)); // Don't allow the window to be squished larger than 4:3, which is our aspect ratio
                            Screen.SetResolution(resWidth, resHeight, false);
                        }
                    }
                }
            }
        }
    }
}

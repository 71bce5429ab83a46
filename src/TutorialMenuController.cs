/*
 * Runs the tutorial menu. On load it advances the stored tutorial level when the player returns
 * from a won lesson, shows marks for finished lessons, and cycles a slide carousel for the next
 * lesson. The level lives in PlayerPrefs under one key and every step reads it. Awake's increment
 * therefore must come before OnEnable and Start, which Unity's call order provides. Play prepares
 * the next lesson's game setup and loads the combat scene, and the static helpers let other code
 * prepare or load tutorials by number.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class TutorialMenuController : MonoBehaviour
    {
        /// <summary>
        /// Seconds each carousel slide stays before the next one is shown.
        /// </summary>
        public float CarouselSeconds;
        /// <summary>
        /// One carousel per level, indexed by the stored level, so index 0 belongs to a player who
        /// has finished nothing.
        /// </summary>
        public List<GameObject> LessonCarousels;
        public List<GameObject> CompletionMarks;

        private Coroutine CarouselCoroutine;

        private void Awake()
        {
            // Back from a lesson the player won (the game marks this scene on its stack): the
            // next lesson is unlocked before the marks and carousel show. The lessons' games
            // return here, as the main menu's do there.
            SceneNode scene = ClientController.Instance.CurrentScene;
            if (scene != null && scene.Value is bool won && won)
            {
                SetTutorialLevel(GetTutorialLevel() + 1);
            }
            ClientController.Instance.PushScene(Globals.TutorialMenuSceneName);
        }

        private void Start()
        {
            TutorialLevel level = GetTutorialLevel();

            // Shows the first level marks: with level 3 and five marks, marks 0 to 2 appear. The
            // count check keeps a level past the list from indexing out of range.
            for (int i = 0; i < (int)level && i < CompletionMarks.Count; i++)
            {
                CompletionMarks[i].SetActive(true);
            }
        }

        private void OnEnable()
        {
            InitializeCarousel();
        }

        private void InitializeCarousel()
        {
            // Every carousel is hidden and its toggles are reset to off at proportion 0, so
            // re-enabling the menu starts from the same state.
            foreach (GameObject lessonCarousel in LessonCarousels)
            {
                LerpToggle[] lerpToggles = lessonCarousel.GetComponentsInChildren<LerpToggle>();
                foreach (LerpToggle lerpToggle in lerpToggles)
                {
                    lerpToggle.IsOn = false;
                    lerpToggle.ConversionProportion = 0;
                }
                lessonCarousel.SetActive(false);
            }

            TutorialLevel level = GetTutorialLevel();
            // With no carousel for the current level, for example after the last lesson, nothing
            // is shown or started.
            if(LessonCarousels != null && LessonCarousels.Count > (int)level)
            {
                GameObject lessonCarousel = LessonCarousels[(int)level];
                lessonCarousel.SetActive(true);
                // Stopping through the stored handle keeps a carousel from an earlier enable from
                // running alongside the new one.
                MonoBehaviourUtil.SafeStopCoroutine(this, ref CarouselCoroutine);
                if (lessonCarousel.transform.childCount > 0)
                {
                    GameObject first = lessonCarousel.transform.GetChild(0).gameObject;
                    var lerpToggles = first.GetComponentsInChildren<LerpToggle>();
                    foreach (var lerpToggle in lerpToggles)
                    {
                        lerpToggle.IsOn = true;
                        lerpToggle.ConversionProportion = 1;
                    }
                    LerpToggleChildren(first, true);
                }
                CarouselCoroutine = StartCoroutine(DoCarousel(lessonCarousel));
            }
        }

        private IEnumerator DoCarousel(GameObject carousel)
        {
            // Cycles the children without end: it turns each slide on, turns the previous one off,
            // then waits CarouselSeconds. After the final child it wraps to the first, which turns
            // the final one off. With no children the coroutine ends at once.
            if (carousel.transform.childCount > 0)
            {
                GameObject last = null;
                while (true)
                {
                    foreach (Transform child in carousel.transform)
                    {
                        child.gameObject.SetActive(true);
                        LerpToggleChildren(child.gameObject, true);
                        if (last != null)
                        {
                            LerpToggleChildren(last, false);
                        }
                        last = child.gameObject;
                        yield return new WaitForSeconds(CarouselSeconds);
                    }
                }
            }
        }

        private void LerpToggleChildren(GameObject obj, bool isOn)
        {
            LerpToggle[] lerpToggles = obj.GetComponentsInChildren<LerpToggle>();
            foreach (var lerpToggle in lerpToggles)
            {
                lerpToggle.IsOn = isOn;
            }
        }

        public void OnPlayClicked()
        {
            // The stored level counts completed lessons, so the next lesson is level plus one;
            // level 0 loads Tutorial01.
            LoadTutorial((int)GetTutorialLevel() + 1);
        }

        public void OnBackClicked()
        {
            // The main menu starts the scene stack anew, dropping this menu's own entry.
            ClientController.Instance.LoadMainMenu();
        }

        public static void SetTutorialLevel(TutorialLevel level)
        {
            PlayerPrefs.SetInt("TutorialLevel", (int)level);
        }

        public static TutorialLevel GetTutorialLevel()
        {
            // A missing key reads as 0, so a new player starts with no lessons complete.
            return (TutorialLevel)PlayerPrefs.GetInt("TutorialLevel");
        }

        public static string GetSceneName(int tutorialLevel)
        {
            return GetTutorialBaseName(tutorialLevel);
        }

        public static string GetTutorialBaseName(int tutorialLevel)
        {
            // Pads to two digits: level 7 gives Tutorial07, and level 12 gives Tutorial12.
            return "Tutorial" + tutorialLevel.ToString("D2");
        }

        public static void PrepareTutorial(int level)
        {
            GameSetup setup = GameSetup.LoadFromResource(GetTutorialBaseName(level));
            setup.SaveFunc = ClientController.StandAloneSaveAdapter;
            setup.WriteToPersistence("GameSetup");

            // Outside play mode only the persisted copy is written. In play mode the same setup is
            // also handed to the combat scene's parameter object.
            if (Application.isPlaying)
            {
                CombatSceneParameters combatSceneParams = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
                combatSceneParams.GameSetup = setup;
            }
        }

        public static void LoadTutorial(int level)
        {
            PrepareTutorial(level);
            SceneManager.LoadScene("combat");
        }

        public static AsyncOperation LoadSceneAsync()
        {
            // Returns the operation so the caller can track the menu scene's load.
            return SceneManager.LoadSceneAsync("TutorialMenu");
        }
    }
}

namespace BrisaTec.Ccg
{
    using System.Collections;
    using System.Linq;
    using UnityEngine;
    using BrisaTec;
    using BrisaTec.Util;

    public class BoardPlayerTurnIndicator : MonoBehaviour
    {
        private static readonly int AnimatorParamTurnIndicatorTurnBeginFlare = Animator.StringToHash("TurnBeginFlare");
        private static readonly int AnimatorParamTurnIndicatorCountDownFlare = Animator.StringToHash("CountDownFlare");
        private static readonly int AnimatorParamTurnIndicatorTurnEndFlare = Animator.StringToHash("TurnEndFlare");
        private static readonly int AnimatorParamTurnIndicatorTurnActive = Animator.StringToHash("TurnActive");
        private static readonly int AnimatorParamRuneShow = Animator.StringToHash("Show");
        private static readonly int AnimatorParamRuneFlare = Animator.StringToHash("Flare");
        private static readonly int AnimatorParamRuneHidden = Animator.StringToHash("Hidden");

        /// <summary>
        /// Whether this is the board of the player that is on the front face of the mat
        /// </summary>
        public bool IsFrontBoard;

        /// <summary>
        /// Whether this board indicator is for the 2HG mode boards
        /// </summary>
        public bool TwoHG;

        /// <summary>
        /// The Animator controller for the plate around the board that indicates whose turn it is
        /// </summary>
        public UnityEngine.Animator TurnIndicator;

        /// <summary>
        /// The GameObjects of runes that appear on the left side of the board
        /// These are set via inspector but the rune Animator controls are cached at initialization time
        /// </summary>
        public GameObject[] LRuneObjects;

        /// <summary>
        /// The GameObjects of runes that appear on the right side of the board
        /// These are set via inspector but the rune Animator controls are cached at initialization time
        /// </summary>
        public GameObject[] RRuneObjects;

        /// <summary>
        /// The interval between runes as the turn timer is counting down
        /// </summary>
        public float RuneFlareInterval = 0.05f;

        /// <summary>
        /// The interval between runes in relative position when the turn starts or ends
        /// </summary>
        public float RuneRunnerInterval = 0.025f;

        /// <summary>
        /// The time after a rune has left the scene and before the next begins animation when the turn changes
        /// </summary>
        public float RuneHideDelay = 0.1f;

        /// <summary>
        /// The time delay before an animation as it transitions from the end of one turn to the beginning of another
        /// </summary>
        public float RuneRunnerTransitionDelay = 0.25f;

        /// <summary>
        /// The audio source that plays when the turn timer starts counting down
        /// </summary>
        public MObject BeginFlareSound;
        
        /// <summary>
        /// The audio source that plays as an individual rune flares while the turn timer is counting down
        /// </summary>
        public MObject RuneFlareSound;

        /// <summary>
        /// The audio source that plays when the turn ends
        /// </summary>
        public MObject TurnEndSound;

        // Private runes for runtime state, do not edit in inspector, changes will not be kept
        private Animator[] LRunes;

        // Private runes for runtime state, do not edit in inspector, changes will not be kept
        private Animator[] RRunes;
        private float lastTimeRemaining = -1;
        private Coroutine animationRoutine;

        // Cache the animation controllers for the rune game objects
        private void Awake()
        {
            LRunes = LRuneObjects.Select(obj =>
            {
                var anim = obj.GetComponentInChildrenCreateProxies<Animator>();
                XDebug.Verify(anim != null);
                return anim;
            }).ToArray();
            RRunes = RRuneObjects.Select(obj =>
            {
                var anim = obj.GetComponentInChildrenCreateProxies<Animator>();
                XDebug.Verify(anim != null);
                return anim;
            }).ToArray();
            if (!XDebug.Verify(LRunes.Length == RRunes.Length))
            {
                this.SetGameObjectActive(active: false);
                return;
            }
        }

        /// <summary>
        /// Retrieves the GameController to figure out whose turn it is
        /// </summary>
        private bool IsPlayersTurn
        {
            get
            {
                return GameController.Instance.IsPlayersTurn(GameController.Instance.FrontPlayerIdx) == IsFrontBoard;
            }
        }

        /// <summary>
        /// Called whenever the play phase begins, whether newly running or resuming after a redirect
        /// Syncs the state of the turn indicator rune animation
        /// </summary>
        public void OnBeginPlayPhase(bool resume, SGame presentationSGame)
        {
            if (presentationSGame.IsFourPlayer != TwoHG)
            {
                this.SetGameObjectActive(active: false);
                return;
            }
            lastTimeRemaining = -1;
            if (IsPlayersTurn)
            {
                if (!TurnIndicator.GetBool(AnimatorParamTurnIndicatorTurnActive))
                {
                    TurnIndicator.SetBool (AnimatorParamTurnIndicatorTurnActive, true);
                    TurnIndicator.SetTrigger(AnimatorParamTurnIndicatorTurnBeginFlare);
                }
                this.SafeStartSingleCoroutine(ref animationRoutine, animationBeginTurn());
            }
            else
            {
                TurnIndicator.SetBool(AnimatorParamTurnIndicatorTurnActive, false);
            }
        }

        /// <summary>
        /// Called when the turn timer is counting down so the animation will make the runes disappear
        /// on a schedule that takes the remaining time into consideration
        /// </summary>
        public void UpdateTurnTime(float timeRemaining)
        {
            float intervalRate = GlobalSingleton<GameDatabase>.Instance.uiData.BoardTurnTimerStart / LRunes.Length;
            float timerRate = LRunes.Length * RuneFlareInterval;
            float totalTimeBeforeAnimationButton = GlobalSingleton<GameDatabase>.Instance.uiData.BoardTurnTimerStart + timerRate + intervalRate;
            if (timeRemaining > totalTimeBeforeAnimationButton || !IsPlayersTurn)
            {
                return;
            }
            // Start the countdown animation the first time the timer comes into range
            if (lastTimeRemaining < 0)
            {
                this.SafeStartSingleCoroutine(ref animationRoutine, animationTurnTimer());
            }
            lastTimeRemaining = timeRemaining;
        }

        /// <summary>
        /// Called whenever the play phase ends, whether paused, concluding, or timing out
        /// </summary>
        public void OnEndPlayPhase()
        {
            lastTimeRemaining = -1;
            TurnIndicator.SetBool(AnimatorParamTurnIndicatorTurnActive, false);
            this.SafeStartSingleCoroutine(ref animationRoutine, animationEndTurn());
        }

        private IEnumerator animationShowRunes()
        {
            for (int ii = 0; ii < LRunes.Length; ii++)
            {
                int iii = ii;
                LRunes[iii].SetBool(AnimatorParamRuneHidden,       false);
                LRunes[iii].ResetTrigger(AnimatorParamRuneFlare);
                LRunes[iii].ResetTrigger(AnimatorParamRuneShow);
                RRunes[iii].SetBool(AnimatorParamRuneHidden,       false);
                RRunes[iii].ResetTrigger(AnimatorParamRuneFlare);
                RRunes[iii].ResetTrigger(AnimatorParamRuneShow);
            }
            yield break;
        }
        
        private IEnumerator animationFlareRunes()
        {
            for (int ii = 0; ii < LRunes.Length; ii++)
            {
                int iii = ii;
                LRunes[iii].SetBool (   AnimatorParamRuneHidden,   false);
                LRunes[iii].ResetTrigger(AnimatorParamRuneShow);
                LRunes[iii].SetTrigger(AnimatorParamRuneFlare);
                RRunes[iii].SetBool (   AnimatorParamRuneHidden,   false);
                RRunes[iii].ResetTrigger(AnimatorParamRuneShow);
                RRunes[iii].SetTrigger(AnimatorParamRuneFlare);
            }
            yield break;
        }

        private IEnumerator animationFlareShowHideRunes(bool reverse, bool show)
        {
            for (int ii = 0; ii < LRunes.Length; ++ii)
            {
                var i = reverse ? LRunes.Length - ii - 1 : ii;
                LRunes[i].SetBool   (AnimatorParamRuneHidden, show);
                LRunes[i].ResetTrigger(AnimatorParamRuneShow);
                LRunes[i].SetTrigger(AnimatorParamRuneFlare);
                RRunes[i].SetBool   (AnimatorParamRuneHidden, show);
                RRunes[i].ResetTrigger(AnimatorParamRuneShow);
                RRunes[i].SetTrigger(AnimatorParamRuneFlare);
                yield return new WaitForSeconds(RuneRunnerInterval);
            }
        }

        /// <summary>
        /// Animates the turn indicator beginning and turning the runes out
        /// </summary>
        private IEnumerator animationBeginTurn()
        {
            yield return animationShowRunes();
        }

        /// <summary>
        /// Animates the turn indicator turn timer countdown activities
        /// </summary>
        private IEnumerator animationTurnTimer()
        {
            BeginFlareSound?.Play2D();
            TurnIndicator.SetTrigger(AnimatorParamTurnIndicatorCountDownFlare);
            yield return animationFlareRunes();
            while (lastTimeRemaining > 0 && IsPlayersTurn)
            {
                int hidden = (int)(XMath.Clamp(lastTimeRemaining / GlobalSingleton<GameDatabase>.Instance.uiData.BoardTurnTimerStart, 0, 1) * (LRunes.Length));

                for (int i = 0; i < LRunes.Length; ++i)
                {
                    // Once time appears to run out we divide time exactly into LRunes.Length equal intervals
                    // Fade a rune away if the passed time percentage requires
                    if (i >= hidden && !LRunes[i].GetBool(AnimatorParamRuneHidden))
                    {
                        RuneFlareSound?.Play2D();
                        LRunes[i].SetBool(   AnimatorParamRuneHidden, true);
                        LRunes[i].ResetTrigger(AnimatorParamRuneShow);
                        LRunes[i].SetTrigger(AnimatorParamRuneFlare);
                        RRunes[i].SetBool(   AnimatorParamRuneHidden, true);
                        RRunes[i].ResetTrigger(AnimatorParamRuneShow);
                        RRunes[i].SetTrigger(AnimatorParamRuneFlare);
                    }
                }
                yield return null;
            }
            yield break;
        }

        /// <summary>
        /// Animates the turn indicator ending and turning the runes in
        /// </summary>
        private IEnumerator animationEndTurn()
        {
            if (!IsPlayersTurn)
            {
                TurnEndSound?.Play2D();
                TurnIndicator.SetTrigger(AnimatorParamTurnIndicatorTurnEndFlare);
                yield return animationFlareShowHideRunes(reverse: false, show: true);
                yield break;
            }
            
            // Once all the runes are hidden, wait before beginning animation for the next turn
            yield return new WaitForSeconds(LRunes.Length * RuneRunnerInterval + RuneRunnerTransitionDelay);
            yield return animationFlareShowHideRunes(reverse: true, show: false);
            if (!TurnIndicator.GetBool(AnimatorParamTurnIndicatorTurnActive))
            {
                TurnIndicator.SetBool(AnimatorParamTurnIndicatorTurnActive, true);
                TurnIndicator.SetTrigger(AnimatorParamTurnIndicatorTurnBeginFlare);
            }
        }
    }
}

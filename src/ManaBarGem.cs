/*
 * Drives one mana gem in a mana bar: its sprite, glow tint and which animation plays. `Init`
 * clears the gem to a blank slot. `Set` records a new mana type and `GemState`, then picks one
 * transition from the refresh cause and the previous values: flare, discharge, appear, or a settle
 * through `idle()`. `idle()` plays the idle animation for Empty or Used gems and the glow for
 * Unused or Temp gems. Each public OnEnd method finishes in `idle()`. The `displayState` field
 * records what is being shown; `Threaten` and `Set` read it to decide whether a transition is
 * allowed.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ManaBarGem : MonoBehaviour
    {

        /// <summary>
        /// Hashed once and passed to `Animator.Play`, so each string must match a state name in the
        /// gem's animator controller.
        /// </summary>
        public static readonly int AnimatorIdle = Animator.StringToHash("ManaBarGemIdle");
        public static readonly int AnimatorGlow = Animator.StringToHash("ManaBarGemGlowing");
        public static readonly int AnimatorThreaten = Animator.StringToHash("ManaBarGemThreaten");
        public static readonly int AnimatorFlare = Animator.StringToHash("ManaBarGemFlare");
        public static readonly int AnimatorAppear = Animator.StringToHash("ManaBarGemAppear");
        public static readonly int AnimatorRecharge = Animator.StringToHash("ManaBarGemRecharge");
        public static readonly int AnimatorDischarge = Animator.StringToHash("ManaBarGemDischarge");

        /// <summary>
        /// Tracks what is on screen, separately from `GemState`; `Threaten` only acts from Glow or
        /// Threaten, and `Set` will not start an appear while this is Flare.
        /// </summary>
        public enum DisplayState
        {
            Empty,
            Spent,
            Glow,
            Flare,
            Threaten,
            Appear,
            Recharge,
            Discharge,
            Die,
        }

        /// <summary>
        /// Logical slot state: `idle()` shows Empty and Used gems with the idle animation, and
        /// Unused and Temp gems with the glow.
        /// </summary>
        public enum GemState
        {
            Empty,
            Unused,
            Temp,
            Used,
        }

        // Unity Components
        public Image Gem;
        public Image Glow;
        public Image GlowOutline;

        // Public Fields
        public int Index { get; private set; }
        /// <summary>
        /// `ManaType.Count` serves as "no mana type": `Init` stores it, and `setGem` turns it into
        /// the blank gem sprite.
        /// </summary>
        public ManaType ManaType;
        public GemState State;
        public DisplayState displayState;
        public Animator Animator;

        // Private Fields
        private ManaBar manaBar;
        /// <summary>
        /// The `Gem` image's color as it stands at `Init`, read before the sprite is swapped so the
        /// same color is put back.
        /// </summary>
        private Color blankColor;

        private void Start()
        {
            if (XDebug.Verify(Animator != null))
            {
                Animator.Play(AnimatorIdle);
            }
        }

        /// <summary>
        /// Resets the local transform so the gem sits at its parent's origin, then empties the
        /// slot; ending with Empty makes the next non-empty `Set` take the appear branch.
        /// </summary>
        public void Init(ManaBar manaBar, int index)
        {
            Index = index;
            this.manaBar = manaBar;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            ManaType = ManaType.Count;
            State = GemState.Empty;

            if (Gem != null)
            {
                blankColor = Gem.color;
                if (XDebug.Verify(GameDatabase.Instance.uiData.BlankManaGem != null))
                {
                    Gem.sprite = GameDatabase.Instance.uiData.BlankManaGem;
                    Gem.color = blankColor;
                }

                if (GlowOutline != null)
                {
                    GlowOutline.sprite = null;
                }
            }
            
            displayState = DisplayState.Empty;
        }

        /// <summary>
        /// Type `Count` shows the blank gem and clears the outline; a type whose index is at or
        /// past `manaSymbols.Length` keeps the previous sprite; the outline changes only if the
        /// index is also inside `gemGlows`.
        /// </summary>
        private void setGem(ManaType manaType)
        {
            if (Gem != null)
            {
                if (manaType == ManaType.Count)
                {
                    Gem.sprite = GameDatabase.Instance.uiData.BlankManaGem;
                    if (GlowOutline != null)
                    {
                        GlowOutline.sprite = null;
                    }
                }
                else if (manaType < (ManaType)GameDatabase.Instance.uiData.manaSymbols.Length)
                {
                    Gem.sprite = GameDatabase.Instance.uiData.manaSymbols[(int)ManaType];
                    if (GlowOutline != null && manaType < (ManaType)GameDatabase.Instance.uiData.gemGlows.Length)
                    {
                        GlowOutline.sprite = GameDatabase.Instance.uiData.gemGlows[(int)manaType];
                    }
                }
            }
        }

        /// <summary>
        /// The fields are updated before branching because `glow`, `appear` and `setFlare` read
        /// `ManaType`. Flare wins over every other case. Example: an Unused gem of type 2 given
        /// `Set(PayCost, 2, Used)` discharges, but `Set(PayCost, 3, Used)` changes the type, misses
        /// that branch and lands in `idle()`, which shows it spent with no discharge.
        /// </summary>
        public void Set(ManaBarBase.RefreshCause refreshCause, ManaType manaType, GemState state, bool flare = false)
        {
            ManaType prevManaType = ManaType;
            ManaType = manaType;
            GemState prevState = State;
            State = state;

            if (flare)
            {
                setFlare();
            }
            else if (refreshCause == ManaBarBase.RefreshCause.PayCost && prevManaType == manaType && prevState == GemState.Unused && state == GemState.Used)
            {
                setGem(ManaType);
                spend();
            }
            else if (refreshCause == ManaBarBase.RefreshCause.Refresh && prevManaType == manaType && prevState == GemState.Used && state == GemState.Unused)
            {
                setGem(ManaType);
                recharge();
            }
            else if (prevState == GemState.Empty && state != GemState.Empty && Gem != null && displayState != DisplayState.Flare)
            {
                // An empty slot gaining mana appears; while `displayState` is Flare the change
                // falls through to `idle()` instead.
                setGem(ManaType);
                appear();
            }
            else
            {
                setGem(ManaType);
                idle();
            }
        }

        /// <summary>
        /// Starts the glow at the normalized time given by `manaBar.GetGlowTime()`, or 0 with no
        /// bar, so a gem that starts glowing late joins at the bar's time rather than at the clip's
        /// start. The sprite and tint change only when the bar, its glow sprite and an in-range
        /// color entry are all present.
        /// </summary>
        private void glow()
        {
            if (XDebug.Verify(Glow != null && manaBar != null && manaBar.GlowSprite != null
                              && GameDatabase.UiData.ManaGlowColors != null
                              && ManaType < (ManaType)GameDatabase.UiData.ManaGlowColors.Length))
            {
                Glow.sprite = manaBar.GlowSprite;
                Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
            }
            float animTime = manaBar?.GetGlowTime() ?? 0;
            Animator.Play(AnimatorGlow, 0, animTime);
            displayState = DisplayState.Glow;
        }

        /// <summary>
        /// Same setup and start time as `glow`, so switching between glow and threaten keeps the
        /// timing the glow had.
        /// </summary>
        private void threaten()
        {
            if (XDebug.Verify(Glow != null && manaBar != null && manaBar.GlowSprite != null
                              && GameDatabase.UiData.ManaGlowColors != null
                              && ManaType < (ManaType)GameDatabase.UiData.ManaGlowColors.Length))
            {
                Glow.sprite = manaBar.GlowSprite;
                Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
            }
            float animTime = manaBar?.GetGlowTime() ?? 0;
            Animator.Play(AnimatorThreaten, 0, animTime);
            displayState = DisplayState.Threaten;
        }

        /// <summary>
        /// Gives the same state-to-display mapping as `idle()`, without playing any animation.
        /// </summary>
        private void setIdleState()
        {
            switch(State)
            {
                case GemState.Empty:
                    displayState = DisplayState.Empty;
                    break;
                    
                case GemState.Used:
                    displayState = DisplayState.Spent;
                    break;
                    
                case GemState.Unused:
                case GemState.Temp:
                    displayState = DisplayState.Glow;
                    break;
            }
        }

        /// <summary>
        /// Sets `displayState` for Empty and Used directly; for Unused and Temp, `glow()` sets it
        /// to Glow.
        /// </summary>
        private void idle()
        {
            setGem(ManaType);
            if (State == GemState.Empty || State == GemState.Used)
            {
                Animator.Play(AnimatorIdle);
				displayState = State == GemState.Empty ? DisplayState.Empty: DisplayState.Spent;
            }
			else
			{
				glow();
			}
        }

        /// <summary>
        /// Unlike `glow`, nothing is checked here: `manaBar` must be set by `Init`, and `ManaType`
        /// must index into `ManaGlowColors`.
        /// </summary>
        private void appear()
        {
            if (Glow != null)
            {
                Glow.sprite = manaBar.GlowSprite;
                Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
            }
            Animator.Play(AnimatorAppear);
            
            displayState = DisplayState.Appear;
        }

        public void OnEndAppear()
        {
            idle();
        }

        /// <summary>
        /// Keeps the current glow color so the discharge shows the gem's tint; `OnEndSpend` clears
        /// that color.
        /// </summary>
        private void spend()
        {
            if (Glow != null)
            {
                Glow.sprite = manaBar.GlowSprite;
            }
            Animator.Play(AnimatorDischarge);
            
            displayState = DisplayState.Discharge;
        }
        
        /// <summary>
        /// After the clear, a Used gem stays untinted; a later `glow()` recolors it.
        /// </summary>
        public void OnEndSpend()
        {
            if (Glow != null)
            {
                Glow.color = Color.clear;
            }
            idle();
        }

        /// <summary>
        /// Goes straight to `idle()`; for an Unused gem that reaches `glow()`, which recolors the
        /// glow and sets Glow.
        /// </summary>
        private void recharge()
        {
            if (Glow != null)
            {
                Glow.sprite = manaBar.GlowSprite;
            }
            idle();
        }
        
        /// <summary>
        /// Same preconditions on `manaBar` and `ManaType` as `appear`.
        /// </summary>
        public void OnEndRecharge()
        {
            if (Glow != null)
            {
                Glow.sprite = manaBar.GlowSprite;
                Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
            }
            idle();
        }

        public void Kill(ManaType manaType)
        {

        }

        /// <summary>
        /// Takes its sprite and its per-type colors from the bar's flare settings rather than from
        /// `GameDatabase`.
        /// </summary>
        public void setFlare()
        {
            if (XDebug.Verify(Glow != null && manaBar != null && manaBar.FlareSprite != null &&
							  manaBar.FlareColors != null && 
                              ManaType < (ManaType)manaBar.FlareColors.Length))
            {
                Glow.sprite = manaBar.FlareSprite;
                Glow.color = manaBar.FlareColors[(int)ManaType];
            }
            Animator.Play(AnimatorFlare);
            displayState = DisplayState.Flare;
        }

        public void OnEndFlare()
        {
            idle();
        }

        /// <summary>
        /// Only a glowing gem can become threatened, and only a threatened one is released.
        /// Example: `Threaten(true)` during Discharge does nothing, so the later `Threaten(false)`
        /// also does nothing.
        /// </summary>
        public void Threaten(bool value)
        {
            if (value)
            {
                if (displayState == DisplayState.Glow)
                {
                    threaten();
                }
            }
            else
            {
                if (displayState == DisplayState.Threaten)
                {
                    idle();
                }
            }
        }

        /// <summary>
        /// Reads `manaBar.Owner`, so it needs `Init` to have run.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} Mana Gem {1}", manaBar.Owner, Index);
        }
    }
}

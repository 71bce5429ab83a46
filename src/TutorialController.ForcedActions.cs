/*
 * Drives the tutorial's scripted forced-action steps, in which the player must burn, cast or
 * summon one specific card before the script moves on. Each sequence is a chain of methods that
 * share a context object. An entry step locks every game action and moves the dialog. An A step
 * finds the card and plays an optional intro. A B step narrows the lockouts to that card and lane
 * and registers tutorial event callbacks, and those callbacks remove the guidance, play an
 * optional outro and finally invoke the context's onContinue. LockoutHelper holds the flags that
 * decide which player actions stay allowed, and its changes refresh the hand and creature visuals.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public partial class TutorialController : SceneSingleton<TutorialController>
    {
        #region Constants

        /// <summary>
        /// Fixed card identities that the scripted sequences hand to the lockouts or put in a
        /// context's cardGuid. Being static readonly, each GUID is built once when the class is
        /// first used and is shared by every controller instance.
        /// </summary>
        public static readonly GUID MinitaurCardGuid = new GUID(71156249580506694ul);
        public static readonly GUID ForlornSpiritCardGuid = new GUID(560685073740385621ul);
        public static readonly GUID MelpomeneMuseCardGuid = new GUID(929189124613062323ul);

        // Specific to Game 2
        public static readonly GUID StoneMotherCardGuid = new GUID(807180978756029077ul);
        public static readonly GUID ShadowTrapezeCardGuid = new GUID(522268443829171608ul);
        public static readonly GUID GreaseMonkeyCardGuid = new GUID(80210880438279823ul);
        public static readonly GUID ValkyrieToughCardGuid = new GUID(729796096687527279ul);
        public static readonly GUID InfusePowerGuid = new GUID(676176931465218188ul);
        public static readonly GUID MagmataurCardGuid = new GUID(857415224191509823ul);

        // Specific to Game 7
        public static readonly GUID SimuzenCardGuid = new GUID(54547358731454066ul);
        public static readonly GUID MatryoshkaCardGuid = new GUID(718885990304375818ul);
        public static readonly GUID SnifferCardGuid = new GUID(510633715162134433ul);
        public static readonly GUID GemholdDwarfCardGuid = new GUID(746423091964553464ul);

        // Story N-003
        public static readonly GUID RedCarnivalCardGuid = new GUID(223297523348220817ul);
        public static readonly GUID NightHagCardGuid = new GUID(659820731994194643ul);
        public static readonly GUID VedmaSkyrangerCardGuid = new GUID(742219061516589699ul);

        // Kostift
        public static readonly GUID EnsnaringSerpentCardGuid = new GUID(1041925144822706718ul);
        public static readonly GUID StrigoiPurebloodCardGuid = new GUID(133104504895272075ul);
        public static readonly GUID MarchingOrdersCardGuid = new GUID(365451263274527754ul);
        public static readonly GUID DoraCardGuid = new GUID(347667001744332914ul);

        #endregion // Constants

        #region Data Members/Fields/Properties

        #region Highlights

        // Text with this highlight color will appear within the next highlight color range in the json text entries.
        public Color TextHighlightColor = DefaultTextHighlightColor;
        /// <summary>
        /// Static but not readonly, so it can be reassigned. Because Color is a value type, the
        /// instance field above copies it when a controller is created, and a later change only
        /// reaches controllers created afterwards. The three-argument Color constructor sets alpha
        /// to 1.
        /// </summary>
        public static Color DefaultTextHighlightColor = new Color(0.533333f, 0.533333f, 1); // Hex: "#8888ff".

        #endregion Highlights

        #region Misc

        List<LerpToggleCanvasGroup> TutorialInfoHints = new List<LerpToggleCanvasGroup>();
        #region Voiceovers

        /// <summary>
        /// Maps a tutorial text key to the voice clips that go with it. A value holds zero or more
        /// clip names separated by commas, in playing order. For example, "Tutorial_BurnCard_Intro"
        /// split on ',' gives three names, and an empty string gives no voiceover. The collection
        /// initializer calls Add for every entry, so a key written twice throws ArgumentException
        /// when the controller is constructed. Each key must therefore appear only once.
        /// </summary>
        Dictionary<string, string> tableVoiceLookup = new Dictionary<string, string>
        {
            { "Tutorial_Hint_Deckout", "Tut_87_Percy_WatchOut" },

            { "Tutorial_Hint_BurnCard", "" },
            { "Tutorial_Hint_ManaCount", "" },
            { "Tutorial_Hint_ManaGems", "" },
            { "Tutorial_Hint_ManaRefresh", "" },
            { "Tutorial_Hint_Lanes", "" },
            { "Tutorial_Hint_EndTurn", "" },
            { "Tutorial_Hint_CreatureSummoningSickness", "" },
            { "Tutorial_Hint_CreatureAttackReady", "" },
            { "Tutorial_Hint_CreatureAttackPlayer", "" },
            { "Tutorial_Hint_EnemyPlayerHealth", "" },
            { "Tutorial_Hint_PlayableCardsInHand", "" },
            { "Tutorial_Hint_AwakenAbility", "" },
            { "Tutorial_Hint_Attacker", "" },
            { "Tutorial_Hint_Blocker", "" },
            { "Tutorial_Hint_IgnitionCreatureHealth", "" },
            { "Tutorial_Hint_CreatureStrength", "" },
            { "Tutorial_Hint_CreatureHealth", "" },
            { "Tutorial_Hint_Move", "" },
            { "Tutorial_Hint_BurntCardDrawn", "" },
            { "Tutorial_Hint_MultiColorGems", "" },
            { "Tutorial_Hint_CardBurnGem", "" },
            { "Tutorial_Hint_CardCost", "" },
            { "Tutorial_Hint_Burn_Embers", "" },

            { "Tutorial_Story001_Intro", "" },

            { "Tutorial_BurnCard_Intro", "Tut_01_Percy_TheFirst,Tut_02_Percy_BurningA,Tut_03_Percy_ManaAnd" },
            { "Tutorial_BurnCard_CardBurned", "Tut_04_Percy_AlrightThat,Tut_05_Percy_NowLets" },
            { "Tutorial_BurnCard_AttemptFail0", "Tut_06_Percy_IDont" }, // Paying Attention to Percy
            { "Tutorial_BurnCard_AttemptFail1", "Tut_07_Percy_TheChloe" }, // Explaining to Percy
            { "Tutorial_BurnCard_AttemptFail2", "Tut_08_Percy_ThisText,Tut_09_Percy_TrustMe" }, // If You Don't Believe Percy

            { "Tutorial_Summon_Intro", "Tut_10_Percy_StartBy" },
            { "Tutorial_Summon_SummonAttemptFail0", "Tut_11_Percy_IllGet" }, // Paying Attention to Percy
            { "Tutorial_Summon_SummonAttemptFail1", "Tut_12_Percy_HeyNow" }, // Explaining to Percy
            { "Tutorial_Summon_SummonAttemptFail2", "Tut_13_Percy_MinitaurFor" }, // If You Don't Believe Percy
            { "Tutorial_Summon_Outro", "Tut_14_Percy_MostMinions" },
            { "Tutorial_Summon_Outro1", "Tut_15_Percy_ThatsA" },

            { "Tutorial_TurnTwo_Intro", "Tut_16_Percy_CardsAlways" },

            { "Tutorial_BurnCard2_Intro", "Tut_17_Percy_BurningCards,Tut_18_Percy_IShould" },
            { "Tutorial_BurnCard2_AttemptFail0", "Tut_19_Percy_YouKnow" }, // Paying Attention to Percy
            { "Tutorial_BurnCard2_AttemptFail1", "Tut_20_Percy_HavingOne" }, // Explaining to Percy

            { "Tutorial_Summon2_Intro", "Tut_21_Percy_AlrightNow" },
            { "Tutorial_Summon2_Intro1", "Tut_22_Percy_DragThe" },
            { "Tutorial_Summon2_SummonAttemptFail0", "Tut_23_Percy_ThatForlorn" }, // Paying Attention to Percy
            { "Tutorial_Summon2_SummonAttemptFail1", "Tut_24_Percy_YoureBringing" }, // Explaining to Percy

            { "Tutorial_Attack_Intro", "Tut_25_Percy_ItLooks" },
            { "Tutorial_Attack_Threaten", "Tut_26_Percy_MinionsThreaten" },
            { "Tutorial_Attack_Attack", "Tut_27_Percy_TellThe" },
            { "Tutorial_Attack_AttemptFail0", "Tut_28_Percy_WhatAre" },
            { "Tutorial_Attack_AttemptFail1", "Tut_29_Percy_DragThat" }, // Explaining to Percy
            { "Tutorial_Attack_AttemptFail2", "Tut_30_Percy_YoullBe" }, // If You Don't Believe Percy

            { "Tutorial_TurnTwo_Outro", "Tut_31_Percy_NiceA" },

            { "Tutorial_TurnThree_Intro", "Tut_32_Percy_HePlayed,Tut_33_Percy_INeed" },

            { "Tutorial_Cast_Intro", "Tut_34_Percy_ICould" },
            { "Tutorial_Cast_AttemptFail0", "Tut_35_Percy_WereBurnin" }, // Paying Attention to Percy
            { "Tutorial_Cast_AttemptFail1", "Tut_36_Percy_SingsYou" }, // Explaining to Percy
            
            { "Tutorial_Attack2_Intro", "Tut_37_Percy_NothingStands" },
            { "Tutorial_Attack2_Next", "Tut_38_Percy_YesKeep" },

            { "Tutorial_Burn3_Intro", "Tut_39_Percy_OopsI" },
            { "Tutorial_Burn3_Outro", "Tut_40_Percy_FinishOff" },

            { "Tutorial_Story002_Intro", "Tut_41_Percy_UseYour" },

            { "Tutorial_Game2_BurnA", "Tut_42_Percy_JustLike,Tut_43_Percy_CardsI" },
            { "Tutorial_Hint_Game2_BurnA", "Tut_44_Percy_BurnA" },
            { "Tutorial_Game2_Burn_AttemptFail0", "Tut_45_Percy_ReallyBurning" },
            { "Tutorial_Game2_Burn_AttemptFail1", "Tut_46_Percy_TheFail" },

            { "Tutorial_Game2_SummonA", "Tut_47_Percy_ThatStrigoi" },
            { "Tutorial_Game2_SummonB", "Tut_47b_Percy_INeed,Tut_48_Percy_SummonA" },
            { "Tutorial_Game2_Summon_AttemptFail0", "Tut_49_Percy_StepOne" },
            { "Tutorial_Game2_Summon_AttemptFail1", "Tut_50_Percy_MyBoss" },
            { "Tutorial_Game2_Summon_WrongLane", "Tut_51_Percy_UmThe" },

            { "Tutorial_Hint_Game2_AttackBlocked", "Tut_52_Percy_WhenThe" },
            { "Tutorial_Hint_Game2_AttackNotBlocked", "Tut_53_Percy_ThatStrigoi" },

            { "Tutorial_Game2_EndTurnBeforeBurn", "Tut_54_Percy_IMight" },
            { "Tutorial_Game2_EndTurnBeforePlayBlockerMinion", "Tut_55_Percy_MaybeI" },
            { "Tutorial_Game2_EndTurnBeforePlayMinion", "Tut_56_Percy_ImNot" },

            { "Tutorial_Hint_Game2_MultiBlocker", "Tut_57_Percy_WhenA" },
            { "Tutorial_Game2_MultiBlocker", "Tut_58_Percy_MyMinion" },
            { "Tutorial_Game2_EndTurnBeforeAttackMultiBlockers", "Tut_59_Percy_IfYou" },

            { "Tutorial_Game2_Lurker", "Tut_60_Percy_ThatScruffy" },
            { "Tutorial_Hint_Game2_Lurker", "Tut_61_Percy_MinionsMust" },
            { "Tutorial_Game2_Outro", "" },

            { "Tutorial_Game3_Zoom", "Tut_63_Percy_DidYou" },

            { "Tutorial_Hint_Zoom", "" },
            { "Tutorial_Hint_ZoomTouch", "" },
            { "Tutorial_Hint_DemiseAbility", "Tut_64_Percy_DemiseAbilities" },

            { "Tutorial_Game3_Defender", "Tut_65_Percy_ThatStone" },
            { "Tutorial_Hint_Game3_Defender", "Tut_66_Percy_MinionsWith" },

            { "Tutorial_Game3_LaneEnchantment", "Tut_67_Percy_IShould" },
            { "Tutorial_Hint_Game3_LaneEnchantment", "Tut_68_Percy_LaneEnchantments" },
            { "Tutorial_Game3_LaneEnchantmentCast", "Tut_69_Percy_UseThe" },
            { "Tutorial_Game3_LaneEnchantmentCastStoneMother", "Tut_70_Percy_MinionsWith,Tut_71_Percy_YouCan" },
            { "Tutorial_Hint_Game3_LaneEnchantmentCast", "Tut_72_Percy_IfYou" },

            { "Tutorial_Game3_LaneEnchantment_AttemptFail0", "Tut_73_Percy_LaneEnchantments" },
            { "Tutorial_Game3_LaneEnchantment_AttemptFail1", "Tut_74_Percy_IfYou" },

            // Game4-restorePlayer

            { "Tutorial_Game4_WoundedMinion", "Tut_75_Ingrid_MyValkyrie" },
            { "Tutorial_Hint_Game4_AbilityMinion", "Tut_76_Ingrid_YouCan" },
            { "Tutorial_Hint_Game4_AbilityCost", "Tut_77_Ingrid_SomeAbilities" },
            { "Tutorial_Hint_Game4_WoundedMinion", "Tut_78_Ingrid_TargetThe" },
            { "Tutorial_Game4_HealedMinion", "Tut_79_Ingrid_NowThat" },

            { "Tutorial_Game7_Intro", "Tut_80_Percy_ThisLittle" },
            { "Tutorial_Story008_Intro", "Tut_81_Percy_PowersAre" },

            { "Tutorial_Power", "Tut_82_Percy_ThatMana" },
            { "Tutorial_Hint_Power", "Tut_88_Percy_PowersCan" },

            { "Tutorial_Story010_Intro", "Tut_83_Ingrid_PathsAre" },
            { "Tutorial_Path", "Tut_84_Ingrid_EveryBattle" },
            { "Tutorial_Hint_Path", "Tut_85_Ingrid_PathsProvide" },
            { "Tutorial_Hint_PathZoom", "Tut_86_Ingrid_YouCan" },
        };

        #endregion Voice
        #region Sequences

        /// <summary>
        /// Describes a tutorial by what starts it (startAction) and a predicate saying whether it
        /// may start now (canStartAction). Instances are collected in the Tutorials list below.
        /// </summary>
        class TutorialInfo
        {
            public Action startAction;
            public Func<bool> canStartAction;
        }
        /// <summary>
        /// Registered tutorials, kept by the List in the order they are added.
        /// </summary>
        List<TutorialInfo> Tutorials = new List<TutorialInfo>();

        #endregion Sequences
        #region Events

        /// <summary>
        /// A dictionary key maps to a single value, so each TutorialEvent has at most one handler
        /// here. Writing a second handler through the indexer replaces the first, while Add with an
        /// existing key throws.
        /// </summary>
        Dictionary<TutorialEvent, Action<TutorialEventParams>> EventActions = new Dictionary<TutorialEvent, Action<TutorialEventParams>>();

        #endregion Events

        #endregion // Misc

        #endregion // Data Members/Fields/Properties

        #region Sequences

        /// <summary>
        /// Second step of a forced summon: it lets only creatureCard be cast, and only into
        /// context.lane, then waits for the summon events. The lane mask sets the single bit at the
        /// lane index; for example, lane 2 gives 1 &lt;&lt; 2 = 4, so only that lane is allowed. If
        /// the card cannot be cast, the sequence ends at once with onContinue(null), so the
        /// continuation must handle a null creature.
        /// </summary>
        void Sequence_ForceSummon_B(SeqForceSummonContext context, Card creatureCard)
        {
            // Summoning isn't important as, IRL, it will instantaneously do this. However, we want to force this for the sake of tutorial structure.
            Lockouts.ForceCast(creatureCard.CardGuid, IID.Invalid, new BitSet64((ulong)(1 << context.lane)));

            // The optional lane hint is placed 40 units below the target lane's transform, with
            // its arrow pointing up at the lane.
            if (!string.IsNullOrEmpty(context.laneHint))
                ShowTutorialHintInfo(GetTutorialLoc(context.laneHint), getTutorialHintOffset(TutorialPlayer.GetLaneByIndex(context.lane).transform, new Vector2(0, -40)), TutorialHintInfoArrow.Up, 0f);

            // Only a card that exists and can be cast gets the fail text, the event callbacks and
            // the cast helper. Otherwise the sequence skips ahead.
            if (XDebug.Verify(creatureCard != null && creatureCard.CanBeCast()))
            {
                // The localized card name is the argument for the attempt-fail text, so failure
                // messages name the card the player must summon.
                var cardName = Localization.Get(creatureCard.Name);

                if (!string.IsNullOrEmpty(context.attemptFailKey))
                    SetAttemptFailTextKey(context.attemptFailKey, cardName);

                // Begin and end are handled separately. SummonBegin removes the guidance and locks
                // everything while the summon is in progress. SummonEnd takes the new creature
                // from the event arguments and passes it on.
                setTutorialEventAction(TutorialEvent.SummonBegin, args => Sequence_ForceSummon_OnSummonBegin(context));
                setTutorialEventAction(TutorialEvent.SummonEnd, args => Sequence_ForceSummon_OnSummonEnd(context, args.creature));

                // The cast helper is shown last, after the lockouts and callbacks are in place,
                // and points at the allowed lane on the player's team.
                ShowCastHelper(creatureCard.CardData, TutorialPlayer.Team.GetLaneByIndex(context.lane));
            }
            else
            {
                context.onContinue(null);
            }
        }

        /// <summary>
        /// Runs when the player starts the forced summon. It hides the hints and the cast helper,
        /// clears the fail text so no stale failure message appears, and locks all game actions.
        /// Nothing in the summon steps unlocks them again, so the next scripted step has to.
        /// </summary>
        void Sequence_ForceSummon_OnSummonBegin(SeqForceSummonContext context)
        {
            HideAllTutorialHintInfos();
            Lockouts.LockAllGameActions();
            HideHelper(CastHelper);
            ClearAttemptFailTextKey();
        }

        /// <summary>
        /// Final summon step. With an outro, onContinue receives the summoned creature only after
        /// that dialog calls back; with no outro, it continues immediately.
        /// </summary>
        void Sequence_ForceSummon_OnSummonEnd(SeqForceSummonContext context, Creature creature)
        {
            if (!string.IsNullOrEmpty(context.outro))
                ShowCharacterDialog(context.outro, null, true, true, () => context.onContinue(creature));
            else
                context.onContinue(creature);
        }

        /// <summary>
        /// Entry of a forced cast. Every action is locked before the dialog moves from the portrait
        /// to the top slot, so the player cannot act during the move. Step A starts only from
        /// changeDialogParent's callback.
        /// </summary>
        void Sequence_ForceCast(SeqForceCastContext context)
        {
            Lockouts.LockAllGameActions();

            changeDialogParent(PercyPortrait, TopDialog, () => Sequence_ForceCast_A(context));
        }

        /// <summary>
        /// Looks for a card matching context.cardType and context.cardGuid that can be cast.
        /// Actions are unlocked just before the search and locked again once a card is found, so
        /// the search runs with no lockout restriction set. If no card is found, the sequence is
        /// skipped and onContinue runs with every action unlocked.
        /// </summary>
        void Sequence_ForceCast_A(SeqForceCastContext context)
        {
            HideAllTutorialHintInfos();
            Lockouts.UnlockAllGameActions();

            Card card = findCanBeCastCard(context.cardType, context.cardGuid);
            if (card)
            {
                Lockouts.LockAllGameActions();

                // The card name fills the intro's format argument. The intro's callback starts
                // step B, so the forced cast is armed only after that dialog calls back.
                var cardName = Localization.Get(card.Name);
                if (!string.IsNullOrEmpty(context.intro))
                    ShowCharacterDialog(context.intro, new[] { cardName }, true, false, () => Sequence_ForceCast_B(context, card));
                else
                    Sequence_ForceCast_B(context, card);
            }
            else
            {
                context.onContinue();
            }
        }

        /// <summary>
        /// Arms the forced cast. A negative lane, which is the context's default of -1, means
        /// BitSet64.All, and no lane hint or cast helper is shown. Lane 1 instead gives the mask 1
        /// &lt;&lt; 1 = 2, which allows only that lane. context.target is passed through as the
        /// only permitted target.
        /// </summary>
        void Sequence_ForceCast_B(SeqForceCastContext context, Card card)
        {
            var lane = context.lane >= 0 ? new BitSet64((ulong)(1 << context.lane)) : BitSet64.All;
            Lockouts.ForceCast(card.CardGuid, context.target, lane);

            if (!string.IsNullOrEmpty(context.laneHint) && context.lane >= 0)
                ShowTutorialHintInfo(GetTutorialLoc(context.laneHint), getTutorialHintOffset(TutorialPlayer.GetLaneByIndex(context.lane).transform, new Vector2(0, -40)), TutorialHintInfoArrow.Up, 0f);

            // The CastSpell callback is registered only for a castable card. Otherwise the
            // sequence continues at once, and the forced-cast lockout set above stays in place.
            if (XDebug.Verify(card != null && card.CanBeCast()))
            {
                setTutorialEventAction(TutorialEvent.CastSpell, args => Sequence_ForceCast_OnCast(context));

                if (context.lane >= 0)
                    ShowCastHelper(card.CardData, TutorialPlayer.Team.GetLaneByIndex(context.lane));
            }
            else
            {
                context.onContinue();
            }
        }

        /// <summary>
        /// Runs when the spell is cast. It removes the guidance and locks all actions, then resumes
        /// through MonoBehaviourUtil.DoAfterDelay on this component after context.delay. A delay
        /// above 2 also hides the character dialog; with a delay of 0 or exactly 2, the dialog
        /// stays up.
        /// </summary>
        void Sequence_ForceCast_OnCast(SeqForceCastContext context)
        {
            HideAllTutorialHintInfos();
            Lockouts.LockAllGameActions();
            HideHelper(CastHelper);
            ClearAttemptFailTextKey();

            // If we're going to be super delay-y, hide the dialog so it doesn't block the progress bar's update. Bad!
            if (context.delay > 2)
                HideCharacterDialog();

            // Waiting is kind of weird without something tied to the UI. So, let's sleep to simulate something occurring.
            MonoBehaviourUtil.DoAfterDelay(this, context.delay, () =>  Sequence_ForceCast_OnCastResume(context)); 
        }

        /// <summary>
        /// Ends the cast sequence. When an outro exists, onContinue is passed as that dialog's
        /// callback, so it runs after the outro rather than alongside it.
        /// </summary>
        void Sequence_ForceCast_OnCastResume(SeqForceCastContext context)
        {
            if (!string.IsNullOrEmpty(context.outro))
                ShowCharacterDialog(context.outro, null, true, true, context.onContinue);
            else
                context.onContinue();
        }

        /// <summary>
        /// Entry of a forced burn. It locks all actions and clears any visible hints before the
        /// dialog moves to the top slot, then continues in step A from the move's callback.
        /// </summary>
        void Sequence_ForceBurn(SeqForceBurnContext context)
        {
            Lockouts.LockAllGameActions();
            HideAllTutorialHintInfos();

            changeDialogParent(PercyPortrait, TopDialog, () => Sequence_ForceBurn_A(context));
        }

        /// <summary>
        /// Unlocks everything, then requires both that the player can burn and that
        /// findForcedBurnCard returns a card for context.cardGuid. If either check fails, the burn
        /// is skipped and onContinue runs with actions unlocked. On success, actions are locked
        /// again while the optional intro plays with the card name as its argument.
        /// </summary>
        void Sequence_ForceBurn_A(SeqForceBurnContext context)
        {
            Lockouts.UnlockAllGameActions();

            // Burn into a shutdown (0-cost) state.
            if (TutorialPlayer.CanBurn && findForcedBurnCard(context.cardGuid) != null)
            {
                Lockouts.LockAllGameActions();

                // A burn is forced only when a card for this GUID (or any card in hand) exists,
                // so burnCard is not null here.
                Card burnCard = findForcedBurnCard(context.cardGuid);
                var cardName = Localization.Get(burnCard.Name);

                if (!string.IsNullOrEmpty(context.intro))
                    ShowCharacterDialog(context.intro, new[] { cardName }, true, false, () => Sequence_ForceBurn_B(context, burnCard));
                else
                    Sequence_ForceBurn_B(context, burnCard);
            }
            else
            {
                context.onContinue();
            }
        }

        /// <summary>
        /// Arms the forced burn: ForceBurn leaves burning burnCard as the only allowed action.
        /// CanBurn is checked again here, after the intro has run, and the burn is armed only while
        /// the card is still in hand. In both other branches, onContinue runs with the forced-burn
        /// lockout still set.
        /// </summary>
        void Sequence_ForceBurn_B(SeqForceBurnContext context, Card burnCard)
        {
            Lockouts.ForceBurn(burnCard.CardGuid);

            // Burn into a shutdown (0-cost) state.
            if (TutorialPlayer.CanBurn)
            {
                // We want to ensure for this fake that we burn a card in our hand.
                if (XDebug.Verify(burnCard.IsInHand))
                {
                    var cardName = Localization.Get(burnCard.Name);
                    // The card name is the fail text's argument, so a wrong attempt's message
                    // names the card to burn.
                    SetAttemptFailTextKey("BurnCard_AttemptFail", cardName);

                    // The optional instruction is the localized Hint_BurnCard text formatted with
                    // the card name. It is placed 400 units left of and 80 below the tutorial
                    // area, with no arrow.
                    if (context.showInstructionHint)
                        ShowTutorialHintInfo(string.Format(GetTutorialLoc("Hint_BurnCard"), cardName), getTutorialHintOffset(TutorialArea, new Vector2(-400, -80)), TutorialHintInfoArrow.None, 4);

                    // The burn helper is shown only after the lockout and fail text are set, so it
                    // never points at a burn the lockouts would refuse.
                    ShowBurnHelper(burnCard.CardData);

                    // BurnBegin only clears the guidance. BurnEnd carries the burned card in its
                    // event arguments, supplies the outro's name and is where the sequence
                    // continues.
                    setTutorialEventAction(TutorialEvent.BurnBegin, args => Sequence_ForceBurn_OnBurn(args, context));
                    setTutorialEventAction(TutorialEvent.BurnEnd, args => Sequence_ForceBurn_OnBurnEnd(args, context));
                }
                else
                    context.onContinue();
            }
            else
            {
                context.onContinue();
            }
        }

        /// <summary>
        /// Clears the burn guidance as soon as the burn begins. When showManaBarHints is set, it
        /// then places the two mana bar hints.
        /// </summary>
        void Sequence_ForceBurn_OnBurn(TutorialEventParams tutorialEventParams, SeqForceBurnContext context)
        {
            HideHelper(BurnHelper);
            ClearAttemptFailTextKey();
            HideAllTutorialHintInfos();

            if (context.showManaBarHints)
                ShowManaBarHints();
        }

        /// <summary>
        /// The outro's name comes from tutorialEventParams.card, the card reported by the event,
        /// not from the card found while arming. onContinue is the outro's callback, so the
        /// sequence ends when that dialog calls back.
        /// </summary>
        void Sequence_ForceBurn_OnBurnEnd(TutorialEventParams tutorialEventParams, SeqForceBurnContext context)
        {
            if (!string.IsNullOrEmpty(context.outro))
            {
                var burnCardName = Localization.Get(tutorialEventParams.card.Name);
                ShowCharacterDialog(context.outro, new[] { burnCardName }, true, true, context.onContinue);
            }
            else
            {
                context.onContinue();
            }
        }

        /// <summary>
        /// Places two hints: one 20 units above the mana bubble with a downward arrow, and one 140
        /// units left of the mana bar pointing left.
        /// </summary>
        void ShowManaBarHints()
        {
            ShowTutorialHintInfo(GetTutorialLoc("Hint_ManaCount"), getTutorialHintOffset(TutorialPlayer.ManaBar.ManaBubble.transform, new Vector2(0, 20)), TutorialHintInfoArrow.Down, 1f);
            ShowTutorialHintInfo(GetTutorialLoc("Hint_ManaGems"), getTutorialHintOffset(TutorialPlayer.ManaBar.transform, new Vector2(-140, 0)), TutorialHintInfoArrow.Left, 1f);
        }

        #endregion Sequences

        #region Helper Structs
        /// <summary>
        /// Records which player actions the tutorial currently allows; each flag is true when the
        /// action is locked. Each Force method sets all six action flags so that exactly one kind
        /// of action stays unlocked, and it fixes the allowed card, target and lanes.
        /// LockAllGameActions and UnlockAllGameActions set all six flags together. The end turn,
        /// AI, hand interaction and hover tooltip flags are separate: the Force methods and
        /// LockAllGameActions leave them alone, and only UnlockAll clears them. Being a struct,
        /// each method changes the value it is called on, so calls must reach the stored instance
        /// rather than a copy.
        /// </summary>
        struct LockoutHelper
        {
            /// <summary>
            /// Set to GUID.Invalid whenever no single card is being forced.
            /// </summary>
            public GUID lockoutRestrictedCard { get; private set; }
            public IID lockoutRestrictedTarget { get; private set; }
            /// <summary>
            /// Allowed lanes; reset to BitSet64.All whenever no lane is being forced.
            /// </summary>
            public BitSet64 lockoutRestrictedLanes { get; private set; }
            public bool lockoutBurn { get; private set; }
            public bool lockoutCast { get; private set; }
            public bool lockoutCreatureAttack { get; private set; }
            public bool lockoutCreatureMove { get; private set; }
            public bool lockoutCreatureCanActivateAbilities { get; private set; }
            public bool lockoutArtifactCanActivate { get; private set; }
            public bool lockoutEndTurn { get; private set; }
            public bool lockoutAI { get; private set; }
            public bool lockoutHandInteraction { get; private set; }
            public bool lockoutHoverTooltips { get; private set; }

            /// <summary>
            /// Player whose hand and creatures onUpdate refreshes. default(LockoutHelper) leaves
            /// this null, so an instance made without the constructor below would throw in any
            /// method that calls onUpdate.
            /// </summary>
            Player TutorialPlayer;

            /// <summary>
            /// Starts with every action allowed and no card, target or lane restriction. Unlike the
            /// Force and All methods, it does not call onUpdate.
            /// </summary>
            public LockoutHelper(Player tutorialPlayer)
            {
                TutorialPlayer = tutorialPlayer;

                lockoutBurn = false;
                lockoutCast = false;
                lockoutCreatureAttack = false;
                lockoutCreatureMove = false;
                lockoutCreatureCanActivateAbilities = false;
                lockoutArtifactCanActivate = false;
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;
                lockoutEndTurn = false;
                lockoutAI = false;
                lockoutHandInteraction = false;
                lockoutHoverTooltips = false;
            }

            /// <summary>
            /// Allows only a burn of cardGuid, clears the target and opens all lanes.
            /// </summary>
            public void ForceBurn(GUID cardGuid)
            {
                lockoutBurn = false;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutArtifactCanActivate = true;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;

                onUpdate();
            }

            /// <summary>
            /// Allows only an attack by cardGuid, optionally limited to restrictedTarget and
            /// restrictedLanes. A null lane set becomes BitSet64.All.
            /// </summary>
            public void ForceAttack(GUID cardGuid, IID restrictedTarget = default(IID), BitSet64? restrictedLanes = null)
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = false;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutArtifactCanActivate = true;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = restrictedTarget;
                lockoutRestrictedLanes = restrictedLanes ?? BitSet64.All;

                onUpdate();
            }

            /// <summary>
            /// Allows only moving cardGuid. Unlike ForceAttack and ForceCast, a lane set must be
            /// given and has no all-lanes default.
            /// </summary>
            public void ForceMove(GUID cardGuid, BitSet64 restrictedLanes)
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = false;
                lockoutCreatureCanActivateAbilities = true;
                lockoutArtifactCanActivate = true;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = restrictedLanes;

                onUpdate();
            }

            /// <summary>
            /// Used by both the forced cast and the forced summon above. The summon passes
            /// IID.Invalid with a one-bit lane mask, so it limits the lane rather than a target.
            /// </summary>
            public void ForceCast(GUID cardGuid, IID restrictedTarget = default(IID), BitSet64? restrictedLanes = null)
            {
                lockoutBurn = true;
                lockoutCast = false;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutArtifactCanActivate = true;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = restrictedTarget;
                lockoutRestrictedLanes = restrictedLanes ?? BitSet64.All;

                onUpdate();
            }

            /// <summary>
            /// Allows only activating an ability of the creature cardGuid; target and lanes must
            /// both be given.
            /// </summary>
            public void ForceCreatureAbility(GUID cardGuid, IID restrictedTarget, BitSet64 restrictedLanes)
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = false;
                lockoutArtifactCanActivate = true;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = restrictedTarget;
                lockoutRestrictedLanes = restrictedLanes;

                onUpdate();
            }

            /// <summary>
            /// Allows only activating the artifact cardGuid; target and lanes must both be given.
            /// </summary>
            public void ForceArtifactAbility(GUID cardGuid, IID restrictedTarget, BitSet64 restrictedLanes)
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutArtifactCanActivate = false;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = restrictedTarget;
                lockoutRestrictedLanes = restrictedLanes;

                onUpdate();
            }

            /// <summary>
            /// These toggles sit outside the six action flags and do not call onUpdate, so they do
            /// not refresh hand highlights or creature indicators.
            /// </summary>
            public void LockEndTurn()
            {
                lockoutEndTurn = true;
            }
            public void UnlockEndTurn()
            {
                lockoutEndTurn = false;
            }

            /// <summary>
            /// Sets only lockoutAI; the Force methods and LockAllGameActions do not change it.
            /// </summary>
            public void LockAI()
            {
                lockoutAI = true;
            }
            public void UnlockAI()
            {
                lockoutAI = false;
            }

            /// <summary>
            /// Sets only lockoutHandInteraction; it stays set through every Force call until
            /// UnlockHandInteraction or UnlockAll.
            /// </summary>
            public void LockHandInteraction()
            {
                lockoutHandInteraction = true;
            }
            public void UnlockHandInteraction()
            {
                lockoutHandInteraction = false;
            }

            public void LockHoverTooltips()
            {
                lockoutHoverTooltips = true;
            }
            public void UnlockHoverTooltips()
            {
                lockoutHoverTooltips = false;
            }

            /// <summary>
            /// Locks all six action kinds, clears the card, target and lane restrictions, then
            /// refreshes. The end turn, AI, hand and hover flags keep their values.
            /// </summary>
            public void LockAllGameActions()
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutArtifactCanActivate = true;
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;

                onUpdate();
            }

            /// <summary>
            /// The only method that also clears the end turn, AI, hand interaction and hover
            /// tooltip flags. It then calls UnlockAllGameActions, which does the single refresh.
            /// </summary>
            public void UnlockAll()
            {
                lockoutAI = false;
                lockoutEndTurn = false;
                lockoutHandInteraction = false;
                lockoutHoverTooltips = false;
                UnlockAllGameActions();
            }

            public void UnlockAllGameActions()
            {
                lockoutBurn = false;
                lockoutCast = false;
                lockoutCreatureAttack = false;
                lockoutCreatureMove = false;
                lockoutCreatureCanActivateAbilities = false;
                lockoutArtifactCanActivate = false;
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;

                onUpdate();
            }

            /// <summary>
            /// Called after every change to the action flags, so the hand's castable highlights and
            /// the creature action indicators match the new lockouts.
            /// </summary>
            void onUpdate()
            {
                TutorialPlayer.Hand.UpdateCastableHighlights();
                TutorialPlayer.UpdateCreatureActionIndicators();
            }
        }

        /// <summary>
        /// Parameters for a forced ability activation. onContinue is the continuation run at the
        /// sequence's end.
        /// </summary>
        class SeqForceActivateAbilityContext
        {
            public GUID cardGuid;
            public IID target;
            public Action onContinue;
            public string intro;
            public string outro;
            public string hint;
        }

        /// <summary>
        /// Parameters for a forced artifact use, with a delay field in the same shape as the cast
        /// context.
        /// </summary>
        class SeqForceUseArtifactContext
        {
            public GUID cardGuid;
            public IID target;
            public Action onContinue;
            public string intro;
            public string outro;
            public float delay;
        }

        /// <summary>
        /// Parameters for a forced move, where lane is an index into the player's lanes.
        /// </summary>
        class SeqForceMoveContext
        {
            public GUID cardGuid;
            public int lane;
            public Action onContinue;
            public string intro;
            public string outro;
        }

        /// <summary>
        /// Parameters for a forced attack. targetGuid names the card to attack, and
        /// lockHoverTooltips is a flag carried alongside.
        /// </summary>
        class SeqForceAttackContext
        {
            public GUID cardGuid;
            public GUID targetGuid;
            public Action onContinue;
            public string intro;
            public string hint;
            public string instruction;
            public string displayThreat;
            public string outro;
            public bool lockHoverTooltips;
        }

        /// <summary>
        /// onContinue receives the creature from the SummonEnd event, or null when the card could
        /// not be cast.
        /// </summary>
        class SeqForceSummonContext
        {
            public GUID cardGuid;
            public int lane;
            public Action<Creature> onContinue;
            public string intro;
            public string outro;
            public string laneHint;
            /// <summary>
            /// Key set as the fail text with the card name as its argument; when empty, no fail
            /// text is set.
            /// </summary>
            public string attemptFailKey;
        }

        /// <summary>
        /// lane defaults to -1, which means no lane restriction and no lane hint. delay is the wait
        /// between the cast and the outro, and values above 2 also hide the dialog during that
        /// wait.
        /// </summary>
        class SeqForceCastContext
        {
            public CardType cardType;
            public GUID cardGuid;
            public int lane = -1;
            public Action onContinue;
            public string intro;
            public string outro;
            public IID target;
            public string laneHint;
            public float delay;
        }

        /// <summary>
        /// showManaBarHints adds the mana bar hints when the burn begins. showInstructionHint adds
        /// the formatted burn instruction once the burn is armed.
        /// </summary>
        class SeqForceBurnContext
        {
            public GUID cardGuid;
            public Action onContinue;
            public string intro;
            public string outro;
            public bool showManaBarHints;
            public bool showInstructionHint;
        }

        #endregion // Helper Structs
    }
}

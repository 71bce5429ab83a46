/*
 * Holds a flat set of public MObject references that designers fill in on one editable asset and
 * that other code can read directly by field name. Each heading groups fields only for display in
 * the Unity Inspector: Gameplay, UI, Spells, ambience, unit barks and story effects. The class
 * declares no methods of its own. Anything beyond storing these references comes from MBank or
 * from the code that reads the fields.
 */
using Caldavo;
using UnityEngine;

/// <summary>
/// Adds an Assets &gt; Create entry at the path "Caldavo/UISoundBank", and new assets default to
/// the file name "UISoundBank". The order value of 99 places the entry relative to others in that
/// submenu, with lower numbers listed higher. Unity honours this attribute only on ScriptableObject
/// types, so MBank has to keep that ancestry for the menu entry to appear.
/// </summary>
[CreateAssetMenu(fileName = "UISoundBank", menuName = "Caldavo/UISoundBank", order = 99)]
public class UISoundBank : MBank
{
    /// <summary>
    /// Space(10) inserts a 10-pixel vertical gap in the Inspector before the heading that follows.
    /// It affects layout only, not stored data.
    /// </summary>
    [Space(10)]
    [Header("Gameplay")]
    public MObject GameplayCardCast;
    public MObject GameplayCardDown;
    public MObject GameplayCardManaHover;
    public MObject GameplayCardManaIgniteBar;
    public MObject GameplayCardManaIgniteCard;
    public MObject GameplayCardSummon;
    public MObject GameplayCardUnsnap;
    public MObject GameplayManaCardDustToDeck;
    public MObject GameplayManaGemCreated;
    public MObject GameplayManaGemCreatedSet;
    public MObject GameplayUnitAttackGeneric;
    public MObject GameplayUnitAttackHoverOn;
    public MObject GameplayUnitHitPlayerGeneric;
    public MObject GameplayUnitHitUnitGeneric;
    public MObject GameplayUnitSelectOn;
    public MObject GameplayCardDraw;
    public MObject GameplayCardHoverOn;
    public MObject GameplayCardHoverOff;
    public MObject GameplayCardSelectOn;
    public MObject GameplayCardSelectOff;
    public MObject GameplayCardShift;
    public MObject GameplayCardSnap;
    public MObject GameplayCardToGraveyard;
    public MObject GameplayCardToHand;
    public MObject GameplayMatchstartDecksDown;
    public MObject GameplayError;
    public MObject GameplayEndTurnHover;
    public MObject GameplayEndTurn;
    public MObject GameplayOpponentDeath;
    public MObject GameplayPlayerDeath;
    public MObject GameplayUnitReady;
    public MObject GameplayYouWin;
    public MObject GameplayYouLose;
    public MObject GameplayMatchstartAnnouncementVs;
    public MObject GameplayHealthRestoreUnit;
    public MObject GameplayHealthRestorePlayer;
    public MObject GameplayHealthRestoreOpponent;
    public MObject GameplayUnitMove;
    public MObject GameplayConcede;
    public MObject GameplayFireworksLoop;
    public MObject GameplayGainLevel;
    public MObject GameplayWinAchievment;
    public MObject GameplayWinCard;
    public MObject GameplayWinCoin;
    public MObject GameplayWinPortrait;
    public MObject GameplayBoneyardCardReveal;
    public MObject GameplayDivinationCardReveal;
    public MObject GameplayDivinationCardSelect;
    public MObject GameplayDivinationCardsToDeck;
    public MObject GameplayDivinationOk;
    public MObject GameplayGainMana;
    public MObject GameplayPowerInfuse;
    public MObject GameplayPowerRejuvinate;
    public MObject GameplayUnitAttackGunHit;
    public MObject GameplayUnitAttackGunShot;
    public MObject GameplayUnitAttackMachinegun;
    public MObject GameplayUnitAttackBigMachinegun;
    public MObject GameplayUnitAttackSniperHit;
    public MObject GameplayUnitAttackSniperShot;
    public MObject GameplayUnitAttackClaw;
    public MObject GameplayUnitMotorcycleRevClassic;
    public MObject GameplayUnitMotorcycleRevModern;

    /// <summary>
    /// The gap and the UI heading belong to the UiHoverGeneral field below. Moving or deleting that
    /// field moves or removes this separator along with it.
    /// </summary>
    [Space(10)]
    [Header("UI")]
    public MObject UiHoverGeneral;
    public MObject UiHoverMajor;
    public MObject UiHoverMinor;
    public MObject UiSelectGeneralOn;
    public MObject UiSelectGeneralOff;
    public MObject UiSelectMinorOn;
    public MObject UiSelectMinorOff;
    public MObject UiSelectMajorOn;
    public MObject UiSelectMajorOff;
    public MObject UiToggleOn;
    public MObject UiToggleOff;
    /// <summary>
    /// Tooltip text appears when the cursor rests on this field's label in the Inspector. It is
    /// editor guidance only and has no effect at runtime.
    /// </summary>
    [Tooltip("Enter main menu screen for the first time after game load.")]
    public MObject UiHomeScreenLoad;
    [Tooltip("Next mission popup moves to corner.")]
    public MObject UiNextMissionMove;
    public MObject UiOptionsOpen;
    public MObject UiOptionsClose;
    public MObject UiPopupOpen;
    public MObject UiPopupClose;
    public MObject UiPanelTransition;
    [Tooltip("Back button on top bar of collection view, Backing out of store overlay, etc.")]
    public MObject UiBack;
    /// <summary>
    /// The tooltips in this group are the only in-code description of when these fields are meant
    /// to be used, so keep them in step if the field's purpose changes.
    /// </summary>
    [Tooltip("Match maker has found a multiplayer match.")]
    public MObject UiMatchOnDeck;
    public MObject UiCardUnmake;
    public MObject UiCardMake;
    public MObject UiDecksCreateAddCard;
    public MObject UiDecksCreateRemoveCard;
    public MObject UiError;
    public MObject UiMatchmakingSuccessAlert;
    public MObject UiPackClickOff;
    public MObject UiPackClickOn;
    public MObject UiPackDragHoverLoop;
    public MObject UiPackDragHoverStart;
    public MObject UiPackOpen;
    public MObject UiPackOpenCardFlipCommon;
    public MObject UiPackOpenCardFlipMythic;
    public MObject UiPackOpenCardFlipRare;
    public MObject UiPackOpenCardFlipUncommon;
    public MObject UiPackOpenClickWhooshStart;
    public MObject UiPackOpenDeal;
    public MObject UiPackOpenFlamesAnimation;

    /// <summary>
    /// This heading groups fields whose names still carry the Gameplay prefix. Inspector grouping
    /// comes only from these attributes, so name prefixes and headings can differ without changing
    /// behaviour.
    /// </summary>
    [Space(10)]
    [Header("Spells")]
    public MObject GameplaySpellFireCast;
    public MObject GameplaySpellFireHit;
    public MObject GameplaySpellFireEnchant;
    public MObject GameplaySpellChainCast;
    public MObject GameplaySpellChainHit;
    public MObject GameplaySpellChainEnchant;
    public MObject GameplaySpellDeathCast;
    public MObject GameplaySpellDeathHit;
    public MObject GameplaySpellDeathEnchant;
    public MObject GameplaySpellElectricityCast;
    public MObject GameplaySpellElectricityHit;
    public MObject GameplaySpellElectricityEnchant;
    public MObject GameplaySpellIceCast;
    public MObject GameplaySpellIceHit;
    public MObject GameplaySpellIceEnchant;
    public MObject GameplaySpellLifeCast;
    public MObject GameplaySpellLifeHit;
    public MObject GameplaySpellLifeEnchant;
    public MObject GameplaySpellLightCast;
    public MObject GameplaySpellLightHit;
    public MObject GameplaySpellLightEnchant;
    public MObject GameplaySpellMechCast;
    public MObject GameplaySpellMechHit;
    public MObject GameplaySpellMechEnchant;
    public MObject GameplaySpellPsychicCast;
    public MObject GameplaySpellPsychicHit;
    public MObject GameplaySpellPsychicEnchant;
    public MObject GameplaySpellSpiritCast;
    public MObject GameplaySpellSpiritHit;
    public MObject GameplaySpellSpiritEnchant;
    public MObject GameplaySpellTechCast;
    public MObject GameplaySpellTechHit;
    public MObject GameplaySpellTechEnchant;
    public MObject GameplaySpellTimeCast;
    public MObject GameplaySpellTimeHit;
    public MObject GameplaySpellTimeEnchant;
    public MObject GameplaySpellWaterCast;
    public MObject GameplaySpellWaterHit;
    public MObject GameplaySpellWaterEnchant;
    public MObject GameplaySpellWeaponCast;
    public MObject GameplaySpellWeaponHit;
    public MObject GameplaySpellWeaponEnchant;
    public MObject GameplaySpellRockCast;
    public MObject GameplaySpellRockHit;
    public MObject GameplaySpellRockEnchant;
    /// <summary>
    /// The fields from here to the end of the Spells group break the Cast/Hit/Enchant pattern. Each
    /// is a single standalone reference.
    /// </summary>
    public MObject GameplaySpellCoinFlip;
    public MObject GameplaySpellCoinFlipPositive;
    public MObject GameplaySpellCoinFlipShot;
    public MObject GameplaySpellElectronicRain;
    public MObject GameplaySpellMusicGuitarAcousticRiff;
    public MObject GameplaySpellMusicGuitarAcousticSingle;
    public MObject GameplaySpellMusicGuitarElectricRiff;
    public MObject GameplaySpellMusicGuitarElectricSingle;
    public MObject GameplaySpellMusicHarpRiff;
    public MObject GameplaySpellMusicHarpSingle;
    public MObject GameplaySpellMusicSitarRiff;
    public MObject GameplaySpellMusicSitarSingle;
    public MObject GameplaySpellMusicClarion;
    public MObject GameplaySpellMusicBeast;
    /// <summary>
    /// Mortar, Futuristic and Meteor each come in Small, Med and Large. These are nine separate
    /// fields, so each size must be assigned on its own.
    /// </summary>
    public MObject GameplaySpellExplosionMortarSmall;
    public MObject GameplaySpellExplosionMortarMed;
    public MObject GameplaySpellExplosionMortarLarge;
    public MObject GameplaySpellExplosionFuturisticSmall;
    public MObject GameplaySpellExplosionFuturisticMed;
    public MObject GameplaySpellExplosionFuturisticLarge;
    public MObject GameplaySpellExplosionMeteorSmall;
    public MObject GameplaySpellExplosionMeteorMed;
    public MObject GameplaySpellExplosionMeteorLarge;

    
    /// <summary>
    /// This heading covers every field down to AmbHomeScreen. The blank lines inside the block
    /// create no Inspector groups, since only Space or Header attributes do.
    /// </summary>
    [Space(10)]
    [Header("Ambience and Path Loops")]
    public MObject AmbBattlefieldAlley;
    public MObject AmbBattlefieldCarnival;
    public MObject AmbBattlefieldCavern;
    public MObject AmbBattlefieldForest;
    public MObject AmbBattlefieldGarage;
    public MObject AmbBattlefieldHell;
    public MObject AmbBattlefieldJunkyard;
    public MObject AmbBattlefieldWasteland;
    
    /// <summary>
    /// These EnchantmentSpot fields show in the Inspector directly after the Battlefield ones with
    /// no gap. Add a Space attribute here if a visual break is wanted.
    /// </summary>
    public MObject AmbEnchantmentSpotBaldMountain;
    public MObject AmbEnchantmentSpotBeimeniFalls;
    public MObject AmbEnchantmentSpotBelovede;
    public MObject AmbEnchantmentSpotCairnhenge;
    public MObject AmbEnchantmentSpotGardenOfIriry;
    /// <summary>
    /// The NoLoop field is a separate reference from the GardenOfIriry field above. Assigning one
    /// does not fill the other, and each must be set on the asset.
    /// </summary>
    public MObject AmbEnchantmentSpotGardenOfIriryNoLoop;
    public MObject AmbEnchantmentSpotMaelstrom;
    public MObject AmbEnchantmentSpotSeaheaven;
    public MObject AmbEnchantmentSpotTheGiantStairway;
    public MObject AmbEnchantmentSpotTheLongWinter;
    public MObject AmbEnchantmentSpotVerdantJungle;
    public MObject AmbEnchantmentSpotTosAutumn;
    public MObject AmbEnchantmentSpotTosGraveyard;
    public MObject AmbEnchantmentSpotTosHeavyWind;
    public MObject AmbEnchantmentSpotTosLightWind;
    public MObject AmbEnchantmentSpotTosSpring;
    public MObject AmbEnchantmentSpotTosSummer;
    public MObject AmbEnchantmentSpotTosWinter;
    public MObject AmbEnchantmentSpotFiresOfCreationActivate;
    public MObject AmbEnchantmentSpotFiresOfCreationLoop;

    /// <summary>
    /// AmbHomeScreen still sits under the ambience heading despite the blank line above it.
    /// </summary>
    public MObject AmbHomeScreen;

    /// <summary>
    /// Every field in this group carries the Vo prefix. Both the gap and the label attach to
    /// VoUnitBeastLargeAttack below.
    /// </summary>
    [Space(10)]
    [Header("UnitBarks")]
    public MObject VoUnitBeastLargeAttack;
    public MObject VoUnitBeastLargeDeath;
    public MObject VoUnitBeastLargeHit;
    public MObject VoUnitBeastLargeSummon;
    public MObject VoUnitBeastMediumAttack;
    public MObject VoUnitBeastMediumDeath;
    public MObject VoUnitBeastMediumHit;
    public MObject VoUnitBeastMediumSummon;
    public MObject VoUnitBeastSmallAttack;
    public MObject VoUnitBeastSmallDeath;
    public MObject VoUnitBeastSmallHit;
    public MObject VoUnitBeastSmallSummon;
    public MObject VoUnitCanineAttack;
    public MObject VoUnitCanineDeath;
    public MObject VoUnitCanineHit;
    public MObject VoUnitCanineSummon;
    public MObject VoUnitFelineAttack;
    public MObject VoUnitFelineDeath;
    public MObject VoUnitFelineHit;
    public MObject VoUnitFelineSummon;
    public MObject VoUnitSerpentAttack;
    public MObject VoUnitSerpentDeath;
    public MObject VoUnitSerpentHit;
    public MObject VoUnitSerpentSummon;
    public MObject VoUnitSerpentRattleAttack;
    public MObject VoUnitSerpentRattleDeath;
    public MObject VoUnitSerpentRattleHit;
    public MObject VoUnitSerpentRattleSummon;
    /// <summary>
    /// The named units from here on have Attack, Death and Hit fields but no Summon field. Some add
    /// their own extras, such as Bored, Expressions, GrowlCaution and DeathValhala, so they do not
    /// share one fixed set of names.
    /// </summary>
    public MObject VoPercyAttack;
    public MObject VoPercyDeath;
    public MObject VoPercyHit;
    public MObject VoPercyBored;
    public MObject VoFenrisPupAttack;
    public MObject VoFenrisPupDeath;
    public MObject VoFenrisPupHit;
    public MObject VoFenrisPupExpressions;
    public MObject VoFenrisGrowlCaution;
    public MObject VoFenrisAttack;
    public MObject VoFenrisDeath;
    public MObject VoFenrisHit;
    public MObject VoArielAttack;
    public MObject VoArielDeath;
    public MObject VoArielHit;
    public MObject VoGamayunHit;
    public MObject VoGamayunAttack;
    public MObject VoGamayunDeath;
    public MObject VoGuardAttack;
    public MObject VoGuardDeath;
    public MObject VoGuardHit;
    public MObject VoSashaAttack;
    public MObject VoSashaDeath;
    public MObject VoSashaHit;
    public MObject VoScruffyVampireAttack;
    public MObject VoScruffyVampireDeath;
    public MObject VoScruffyVampireHit;
    public MObject VoIngridAttack;
    public MObject VoIngridDeath;
    /// <summary>
    /// DeathValhala is stored alongside the plain VoIngridDeath field as a separate reference. The
    /// two are independent, and each needs its own assignment.
    /// </summary>
    public MObject VoIngridDeathValhala;
    public MObject VoIngridHit;
    public MObject VoEnyoAttack;
    public MObject VoEnyoDeath;
    public MObject VoEnyoHit;
    public MObject VoStormDaughtersChosenAttack;
    public MObject VoStormDaughtersChosenDeath;
    public MObject VoStormDaughtersChosenHit;
    public MObject VoStormGatekeeperAttack;
    public MObject VoStormGatekeeperDeath;
    public MObject VoStormGatekeeperHit;
    public MObject VoStormVedmaWitchAttack;
    public MObject VoStormVedmaWitchDeath;
    public MObject VoStormVedmaWitchHit;
    
    /// <summary>
    /// StorySFX is the last heading in the class, so any field appended after the final entry will
    /// appear under it in the Inspector.
    /// </summary>
    [Space(10)]
    [Header("StorySFX")]
    public MObject StorySFXAChangedWorldIntroBatSwing;
    public MObject StorySFXAChangedWorldIntroCityScape;
    public MObject StorySFXAChangedWorldIntroSkittering;
    public MObject StorySFXACityUnseenIntroBattleAmbience;
    public MObject StorySFXACityUnseenIntroDistantPortal;
    public MObject StorySFXACityUnseenIntroPercyBlast;
    public MObject StorySFXACityUnseenIntroPercyPortal;
    public MObject StorySFXACityUnseenIntroTrucksPortal;
    public MObject StorySFXAColdDayInScaldiaIntroSplat;
    public MObject StorySFXANewOfferIntroFactoryLights;
    public MObject StorySFXANewOfferOutroRobotBreak;
    public MObject StorySFXAngelicIntroLeapWolf;
    public MObject StorySFXAngelicIntroTakeFlight;
    public MObject StorySFXAngelicIntroWings;
    public MObject StorySFXDelphiIntroGamayunSmash;
    public MObject StorySFXDelphiIntroPortalGlow;
    public MObject StorySFXReconiliationIntroArielFlap;
    public MObject StorySFXReconiliationIntroGamayunFlap;
    public MObject StorySFXStormsAtDelphiIntroGamayunFlap;
    public MObject StorySFXStormsAtDelphiIntroLightning;
    public MObject StorySFXStormsAtDelphiIntroRockLift;
    public MObject StorySFXStormsAtDelphiIntroRockThrowHit;
    public MObject StorySFXStormsGatherIntroGunshot;
    public MObject StorySFXWitchHuntIntroBodyFall;
    public MObject StorySFXWitchHuntIntroTank;
    public MObject StorySFXWitchHunt2IntroBootDirt;
    public MObject StorySFXWitchHunt2IntroFwooshBat;
    public MObject StorySFXWitchHunt2IntroFwooshTeam;
}

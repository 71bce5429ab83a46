/*
 * Shows one deck's play record in a modal dialog that exists as a single instance, created on
 * first use. InstantiateAndShow builds that instance from a prefab and wires its close button
 * once, then show fills it from the given Deck. A featured deck gets an info message in place of
 * the stats group. updateStats draws the deck slug, plus win/loss/tie and streak lines for four
 * game modes. Closing clears the modal state, whose registered callback hides the panel and then
 * deactivates the object. Clearing the record asks the client controller and redraws the dialog
 * when it answers.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DeckStatsDialog : MonoBehaviour
    {
        public XPanel Panel;

        /// <summary>
        /// Awake looks up the DeckSlug under this container; if the container is missing, deckSlug
        /// stays null and updateStats skips the slug.
        /// </summary>
        public GameObject DeckSlugContainer;

        public Text CasualVsAiWLT;
        public Text CasualVsHuWLT;
        public Text RankedVsAiWLT;
        public Text RankedVsHuWLT;

        public Text CasualVsAiStrk;
        public Text CasualVsHuStrk;
        public Text RankedVsAiStrk;
        public Text RankedVsHuStrk;

        public Text LastPlayed;
        public Text LastModified;

        public ProxyButton ClearButton;

        public ProxyButton CloseButton;

        public Color LegalDeckNameColor;
        public Color InvalidDeckNameColor;
        public Material LegalDeckArtMaterial;
        public Material InvalidDeckArtMaterial;

        public CanvasGroup DeckStatsGroup;

        public CanvasGroup InfoGroup;

        public TextMeshProUGUI InfoText;

        public Deck Deck
        {
            get;
            private set;
        }

        /// <summary>
        /// Found once in Awake and reused by every later updateStats call.
        /// </summary>
        private DeckSlug deckSlug;

        /// <summary>
        /// Set only by InstantiateAndShow; because IsInstantiated compares a Unity object to null,
        /// a destroyed instance counts as absent and the next call builds a new one.
        /// </summary>
        public static DeckStatsDialog instance;

        public static DeckStatsDialog Instance => instance;

        public static bool IsInstantiated => Instance != null;

        private void Awake()
        {
            if (XDebug.Verify(DeckSlugContainer != null))
            {
                deckSlug = GameObjectUtil.GetComponentInChildrenCreateProxies<DeckSlug>(DeckSlugContainer.gameObject);
            }
        }

        /// <summary>
        /// initialize runs only when a new instance is created, so the close handler is wired once
        /// per object; immediate is passed on to Panel.Show, and the method always returns true.
        /// </summary>
        public static bool InstantiateAndShow(DeckStatsDialog prefab, bool immediate, Deck deck)
        {
            if (!IsInstantiated)
            {
                instance =
                    Instantiate(prefab, null, false);
                instance.initialize();
            }

            Instance.show(deck, immediate);
            return true;
        }

        private void initialize()
        {
            ProxyButton.VerifySetButtonActive(CloseButton, true);
            ProxyButton.VerifySetButtonClickHandler(CloseButton, onClickClose);
        }

        private void show(Deck deck, bool immediate)
        {
            // The object is activated here because onHide deactivates it whenever the dialog
            // closes.
            MonoBehaviourUtil.SetGameObjectActive(this, true);

            Deck = deck;
            // For featured decks only the visibility of the groups changes; updateStats below
            // still fills the hidden stat labels.
            if (Deck.IsFeatured)
            {
                MonoBehaviourUtil.SetGameObjectActive(DeckStatsGroup, false);
                MonoBehaviourUtil.SetGameObjectActive(InfoGroup, true);

                UITextUtility.VerifySetText(InfoText, Localization.Get("DeckManager_FeaturedInfo"));
            }
            else
            {
                MonoBehaviourUtil.SetGameObjectActive(DeckStatsGroup, true);
                MonoBehaviourUtil.SetGameObjectActive(InfoGroup, false);
            }

            updateStats();

            if (XDebug.Verify(Panel != null))
            {
                // The lambda is registered before the panel is shown; when this modal state is
                // cleared it hides the panel and passes onHide to run afterwards.
                ModalStates.Instance.Set(ModalState.DeckStatsDialog, this, () => Panel.Hide(onHide));
                Panel.Show(immediate);
            }
        }

        private void onHide()
        {
            MonoBehaviourUtil.SetGameObjectActive(this, false);
        }

        private void updateStats()
        {
            if (!XDebug.Verify(Deck != null))
            {
                return;
            }

            if (XDebug.Verify(deckSlug != null))
            {
                // A deck counts as legal only when it is standard-legal and not phantom, and that
                // one choice picks both the name color and the art material.
                bool isDeckLegal = Deck.IsStandardLegal && !Deck.IsPhantom;
                Color deckNameColor = isDeckLegal ? LegalDeckNameColor : InvalidDeckNameColor;
                Material deckArtMaterial = isDeckLegal ? LegalDeckArtMaterial : InvalidDeckArtMaterial;
                deckSlug.Init(null, Deck.Dbid, Deck.Name, deckNameColor, Deck.Art, deckArtMaterial,
                    Deck.PathPlayerModifier, Deck.PowerPlayerModifier, Deck.CardColorFlags);
            }

            // The four results are joined with non-short-circuit |=, so every mode's labels are
            // filled even after one returns true; the Clear button is enabled when any mode has a
            // non-zero record.
            bool active = false;
            active |= initRecord(CompactGameMode.CAi, CasualVsAiWLT, CasualVsAiStrk);
            active |= initRecord(CompactGameMode.CHu, CasualVsHuWLT, CasualVsHuStrk);
            active |= initRecord(CompactGameMode.RAi, RankedVsAiWLT, RankedVsAiStrk);
            active |= initRecord(CompactGameMode.RHu, RankedVsHuWLT, RankedVsHuStrk);

            initTime(LastPlayed, Deck.LastUsed);

            initTime(LastModified, Deck.LastModified);

            ProxyButton.VerifySetButtonInteractable(ClearButton, active);
            ProxyButton.VerifySetButtonClickHandler(ClearButton, onClickClearRecord);
        }

        /// <summary>
        /// Returns false when the deck has no record for this mode or W, L and T are all zero; a
        /// missing record becomes a new WinLossTie so the labels still render. Example: W=3, L=0,
        /// T=0 gives true.
        /// </summary>
        private bool initRecord(CompactGameMode cgm, Text wlt, Text strk)
        {
            bool active = true;
            WinLossTie record = null;

            if (XDebug.Verify(Deck != null) && Deck.Record != null)
            {
                Deck.Record.TryGetValue(cgm, out record);
            }

            if (record == null)
            {
                record = new WinLossTie();
                active = false;
            }
            else if (record.W == 0 && record.L == 0 && record.T == 0)
            {
                active = false;
            }

            if (XDebug.Verify(wlt != null))
            {
                wlt.text = Localization.GetFormatted("DeckStatsWLT", record.W, record.L, record.T);
            }

            if (XDebug.Verify(strk != null))
            {
                strk.text = Localization.GetFormatted("DeckStatsStreak", record.S, record.mS);
            }

            return active;
        }

        /// <summary>
        /// Values below 100 seconds show "-"; anything else is converted from a seconds timestamp
        /// and formatted with the DeckStatsDateLong string.
        /// </summary>
        private void initTime(Text label, long sec)
        {
            if (XDebug.Verify(label != null))
            {
                label.text = sec < 100
                    ? "-"
                    : Localization.GetFormatted("DeckStatsDateLong", XTime.TimestampSecondsToDateTime(sec));
            }
        }

        private void onClickClose()
        {
            // Only the modal state is cleared here; the actual hide runs through the callback
            // registered in show.
            if (XDebug.Verify(Panel != null))
            {
                ModalStates.Instance.Clear(ModalState.DeckStatsDialog);
            }
        }

        /// <summary>
        /// The button is disabled first so it can't be clicked again while the request runs; on an
        /// invalid deck it stays disabled until the next updateStats. The callback refreshes an
        /// open DeckManager, then updateStats re-enables the button only if a non-zero record
        /// remains.
        /// </summary>
        private void onClickClearRecord()
        {
            ProxyButton.VerifySetButtonInteractable(ClearButton, false);

            if (!XDebug.Verify(Deck != null && Deck.Dbid != DBID.Invalid))
            {
                return;
            }

            GlobalSingleton<ClientController>.Instance.ClearDeckRecord(Deck, dbid =>
            {
                if (XBandPanel<DeckManager>.IsInstantiated)
                {
                    XBandPanel<DeckManager>.Instance.UpdateDeckStats();
                }

                updateStats();
            });
        }
    }
}

/*
 * Fills two relic scroll lists, one for paths and one for powers, each time the band panel is
 * shown, and turns a caption on or off. Each list starts from a fresh copy of the database relics.
 * When the client has relic data, owned relics are sorted with
 * RelicSelectionScroll.SortOwnedRelics. The list is then filtered to visible, non-default relics
 * in the current card set. A single forceCaption flag is shared across both passes: any listed
 * relic missing from the unlocked set clears it, and the caption panel is active only when it is
 * cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PathsPowersBandPanel : Util.XBandPanel<PathsPowersBandPanel>
    {
        public RelicScrollView PathsScroll;
        public RelicScrollView PowersScroll;
        public RectTransform CaptionPanel;
        public TMPro.TMP_Text Caption;

        protected override void Start()
        {
            base.Start();
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            bool hasRelics = Util.GlobalSingleton<ClientController>.Instance.HasRelics;
            var cardSet = Util.GlobalSingleton<ClientController>.Instance.CurrentCardSet;
            // unlockedRelics stays null when the client has no relic data. The Contains checks
            // below are guarded by hasRelics, so in that case forceCaption stays true and the
            // caption stays hidden.
            var unlockedRelics = hasRelics ? Util.GlobalSingleton<ClientController>.Instance.UnlockedRelics : null;

            bool forceCaption = true;
            var cards = new List<CardData>(Util.MTSingleton<CardDatabase>.Instance.Relics.Paths);
            if (hasRelics)
            {
                RelicSelectionScroll.SortOwnedRelics(cards, unlockedRelics);
            }

            var ordering = new List<GUID>();
            foreach (var card in cards)
            {
                // Hidden, default and out-of-set relics are dropped from the ordering, so they
                // never affect the caption either.
                if (!card.Hide && !Util.MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.guid) && cardSet.Contains(card.set))
                {
                    ordering.Add(card.guid);
                    if (hasRelics && !unlockedRelics.Contains(card.guid))
                    {
                        forceCaption = false;
                    }
                }
            }

            if (XDebug.Verify(PathsScroll != null))
            {
                PathsScroll.Init(ordering, unlockedRelics);
            }

            {
                // Reuses the cards and ordering variables for powers. forceCaption is not reset,
                // so a locked path found above still keeps the caption on.
                cards = new List<CardData>(Util.MTSingleton<CardDatabase>.Instance.Relics.Powers);
                if (hasRelics)
                {
                    RelicSelectionScroll.SortOwnedRelics(cards, unlockedRelics);
                }

                ordering = new List<GUID>();
                foreach (var card in cards)
                {
                    if (!card.Hide && !Util.MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.guid) && cardSet.Contains(card.set))
                    {
                        ordering.Add(card.guid);
                        if (hasRelics && !unlockedRelics.Contains(card.guid))
                        {
                            forceCaption = false;
                        }
                    }
                }

                if (XDebug.Verify(PowersScroll != null))
                {
                    PowersScroll.Init(ordering, unlockedRelics);
                }

                if (XDebug.Verify(CaptionPanel != null))
                {
                    // Active is the inverse of forceCaption. For example, with all paths unlocked
                    // but one power locked, forceCaption is false, so the panel shows with the
                    // localized caption.
                    CaptionPanel.SetGameObjectActive(!forceCaption);

                    if (!forceCaption)
                    {
                        if (XDebug.Verify(Caption != null))
                        {
                            Caption.text = Localization.Get("PathsPowersBandPanelCaption");
                        }
                    }
                }
            }
        }
    }
}

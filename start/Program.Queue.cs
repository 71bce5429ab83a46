// The start's online game: from the main menu, as a user, the Play menu's tile, the panel's queue button, the match, the game to its end screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg.Start
{
    public static partial class Program
    {
        /// <summary>The match types --queue takes, each with the Play menu's tile (and panel) that queues for it.</summary>
        private static readonly Dictionary<MatchType, EPanel> QueueTiles = new Dictionary<MatchType, EPanel>
        {
            { MatchType.Versus, EPanel.Casual1v1 },
            { MatchType.Ranked, EPanel.Ranked },
            { MatchType.TwoHG, EPanel.Casual2v2 },
        };

        /// <summary>
        /// The online game as a user plays it from the main menu: the Play menu's tile of the match
        /// type, the panel's queue button, the match on deck (its Play button if the panel asks),
        /// then the game: the user ends his turns and, with concedeTurn (0 the first turn, -1 none),
        /// concedes through the board's escape menu once the game reaches that turn. 0 once the end
        /// screen shows its buttons; 1 if a step is not reached within maxFrames (from the queue on,
        /// frames of 1/60 s).
        /// </summary>
        public static int Queue(MatchType matchType, int concedeTurn, int maxFrames)
        {
            ClientController client = ClientController.Instance;
            EPanel panel = QueueTiles[matchType];
            MainMenu2.Instance.PlayMenuClick();
            if (!EngineLoop.RunUntil(() => PlayBuffetPanel.IsInstantiated && PlayBuffetPanel.Instance.gameObject.activeInHierarchy, maxFrames))
                return Fail("the Play menu did not show");
            string title = Localization.Get("Menu_" + panel);
            MainMenuProxyButton tile = PlayBuffetPanel.Instance.ItemContainer.GetComponentsInChildren<MainMenuProxyButton>(true)
                .FirstOrDefault(t => t.Text != null && t.Text.StartsWith(title));
            if (tile == null)
                return Fail("the Play menu has no tile '" + title + "'");
            tile.Instance.Click();
            ProxyButton button = null;
            Text status = null;
            if (!EngineLoop.RunUntil(() => QueueButton(matchType, out button, out status), maxFrames))
            {
                string tooltip, why;
                Color color;
                MainMenu2.Instance.MenuValidate(panel, out tooltip, out why, out color);
                return Fail("the tile '" + title + "' opened no panel offering its queue button (" + why + ")");
            }
            XDebug.Log("Start: the {0} panel shows '{1}'; clicking '{2}'", title, status != null ? status.text : null, button.Text);
            button.Instance.Click();

            // The queue's updates until the game starts; the panel's Play button if the match on deck waits for it.
            string seen = null;
            if (!RunPaced(() =>
            {
                if (GameController.IsGameValid && GameController.Instance.IsGameStarted)
                    return true;
                string now = string.Format("in queue {0}, players {1}, on deck {2}, ready {3}{4}", client.InMatchQueue, client.MatchPlayerCount,
                    client.IsMatchOnDeck, client.MatchReadyCount, client.MatchLocalPlayerReady ? " (you)" : "");
                if (now != seen)
                    XDebug.Log("Start: queue: {0}", seen = now);
                if (client.IsMatchOnDeck && !client.MatchLocalPlayerReady && QueueButton(matchType, out button, out status))
                {
                    XDebug.Log("Start: match on deck: clicking '{0}'", button.Text);
                    button.Instance.Click();
                }
                return EngineLoop.QuitRequested;
            }, maxFrames) || EngineLoop.QuitRequested)
                return Fail("no game started within " + maxFrames + " frames after queueing (" + seen + "; the panel says '"
                    + (status != null ? status.text : null) + "')");

            GameController game = GameController.Instance;
            int front = game.FrontPlayerIdx;
            XDebug.Log("Start: game {0} ({1}, {2} seats) started after {3} frames", game.GameSetup.id, game.MatchType, game.GameSetup.players.Count, Time.frameCount);
            for (int seat = 0; seat < game.GameSetup.players.Count; seat++)
            {
                PlayerSetup p = game.GameSetup.players[seat];
                XDebug.Log("Start:   seat {0}: '{1}'{2}, {3}", seat, p.name, p.isAi ? " (AI)" : "",
                    seat == front ? "you" : game.SGame.GetRelation(front, seat).IsRelationHostile() ? "opponent" : "partner");
            }

            // The user's part: once his seat shows his turn not yet ended, he clicks its End Turn
            // button once (in a game between players the move takes effect when the server sends it
            // back) or concedes (the others wait then); in 2v2 his turns are his team's, which he
            // and his partner end alike, each by his own seat's button.
            Player local = game.FrontPlayer;
            bool conceded = false;
            int ended = -1;
            if (!RunPaced(() =>
            {
                if (game.SGame.IsGameOver)
                    return true;
                bool ownTurn = GameController.CanPerformNormalTurnActions(local.Index) && !local.EndTurnReady;
                if (concedeTurn >= 0 && game.SGame.Turn >= concedeTurn && !conceded && ownTurn)
                    conceded = Concede(game);
                else if (ownTurn && ended != game.SGame.Turn)
                {
                    ended = game.SGame.Turn;
                    local.endTurnButton.OnPointerClick(new PointerEventData(EventSystem.current));
                }
                return EngineLoop.QuitRequested;
            }, maxFrames) || !game.SGame.IsGameOver)
                return Fail("the game was not over within " + maxFrames + " frames (turn " + game.SGame.Turn + ")");
            SPlayer own = game.SGame.players[front];
            XDebug.Log("Start: the game is over on turn {0}: you {1}", game.SGame.Turn, own.IsWinner ? "won" : own.IsLoser ? "lost" : "drew");

            if (!RunPaced(() => game.ReceivedGameResults || EngineLoop.QuitRequested, maxFrames) || !game.ReceivedGameResults)
                return Fail("the server's result did not come within " + maxFrames + " frames");
            Rewards rewards = game.GetRewards();
            XDebug.Log("Start: rewards: {0}", rewards == null || !rewards.Any() ? "none" : string.Join(", ", rewards.Select(r => r.type + " " + r.value.iValue)));

            // The end screen: the user clicks through the rewards it shows, until its buttons show.
            WinLoseController screen = game.winLoseController;
            ProxyButton[] buttons = { screen.ButtonLeft, screen.ButtonCenter };
            if (!RunPaced(() =>
            {
                if (SceneSingleton<RewardsController>.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
                    RewardsController.Instance.OnPointerClick(new PointerEventData(EventSystem.current));
                return screen.LerpToggleButtonPanel.IsOn && buttons.Any(b => b.gameObject.activeSelf && b.Text != "");
            }, maxFrames))
                return Fail("the end screen showed no buttons within " + maxFrames + " frames");
            XDebug.Log("Start: the end screen shows {0}", string.Join(", ", buttons.Where(b => b.gameObject.activeSelf).Select(b => "'" + b.Text + "'")));
            PrintProfile();
            return Exit(0);
        }

        /// <summary>The queue button of the match type's panel, if it shows and is clickable, and the panel's status text.</summary>
        private static bool QueueButton(MatchType matchType, out ProxyButton button, out Text status)
        {
            button = null;
            status = null;
            if (matchType == MatchType.Ranked)
            {
                RankedPanel ranked = UnityEngine.Object.FindObjectOfType<RankedPanel>();
                if (ranked != null && ranked.MatchPanelInstance != null)
                {
                    button = ranked.MatchPanelInstance.Button1;
                    status = ranked.MatchPanelInstance.Text;
                }
            }
            else if (matchType == MatchType.TwoHG)
            {
                Casual2v2Panel casual = UnityEngine.Object.FindObjectOfType<Casual2v2Panel>();
                if (casual != null && casual.IsActive())
                {
                    button = casual.OkButton;
                    status = casual.MatchMakingText;
                }
            }
            else
            {
                Casual1v1Panel casual = UnityEngine.Object.FindObjectOfType<Casual1v1Panel>();
                if (casual != null && casual.IsActive())
                {
                    button = casual.OkButton;
                    status = casual.MatchMakingText;
                }
            }
            return button != null && button.gameObject.activeInHierarchy && button.Interactable;
        }

        /// <summary>As a user: the board's menu button opens the escape menu, then its Concede; true once Concede is clicked.</summary>
        private static bool Concede(GameController game)
        {
            EscapeMenu escape = UnityEngine.Object.FindObjectOfType<EscapeMenu>(true);
            if (escape == null)
                return false;
            if (!escape.gameObject.activeInHierarchy)
            {
                ProxyButton menu = UnityEngine.Object.FindObjectsOfType<ProxyButton>().FirstOrDefault(b => b.name == "MenuButton");
                if (menu != null)
                    menu.Instance.Click();
                return false;
            }
            // Clickable as the user sees it: the menu's own canvas group too (while it fades, a click does nothing).
            if (!escape.Concede.Instance.IsInteractable())
                return false;
            XDebug.Log("Start: turn {0}: the escape menu's '{1}'", game.SGame.Turn, escape.Concede.Text);
            escape.Concede.Instance.Click();
            return true;
        }

        /// <summary>
        /// Frames as the player runs them, 60 a second, until the condition holds (checked before
        /// each frame) or maxFrames have run: the server and the other players take real time.
        /// </summary>
        private static bool RunPaced(Func<bool> condition, int maxFrames)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (int frame = 0; frame < maxFrames; frame++)
            {
                if (condition())
                    return true;
                EngineLoop.RunFrame();
                long wait = (frame + 1) * 1000L / 60 - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }
            return condition();
        }
    }
}

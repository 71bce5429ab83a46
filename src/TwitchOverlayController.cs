/*
 * Publishes a snapshot of what is on screen to a Twitch extension once per update period, so an
 * overlay can place hotspots over cards, zones and lanes. A single coroutine loop waits for player
 * data, a logged-in connection and a Twitch access token from the game server; it refreshes that
 * token shortly before it expires, then builds a game state for the current scene. That state is
 * serialized, gzipped, base64-encoded, wrapped and POSTed as a broadcast pub/sub message. Server
 * messages feed the loop through shared fields: an OAuth link or an account change clears the
 * cached token, and player-data messages restart a loop that has stopped.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Util = BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A single instance runs for the whole session. The DoUpdateCoroutine handle is what keeps
    /// more than one publishing loop from running at a time.
    /// </summary>
    public class TwitchOverlayController : GlobalSingleton<TwitchOverlayController>
    {
        /// <summary>
        /// When set, routine Log calls reach the debug log, including the full request body sent
        /// each period; without it only warnings and publish errors appear.
        /// </summary>
        public bool DebugTrace;

        /// <summary>
        /// Goes into the outer wrapper next to the compressed payload, so the receiver can tell
        /// which payload layout it is decoding.
        /// </summary>
        private readonly int Version = 3;

        /// <summary>
        /// The pacing for the loop. Every pass waits at least this long, whether it is retrying for
        /// missing data or has just sent a request.
        /// </summary>
        private static TimeSpan UpdateRate = TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// A token counts as due for refresh once it is within this window of expiry. The timeout
        /// keeps a refresh request from being re-sent more often than every 30 seconds while no
        /// reply has come back.
        /// </summary>
        private static TimeSpan AccessTokenExpiryRefreshWindow = TimeSpan.FromMinutes(2.0);
        private static TimeSpan RefreshTwitchTokenTimeout = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// Stored in PlayerPrefs and defaults to enabled when the key has never been written.
        /// Setting it false does not stop a running loop at once; the loop notices on its next pass
        /// and exits.
        /// </summary>
        public bool IsStreamingEnabled
        {
            get => PlayerPrefs.GetInt(PlayerPrefsKeyEnableTwitchStreaming, 1) != 0;
            set
            {
                PlayerPrefs.SetInt(PlayerPrefsKeyEnableTwitchStreaming, value ? 1 : 0);
                // Only enabling starts the loop. TryStartUpdate does nothing if a loop is already
                // running, so setting true twice is harmless.
                if (value == true)
                {
                    TryStartUpdate();
                }
            }
        }

        /// <summary>
        /// Null means no loop is running. The loop sets it back to null before each yield break so
        /// that TryStartUpdate can launch a new one later.
        /// </summary>
        private Coroutine DoUpdateCoroutine;
        /// <summary>
        /// Makes sure only one initial token request is sent per account. Only Reset clears it,
        /// which allows another request.
        /// </summary>
        private bool requestedTwitchData;
        /// <summary>
        /// Time of the last refresh request. It starts at the default DateTime, so the first
        /// refresh is never held back, and is reset to MinValue when a reply arrives so a further
        /// refresh may go out right away if one is still due.
        /// </summary>
        private DateTime requestedTwitchTokenRefreshTimestamp;
        /// <summary>
        /// Null until the server replies. An empty Id in it means the account is not linked, and
        /// the loop stops.
        /// </summary>
        private TwitchData TwitchData;
        /// <summary>
        /// Compared against the current player data on each pass; a change clears all cached Twitch
        /// state.
        /// </summary>
        private DBID AccountId;
        private const string PlayerPrefsKeyEnableTwitchStreaming = "EnableTwitchStreaming";

        /// <summary>
        /// Set once and never cleared, so only the first publish failure in the controller's
        /// lifetime is raised as a warning.
        /// </summary>
        private bool hasLoggedPublishError;

        /// <summary>
        /// Starts the loop at once and subscribes to the two server messages that can invalidate
        /// the cached token or restart a stopped loop.
        /// </summary>
        private void Start()
        {
            TryStartUpdate();

            // A newly linked Twitch account makes any cached "not linked" answer stale. The
            // handler therefore clears state so that the next pass requests a fresh token.
            ClientController.Instance.MessageHandler.Register(EMessage.LinkOAuthProviderBrowserLinked, onOAuthLinked);
            ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onGetPlayerData);
        }

        /// <summary>
        /// Only acts on a link for the Twitch provider; links for other OAuth providers leave the
        /// cached data alone.
        /// </summary>
        private void onOAuthLinked(NetMessage untypedMessage)
        {
            var message = untypedMessage as LinkOAuthProviderBrowserLinked_FeCl;
            if (message != null && message.OAuthProvider == OAuthProvider.Twitch)
            {
                // Clearing AccountId as well makes the next loop pass treat the account as new and
                // re-read it from player data.
                Reset();
            }
        }

        /// <summary>
        /// Each player-data message is a chance to restart a loop that stopped because streaming
        /// was disabled or the account was not linked.
        /// </summary>
        private void onGetPlayerData(NetMessage untypedMessage)
        {
            TryStartUpdate();
        }

        /// <summary>
        /// Uses the coroutine handle as the guard, so repeated calls from Start, the property
        /// setter and message handlers never start a second loop.
        /// </summary>
        private void TryStartUpdate()
        {
            if (DoUpdateCoroutine == null)
            {
                this.SafeStartCoroutine(ref DoUpdateCoroutine, DoUpdate());
            }
        }

        /// <summary>
        /// Does not touch requestedTwitchTokenRefreshTimestamp. After a reset the refresh throttle
        /// still applies until its timeout passes or a refresh reply arrives.
        /// </summary>
        private void Reset()
        {
            AccountId = DBID.Invalid;
            TwitchData = null;
            requestedTwitchData = false;
        }

        /// <summary>
        /// Handles the reply to the first token request. Any other message type is logged and
        /// leaves TwitchData null, so the loop keeps waiting without sending another request.
        /// </summary>
        private void onTwitchData(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            var response = untypedResponse as TwitchTokenGetResponse_FeCl;
            if (response != null)
            {
                // The reply gives expiry as a span, so it is turned into an absolute UTC time
                // here. For example, a reply at 12:00:00 with 4 hours gives an expiry of 16:00:00,
                // and the refresh window then opens at 15:58:00.
                TwitchData = new TwitchData(response.Id, null, null, null, response.AccessToken, DateTime.UtcNow + response.Expiry, null);
            }
            else
            {
                XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
            }
        }

        /// <summary>
        /// Handles a refresh reply by updating the token in place. The Twitch id must stay the same
        /// as the one cached from the first reply.
        /// </summary>
        private void onTwitchAccessTokenRefresh(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            var response = untypedResponse as TwitchTokenGetResponse_FeCl;
            if (response != null)
            {
                // Verifies that the refresh belongs to the same Twitch identity. The token is
                // overwritten whether or not the check passes.
                XDebug.Verify(TwitchData.Id == response.Id);
                TwitchData.AccessToken = response.AccessToken;
                TwitchData.AccessTokenExpiry = DateTime.UtcNow + response.Expiry;
            }
            else
            {
                XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
            }

            // Runs on both success and failure, so an unexpected reply also lifts the throttle and
            // allows another refresh attempt.
            requestedTwitchTokenRefreshTimestamp = DateTime.MinValue;
        }

        /// <summary>
        /// Each pass goes through a fixed series of gates: player data present, a valid account,
        /// logged in, streaming enabled, token known and linked. A pass that fails a gate waits one
        /// period and retries; a disabled stream or an unlinked account ends the loop. A pass that
        /// clears every gate builds a scene snapshot and sends it, then waits for the request to
        /// finish.
        /// </summary>
        private IEnumerator DoUpdate()
        {
            while (true)
            {
                // Player data can be missing before login completes, so the loop polls rather than
                // failing.
                PlayerData playerData = ClientController.Instance.PlayerData;
                if (playerData == null)
                {
                    XDebug.LogWarning("Null player data");
                    yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
                    continue;
                }

                // A different account, including the first valid one, gets a fresh state, so a
                // token belonging to the previous account is never used.
                if (AccountId != playerData.AccountId)
                {
                    Reset();
                    AccountId = playerData.AccountId;
                }

                // An invalid id means no one is logged in yet; nothing can be requested for it.
                if (AccountId.IsValid == false)
                {
                    yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
                    continue;
                }

                // Token requests go to the server, so they are held back until the connection
                // reaches LoggedIn.
                if (ClientController.Instance.ConnectionState != ConnectionState.LoggedIn)
                {
                    yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
                    continue;
                }

                // Ending here frees the handle; turning the setting back on, or the next
                // player-data message, starts a fresh loop.
                if (IsStreamingEnabled == false)
                {
                    Log(string.Format("Stopping TwitchOverlayController.DoUpdate because streaming is disabled."));
                    DoUpdateCoroutine = null;
                    yield break;
                }

                // The token request is sent once. Later passes just wait until onTwitchData fills
                // TwitchData in.
                if (TwitchData == null)
                {
                    if (requestedTwitchData == false)
                    {
                        var id = ClientController.Instance.RegisterMessageHandler(this, onTwitchData);
                        requestedTwitchData = true;
                        ClientController.Instance.Send(new TwitchTokenGet_ClFe(id));
                    }

                    yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
                    continue;
                }

                // An empty id in the server reply is taken to mean no Twitch link. Publishing is
                // impossible, so the loop stops until a link or player-data message restarts it.
                if (string.IsNullOrEmpty(TwitchData.Id))
                {
                    Log(string.Format("Stopping TwitchOverlayController.DoUpdate account {0} is not linked to twitch", AccountId));
                    DoUpdateCoroutine = null;
                    yield break;
                }
                else
                {
                    // Both conditions must hold: the token is within two minutes of expiry, and no
                    // refresh was sent in the last 30 seconds. Publishing goes on with the current
                    // token while the refresh is in flight.
                    if (DateTime.UtcNow > TwitchData.AccessTokenExpiry - AccessTokenExpiryRefreshWindow &&
                        DateTime.UtcNow > requestedTwitchTokenRefreshTimestamp + RefreshTwitchTokenTimeout)
                    {
                        var id = ClientController.Instance.RegisterMessageHandler(this, onTwitchAccessTokenRefresh);
                        ClientController.Instance.Send(new TwitchTokenGet_ClFe(id));
                        requestedTwitchTokenRefreshTimestamp = DateTime.UtcNow;
                    }
                }

                // Stays null for scenes that have no overlay state, and in that case nothing is
                // sent on this pass.
                TwitchOverlayGameState gameState = null;

                var scene = SceneManager.GetActiveScene();
                // While a story sequence is playing, an empty combat state is sent, so the overlay
                // shows no hotspots during it.
                if (SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.StoryController != null && SceneSingleton<GameController>.Instance.StoryController.IsPlaying)
                {
                    gameState = new TwitchOverlayGameState(TwitchOverlayGameStateScene.Combat);
                    gameState.entities = new List<TwitchOverlayEntity>();
                }
                else if (GameController.IsGameValid)
                {
                    // All world-space corners below are projected with the main camera into
                    // viewport space, where visible points fall between 0 and 1.
                    var camera = Camera.main;

                    gameState = new TwitchOverlayGameState(TwitchOverlayGameStateScene.Combat);
                    gameState.entities = new List<TwitchOverlayEntity>();

                    // One scratch array is reused for every rectangle. This works because
                    // addRectEntity keeps only the centre and size it derives, never the array
                    // itself.
                    var corners = new Vector3[4];
                    var myPlayer = SceneSingleton<GameController>.Instance.LocalPlayer;
                    foreach (var player in SceneSingleton<GameController>.Instance.Players)
                    {
                        // The path card gets a hotspot only when it has a card and the path can
                        // report its four world corners for this camera.
                        var path = player.Path;
                        if (path != null && path.HasCard)
                        {
                            if (path.GetGetWorldCorners(corners, camera))
                            {
                                addRectCardEntity(gameState, corners, path, camera);
                            }
                        }

                        // The portrait's path icon gets its own hotspot using the icon's hit rect.
                        // It is tagged with the same path entity, so both hotspots resolve to one
                        // card.
                        var pathIcon = player?.Portrait?.pathIcon;
                        if (pathIcon != null)
                        {
                            var pointerHitRect = pathIcon.PointerHitRect;
                            if (XDebug.Verify(pointerHitRect != null))
                            {
                                pointerHitRect.GetWorldCorners(corners);
                                addRectCardEntity(gameState, corners, path, camera);
                            }
                        }

                        var power = player.Power;
                        if (power != null && power.HasCard)
                        {
                            var pointerHitRect = power.PointerHitRect;
                            if (XDebug.Verify(pointerHitRect != null))
                            {
                                pointerHitRect.GetWorldCorners(corners);
                                addRectCardEntity(gameState, corners, power, camera);
                            }
                        }

                        // Hand children may be placeholders that point at a card, or the card
                        // object itself. Each one is checked so both kinds produce hotspots.
                        for (var i = 0; i < player.Hand.transform.childCount; i++)
                        {
                            var child = player.Hand.transform.GetChild(i);
                            // Index i is the child's position in the hand's transform, which is
                            // also the slot index passed to GetPositionInHand below.
                            var placeholder = child.gameObject.GetComponent<Placeholder>();
                            Card card;
                            if (placeholder != null)
                            {
                                card = placeholder.card as Card;
                            }
                            else
                            {
                                card = child.gameObject.GetComponent<Card>();
                            }
                            if (card != null)
                            {
                                // Hides opponents' secrets. With a local player, the card must
                                // come from a player whose hidden info that player can see, and
                                // must be revealed to them. With no local player, the card must be
                                // revealed to everyone in the game.
                                if (((myPlayer != null) && myPlayer.CanSeeHiddenInfoFrom(player.Index) && card.IsRevealed(myPlayer)) ||
                                    ((myPlayer == null) && card.IsRevealedToAll(SceneSingleton<GameController>.Instance.SGame)))
                                {
                                    // Uses the hand-layout position for slot i rather than the
                                    // child's current transform, and projects it to get the
                                    // hotspot centre.
                                    player.Hand.GetPositionInHand(i, out Vector3 translation, out Quaternion rotation, out Vector3 scale, false, true);
                                    var pos = camera.WorldToViewportPoint(translation);

                                    var size = card.Collider.size;
                                    // The width and height come from projecting the collider's
                                    // four corners at the layout position and rotation.
                                    var card_size = GetCardSize(translation, rotation, scale, size, camera);
                                    var cardData = card.CardDataOrStealthCardData;
                                    var cardEntity = new TwitchOverlayEntity(TwitchOverlayHotspotType.Card, card.Iid, cardData.guid, pos, card_size);
                                    gameState.entities.Add(cardEntity);
                                }
                            }
                        }

                        // Each player modifier slot that holds a card becomes a separate card
                        // hotspot; empty slots are skipped.
                        var playerModifiers = player.PlayerModifiers;
                        for (var i = 0; i < playerModifiers.Length; ++i)
                        {
                            var playerModifier = playerModifiers[i];
                            if (playerModifier != null && playerModifier.HasCard)
                            {
                                var pointerHitRect = playerModifier.PointerHitRect;
                                if (XDebug.Verify(pointerHitRect != null))
                                {
                                    pointerHitRect.GetWorldCorners(corners);
                                    addRectCardEntity(gameState, corners, playerModifier, camera);
                                }
                            }
                        }

                        // The graveyard becomes a Boneyard hotspot only when it holds cards. If it
                        // is on screen, it also lists every card in it as a contained entity.
                        if (player.Graveyard.CardCount > 0)
                        {
                            var pointerHitRect = player.Graveyard.PointerHitRect;
                            if (XDebug.Verify(pointerHitRect != null))
                            {
                                pointerHitRect.GetWorldCorners(corners);
                                var entity = addRectEntity(gameState, corners, player.Graveyard, TwitchOverlayHotspotType.Boneyard, camera);
                                if (entity != null)
                                {
                                    entity.subentities = new List<TwitchOverlayContainedEntity>();
                                    addContainedCards(entity.subentities, player.Graveyard.Cards);
                                }
                            }
                        }

                        // A deck hotspot lists only the library's known cards, and it is added
                        // only when at least one card is known.
                        if (player.Library.KnownCount > 0)
                        {
                            var pointerHitRect = player.Library.PointerHitRect;
                            if (XDebug.Verify(pointerHitRect != null))
                            {
                                pointerHitRect.GetWorldCorners(corners);
                                var entity = addRectEntity(gameState, corners, player.Library, TwitchOverlayHotspotType.Deck, camera);
                                if (entity != null)
                                {
                                    entity.subentities = new List<TwitchOverlayContainedEntity>();
                                    addContainedCards(entity.subentities, player.Library.KnownCards);
                                }
                            }
                        }
                    }

                    // Lanes are visited team by team in index order. Each lane's hit rect is split
                    // when it holds both a creature and an enchantment.
                    foreach (var team in SceneSingleton<GameController>.Instance.Teams)
                    {
                        for (var i = 0; i < team.Lanes.Count; ++i)
                        {
                            var lane = team.Lanes.Get(i);
                            if (XDebug.Verify(lane != null))
                            {
                                var pointerHitRect = lane.PointerHitRect;
                                if (XDebug.Verify(pointerHitRect != null))
                                {
                                    pointerHitRect.GetWorldCorners(corners);

                                    // Creature hotspots carry the creature's own current Energy
                                    // rather than the value from its card data.
                                    var creature = team.Lanes.GetCreature(i);
                                    var enchant = team.Lanes.GetEnchantment(i);
                                    bool hasCreature = creature != null && creature.HasCard;
                                    bool hasEnchant = enchant != null && enchant.HasCard;
                                    // GetWorldCorners returns bottom-left, top-left, top-right,
                                    // bottom-right. When both cards are present, the creature
                                    // takes the top half of the lane and the enchantment the
                                    // bottom half, each listed in the same corner order so the
                                    // size maths still works.
                                    if (hasCreature && hasEnchant)
                                    {
                                        // The top half, running from the left-edge midpoint up to
                                        // the top-left corner, across to the top-right corner and
                                        // down to the right-edge midpoint.
                                        var creatureCorners = new Vector3[]
                                        {
                                            (corners[0] + corners[1]) * 0.5f,
                                            corners[1],
                                            corners[2],
                                            (corners[2] + corners[3]) * 0.5f,
                                        };

                                        // The bottom half, from bottom-left up to the left-edge
                                        // midpoint, across to the right-edge midpoint and down to
                                        // bottom-right.
                                        var enchantCorners = new Vector3[]
                                        {
                                            corners[0],
                                            (corners[0] + corners[1]) * 0.5f,
                                            (corners[2] + corners[3]) * 0.5f,
                                            corners[3],
                                        };

                                        addRectEntity(gameState, creatureCorners, creature.Iid, creature.CardDataOrStealthCardData, creature.Energy, TwitchOverlayHotspotType.Card, camera);
                                        addRectCardEntity(gameState, enchantCorners, enchant, camera);
                                    }
                                    else if (hasCreature)
                                    {
                                        addRectEntity(gameState, corners, creature.Iid, creature.CardDataOrStealthCardData, creature.Energy, TwitchOverlayHotspotType.Card, camera);
                                    }
                                    else if (hasEnchant)
                                    {
                                        addRectCardEntity(gameState, corners, enchant, camera);
                                    }
                                }
                            }
                        }
                    }

                    // The deck list is attached only when a local player exists; a spectator sees
                    // no deck.
                    var gameSetup = SceneSingleton<GameController>.Instance.GameSetup;
                    if (gameSetup != null && myPlayer != null)
                    {
                        var playerSetup = gameSetup.GetPlayer(myPlayer.Index);
                        if (playerSetup != null)
                        {
                            // Finds the first path and first power guid among the setup's player
                            // modifiers, to fill the deck's path and power fields.
                            var pathGuid = Deck.FindFirstPlayerModifierOfType(playerSetup.playerModifiers, CardType.Path);
                            var powerGuid = Deck.FindFirstPlayerModifierOfType(playerSetup.playerModifiers, CardType.Power);
                            var deck = new TwitchOverlayDeck(playerSetup.deckName, playerSetup.deckArt, pathGuid, powerGuid);

                            foreach (var kvp in playerSetup.deck)
                            {
                                deck.cards.Add(new TwitchOverlayDeckEntry(kvp.cardguid, (int)kvp.count));
                            }

                            gameState.deck = deck;
                        }
                    }
                }
                else if (scene.name.EqualsIgnoreCase("MainMenu2"))
                {
                    // The main menu has nothing to point at, so only the scene type is sent.
                    gameState = new TwitchOverlayGameState(TwitchOverlayGameStateScene.MainMenu);
                }
                else if (scene.name.EqualsIgnoreCase("CardCollection"))
                {
                    gameState = new TwitchOverlayGameState(TwitchOverlayGameStateScene.Collection);
                    gameState.entities = new List<TwitchOverlayEntity>();
                    // Collection cards get sequential IIDs starting at 1, which stand in for
                    // instance ids because editor cards have none.
                    tryAddEditorCards(gameState, (CardCollectionUi.Instance as CardScrollUi)?.Cards, new IID(1), Camera.main);
                }
                else if (scene.name.EqualsIgnoreCase("DeckEditor"))
                {
                    var camera = Camera.main;

                    gameState = new TwitchOverlayGameState(TwitchOverlayGameStateScene.DeckEditor);
                    gameState.entities = new List<TwitchOverlayEntity>();

                    var deckEditorUi = SceneSingleton<DeckEditorUi>.Instance;
                    if (deckEditorUi != null)
                    {
                        // Collection and deck cards share one IID sequence, so overlay ids do not
                        // clash between the two lists.
                        var collectionIidBase = new IID(1);
                        var collectionCardCount = deckEditorUi.CollectionUi?.Cards?.Count ?? 0;
                        tryAddEditorCards(gameState, deckEditorUi.CollectionUi?.Cards, collectionIidBase, camera);

                        // The deck's IIDs start just after the whole collection list, counting
                        // skipped inactive cards too. For example, 30 collection cards take IIDs 1
                        // to 30, and the deck starts at 31.
                        var deckCardIidBase = new IID(collectionIidBase.value + (uint)collectionCardCount);
                        if (deckEditorUi.IsVerticalDeckEditor)
                        {
                            tryAddCardSlugs(gameState, deckEditorUi.DeckUi?.Slugs, deckCardIidBase, camera);
                        }
                        else
                        {
                            tryAddEditorCards(gameState, deckEditorUi.DeckUi?.Cards, deckCardIidBase, camera);
                        }

                        if (deckEditorUi.Deck != null)
                        {
                            var deck = new TwitchOverlayDeck(deckEditorUi.Deck.Name, deckEditorUi.Deck.Art, deckEditorUi.Deck.PathPlayerModifier, deckEditorUi.Deck.PowerPlayerModifier);
                            foreach (var kvp in deckEditorUi.Deck)
                            {
                                deck.cards.Add(new TwitchOverlayDeckEntry(kvp.Key, (int)kvp.Value));
                            }

                            gameState.deck = deck;
                        }
                    }
                }

                // Payload pipeline: state JSON with enum names as strings, then UTF-8, then gzip,
                // then base64. The result goes inside a versioned wrapper, which is JSON-encoded
                // inside a broadcast pub/sub message and POSTed.
                if (gameState != null)
                {
                    var gameSettings = ClientController.Instance.GameSettings;
                    var baseUrl = gameSettings.TwitchOverlayPubSubUrlBase;
                    var url = HttpUtil.JoinPath(baseUrl, $"extensions/message/{TwitchData.Id}");
                    var request = new UnityWebRequest(url, "POST");

                    // Enums are written as their names, so the overlay reads names rather than
                    // numeric values.
                    var gameStateJson = Json.Write<TwitchOverlayGameState>(gameState, Json.OptionFlags.WriteEnumsAsStrings);

                    // The gzip stream is created with leaveOpen true, so the memory stream is
                    // still readable after the gzip stream is disposed. Disposing it is what
                    // flushes the final compressed block, which is why encoding happens after the
                    // using block.
                    var memoryStream = new MemoryStream();
                    using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                    {
                        var gameStateBytes = Encoding.UTF8.GetBytes(gameStateJson);
                        gzipStream.Write(gameStateBytes, 0, gameStateBytes.Length);
                    }
                    // GetBuffer can return a backing array longer than the data written, so only
                    // the first Length bytes are encoded.
                    var gameStateGzippedBase64 = Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);

                    // The compressed state travels as a base64 string inside the wrapper.
                    var wrappedGameState = new TwitchOverlayGameStateWrapper(Version, gameStateGzippedBase64);
                    var wrapperJson = Json.Write<TwitchOverlayGameStateWrapper>(wrappedGameState);

                    // The target is broadcast, so every viewer of the channel receives the
                    // message.
                    var message = new TwitchPubSubMessage(wrapperJson, new[] { TwitchPubSubMessageTarget.broadcast });

                    var messageJson = Json.Write<TwitchPubSubMessage>(message, Json.OptionFlags.WriteEnumsAsStrings);

                    var messageJsonBytes = Encoding.UTF8.GetBytes(messageJson);
                    Log(string.Format("Http {0} {1} size: {2} body: {3}", request.method, request.url, messageJsonBytes.Length, messageJson));

                    // Both handlers are disposed when the block ends, which happens only after the
                    // request has finished.
                    using (var uploadHandler = new UploadHandlerRaw(messageJsonBytes))
                    using (var downloadHandler = new DownloadHandlerBuffer())
                    {
                        uploadHandler.contentType = "application/json";
                        request.uploadHandler = uploadHandler;
                        request.downloadHandler = downloadHandler;

                        var accessToken = TwitchData.AccessToken;

                        // https://dev.twitch.tv/docs/extensions/reference#post-extensions-pubsub
                        // https://dev.twitch.tv/docs/authentication/#validating-requests
                        request.SetRequestHeader("Content-Type", "application/json");
                        request.SetRequestHeader("Client-Id", gameSettings.TwitchOverlayOAuthClientId);
                        request.SetRequestHeader("Authorization", string.Format("Bearer {0}", accessToken));

                        // Turning off chunked transfer makes the body go out in one piece with a
                        // known length.
                        request.chunkedTransfer = false;

                        // Waits one full update period before waiting on the request. This caps
                        // publishing at once per period even when requests finish quickly.
                        var sendWebRequest = request.SendWebRequest();
                        yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
                        yield return sendWebRequest;

                        // Network failures (no response at all) and HTTP error statuses are told
                        // apart. Only the HTTP branch can report the response code and body.
                        if (request.isNetworkError)
                        {
                            LogPublishError(string.Format("Failed to http {0} to {1} body: {2}: Network error", request.method, request.url, messageJson));
                        }
                        else
                        {
                            var response = downloadHandler.text;
                            if (request.isHttpError)
                            {
                                LogPublishError(string.Format("Failed to http {0} to {1} body: {2}, status: {3} response body: {4}", request.method, request.url, messageJson, request.responseCode, response));
                            }
                            else
                            {
                                Log(string.Format("Successfully http {0} to {1} body: {2}, status: {3} response body: {4}", request.method, request.url, messageJson, request.responseCode, response));
                            }
                        }
                    }
                }
                else
                {
                    yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
                }
            }
        }

        /// <summary>
        /// Returns the viewport-space width and height of a box centred at pos. It projects the
        /// four corners at plus and minus half of size, rotated by rot, and averages the
        /// right-minus-left and top-minus-bottom differences.
        /// </summary>
        private Vector2 GetCardSize(Vector3 pos, Quaternion rot, Vector3 sca, Vector3 size, Camera camera)
        {
            var size_2 = size * 0.5f;
            var sizes = new Vector3[4];
            sizes[0] = camera.WorldToViewportPoint(pos + rot * new Vector3(size_2.x, size_2.y));
            sizes[1] = camera.WorldToViewportPoint(pos + rot * new Vector3(size_2.x, -size_2.y));
            sizes[2] = camera.WorldToViewportPoint(pos + rot * new Vector3(-size_2.x, size_2.y));
            sizes[3] = camera.WorldToViewportPoint(pos + rot * new Vector3(-size_2.x, -size_2.y));
            // Corners 0 and 1 are on the +x side and 2 and 3 on the -x side; corners 0 and 2 are
            // on the +y side and 1 and 3 on the -y side. For example, right edges at 0.6 and left
            // edges at 0.4 give a width of (0.6+0.6-0.4-0.4)/2 = 0.2.
            return new Vector2((sizes[0].x + sizes[1].x - sizes[2].x - sizes[3].x)*0.5f, (sizes[0].y + sizes[2].y - sizes[1].y - sizes[3].y)*0.5f);
        }

        /// <summary>
        /// The centre is the plain average of the four world corners, projected once; the z from
        /// the projection is dropped.
        /// </summary>
        private Vector2 GetRectWorldPosToViewport(Vector3[] corners, Camera camera)
        {
            var center = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;
            return camera.WorldToViewportPoint(center);
        }

        /// <summary>
        /// Assumes corners in the order bottom-left, top-left, top-right, bottom-right. Width
        /// averages the bottom and top edges, height averages the left and right edges. The result
        /// can be negative when the camera mirrors the rectangle.
        /// </summary>
        private Vector2 GetRectWorldSizeToViewport(Vector3[] corners, Camera camera)
        {
            var viewport_corners = new Vector3[]
            {
                camera.WorldToViewportPoint(corners[0]),
                camera.WorldToViewportPoint(corners[1]),
                camera.WorldToViewportPoint(corners[2]),
                camera.WorldToViewportPoint(corners[3]),
            };

            // Example with viewport corners (0.2,0.3), (0.2,0.5), (0.4,0.5), (0.4,0.3): width
            // ((0.4-0.2)+(0.4-0.2))/2 = 0.2, height ((0.5-0.3)+(0.5-0.3))/2 = 0.2.
            return new Vector2((viewport_corners[3].x - viewport_corners[0].x + viewport_corners[2].x - viewport_corners[1].x) * 0.5f,
                               (viewport_corners[1].y - viewport_corners[0].y + viewport_corners[2].y - viewport_corners[3].y) * 0.5f);
        }

        /// <summary>
        /// Each card gets iidBase plus its list index, so an inactive or off-screen card still uses
        /// up its IID and the others keep stable ids.
        /// </summary>
        private void tryAddEditorCards(TwitchOverlayGameState gs, List<BaseEditorCard> cards, IID iidBase, Camera camera)
        {
            if (cards != null)
            {
                for (var i = 0; i < cards.Count; ++i)
                {
                    tryAddEditorCard(gs, cards[i], new IID(iidBase.value + (uint)i), camera);
                }
            }
        }

        /// <summary>
        /// Skips null or inactive cards and cards without a collider. When the card is added, it
        /// returns the entity, otherwise null.
        /// </summary>
        private TwitchOverlayEntity tryAddEditorCard(TwitchOverlayGameState gs, BaseEditorCard card, IID iid, Camera camera)
        {
            if (card != null && card.gameObject.activeInHierarchy)
            {
                var collider = card.Collider;
                if (collider != null)
                {
                    var corners = new Vector3[4];
                    var boxCollider = collider;
                    if (XDebug.Verify(boxCollider != null))
                    {
                        var extent = boxCollider.size * 0.5f;
                        // Each corner is the collider's face at center.z, offset by half its size,
                        // scaled by lossyScale, rotated and moved to the card's position. The
                        // corners go in bottom-left, top-left, top-right, bottom-right order to
                        // match GetWorldCorners for GetRectWorldSizeToViewport.
                        corners[0] = card.transform.position +
                                     (card.transform.rotation *
                                         Vector3.Scale(
                                             new Vector3(boxCollider.center.x - (boxCollider.size.x * 0.5f), boxCollider.center.y - (boxCollider.size.y * 0.5f), boxCollider.center.z), boxCollider.transform.lossyScale));
                        corners[1] = card.transform.position +
                                     (card.transform.rotation *
                                         Vector3.Scale(
                                             new Vector3(boxCollider.center.x - (boxCollider.size.x * 0.5f), boxCollider.center.y + (boxCollider.size.y * 0.5f), boxCollider.center.z), boxCollider.transform.lossyScale));
                        corners[2] = card.transform.position +
                                     (card.transform.rotation *
                                         Vector3.Scale(
                                             new Vector3(boxCollider.center.x + (boxCollider.size.x * 0.5f), boxCollider.center.y + (boxCollider.size.y * 0.5f), boxCollider.center.z), boxCollider.transform.lossyScale));
                        corners[3] = card.transform.position +
                                     (card.transform.rotation *
                                         Vector3.Scale(
                                             new Vector3(boxCollider.center.x + (boxCollider.size.x * 0.5f), boxCollider.center.y - (boxCollider.size.y * 0.5f), boxCollider.center.z), boxCollider.transform.lossyScale));
                        return addRectEntity(gs, corners, iid, card.CardData, card.CardData.Energy, TwitchOverlayHotspotType.Card, camera);
                    }
                }
            }

            return null;
        }

        private void tryAddCardSlugs(TwitchOverlayGameState gs, List<BaseCardSlug> slugs, IID iidBase, Camera camera)
        {
            if (slugs != null)
            {
                for (var i = 0; i < slugs.Count; ++i)
                {
                    tryAddCardSlug(gs, slugs[i], new IID(iidBase.value + (uint)i), camera);
                }
            }
        }

        /// <summary>
        /// A slug's hotspot covers the whole RectTransform of its canvas; a slug without a canvas
        /// is skipped.
        /// </summary>
        private TwitchOverlayEntity tryAddCardSlug(TwitchOverlayGameState gs, BaseCardSlug slug, IID iid, Camera camera)
        {
            if (slug != null && slug.gameObject.activeInHierarchy)
            {
                var rectTransform = slug.Canvas?.transform as RectTransform;
                if (rectTransform != null)
                {
                    var corners = new Vector3[4];
                    rectTransform.GetWorldCorners(corners);
                    return addRectEntity(gs, corners, iid, slug.CardData, slug.CardData.Energy, TwitchOverlayHotspotType.Card, camera);
                }
            }

            return null;
        }

        /// <summary>
        /// Shorthand for the common case of a card-type hotspot taken from a game entity.
        /// </summary>
        private TwitchOverlayEntity addRectCardEntity(TwitchOverlayGameState gs, Vector3[] corners, IEntity entity, Camera camera)
        {
            return this.addRectEntity(gs, corners, entity, TwitchOverlayHotspotType.Card, camera);
        }

        /// <summary>
        /// Pulls the IID and card data from a game entity. Energy comes from the entity's card if
        /// it has one, otherwise from its card data, and is -1 when neither exists.
        /// </summary>
        private TwitchOverlayEntity addRectEntity(TwitchOverlayGameState gs, Vector3[] corners, IEntity entity, TwitchOverlayHotspotType type, Camera camera)
        {
            // The null-conditional chain tolerates a null entity here, but entity.Iid on the next
            // line does not.
            var energy = entity?.Card?.Energy ?? entity?.CardData?.Energy ?? -1;
            return addRectEntity(gs, corners, entity.Iid, entity.CardData, energy, type, camera);
        }

        /// <summary>
        /// The shared sink that every hotspot goes through. It turns corners into a viewport centre
        /// and size and keeps the entity only if some part of it lies within the viewport. It
        /// returns the added entity, or null when the rectangle is fully off screen.
        /// </summary>
        private TwitchOverlayEntity addRectEntity(TwitchOverlayGameState gs, Vector3[] corners, IID iid, CardData cardData, int energy, TwitchOverlayHotspotType type, Camera camera)
        {
            var size = GetRectWorldSizeToViewport(corners, camera);
            var pos = GetRectWorldPosToViewport(corners, camera);
            // Extents are half the absolute size, so a mirrored negative size still yields a
            // usable bounds check. For example, a centre x of -0.05 with extent 0.1 passes,
            // because -0.05+0.1 = 0.05 >= 0; a partly visible card is kept.
            var extents = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y)) * 0.5f;

            // x+extent.x is left side of rect
            // x-extent.x is right side of rect
            // Make sure the card is in view. Note that the viewport is actually in the range [0,1] not [-0.5,0.5]
            if (pos.x + extents.x >= 0 && pos.x - extents.x <= 1)
            {
                if (pos.y + extents.y >= 0 && pos.y - extents.y <= 1)
                {
                    var entityToAdd = new TwitchOverlayEntity(type, iid, cardData != null ? cardData.guid : GUID.Invalid, pos, size);
                    gs.entities.Add(entityToAdd);
                    return entityToAdd;
                }
            }

            return null;
        }

        /// <summary>
        /// Only each card's IID and guid are listed. The contained cards have no position, since
        /// they are not on screen on their own.
        /// </summary>
        private void addContainedCards(List<TwitchOverlayContainedEntity> container, IEnumerable<Card> containedCards)
        {
            foreach (var card in containedCards)
            {
                var subEntity = new TwitchOverlayContainedEntity(card.Iid, card.CardGuid);
                container.Add(subEntity);
            }
        }

        /// <summary>
        /// Keeps the warnings channel from being flooded when every period's publish fails; later
        /// failures still go to the normal log.
        /// </summary>
        private void LogPublishError(string message)
        {
            // This can spam a lot so only log once
            if (hasLoggedPublishError == false)
            {
                hasLoggedPublishError = true;
                LogWarning(message);
            }
            else
            {
                XDebug.Log(message);
            }
        }

        /// <summary>
        /// Trace output is off unless DebugTrace is set in the inspector.
        /// </summary>
        private void Log(string message)
        {
            if (DebugTrace)
            {
                XDebug.Log(message);
            }
        }

        private void LogWarning(string message)
        {
            XDebug.LogWarning(message);
        }
    }
}

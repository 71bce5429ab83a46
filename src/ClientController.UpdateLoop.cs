/*
 * Runs the client's per-frame network state machine. Update picks one update method from
 * ConnectionState, and that method reads messages through tryReceiveMessage. Each message goes
 * through a state-specific switch and then through handleMessage, which serves token-registered
 * handlers and subscribers. Login starts in performLoginAction, which sends the login message
 * chosen by loginParams. A guest-creation reply comes back through
 * handleCreateGuestAccountResponse and starts a guest login. The reconnect path sends a
 * reconnect-token login carrying game progress. The request methods register a token handler,
 * send, and report back through callbacks; the LinkOAuth methods also answer NotSupported in
 * standalone mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Debugger = BrisaTec.XDebug;
using Input = UnityEngine.Input;
using Logger = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		/// <summary>
		/// Returns early if loginParams is null. The password, token, OAuth and guest actions set
		/// LoggingIn and the Authenticating phase before sending, so the next Update reads the
		/// reply in updateLoggingIn. None skips the server login and calls connectAndLoginSuccess
		/// directly.
		/// </summary>
		private void performLoginAction()
		{
			if(!Debugger.Verify(loginParams != null))
			{
				return;
			}

			// The platform name string is attached to every login and guest-creation message
			// below.
			var gameBuildPlatform = Application.platform.ToString();

			switch(loginParams.LoginAction)
			{
				case LoginParameters.ELoginAction.None:
					connectAndLoginSuccess();
					break;

				case LoginParameters.ELoginAction.LoginWithPassword:
					ConnectionState = ConnectionState.LoggingIn;
					phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
					Send(new LoginWithPasswordMessage(loginParams.Email, loginParams.Password, RememberMe, gameBuildPlatform));
					break;

				case LoginParameters.ELoginAction.LoginWithToken:
					ConnectionState = ConnectionState.LoggingIn;
					phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
					Send(new LoginWithTokenMessage(loginParams.AccountId, loginParams.Token, gameBuildPlatform));
					break;
				case LoginParameters.ELoginAction.LoginWithOAuth:
					ConnectionState = ConnectionState.LoggingIn;
					phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
					Send(new LoginWithOAuth_ClFe(loginParams.OAuthProvider, loginParams.OAuthUserId, loginParams.Token, gameBuildPlatform));
					break;

				case LoginParameters.ELoginAction.LoginAsGuest:
					ConnectionState = ConnectionState.LoggingIn;
					phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
					Send(new LoginAsGuestMessage_ClFe(0, loginParams.GuestAccount, loginParams.GuestPassword, gameBuildPlatform));
					break;

				// ConnectionState is not changed here. Only updateRecievedHelloResponse routes the
				// CreateGuestAccount reply to handleCreateGuestAccountResponse; in other states
				// that reply falls to defaultMessageHandler.
				case LoginParameters.ELoginAction.CreateGuestAccount:
					Debugger.Log("Getting attribution data");
					phaseUpdate(LoginParameters.ELoginPhase.CreatingGuestAccount);

					// The referrer is read now, synchronously. The advertising fields are filled
					// later in the async callback.
					AttributionData attributionData = new AttributionData
					{
						Referrer = GlobalSingleton<UnityAttributionController>.GetOrCreateInstance().GetPersistedReferrer()
					};

					// The request is sent from inside the callback, so nothing goes out until the
					// lookup finishes. On failure both tracking fields are sent as null rather
					// than as false or empty.
					GlobalSingleton<UnityAttributionController>.Instance.GetAdvertisingIdentifierAsync(adIdResult =>
					{
						if(adIdResult.IsOk)
						{
							attributionData.DeviceTrackingLimited = !adIdResult.Value.TrackingEnabled;
							attributionData.AdvertiserId = adIdResult.Value.Identifier;
						}
						else
						{
							attributionData.DeviceTrackingLimited = null;
							attributionData.AdvertiserId = null;
						}

						Send(new CreateGuestAccount_ClFe(0, gameBuildPlatform, attributionData));
					});

					break;

				case LoginParameters.ELoginAction.Reconnect:
					// This is handled in updateReconnecting()
					break;

				default:
					Debugger.LogWarning("Unhandled login action: {0}", loginParams.LoginAction);
					break;
			}
		}

		/// <summary>
		/// Retries the connection unless a failure path has already set ConnectFailed, which stops
		/// retries.
		/// </summary>
		private void handleDisconnectWhileConnecting()
		{
			if(ConnectionState != ConnectionState.ConnectFailed)
			{
				tryConnect();
			}
		}

		/// <summary>
		/// The state check runs before every read. If a handler changes state (for example by
		/// starting a login), the remaining messages are left for the new state's update method on
		/// a later frame.
		/// </summary>
		private void updateRecievedHelloResponse()
		{
			NetMessage netMessage;

			while(ConnectionState == ConnectionState.ReceivedHelloResponse && (netMessage = tryReceiveMessage()) != null)
			{
				switch(netMessage.EMessage)
				{
					case EMessage.Error:
						handleTypedMessage<ErrorMessage>(netMessage, handleErrorMessageWhileConnecting);
						break;
					case EMessage.CreateGuestAccount:
						//creating an account at this stage is handled like a normal login: the new guest's credentials are saved and logged in with.
						handleTypedMessage<CreateGuestAccountResponseMessage_FeCl>(netMessage, handleCreateGuestAccountResponse);
						break;
					default:
						defaultMessageHandler(netMessage);
						break;
				}

				// Every message still reaches handleMessage after the switch, including
				// CreateGuestAccount, so token-registered handlers and MessageHandler
				// subscribers see it.
				handleMessage(netMessage);
			}

			// After draining, a closed connection triggers a reconnect attempt unless the state is
			// ConnectFailed.
			if(clientConnection.IsClosed)
			{
				handleDisconnectWhileConnecting();
			}
		}

		/// <summary>
		/// Saves the new guest id and password to PlayerPrefs and mirrors them into loginParams. It
		/// then re-runs performLoginAction as LoginAsGuest, which sets LoggingIn and sends the
		/// guest login. Returns true after doing so.
		/// </summary>
		private bool handleCreateGuestAccountResponse(CreateGuestAccountResponseMessage_FeCl message)
		{
			PlayerPrefs.SetString(Globals.PlayerPrefsGuestAccountIdKey, message.AccountId.ToString());
			PlayerPrefs.SetString(Globals.PlayerPrefsGuestPasswordKey, message.Password);
			loginParams.LoginAction = LoginParameters.ELoginAction.LoginAsGuest;
			loginParams.GuestAccount = message.AccountId;
			loginParams.GuestPassword = message.Password;
			performLoginAction();
			return true;
		}

		/// <summary>
		/// Drains messages the same way as updateRecievedHelloResponse, but only Error gets special
		/// handling in the Connected state.
		/// </summary>
		private void updateConnected()
		{
			NetMessage netMessage;
			while(ConnectionState == ConnectionState.Connected && (netMessage = tryReceiveMessage()) != null)
			{
				switch(netMessage.EMessage)
				{
					case EMessage.Error:
						handleTypedMessage<ErrorMessage>(netMessage, handleErrorMessageWhileConnecting);
						break;
					default:
						defaultMessageHandler(netMessage);
						break;
				}

				handleMessage(netMessage);
			}

			if(clientConnection.IsClosed)
			{
				handleDisconnectWhileConnecting();
			}
		}

		/// <summary>
		/// Accepts a server certificate only when no SSL policy error is reported. Any chain or
		/// name problem returns false.
		/// </summary>
		public static bool ValidateServerCertificate(System.Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		/// <summary>
		/// Setting ConnectFailed after the close stops handleDisconnectWhileConnecting from
		/// retrying. The OnDisconnect subscribers run before the main menu loads.
		/// </summary>
		public void ForceDisconnect()
		{
			Debugger.Log("ForceDisconnect()");
			clientConnection.Close(true);
			ConnectionState = ConnectionState.ConnectFailed;

			if(OnDisconnect != null)
			{
				OnDisconnect();
			}

			// go back to the main menu on disconnects and errors
			LoadMainMenu();
		}

		/// <summary>
		/// Stores now plus the delay in a static field: 2.5 stores UtcNow + 2.5 s, and the default
		/// 0 stores the current time. ConnectionState is left as is, so the current state's update
		/// method decides what follows the close.
		/// </summary>
		public void DropConnection(float reconnectDelaySecs = 0.0f)
		{
			Debugger.Log("DropConnection()");
			ClientServerConnection.DebugDelayConnectUntilTime = DateTime.UtcNow + TimeSpan.FromSeconds(reconnectDelaySecs);
			clientConnection.Close(true);
		}

		/// <summary>
		/// Logs out if needed and closes the network connection.
		/// </summary>
		public void Disconnect()
		{
			Debugger.Log("Disconnect()");
			// The logout message goes out only while connected and logged in, and it is queued
			// before the close. Resetting isHelloResponseReceived means a later connection must
			// exchange hello again.
			if(IsConnected && IsLoggedIn)
			{
				Send(new LogoutMessage());
			}

			clientConnection.Close(true);
			onLogout();
			isHelloResponseReceived = false;
		}

		/// <summary>
		/// Valid only in LoggingInTFA with a live connection; any other case fails the login with a
		/// reason string. updateLoggingIn also runs for LoggingInTFA, so it reads the reply.
		/// </summary>
		public void SendTwoFactorCode(int code)
		{
			if(ConnectionState != ConnectionState.LoggingInTFA)
			{
				connectAndLoginFail(ConnectionState.ConnectFailed, "InvalidState");
			}
			else if(!clientConnection.IsConnected)
			{
				connectAndLoginFail(ConnectionState.ConnectFailed, "LostConnection");
			}
			else
			{
				Send(new LoginWithTwoFactorMessage(code));
			}
		}

		/// <summary>
		/// The handler is keyed by the token carried in the request. A SuccessMessage reports null,
		/// an ErrorMessage reports its error text, and any other response type never invokes the
		/// callback.
		/// </summary>
		public void ResendAccountVerificationEmail(System.Action<string> callback)
		{
			var token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
			{
				if(untypedResponse is SuccessMessage)
				{
					callback(null);
				}
				else if(untypedResponse is ErrorMessage errorMessage)
				{
					callback(errorMessage.Error);
				}
			});
			Send(new EmailValidation_ClFe(token, MTSingleton<Localization>.Instance.Locale));
		}

		/// <summary>
		/// In standalone mode the callback gets NotSupported at once and nothing is sent. Otherwise
		/// the callback runs once, on a coroutine, after the response or the cancellation.
		/// </summary>
		public void LinkOAuth(OAuthProvider oauthProvider, string oauthCode, CancellationToken cancel, System.Action<XResult> callback)
		{
			if(IsStandAlone)
			{
				if(callback != null)
				{
					callback(XResult.FromError("NotSupported"));
				}
			}
			else
			{
				// Starts as Canceled, so if the token is cancelled before a reply arrives, the
				// callback receives Canceled.
				XResult result = XResult.FromError("Canceled");
				var receivedResponseYieldInstruction = new YieldInstructionBasic(keepWaiting: true);
				var token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
				{
					// Replies that arrive after cancellation are ignored entirely, including the
					// provider-set update.
					if(!cancel.IsCancellationRequested)
					{
						string error = null;
						if(untypedResponse is SuccessMessage)
						{
							// Creates the LinkedOAuthProviders set if it is null, then records the
							// provider before the guest-registered hook runs.
							XHashSet.GetOrCreate(ref PlayerData.LinkedOAuthProviders).Add(oauthProvider);
							onGuestAccountRegistered();
						}
						else if(untypedResponse is ErrorMessage errorMessage)
						{
							error = errorMessage.Error;
						}
						else
						{
							Debugger.LogWarning("Unhandled response: {0}", untypedResponse);
							error = "InternalError";
						}
						result = (error != null) ? XResult.FromError(error) : XResult.SuccessInstance;
						receivedResponseYieldInstruction.keepWaiting = false;
					}
				});

				Send(new LinkOAuthProvider_ClFe(token, oauthProvider, oauthCode));

				// Completes on whichever comes first: the handler clearing keepWaiting, or the
				// cancellation token firing.
				IYieldInstruction waitForResponseOrCancel = new AnyYieldInstruction(receivedResponseYieldInstruction, YieldInstructionAdapter.Create(cancel));
				WaitAndCall(waitForResponseOrCancel, () =>
				{
					if(callback != null)
					{
						callback(result);
					}
				});
			}
		}

		private Coroutine WaitAndCall(IYieldInstruction yieldInstruction, System.Action callback)
		{
			return StartCoroutine(DoWaitAndCall(yieldInstruction, callback));
		}

		/// <summary>
		/// With a null callback the coroutine ends at once, without waiting on the instruction.
		/// </summary>
		private IEnumerator DoWaitAndCall(IYieldInstruction yieldInstruction, System.Action callback)
		{
			if(callback != null)
			{
				yield return yieldInstruction;
				callback();
			}
		}

		/// <summary>
		/// Unlike LinkOAuth, this has no cancellation. A LinkOAuthProviderBrowserResponse_FeCl
		/// yields its LinkCode, an ErrorMessage yields its error, and any other type yields
		/// InternalError. The callback may be null.
		/// </summary>
		public void LinkOAuthBrowser(System.Action<XResult<string>> callback)
		{
			if(IsStandAlone)
			{
				if(callback != null)
				{
					callback(XResult<string>.FromError("NotSupported"));
				}
			}
			else
			{
				var token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
				{
					string error = null;
					if(untypedResponse is LinkOAuthProviderBrowserResponse_FeCl linkResponseMsg)
					{
						if(callback != null)
						{
							callback(XResult.FromResult(linkResponseMsg.LinkCode));
						}
						return;
					}

					if(untypedResponse is ErrorMessage errorMessage)
					{
						error = errorMessage.Error;
					}
					else
					{
						Debugger.LogWarning("Unhandled response: {0}", untypedResponse);
						error = "InternalError";
					}

					if(callback != null)
					{
						callback(XResult<string>.FromError(error));
					}
				});

				Send(new LinkOAuthProviderBrowser_ClFe(token));
			}
		}

		/// <summary>
		/// Hotkeys are checked first, then one state-specific update runs per frame. States with no
		/// case here do no network work.
		/// </summary>
		private void Update()
		{
			checkForHotkeyInput();

			switch(ConnectionState)
			{
				case ConnectionState.Connecting:
					updateConnecting();
					break;
				case ConnectionState.Reconnecting:
					updateReconnecting();
					break;
				case ConnectionState.Connected:
					updateConnected();
					break;
				case ConnectionState.SendingHello:
					updateSendingHello();
					break;
				case ConnectionState.ReceivedHelloResponse:
					updateRecievedHelloResponse();
					break;
				case ConnectionState.LoggingIn:
				case ConnectionState.LoggingInTFA:
					updateLoggingIn();
					break;
				case ConnectionState.LoggingInReconnect:
					updateLoggingInReconnect();
					break;
				case ConnectionState.LoggedIn:
					updateLoggedIn();
					break;
				case ConnectionState.StandAlone:
					updateStandAlone();
					break;
			}

			// Prevent background game audio while the client is in the background.
			GlobalSingleton<AudioData>.Instance.MusicController.ApplicationFocusMute = Windows.IsMinimized();
		}

		/// <summary>
		/// F1 acts only while the control modifier is held; F12 saves a screenshot by itself.
		/// </summary>
		private void checkForHotkeyInput()
		{
			bool isControl = InputController.IsControlModifier;

			if(Input.GetKeyDown(KeyCode.F1) && isControl)
			{
				PerformanceTracker.Instance.ToggleVisible();
			}

			if(Input.GetKeyDown(KeyCode.F12))
			{
				ScreenShots.Save();
			}
		}


		/// <summary>
		/// Setting ConnectFailed ends the retry loop. A subscriber to OnReconnectFailed replaces
		/// the default dialog rather than running alongside it.
		/// </summary>
		private void reconnectFailed(string error)
		{
			clientConnection.Close(false);
			ConnectionState = ConnectionState.ConnectFailed;

			Debugger.Log("Failed to reconnect with error:{0}", error);

			onReconnectFailed(error);
		}

		private void onReconnectFailed(string error)
		{
			if(OnReconnectFailed != null)
			{
				OnReconnectFailed(error);
			}
			else
			{
				defaultReconnectFailed(error);
			}
		}

		private void defaultReconnectFailed(string error)
		{
			// Pressing the dialog button hides the dialog and returns to the main menu.
			GameDialog.Show(Localization.Get("ReconnectFailed"), Localization.Get("OK"), tok =>
			{
				GameDialog.Hide(tok);

				// go back to the main menu on disconnects and errors
				LoadMainMenu();
			}, 0f, 0.85f);
		}

		/// <summary>
		/// A null loginParams fails the reconnect at once. While the socket is still connecting,
		/// neither branch runs and the method waits for the next frame.
		/// </summary>
		private void updateReconnecting()
		{
			if(loginParams == null)
			{
				reconnectFailed("null loginParams");
				return;
			}

			if(clientConnection.IsConnected)
			{
				// The state is switched before sending, so the reconnect login is sent only once;
				// replies are then read by updateLoggingInReconnect.
				ConnectionState = ConnectionState.LoggingInReconnect;

				int gameActionCount = 0;
				uint gameChecksum = 0;

				// Game progress is sent only while in a game. The live GameController is
				// preferred; the combat scene parameters are used only when both History and SGame
				// exist. Otherwise the count and checksum stay 0.
				if(gameState == GameState.InGame)
				{
					if(GameController.IsGameValid)
					{
						gameActionCount = GameController.Instance.History.GameActionCount;
						gameChecksum = GameController.Instance.SGame.Checksum();
					}
					else if(GlobalSingleton<CombatSceneParameters>.IsInstantiated &&
							GlobalSingleton<CombatSceneParameters>.Instance.History != null &&
							GlobalSingleton<CombatSceneParameters>.Instance.SGame != null)
					{
						gameActionCount = GlobalSingleton<CombatSceneParameters>.Instance.History.GameActionCount;
						gameChecksum = GlobalSingleton<CombatSceneParameters>.Instance.SGame.Checksum();
					}
				}

				// Sent unreliably, together with the last received sequence number from the
				// reliable buffer.
				clientConnection.SendUnreliable(new LoginWithReconnectTokenMessage(
					AccountId,
					ReconnectToken,
					GameId,
					gameActionCount,
					gameChecksum,
					netMessageReliableBuffer.LastRecvSeq));
				Debugger.Log("Sent login with reconnect token. LastRecvSeq={0}", netMessageReliableBuffer.LastRecvSeq);
			}
			else if(clientConnection.IsClosed)
			{
				tryConnect();
			}
		}

		/// <summary>
		/// Returns null when the connection is closed or no message is waiting. Each received
		/// sequence number is passed to the reliable buffer; if the buffer rejects it, the
		/// connection is rebooted and the message is dropped.
		/// </summary>
		private NetMessage tryReceiveMessage()
		{
			if(clientConnection.IsClosed)
			{
				return null;
			}

			ClientServerConnection.MessageDesc messageDesc = clientConnection.ReceiveMessage();
			NetMessage message = messageDesc.Message;
			if(message != null)
			{
				// Update the sequence number stuffs in the netMessageReliable buffer.
				if(!netMessageReliableBuffer.ProcessReceivedMessageSeq(clientConnection, messageDesc.Seq))
				{
					Debugger.LogWarning("tryReceiveMessage.ForceDisconnect()");

					rebootConnection("Reliable buffer error on receiving message");

					return null;
				}
			}

			return message;
		}

		/// <summary>
		/// Handles the message types common to every state. Unknown types are only logged, together
		/// with the current state.
		/// </summary>
		private void defaultMessageHandler(NetMessage message)
		{
			if(!Debugger.Verify(message != null))
			{
				return;
			}

			switch(message.EMessage)
			{
				case EMessage.GameSettings:
					handleTypedMessage<GameSettingsMessage>(message, handleGameSettingsMessage);
					break;
				case EMessage.GameSettingsChanged:
					handleTypedMessage<GameSettingsChangedMessage>(message, handleGameSettingsChangedMessage);
					break;
				case EMessage.Ping:
					handleTypedMessage<PingMessage_FeCl>(message, handlePingMessage);
					break;
				case EMessage.SeqAck:
					handleTypedMessage<SeqAckMessage>(message, handleSeqAckMessage);
					break;
				case EMessage.ForcedLogout:
					handleTypedMessage<ForcedLogout>(message, handleForcedLogout);
					break;
				// Success is ignored here, but token-registered handlers still receive it through
				// handleMessage.
				case EMessage.Success: //there's a number of tasks that we do not need to take immediate action on - we can ignore those
					break;
				default:
					Debugger.LogWarning("Unhandled message from server: {0}; state:{1}", message.ToString(), ConnectionState);
					break;
			}
		}

		/// <summary>
		/// A nonzero token looks up a registered response handler. DefaultMessageHandler runs only
		/// when no such handler took the message. MessageHandler subscribers always receive the
		/// message.
		/// </summary>
		private void handleMessage(NetMessage message)
		{
			bool handled = false;
			if(message.Token != 0)
			{
				string error = responseTable.Activate(message, out handled);
				if(error != null)
				{
					Debugger.LogWarning(error);
				}
			}

			if(!handled)
			{
				DefaultMessageHandler.Activate(message);
			}

			MessageHandler.Activate(message);
		}

		/// <summary>
		/// Serves both LoggingIn and LoggingInTFA, so a two-factor reply is drained here too.
		/// </summary>
		private void updateLoggingIn()
		{
			NetMessage netMessage;
			while((ConnectionState == ConnectionState.LoggingIn || ConnectionState == ConnectionState.LoggingInTFA) && (netMessage = tryReceiveMessage()) != null)
			{
				switch(netMessage.EMessage)
				{
					case EMessage.Hello:
						handleTypedMessage<GreetingsMessage>(netMessage, handleGreetingsMessage);
						break;
					case EMessage.LoginResponse:
						handleTypedMessage<LoginResponseMessage>(netMessage, handleLoginResponseMessage);
						break;
					case EMessage.Error:
						handleTypedMessage<ErrorMessage>(netMessage, handleErrorMessageWhileConnecting);
						break;
					case EMessage.ClosedBetaAccessRequired:
						handleTypedMessage<ClosedBetaAccessRequiredMessage_FeCl>(netMessage, handleClosedBetaAccessRequiredMessage);
						break;
					default:
						defaultMessageHandler(netMessage);
						break;
				}

				handleMessage(netMessage);
			}

			if(clientConnection.IsClosed)
			{
				handleDisconnectWhileConnecting();
			}
		}

		/// <summary>
		/// Reads at most one message per frame.
		/// </summary>
		private void updateLoggingInReconnect()
		{
			NetMessage netMessage = tryReceiveMessage();
			if(netMessage != null)
			{
				switch(netMessage.EMessage)
				{
					case EMessage.Hello:
						handleTypedMessage<GreetingsMessage>(netMessage, handleGreetingsMessage);
						break;
					case EMessage.LoginWithReconnectToken:
						handleTypedMessage<ReconnectResponseMessage>(netMessage, handleReconnectResponseMessage);
						break;
					// An Error ends the reconnect and returns before handleMessage and the
					// closed-connection check; reconnectFailed has already closed the connection
					// and set ConnectFailed.
					case EMessage.Error:
						ErrorMessage errorMessage = netMessage as ErrorMessage;
						// If the message is not an ErrorMessage, Verify fails, reconnectFailed is
						// skipped, and the method still returns.
						if(Debugger.Verify(errorMessage != null))
							reconnectFailed(errorMessage.Error);
						return;
					default:
						defaultMessageHandler(netMessage);
						break;
				}

				handleMessage(netMessage);
			}

			if(clientConnection.IsClosed)
			{
				handleDisconnectWhileConnecting();
			}
		}

		/// <summary>
		/// No message is read while a scene is changing, so messages wait in the connection.
		/// Otherwise one message per frame is read, and it may be null. The ping update and the
		/// disconnect check run every frame either way.
		/// </summary>
		private void updateLoggedIn()
		{
			if(!IsSceneChanging)
			{
				NetMessage netMessage = tryReceiveMessage();
				handleMessageLoggedIn(netMessage);
			}

			ping.Update();
			checkDisconnectWhileLoggedIn();
		}

		/// <summary>
		/// Standalone mode has no connection, so no per-frame network work happens.
		/// </summary>
		private void updateStandAlone()
		{
		}
	}
}

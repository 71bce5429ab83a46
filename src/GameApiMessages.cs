/*
 * Defines the message classes for the hello exchange, guest account creation and registration,
 * OAuth and email linking, login, game settings, player data, profiles and match history. Each
 * class derives from NetMessage and passes a fixed EMessage kind to the base constructor, so the
 * kind is set no matter which constructor runs. Most public constructors also take a ulong token
 * and hand it to the base. Those that chain through this() take no token, and the two game
 * settings messages assign Token themselves. Several pairs of classes share one EMessage kind,
 * such as Hello, CreateGuestAccount, LinkOAuthProviderBrowser, GetPlayerData, GetPlayerProfile and
 * GetMatchHistory.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg {
    /************************************************************
	 * ClientHelloMessage
	 ***********************************************************/
    [Readable(MaxLen=80)]
    public class ClientHelloMessage : NetMessage {
        public string ClientVersion;

        /// <summary>
        /// The private parameterless constructor sets only the Hello kind; no token is passed and
        /// ClientVersion stays null.
        /// </summary>
        private ClientHelloMessage() : base(EMessage.Hello) { }
        public ClientHelloMessage(ulong token, string clientVersion)
                : base(EMessage.Hello, token) { ClientVersion = clientVersion; }
    }

    /************************************************************
	 * GreetingsMessage
	 ***********************************************************/
    [Readable(MaxLen=150)]
    public class GreetingsMessage : NetMessage {
        public string Name;
        public string Version;
        public TitleTextPair ServerAnnouncement;
        /// <summary>
        /// The field name marks this as UTC, but the constructor stores whatever DateTime it is
        /// given without converting its Kind.
        /// </summary>
        public DateTime ServerTimeUtc;

        /// <summary>
        /// Uses the same EMessage.Hello kind as ClientHelloMessage, so the kind alone does not tell
        /// these two classes apart.
        /// </summary>
        private GreetingsMessage() : base(EMessage.Hello) { }
        public GreetingsMessage(ulong token, string name, string version, TitleTextPair serverAnnouncement, DateTime serverTimeUtc)
                : base(EMessage.Hello, token) {
			Name = name; Version = version; ServerAnnouncement = serverAnnouncement; ServerTimeUtc =serverTimeUtc;
        }
    }

    /************************************************************
     * Account Creation
	 ***********************************************************/
    public class AttributionData {
        /// <summary>
        /// Plain data holder with no constructor logic. It travels inside
        /// CreateGuestAccountMessage_ClFe, and any of its fields may be left unset.
        /// </summary>
        public string Referrer;
        public string AdvertiserId;
        /// <summary>
        /// Nullable, so a value that was never reported stays null instead of reading as false.
        /// </summary>
        public bool? DeviceTrackingLimited;
    }
    [Readable(MaxLen=1024)]
    public class CreateGuestAccountMessage_ClFe : NetMessage {
        /// <summary>
        /// May be null: the private constructor leaves it unset, and the public one stores whatever
        /// reference it is passed.
        /// </summary>
        public AttributionData AttributionData;
        private CreateGuestAccountMessage_ClFe() : base(EMessage.CreateGuestAccount) { }
        public CreateGuestAccountMessage_ClFe(ulong token, AttributionData attributionData)
                : base(EMessage.CreateGuestAccount, token) { AttributionData = attributionData; }
    }
    public class CreateGuestAccountResponseMessage_FeCl : NetMessage {
        public DBID AccountId;
        [PasswordField] public string Password;
        
        private CreateGuestAccountResponseMessage_FeCl() : base(EMessage.CreateGuestAccount) { }
        /// <summary>
        /// Uses the same CreateGuestAccount kind as CreateGuestAccountMessage_ClFe, and carries the
        /// new account id and its password.
        /// </summary>
        public CreateGuestAccountResponseMessage_FeCl(ulong token, DBID accountId, string password)
                : base(EMessage.CreateGuestAccount, token) { AccountId = accountId; Password = password; }
    }
    public class GuestAccountRegisterPendingMessage : NetMessage {
        public DBID AccountId;
        public string PendingEmail;
        public string PlayerName;
        /// <summary>
        /// Carries a hash value exactly as given; the class itself does no hashing.
        /// </summary>
        [PasswordField] public string PasswordHash;

        private GuestAccountRegisterPendingMessage() : base(EMessage.GuestAccountRegisterPending) { }
        /// <summary>
        /// Chains through this(), so the kind comes from the private constructor and no token is
        /// passed to the base.
        /// </summary>
        public GuestAccountRegisterPendingMessage(DBID accountId, string pendingEmail, string playerName, string passwordHash) : this() {
            AccountId = accountId; PendingEmail = pendingEmail; PlayerName = playerName; PasswordHash = passwordHash;
        }
    }
    public class GuestAccountRegisteredMessage : NetMessage {
        public DBID AccountId;
        public string VerifiedEmail;

        private GuestAccountRegisteredMessage() : base(EMessage.GuestAccountRegistered) { }
        /// <summary>
        /// Same pattern as above: the kind is set by the private constructor and no token is taken.
        /// </summary>
        public GuestAccountRegisteredMessage(DBID accountId, string verifiedEmail) : this() { AccountId = accountId; VerifiedEmail = verifiedEmail; }
    }

    /************************************************************
     * OAuth
	 ***********************************************************/
    [Readable(MaxLen = 5000)]
    public class LinkOAuthProvider_ClFe : NetMessage {
        public OAuthProvider OAuthProvider;
        public string OAuthCode;
        private LinkOAuthProvider_ClFe() : base(EMessage.LinkOAuthProvider) { }
        /// <summary>
        /// Stores the provider and code unchecked. The 5000 MaxLen on this class is among the
        /// largest in this file.
        /// </summary>
        public LinkOAuthProvider_ClFe(ulong token, OAuthProvider oauthProvider, string oauthCode)
                : base(EMessage.LinkOAuthProvider, token) { OAuthProvider = oauthProvider; OAuthCode = oauthCode; }
    }
    [Readable(MaxLen=500)]
    public class LinkOAuthProviderBrowser_ClFe : NetMessage {
        /// <summary>
        /// Carries no payload beyond the kind and the token.
        /// </summary>
        private LinkOAuthProviderBrowser_ClFe() : base(EMessage.LinkOAuthProviderBrowser) { }
        public LinkOAuthProviderBrowser_ClFe(ulong token) : base(EMessage.LinkOAuthProviderBrowser, token) { }
    }
    [Readable(MaxLen=500)]
    public class LinkRegisterRhinoAccount_ClFe : NetMessage {
        public string Email;
        [PasswordField]
        public string Password;
        private LinkRegisterRhinoAccount_ClFe() : base(EMessage.LinkRegisterRhinoAccount) { }
        /// <summary>
        /// Stores the email and password as given, without checking either value.
        /// </summary>
        public LinkRegisterRhinoAccount_ClFe(ulong token, string email, string password) : base(EMessage.LinkRegisterRhinoAccount, token) {
            Email = email;
            Password = password;
        }
    }

    [Readable(MaxLen = 5000)]
    public class LinkOAuthProviderBrowserResponse_FeCl : NetMessage {
        public string LinkCode;
        /// <summary>
        /// Shares the LinkOAuthProviderBrowser kind with LinkOAuthProviderBrowser_ClFe and adds the
        /// LinkCode string.
        /// </summary>
        private LinkOAuthProviderBrowserResponse_FeCl() : base(EMessage.LinkOAuthProviderBrowser) { }
        public LinkOAuthProviderBrowserResponse_FeCl(ulong token, string linkCode)
                : base(EMessage.LinkOAuthProviderBrowser, token) { LinkCode = linkCode; }
    }
    [Readable(MaxLen = 5000)]
    public class LinkOAuthProviderBrowserLinked_FeCl : NetMessage {
        public DBID AccountId;
        public OAuthProvider OAuthProvider;
        public string LinkCode;
        /// <summary>
        /// Has its own LinkOAuthProviderBrowserLinked kind and, through this(), takes no token. Its
        /// LinkCode is a separate field from the one in LinkOAuthProviderBrowserResponse_FeCl.
        /// </summary>
        private LinkOAuthProviderBrowserLinked_FeCl() : base(EMessage.LinkOAuthProviderBrowserLinked) { }
        public LinkOAuthProviderBrowserLinked_FeCl(DBID accountId, OAuthProvider oauthProvider, string linkCode) : this() { AccountId = accountId; OAuthProvider = oauthProvider; LinkCode = linkCode; }
    }
    [Readable(MaxLen=500)]
    public class UnlinkOAuthProvider_FeCl : NetMessage {
        public DBID AccountId;
        public OAuthProvider OAuthProvider;
        private UnlinkOAuthProvider_FeCl() : base(EMessage.UnlinkOAuthProvider) { }
        public UnlinkOAuthProvider_FeCl(DBID accountId, OAuthProvider oauthProvider) : this() { AccountId = accountId; OAuthProvider = oauthProvider; }
    }

    /************************************************************
	 * Login
	 ***********************************************************/
    [Readable(MaxLen=1000)]
    public class ChangeEmailMessage_ClFe : NetMessage {
        public string Email;
        public string Locale;
        private ChangeEmailMessage_ClFe() : base(EMessage.ChangeEmail) { }
        /// <summary>
        /// The locale travels with the new email address in the same message.
        /// </summary>
        public ChangeEmailMessage_ClFe(ulong token, string email, string locale)
                                : base(EMessage.ChangeEmail, token) { Email = email; Locale = locale; }
    }
    [Readable(MaxLen=1000)]
    public class LoginAsGuestMessage_ClFe : NetMessage {
        public DBID AccountId;
        [PasswordField]
        public string Password;
        public string GameBuildPlatform;
        private LoginAsGuestMessage_ClFe() : base(EMessage.LoginAsGuest) { }
        /// <summary>
        /// Sends the account id and password together with the GameBuildPlatform string.
        /// </summary>
        public LoginAsGuestMessage_ClFe(ulong token, DBID accountId, string password, string gameBuildPlatform)
                : base(EMessage.LoginAsGuest, token) { AccountId = accountId; Password = password; GameBuildPlatform = gameBuildPlatform; }
    }

    [Readable(MaxLen=80)]
    public class EmailValidation_ClFe : NetMessage {
        public string Locale;
        private EmailValidation_ClFe() : base(EMessage.EmailValidation) { }
        public EmailValidation_ClFe(ulong token, string locale) : base(EMessage.EmailValidation, token) { Locale = locale; }
    }

    public class ClosedBetaAccessRequiredMessage_FeCl : NetMessage {
        /// <summary>
        /// The only class here with a public parameterless constructor; it carries neither a token
        /// nor a payload.
        /// </summary>
        public ClosedBetaAccessRequiredMessage_FeCl() : base(EMessage.ClosedBetaAccessRequired) { }
    }

    /************************************************************
     * GameSettings
	 ***********************************************************/
    [Readable(MaxLen=5000)]
    public class GameSettingsMessage : NetMessage {
        public GameSettings GameSettings;

        private GameSettingsMessage() : base(EMessage.GameSettings) { }
        /// <summary>
        /// Token is assigned directly after this() runs instead of going through the base
        /// constructor, and GameSettings stays null.
        /// </summary>
        public GameSettingsMessage(ulong token) : this() { Token = token; }
        public GameSettingsMessage(ulong token, GameSettings gameSettings) : this() {
            Token = token;
            GameSettings = gameSettings;
        }
    }

    [Readable(MaxLen=5000)]
    public class GameSettingsChangedMessage : NetMessage {
        public List<Util.SettingChanged> SettingChanged;

        private GameSettingsChangedMessage() : base(EMessage.GameSettingsChanged) { }
        public GameSettingsChangedMessage(ulong token) : this() { Token = token; }
        /// <summary>
        /// The list reference is stored, not copied, so later changes made by the caller show up in
        /// the message. The token-only constructor above leaves it null.
        /// </summary>
        public GameSettingsChangedMessage(ulong token, List<Util.SettingChanged> settingChanged) : this() {
            Token = token;
            SettingChanged = settingChanged;
        }
    }
    /************************************************************
     * PlayerData
     ***********************************************************/
    [Readable(MaxLen=50)]
    public class GetPlayerDataMessage : NetMessage {
        private GetPlayerDataMessage() : base(EMessage.GetPlayerData) { }
        public GetPlayerDataMessage(ulong token) : base(EMessage.GetPlayerData, token) { }
    }
    public class PlayerDataMessage : NetMessage {
        public PlayerData Data;
        /// <summary>
        /// Uses the same GetPlayerData kind as GetPlayerDataMessage, which carries no payload.
        /// </summary>
        private PlayerDataMessage() : base(EMessage.GetPlayerData) { }
        public PlayerDataMessage(ulong token, PlayerData data) : base(EMessage.GetPlayerData, token) { Data = data; }
    }

    [Readable(MaxLen=80)]
    public class GetPlayerProfile_ClFe : NetMessage {
        public DBID Account;
        private GetPlayerProfile_ClFe() : base(EMessage.GetPlayerProfile) { }
        public GetPlayerProfile_ClFe(ulong token, DBID accountId) : base(EMessage.GetPlayerProfile, token) { Account = accountId; }
    }
    public class GetPlayerProfile_FeCl : NetMessage {
        public PlayerProfileData Data;
        private GetPlayerProfile_FeCl() : base(EMessage.GetPlayerProfile) { }
        public GetPlayerProfile_FeCl(ulong token, PlayerProfileData profile) : base(EMessage.GetPlayerProfile, token) {
            Data = profile;
        }
    }

    [Readable(MaxLen=80)]
    public class GetMatchHistoryMessage_ClFe : NetMessage {
        public DBID Account;
        private GetMatchHistoryMessage_ClFe() : base(EMessage.GetMatchHistory) { }
        /// <summary>
        /// Takes no token, unlike GetMatchHistoryMessage_FeCl, and stores the requested account in
        /// Account.
        /// </summary>
        public GetMatchHistoryMessage_ClFe(DBID accountId) : this() { Account = accountId; }
    }
    public class GetMatchHistoryMessage_FeCl : NetMessage {
        public DBID Account;
        public MatchHistory MatchHistory;
        private GetMatchHistoryMessage_FeCl() : base(EMessage.GetMatchHistory) { }
        /// <summary>
        /// Echoes the account id alongside its match history.
        /// </summary>
        public GetMatchHistoryMessage_FeCl(ulong token, DBID accountId, MatchHistory matchHistory) : base(EMessage.GetMatchHistory, token) {
            Account = accountId;
            MatchHistory = matchHistory;
        }
    }
}

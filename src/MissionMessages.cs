/*
 * Defines the network messages for daily missions, achievements, level-up and Maat rewards,
 * push-notification registration, account settings, social actions and tourney-organizer games.
 * Each class derives from NetMessage, fixes its EMessage kind in every constructor and exposes its
 * payload as public fields. Several request and reply pairs share one EMessage value
 * (DailyMissionClaim, LevelUpRewardClaim, MaatRewardClaim, SocialAction, SocialFindPlayer,
 * LoginNotification), so only the class type separates them. Constructors that take a token hand
 * it to the NetMessage base constructor. Those that chain this() pass none, except
 * ResetSaveStateMessage, which assigns Token afterwards.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class DailyMissionsReset_FeCl : NetMessage
	{
		/// <summary>
		/// Stored by reference as passed; the constructor neither copies nor null-checks the
		/// collection.
		/// </summary>
		public SDailyMissionStateCollection		DailyMissionStateCollection;
		
		/// <summary>
		/// The parameterless constructors in this file set only the message kind and leave every
		/// payload field at its default. The public constructors fill the fields.
		/// </summary>
		private DailyMissionsReset_FeCl() : base( EMessage.DailyMissionReset ) {}
		public DailyMissionsReset_FeCl( ulong token, SDailyMissionStateCollection dailyMissionStateCollection ) : base( EMessage.DailyMissionReset, token )
		{
			DailyMissionStateCollection	= dailyMissionStateCollection;
		}
	}

	public class DailyMissionProgressUpdate_FeCl : NetMessage
	{
		public GUID				DailyMissionGuid;
		public long				Progress;
		public bool				IsComplete;

		private DailyMissionProgressUpdate_FeCl() : base( EMessage.DailyMissionProgressUpdate ) {}
		/// <summary>
		/// Chains this() instead of passing a token, so this update carries no token, unlike the
		/// reset message above.
		/// </summary>
		public DailyMissionProgressUpdate_FeCl( GUID dailyMissionGuid, long progress, bool isComplete ) : this()
		{
			DailyMissionGuid	= dailyMissionGuid;
			Progress			= progress;
			IsComplete			= isComplete;
		}
	}

	[Readable( MaxLen = 50 )]
	public class ResetSaveStateMessage : NetMessage
	{
		public MatchType		MatchType;
		private ResetSaveStateMessage() : base( EMessage.ResetSaveState ) {}
		/// <summary>
		/// this() sets only the kind, so the token is written to Token directly after chaining
		/// rather than through the base constructor.
		/// </summary>
		public ResetSaveStateMessage( ulong token, MatchType matchType ) : this()
		{
			this.Token		= token;
			this.MatchType	= matchType;
		}
	}

	[Readable( MaxLen = 50 )]
	public class DailyMissionGenerateNext_ClFe : NetMessage
	{
		/// <summary>
		/// Has no payload and takes no token, so the message kind alone makes up the request. The
		/// constructor is public, unlike most parameterless ones here.
		/// </summary>
		public DailyMissionGenerateNext_ClFe() : base( EMessage.DailyMissionGenerateNext ) {}
	}

	[Readable( MaxLen = 80 )]
	public class DailyMissionClaim_ClFe : NetMessage
	{
		public GUID				DailyMissionGuid;

		private DailyMissionClaim_ClFe() : base( EMessage.DailyMissionClaim ) {}
		public DailyMissionClaim_ClFe( ulong token, GUID dailyMissionGuid ) : base( EMessage.DailyMissionClaim, token )
		{
			DailyMissionGuid	= dailyMissionGuid;
		}
	}

	public class DailyMissionClaimResponse_FeCl : NetMessage
	{
		public GUID				Guid;
		public Rewards			Rewards;

		/// <summary>
		/// Shares EMessage.DailyMissionClaim with DailyMissionClaim_ClFe; the reply adds the
		/// Rewards granted alongside the mission GUID.
		/// </summary>
		private DailyMissionClaimResponse_FeCl() : base( EMessage.DailyMissionClaim ) {}
		public DailyMissionClaimResponse_FeCl( ulong token, GUID guid, Rewards rewards ) : base( EMessage.DailyMissionClaim, token )
		{
			Guid	= guid;
			this.Rewards	= rewards;
		}
	}

	public class AchievementProgressUpdate_FeCl : NetMessage
	{
		public	GUID				AchievementGuid;
		public	long				Progress;
		public	int					Level;
		public  int					Reward;

		private AchievementProgressUpdate_FeCl() : base( EMessage.AchievementProgressUpdate ) {}
		/// <summary>
		/// Parameter names differ from the fields they fill: levelCompleted goes to Level and
		/// rewardClaimed goes to Reward.
		/// </summary>
		public AchievementProgressUpdate_FeCl( GUID achievementGuid, long progress, int levelCompleted, int rewardClaimed ) : this()
		{
			AchievementGuid	= achievementGuid;
			Progress		= progress;
			Level			= levelCompleted;
			Reward			= rewardClaimed;
		}
	}

	[Readable( MaxLen = 80 )]
	public class AchievementRewardClaim_ClFl : NetMessage
	{
		public	GUID				AchievementGuid;

		private AchievementRewardClaim_ClFl() : base( EMessage.AchievementRewardClaim ) {}
		public AchievementRewardClaim_ClFl( ulong token, GUID achievementGuid ) : base( EMessage.AchievementRewardClaim, token )
		{
			AchievementGuid	= achievementGuid;
		}
	}

	[Readable( MaxLen = 80 )]
	public class LevelUpRewardClaim_ClFe : NetMessage
	{
		public	int					Level;

		private LevelUpRewardClaim_ClFe() : base( EMessage.LevelUpRewardClaim ) {}
		public LevelUpRewardClaim_ClFe(ulong token, int level) : base( EMessage.LevelUpRewardClaim, token )
		{
			Level	= level;
		}
	}

	public class LevelUpRewardClaim_FeCl : NetMessage
	{
		public int				Level;
		public Rewards			Rewards;

		private LevelUpRewardClaim_FeCl() : base( EMessage.LevelUpRewardClaim ) {}
		/// <summary>
		/// Echoes the requested level together with the Rewards, under the same kind as
		/// LevelUpRewardClaim_ClFe.
		/// </summary>
		public LevelUpRewardClaim_FeCl( ulong token, int level, Rewards rewards ) : base( EMessage.LevelUpRewardClaim, token )
		{
			Level	= level;
			this.Rewards = rewards;
		}
	}

	[Readable( MaxLen = 80 )]
	public class MaatRewardClaim_ClFe : NetMessage
	{
		public	int					Index;

		private MaatRewardClaim_ClFe() : base( EMessage.MaatRewardClaim ) {}
		/// <summary>
		/// Index is stored as given, with no range check in this constructor.
		/// </summary>
		public MaatRewardClaim_ClFe( ulong token, int index ) : base( EMessage.MaatRewardClaim, token )
		{
			Index	= index;
		}
	}

	public class MaatRewardClaim_FeCl : NetMessage
	{
		public int				Index;
		public Rewards			Rewards;

		private MaatRewardClaim_FeCl() : base( EMessage.MaatRewardClaim ) {}
		/// <summary>
		/// Shares EMessage.MaatRewardClaim with the request and returns the same Index together
		/// with the Rewards.
		/// </summary>
		public MaatRewardClaim_FeCl( ulong token, int index, Rewards rewards ) : base( EMessage.MaatRewardClaim, token )
		{
			Index	= index;
			this.Rewards = rewards;
		}
	}

	/// <summary>
	/// MaxLen 1600 is the largest limit in this file, applied to the message that carries the
	/// messaging token string.
	/// </summary>
	[Readable( MaxLen = 1600 )]
	public class FirebaseMessagingTokenMessage_ClFe : NetMessage
	{
		public string			FirebaseToken;

		/// <summary>
		/// Public, so the message can be built empty and have FirebaseToken set later.
		/// </summary>
		public FirebaseMessagingTokenMessage_ClFe() : base( EMessage.FirebaseMessagingToken ) {}
		public FirebaseMessagingTokenMessage_ClFe( string firebaseMessagingToken ) : this()
		{
			FirebaseToken	= firebaseMessagingToken;
		}
	}

	public class NotificationBroadcastMessage : NetMessage
	{
		public bool				Localize;
		public string			Message;
		
		private NotificationBroadcastMessage() : base( EMessage.NotificationBroadcast ) {}
		/// <summary>
		/// Stores Localize and Message exactly as passed; nothing here transforms the text.
		/// </summary>
		public NotificationBroadcastMessage( bool localize, string message ) : this()
		{
			Localize	= localize;
			Message		= message;
		}
	}

	/// <summary>
	/// Split into a non-generic base and a generic subclass. The base records which Property
	/// changed and fixes the kind, and PropertyChange_FeCl&lt;T&gt; adds the typed Value. Both base
	/// constructors are protected, so outside code can build only the generic form.
	/// </summary>
	public class PropertyChange_FeCl : NetMessage
	{
		public Property			Property;

		protected PropertyChange_FeCl() : base( EMessage.PropertyChange ) {}
		protected PropertyChange_FeCl( Property property ) : this() { this.Property	= property; }
	}

	public class PropertyChange_FeCl<T> : PropertyChange_FeCl
	{
		public T				Value;

		/// <summary>
		/// Implicitly chains the protected parameterless base constructor, so even an empty
		/// instance still carries EMessage.PropertyChange.
		/// </summary>
		private PropertyChange_FeCl() {}
		public PropertyChange_FeCl( Property property, T value ) : base( property ) { Value	= value; }
	}

	public class LoginNotificationMessage_FeCl : NetMessage
	{
		public GUID				LoginNotificationDataGuid;

		private LoginNotificationMessage_FeCl() : base( EMessage.LoginNotification ) {}
		public LoginNotificationMessage_FeCl( GUID loginNotificationDataGuid ) : this()
		{
			LoginNotificationDataGuid	= loginNotificationDataGuid;
		}
	}

	[Readable( MaxLen = 250 )]
	public class LoginNotificationAcknowledged_ClFe : NetMessage
	{
		public GUID				LoginNotificationDataGuid;

		/// <summary>
		/// Uses the same EMessage.LoginNotification kind as LoginNotificationMessage_FeCl and
		/// carries a GUID field of the same name.
		/// </summary>
		private LoginNotificationAcknowledged_ClFe() : base( EMessage.LoginNotification ) {}
		public LoginNotificationAcknowledged_ClFe( GUID loginNotificationDataGuid ) : this()
		{
			LoginNotificationDataGuid	= loginNotificationDataGuid;
		}
	}

	[Readable( MaxLen = 80 )]
	public class SetIsSignedUpForMobileNotifications_ClFe : NetMessage
	{
		public bool				IsEnabled;

		private SetIsSignedUpForMobileNotifications_ClFe() : base( EMessage.SetIsSignedUpForMobileNotifications ) {}
		/// <summary>
		/// Passes the token to the base, unlike the locale and time-zone messages below.
		/// </summary>
		public SetIsSignedUpForMobileNotifications_ClFe( ulong token, bool isEnabled ) : base( EMessage.SetIsSignedUpForMobileNotifications, token )
		{
			IsEnabled			= isEnabled;
		}
	}

	[Readable( MaxLen = 250 )]
	public class SetLocale_ClFe : NetMessage
	{
		public string			Locale;

		private SetLocale_ClFe () : base( EMessage.SetLocale ) {}
		/// <summary>
		/// Differs from the private constructor only by filling Locale; no token is passed.
		/// </summary>
		public SetLocale_ClFe ( string locale ) : base( EMessage.SetLocale )
		{
			Locale = locale;
		}
	}

	
	[Readable( MaxLen = 100 )]
	public class SetTimeZone_ClFe : NetMessage
	{
		public long UtcOffsetMs;
		
		private SetTimeZone_ClFe() : base( EMessage.SetTimeZone ) {}
		
		/// <summary>
		/// The offset is a signed long, so offsets behind UTC fit as negative values. No conversion
		/// or range check happens here.
		/// </summary>
		public SetTimeZone_ClFe( long utcOffsetMs ) : base( EMessage.SetTimeZone )
		{
			UtcOffsetMs = utcOffsetMs;
		}
	}

	public class ClientSocial_FeCl : NetMessage
	{
		public DBID				AccountId;
		public ClientSocial		Social;

		/// <summary>
		/// Sent under EMessage.SocialAdd and carries the account id together with its ClientSocial
		/// record.
		/// </summary>
		private ClientSocial_FeCl() : base( EMessage.SocialAdd ) {}
		public ClientSocial_FeCl( DBID accountId, ClientSocial social ) : this()
		{
			AccountId	= accountId;
			Social		= social;
		}
	}

	[Readable( MaxLen = 150 )]
	public class SocialAction_ClFe : NetMessage
	{
		public DBID				AccountId;
		public SocialAction		Action;
		public DBID				GameId;

		private SocialAction_ClFe() : base( EMessage.SocialAction ) {}
		/// <summary>
		/// With no game involved, GameId is set explicitly to DBID.Invalid. The four-argument
		/// overload below sets it from the caller instead.
		/// </summary>
		public SocialAction_ClFe( ulong token, DBID accountId, SocialAction action ) : base( EMessage.SocialAction, token )
		{
			AccountId	= accountId;
			Action		= action;
			GameId		= DBID.Invalid;
		}
		public SocialAction_ClFe( ulong token, DBID accountId, SocialAction action, DBID gameId ) : base( EMessage.SocialAction, token )
		{
			AccountId	= accountId;
			Action		= action;
			GameId		= gameId;
		}
	}

	public class SocialAction_FeCl : NetMessage
	{
		public SocialAction			Action;
		public ClientSocialRelation	Other;
		public DBID					GameId;
		public string				Error;

		protected SocialAction_FeCl() : base( EMessage.SocialAction ) {}
		/// <summary>
		/// error defaults to null. This overload stores DBID.Invalid for GameId, in the same way as
		/// the three-argument SocialAction_ClFe constructor.
		/// </summary>
		public SocialAction_FeCl( ulong token, SocialAction action, ClientSocialRelation other
									, string error = null ) : base( EMessage.SocialAction, token )
		{
			Action		= action;
			Other		= other;
			GameId		= DBID.Invalid;
			Error		= error;
		}
		public SocialAction_FeCl( ulong token, SocialAction action, ClientSocialRelation other
									, DBID gameId, string error = null ) : base( EMessage.SocialAction, token )
		{
			Action		= action;
			Other		= other;
			GameId		= gameId;
			Error		= error;
		}
	}

	public class SocialActionChallenge_FeCl : SocialAction_FeCl
	{
		public DBID DeckId;
		
		/// <summary>
		/// Implicitly chains the protected SocialAction_FeCl constructor, so the kind stays
		/// EMessage.SocialAction.
		/// </summary>
		protected SocialActionChallenge_FeCl() {}
		
		/// <summary>
		/// Reuses the base five-argument constructor for the shared fields and adds only DeckId.
		/// </summary>
		public SocialActionChallenge_FeCl( ulong token, SocialAction action, ClientSocialRelation other
			, DBID gameId, DBID deckId, string error = null ) : base(token, action, other, gameId, error)
		{
			DeckId = deckId;
		}
	}

	public class SocialActionAcceptChallenge_FeCl : SocialAction_FeCl
	{
		public DBID DeckId;

		/// <summary>
		/// As in SocialActionChallenge_FeCl, the kind comes from the SocialAction_FeCl base, so
		/// both subclasses travel as SocialAction.
		/// </summary>
		protected SocialActionAcceptChallenge_FeCl() {}

		public SocialActionAcceptChallenge_FeCl(ulong token, SocialAction action, ClientSocialRelation other
			, DBID gameId, DBID deckId, string error = null) : base(token, action, other, gameId, error)
		{
			DeckId = deckId;
		}
	}

	public class SocialChallengeStateUpdate_FeCl : NetMessage
	{
		public DBID					ChallengerId;
		public DBID					GameId;
		public ClientChallengeState	ChallengeState;

		protected SocialChallengeStateUpdate_FeCl() : base( EMessage.SocialChallengeUpdate ) {}

		/// <summary>
		/// Sent under EMessage.SocialChallengeUpdate with no token, because the base is called with
		/// the kind alone.
		/// </summary>
		public SocialChallengeStateUpdate_FeCl(DBID challengerId, DBID gameId, ClientChallengeState challengeState) : base(EMessage.SocialChallengeUpdate)
		{
			ChallengerId	= challengerId;
			GameId			= gameId;
			ChallengeState	= challengeState;
		}
	}

	public class SocialNotify_FeCl : NetMessage
	{
		public	SocialNotify			Type;
		[OmitIfDefault]
		public	ClientSocialRelation	Other;
		[OmitIfDefault]
		public	System.DateTime			Time;

		protected SocialNotify_FeCl() : base( EMessage.SocialNotify ) {}
		public SocialNotify_FeCl( SocialNotify type, ClientSocialRelation other ) : base( EMessage.SocialNotify )
		{
			Type	= type;
			Other	= other;
			// Time is stamped with the current UTC time at construction. Other and Time stay at
			// their defaults only when the protected constructor is used.
			Time	= System.DateTime.UtcNow;
		}
	}

	[Readable( MaxLen = 150 )]
	public class SocialFindPlayer_ClFe : NetMessage
	{
		public string			SearchText;
		/// <summary>
		/// Being uint, MaxResults cannot be negative; no upper bound is applied here.
		/// </summary>
		public uint				MaxResults;
		public bool				OnlineOnly;

		private SocialFindPlayer_ClFe() : base( EMessage.SocialFindPlayer ) {}
		public SocialFindPlayer_ClFe( ulong token, string searchText, uint maxResults, bool onlineOnly ) : base( EMessage.SocialFindPlayer, token )
		{
			SearchText	= searchText;
			MaxResults	= maxResults;
			OnlineOnly	= onlineOnly;
		}
	}

	public class SocialFindPlayerResults_FeCl : NetMessage
	{
		public List<NameIdPair>	Results;

		private SocialFindPlayerResults_FeCl() : base( EMessage.SocialFindPlayer ) {}
		public SocialFindPlayerResults_FeCl( ulong token, IEnumerable<NameIdPair> results ) : base( EMessage.SocialFindPlayer, token )
		{
			// Copies the sequence into a new list, so later changes to the caller's collection do
			// not reach the message. A null sequence makes the List constructor throw
			// ArgumentNullException.
			Results		= new List<NameIdPair>( results );
		}
	}

	[Readable( MaxLen = 500 )]
	public class TourneyOrganizerChallenge_ClFe : NetMessage
	{
		public MatchType		MatchType;
		public List<NameIdPair>	Players;
		public DBID				TourneyCommentator;
		public bool				RevealHand;

		private TourneyOrganizerChallenge_ClFe() : base( EMessage.TourneyOrganizerChallenge ) {}
		public TourneyOrganizerChallenge_ClFe( ulong token, MatchType matchType, IEnumerable<NameIdPair> players, DBID tourneyCommentator, bool revealHand ) : base( EMessage.TourneyOrganizerChallenge, token )
		{
			this.MatchType		= matchType;
			// Copies players into a new list in the same way as SocialFindPlayerResults_FeCl.
			Players				= new List<NameIdPair>( players );
			TourneyCommentator	= tourneyCommentator;
			RevealHand			= revealHand;
		}
	}

	public class TourneyOrganizerGameUpdate_FeCl : NetMessage
	{
		public MatchType					MatchType;
		public DBID							MatchGroupId;
		public List<NameIdPair>				Players;
		public TourneyOrganizerGameUpdate	UpdateType;
		public DBID							GameId;
		public GameResult					GameResult;

		private TourneyOrganizerGameUpdate_FeCl() : base( EMessage.TourneyOrganizerGameUpdate ) {}
		public TourneyOrganizerGameUpdate_FeCl( ulong token, MatchType matchType, DBID matchGroupId, List<NameIdPair> players
												, TourneyOrganizerGameUpdate updateType, DBID gameId, GameResult gameResult ) : base( EMessage.TourneyOrganizerGameUpdate, token )
		{
			this.MatchType	= matchType;
			MatchGroupId	= matchGroupId;
			// Stores the caller's list by reference, unlike the challenge message, so changes made
			// to that list after construction show up in this message.
			Players			= players;
			UpdateType		= updateType;
			GameId			= gameId;
			this.GameResult	= gameResult;
		}
	}
}

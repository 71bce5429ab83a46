/*
 * Holds a tournament's persisted record and the per-player tournament bookkeeping. Tournament
 * keeps its status in a bit set that it reads and writes only through getFlag and setFlag, and it
 * takes dates and style from its setup. It round-trips through JSON: WriteToJson writes a shallow
 * copy of seven persisted fields, and ReadFromJson parses one and passes the owner, participant
 * and invitee digests through a PlayerDigestManager, dropping invalid entries. CanSignup combines
 * the flag, date, participant and invite checks, using CountOpenParticipants to enforce the
 * open-slot limit. FeeEscrow, PlayerTourneyState and CurTourneyState hold a player's escrowed
 * fees, owned and entered tournaments, and per-tournament status bits.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    [Serializable]
    public class Tournament : ISequencedPersistenceData
    {
        /// <summary>
        /// The values are bits that combine, so one stored value can be Finished | StartWarning =
        /// 10.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            Pending = 1,
            Finished = 2,
            RegistrationWarning = 4,
            StartWarning = 8,
            Canceled = 16,
        }

        public long PersistenceSequenceNumber;
        public DBID Dbid;
        public Flags flags;
        public PlayerDigest Owner;
        public TournamentSetup Setup;
        public Dictionary<DBID, Participant> Participants;
        public Dictionary<DBID, PlayerDigest> Invites;

        /// <summary>
        /// frontEnd, login and logout are NonSerialized, so they are left out of serialization and
        /// come back at their defaults.
        /// </summary>
        public class Participant
        {
            public PlayerDigest digest;
            [NonSerialized] public IID frontEnd;
            [NonSerialized] public long login;
            [NonSerialized] public long logout;
            public Deck deck;

            /// <summary>
            /// Leaves digest and deck null.
            /// </summary>
            private Participant()
            {
            }

            public Participant(PlayerDigest digest)
            {
                this.digest = digest;
            }
        }

        public class Match
        {
            public DBID dbid;
            public List<DBID> players;
        }

        long ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }

        /// <summary>
        /// State is not copied by WriteToJson, so the written instance carries the default State.
        /// </summary>
        public TournamentState State { get; set; }

        public bool IsValid
        {
            get { return State == TournamentState.Valid; }
        }

        public DateTime Start
        {
            get { return Setup.start; }
        }

        public DateTime Signup
        {
            get { return Setup.Signup; }
        }

        public DateTime Register
        {
            get { return Setup.Register; }
        }

        public bool Finished
        {
            get { return getFlag(Flags.Finished); }
        }

        public bool Canceled
        {
            get { return getFlag(Flags.Canceled); }
        }

        /// <summary>
        /// Computed from the start time alone through TournamentSchedule.
        /// </summary>
        public int Index
        {
            get { return TournamentSchedule.GetIndex(Setup.start); }
        }

        public int Track
        {
            get { return Setup.track; }
        }

        public long InstanceSequenceNumber { get; set; }

        /// <summary>
        /// Only the Constructed style requires registration.
        /// </summary>
        public bool RegistrationRequired
        {
            get { return Setup.style == TournamentSetup.Style.Constructed; }
        }

        public bool RegistrationWarningSent
        {
            get { return getFlag(Flags.RegistrationWarning); }
            set { setFlag(Flags.RegistrationWarning, value); }
        }

        public bool StartWarningSent
        {
            get { return getFlag(Flags.StartWarning); }
            set { setFlag(Flags.StartWarning, value); }
        }

        /// <summary>
        /// Builds a new digest on every read from the current sequence numbers, id, setup and
        /// flags.
        /// </summary>
        public TournamentDigest Digest
        {
            get
            {
                return new TournamentDigest(PersistenceSequenceNumber, InstanceSequenceNumber, Dbid, Setup, flags);
            }
        }

        protected Tournament()
        {
        }

        /// <summary>
        /// Rebuilds a partial tournament from a digest. The setup gets only the name, picture,
        /// start and register time, and Owner, Participants and Invites stay null.
        /// </summary>
        protected Tournament(TournamentDigest digest)
        {
            Dbid = digest.Dbid;
            PersistenceSequenceNumber = digest.Seq;
            InstanceSequenceNumber = digest.ISeq;
            Setup = new TournamentSetup();
            Setup.name = digest.Name;
            Setup.pic = digest.Pic;
            Setup.start = digest.Start;
            Setup.register = digest.Register;
            flags = digest.Flags;
        }

        private bool getFlag(Flags flag)
        {
            return (flags & flag) != 0;
        }

        /// <summary>
        /// Sets or clears one bit and leaves the others alone. For example, with flags = Pending
        /// (1), setFlag(StartWarning, true) gives 9, and setFlag(Pending, false) then gives 8.
        /// </summary>
        private void setFlag(Flags flag, bool value)
        {
            if (value)
                flags |= flag;
            else
                flags &= ~flag;
        }

        /// <summary>
        /// Counted once per type from the serialized non-backing fields. WriteToJson compares it
        /// with seven, so a field added to the class but not copied into the shallow instance fails
        /// the check.
        /// </summary>
        private static int fieldCount = Extensions.GetFieldCount(typeof(Tournament), Extensions.SerializedNonBacking);

        public string WriteToJson(Json.OptionFlags flags = Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask |
                                                           Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence)
        {
            // The shallow copy shares Setup, Participants and Invites by reference and leaves
            // State and InstanceSequenceNumber at their defaults.
            var shallow = new Tournament
            {
                PersistenceSequenceNumber = PersistenceSequenceNumber,
                Dbid = Dbid,
                flags = this.flags,
                Owner = Owner,
                Setup = Setup,
                Participants = Participants,
                Invites = Invites
            };

            const int expectedFieldCount = 7;
            XDebug.Verify(fieldCount == expectedFieldCount,
                "Field count mismatch when writing to json. Found {0} fields. Expected {1}",
                fieldCount, expectedFieldCount);

            return Json.Write(shallow, flags);
        }

        /// <summary>
        /// Returns null when parsing fails. The owner, participant and invitee digests are replaced
        /// by whatever pdm.AddOrUpdate returns. Invalid participants are removed, and the invite
        /// dictionary is rebuilt from valid invitees only.
        /// </summary>
        public static Tournament ReadFromJson(PlayerDigestManager pdm, string data,
            Json.OptionFlags flags = Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask |
                                     Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence)
        {
            Tournament tourney;
            if (!Json.Parse(data, out tourney, flags))
                return null;

            // A missing or invalid owner fails the check and is kept as parsed, without being
            // passed to pdm.
            if (XDebug.Verify(tourney.Owner != null && tourney.Owner.IsValid))
                tourney.Owner = pdm.AddOrUpdate(tourney.Owner);

            if (tourney.Participants != null)
            {
                // Bad keys are collected first and removed after the loop, because removing from a
                // Dictionary while enumerating it throws InvalidOperationException. The list is
                // created only when a bad entry appears.
                List<DBID> invalidKeys = null;

                foreach (var pair in tourney.Participants)
                    if (!XDebug.Verify(pair.Value != null && pair.Value.digest != null && pair.Value.digest.IsValid))
                        XList.GetAndCreateIfNull(ref invalidKeys).Add(pair.Key);
                    else
                        pair.Value.digest = pdm.AddOrUpdate(pair.Value.digest);

                if (invalidKeys != null)
                    foreach (var id in invalidKeys)
                        tourney.Participants.Remove(id);
            }

            // The new dictionary is keyed by the Dbid of the digest that pdm returns, not by the
            // parsed keys. Invitees that fail either validity check are dropped.
            if (tourney.Invites != null)
            {
                var validInvites = new Dictionary<DBID, PlayerDigest>(tourney.Invites.Count);

                foreach (var invitee in tourney.Invites.Values)
                    if (XDebug.Verify(invitee != null && invitee.IsValid))
                    {
                        var validInvitee = pdm.AddOrUpdate(invitee);
                        // TryAdd keeps the first invitee when two resolve to the same Dbid.
                        if (validInvitee != null && validInvitee.IsValid)
                            validInvites.TryAdd(validInvitee.Dbid, validInvitee);
                    }

                tourney.Invites = validInvites;
            }

            return tourney;
        }

        /// <summary>
        /// Returns null when the player may sign up, otherwise the first reason found. The checks
        /// run in this order: player, setup, canceled, finished, already signed up, deadline, then
        /// slots. The deadline is inclusive, so a time equal to Setup.Signup still passes.
        /// </summary>
        public string CanSignup(PlayerDigest player, DateTime time)
        {
            if (player == null || !player.IsValid)
                return "invalid player";
            if (Setup == null)
                return "null setup";
            if (Canceled)
                return "canceled";
            if (Finished)
                return "finished";
            if (Participants != null && Participants.ContainsKey(player.Dbid))
                return "already signed up";
            if (time > Setup.Signup)
                return "signup expired";

            // Invited players skip the slot limit, and only uninvited participants count against
            // openSlots. Example: with openSlots 2 and participants A, B and invited C, the count
            // is 2, so an uninvited player gets "limit" while an invited one passes. With
            // openSlots 0, every uninvited player gets "invitation only".
            var isInvited = IsInvited(player);
            var openParticipants = CountOpenParticipants();
            if (!isInvited && openParticipants >= Setup.openSlots)
                return Setup.openSlots == 0 ? "invitation only" : "limit";

            return null;
        }

        /// <summary>
        /// player must be non-null; CanSignup checks this before calling.
        /// </summary>
        public bool IsInvited(PlayerDigest player)
        {
            return Invites != null && Invites.ContainsKey(player.Dbid);
        }

        /// <summary>
        /// Counts the participants whose id is not in Invites. With no invite dictionary every
        /// participant counts, and with no participants the result is 0.
        /// </summary>
        public int CountOpenParticipants()
        {
            var openParticipants = 0;

            if (Participants != null)
                if (Invites == null)
                {
                    openParticipants = Participants.Count;
                }
                else
                {
                    foreach (var participant in Participants)
                    {
                        if (!Invites.ContainsKey(participant.Key))
                            ++openParticipants;
                    }
                }

            return openParticipants;
        }
    }


    [Serializable]
    public struct FeeEscrow
    {
        public DBID TourneyId;
        public DateTime Expiry;
        public int Coin;
        public int Mythril;

        /// <summary>
        /// Starts with no fee and with Expiry at DateTime.MinValue.
        /// </summary>
        public FeeEscrow(DBID dbid)
        {
            TourneyId = dbid;
            Expiry = DateTime.MinValue;
            Coin = 0;
            Mythril = 0;
        }

        public bool Zero
        {
            get { return Coin == 0 && Mythril == 0; }
        }

        /// <summary>
        /// Copies only the two fee amounts; TourneyId and Expiry stay unchanged.
        /// </summary>
        public void Get(TournamentSetup.EntryFee entryFee)
        {
            Coin = entryFee.Coin;
            Mythril = entryFee.Mythril;
        }
    }


    [Serializable]
    public class PlayerTourneyState
    {
        public const int MAX_OWNED = 1;
        public const int MAX_ENTERED = 10;
        public HashSet<DBID> Owned;
        public HashSet<DBID> Entered;
        public List<FeeEscrow> FeeEscrow;
        [NonSerialized] public HashSet<DBID> Observed;

        private static int fieldCount = Extensions.GetFieldCount(typeof(PlayerTourneyState), Extensions.SerializedNonBacking);

        /// <summary>
        /// Copies each of the three serialized collections into a new container, so edits to the
        /// clone's sets and list do not reach the original. Null collections stay null, and the
        /// NonSerialized Observed set is not copied.
        /// </summary>
        public PlayerTourneyState Clone()
        {
            var shallow = new PlayerTourneyState();

            if (Owned != null)
                shallow.Owned = new HashSet<DBID>(Owned);
            if (Entered != null)
                shallow.Entered = new HashSet<DBID>(Entered);
            if (FeeEscrow != null)
                shallow.FeeEscrow = new List<FeeEscrow>(FeeEscrow);

            // Fails if a serialized field is added to the class without being copied here.
            const int expectedFieldCount = 3;
            XDebug.Verify(fieldCount == expectedFieldCount, "Field count mismatch when writing to json. Found {0} fields. Expected {1}", fieldCount, expectedFieldCount);
            
            return shallow;
        }
    }


    [Serializable]
    public class CurTourneyState
    {
        [Flags]
        public enum Flags
        {
            None = 0,
            Owner = 1,
            Entered = 2,
            Registered = 4,
            Expired = 8
        }

        /// <summary>
        /// A bit set, so several states can hold at once; Expired and Entered each test a single
        /// bit.
        /// </summary>
        public Flags flags;

        public bool Expired
        {
            get { return (flags & Flags.Expired) != 0; }
        }

        public bool Entered
        {
            get { return (flags & Flags.Entered) != 0; }
        }
    }


    /// <summary>
    /// Carries only the sequence number that ISequencedPersistenceData exposes.
    /// </summary>
    [Serializable]
    public class PlayerTourneyHistory : ISequencedPersistenceData
    {
        public long PersistenceSequenceNumber;
        long ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }
    }
}

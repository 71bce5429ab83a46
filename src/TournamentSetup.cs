/*
 * Describes how one tournament is run: its times as offsets from start, its format and deck rules,
 * its entry fee and its match limits. Clone copies each field into a new instance, and since every
 * field is a value or a string, edits to the copy leave the original unchanged.
 */
using System;

namespace BrisaTec.Ccg
{
	using static BrisaTec.Util.XTime;
	using static Util.Extensions;

	public class TournamentSetup
	{
		private static int fieldCount = GetFieldCount(typeof(TournamentSetup));

		public struct EntryFee
		{
			public int Coin;
			public int Mythril;
			/// <summary>
			/// Each factory sets one currency and leaves the other at zero.
			/// </summary>
			public static EntryFee FromCoin(int coin) { return new EntryFee { Coin = coin }; }
			public static EntryFee FromMythril(int mythril) { return new EntryFee { Mythril = mythril }; }
			public bool Zero { get { return Coin == 0 && Mythril == 0; } }
		}

		[Flags]
		public enum Flags
		{
			TwoV2 = 1,
			OpenList = 2,
		}

		public enum DeckStyle
		{
			Single,
			SingleSideboard,

			Conquest,
			LastStanding,
		}

		public enum Format
		{
			Single,
			Double,
			Swiss,
			SwissTopcut,
			Melee,
			MeleeTopCut
		}

		public enum Style
		{
			Constructed,
			Sealed,
			Draft
		}

		public long seq;
		public int track;
		public string name;
		public string announcement;
		public GUID pic;

		public Flags flags;
		/// <summary>
		/// Setting true ORs in the bit; setting false masks it out and keeps the others, so flags 3
		/// (TwoV2 and OpenList) becomes 2.
		/// </summary>
		public bool TwoV2 { get => (flags & Flags.TwoV2) != 0; set => flags = value ? (flags | Flags.TwoV2) : (Flags)((int)flags & ~(int)Flags.TwoV2); }

		public DateTime start;
		public TimeSpan signup;
		public TimeSpan register;
		public TimeSpan reveal;

		/// <summary>
		/// Computed from start on each read, so changing start moves both times; with start at
		/// 18:00 and register at two hours, Register is 20:00.
		/// </summary>
		public DateTime Signup => start + signup;
		public DateTime Register => start + register;

		public Style style;
		public Format format;
		public DeckStyle deckStyle;

		public EntryFee entryFee;

		public int openSlots;

		public int gamesPerMatch;
		public int gamesPerMatchTopCut;

		public int timePerMatch;
		public int timePerMatchTopCut;

		public TournamentSetup Clone()
		{
			// openSlots is copied too, so a clone keeps the same open slots.
			var clone = new TournamentSetup();
			clone.seq = seq;
			clone.track = track;
			clone.name = name;
			clone.announcement = announcement;
			clone.pic = pic;
			clone.start = start;
			clone.signup = signup;
			clone.register = register;
			clone.reveal = reveal;
			clone.flags = flags;
			clone.style = style;
			clone.format = format;
			clone.deckStyle = deckStyle;
			clone.entryFee = entryFee;
			clone.openSlots = openSlots;
			clone.gamesPerMatch = gamesPerMatch;
			clone.gamesPerMatchTopCut = gamesPerMatchTopCut;
			clone.timePerMatch = timePerMatch;
			clone.timePerMatchTopCut = timePerMatchTopCut;
			return clone;
		}
	}
}

/*
 * Holds the short listing record of one tournament, filled either from a setup or field by field,
 * with fields marked to be omitted when default; the end time is not stored but is always one day
 * after Start.
 */
using System;

namespace BrisaTec.Ccg
{
	using static BrisaTec.Util.XTime;

	[Serializable]
	public struct TournamentDigest
	{
		[OmitIfDefault] public DBID Dbid;
		[OmitIfDefault] public long Seq;
		[OmitIfDefault] public long ISeq;
		[OmitIfDefault] public string Name;
		[OmitIfDefault] public string SubTitle;
		[OmitIfDefault] public GUID Pic;

		[OmitIfDefault] public DateTime Start;
		public DateTime End => Start.AddDays(1);

		[OmitIfDefault] public TimeSpan Register;

		[OmitIfDefault] public Tournament.Flags Flags;

		/// <summary>
		/// Chains to the full constructor with zero sequences, default strings, GUID.Invalid and
		/// default times, so only the id is set.
		/// </summary>
		public TournamentDigest(DBID dbid)
		: this(0, 0, dbid, default(string), default(string), GUID.Invalid, default(DateTime), default(TimeSpan), Tournament.Flags.None) { }

		public TournamentDigest(long seq, long iseq, DBID dbid, TournamentSetup setup, Tournament.Flags flags)
		{
			Seq = seq;
			ISeq = iseq;
			Dbid = dbid;
			Name = setup.name;
			// The setup has no subtitle field, so an empty string is stored rather than null.
			SubTitle = "";
			Pic = setup.pic;
			Start = setup.start;
			Register = setup.register;
			Flags = flags;
		}

		public TournamentDigest(long seq, long iseq, DBID dbid, string name, string subtitle, GUID pic, DateTime start, TimeSpan register, Tournament.Flags flags)
		{
			Seq = seq;
			ISeq = iseq;
			Dbid = dbid;
			Name = name;
			SubTitle = subtitle;
			Pic = pic;
			Start = start;
			Register = register;
			Flags = flags;
		}
	}
}

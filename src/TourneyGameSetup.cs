/*
 * Serializable record of a tourney game's organizer, commentator list and hand-reveal flag.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class TourneyGameSetup
	{
		public DBID TourneyOrganizer; 

		public List<DBID> TourneyCommentators;

		public bool RevealHand;
	}
}

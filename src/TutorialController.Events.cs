/*
 * Declares the kinds of tutorial events and the set of values passed with one, nested privately
 * inside the tutorial controller.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public partial class TutorialController : SceneSingleton<TutorialController> {
		private enum TutorialEvent
		{
			BurnBegin,
			BurnEnd,
			SummonBegin,
			SummonEnd,
			Attack,
			CastSpell,
			Move,
			Ability,
			Zoom,
			Unzoom,
			EndTurn,
		}

		/// <summary>
		/// Any field may be left at its default when an event does not involve it.
		/// </summary>
		private struct TutorialEventParams
		{
			public Player						player;
			public BaseCard						card;
			public Creature						creature;
			public IEnumerable<ISEntity>		targets;
		}
	}
}

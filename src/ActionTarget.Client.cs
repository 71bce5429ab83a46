using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// ActionTarget factories for the client's scene objects; they give the same targets as the
	/// matching game-state entities.
	/// </summary>
	public partial struct ActionTarget
	{
		/// <summary>
		/// The hand position is not known on the client; the game finds the card by iid.
		/// </summary>
		public static ActionTarget BuildCard(BaseCard card)
		{
			if (!XDebug.Verify(card != null))
				return None;
			return new ActionTarget(Type.Card, card.OwnerIndex, -1, -1, card.Iid);
		}

		public static ActionTarget BuildPlayerModifier(PlayerModifier playerModifier)
		{
			if (!XDebug.Verify(playerModifier != null))
				return None;
			return new ActionTarget(Type.PlayerModifier, playerModifier.PlayerIdx, -1, playerModifier.Index, playerModifier.Iid);
		}

		public static ActionTarget BuildBrand(PlayerModifier brand)
		{
			if (!XDebug.Verify(brand != null))
				return None;
			return new ActionTarget(Type.Brand, brand.PlayerIdx, -1, brand.Index, brand.Iid);
		}

		public static ActionTarget BuildRelic(RelicObject relic)
		{
			if (!XDebug.Verify(relic != null))
				return None;
			return new ActionTarget(relic.ActionTargetType, relic.PlayerIdx, -1, -1, relic.Iid);
		}

		public static ActionTarget BuildLibrary(Library library)
		{
			if (!XDebug.Verify(library != null))
				return None;
			return new ActionTarget(Type.Library, library.PlayerIdx, -1, -1, library.Iid);
		}

		public static ActionTarget BuildGraveyard(Graveyard graveyard)
		{
			if (!XDebug.Verify(graveyard != null))
				return None;
			return new ActionTarget(Type.Graveyard, graveyard.PlayerIdx, -1, -1, graveyard.Iid);
		}
	}
}

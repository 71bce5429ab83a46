using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Applies one effect of an ability to every asset of a player (effects whose target flags
	/// include TargetsAssets): each creature and lane enchantment in the player's lanes and each
	/// of their player modifiers that the target flags and tags allow, one activation per asset.
	/// </summary>
	public static class ApplyAllEffect
	{
		/// <summary>
		/// Returns an error, or null. When no asset qualifies, fallbackResult (the activation's
		/// stealth state) is still revealed and presented against the player so the activation is
		/// seen.
		/// </summary>
		public static string ActivateApplyAllPlayerAssets(ref SActivationContext context, SPlayer targetPlayer, int lane, SCardAbility ability, int effectIndex, bool secondaryEffect, HashSet<string> tags, TargetFlagSet targetFlags, ref ActivationResult fallbackResult)
		{
			if (!XDebug.Verify(targetPlayer != null) || !XDebug.Verify(ability != null))
				return "ApplyAllEffect: invalid player or ability";

			var sgame = context.sgame;
			var assets = GetPlayerAssets(sgame, targetPlayer);

			// The assets are gathered first: an activation may kill or move some, which are then
			// skipped rather than hit twice or in their new place.
			int applied = 0;
			foreach (var asset in assets)
			{
				if (asset.Zone != TargetZone.InPlay)
					continue;
				if (!targetFlags.CanTargetType(asset))
					continue;
				if (context.sactor != null && !targetFlags.CanTargetRelation(sgame.GetRelation(context.sactor, asset)))
					continue;
				if (tags != null && tags.Count > 0 && !asset.HasTags(tags))
					continue;

				var assetContext = new SActivationContext(context);
				assetContext.ReplaceTarget(asset);
				assetContext.dstLane = asset.Lane >= 0 ? asset.Lane : lane;

				var result = SCardAbility.ActivateWithFx(ref assetContext, ability, effectIndex, secondaryEffect);
				if (result.Error != null)
					return result.Error;

				// Values stored by one activation are seen by the next.
				context.ValueStore = assetContext.ValueStore;
				++applied;
			}

			if (applied == 0)
				CardEffect.TryRevealStealthAndPresent(ref fallbackResult, sgame, context.sactor, targetPlayer, null, true);

			return null;
		}

		/// <summary>
		/// The player's assets in play: lane by lane the creature then the lane enchantment, then
		/// the player modifiers in slot order.
		/// </summary>
		static List<ISEntity> GetPlayerAssets(SGame sgame, SPlayer splayer)
		{
			var assets = new List<ISEntity>();
			int minLane, maxLane;
			splayer.GetLaneIndexes(out minLane, out maxLane);
			var steam = splayer.Team;
			if (steam != null)
			{
				for (int lane = minLane; lane <= maxLane; ++lane)
				{
					if (!steam.lanes.IsValidIdx(lane))
						continue;
					var creature = steam.GetCreatureFromLane(lane);
					if (creature != null && creature.GetPlayerIdx(sgame) == splayer.Index)
						assets.Add(creature);
					var enchantment = steam.GetEnchantmentFromLane(lane);
					if (enchantment != null && enchantment.GetPlayerIdx(sgame) == splayer.Index)
						assets.Add(enchantment);
				}
			}
			if (splayer.PlayerModifiers != null)
			{
				foreach (var modifier in splayer.PlayerModifiers)
					if (modifier != null)
						assets.Add(modifier);
			}
			return assets;
		}
	}
}

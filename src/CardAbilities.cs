/*
 * Turns card ability data into rules text and icons, plus a few targeting and effect-flag queries.
 * Icons come from a lazily created single instance that loads every sprite under one asset path
 * into a name lookup the first time any icon is requested. BuildCardText writes
 * negative-keywordOrder abilities, action, move and energy counts and keyword entries onto one
 * line, then each remaining ability through appendAbilityDesc. appendAbilityDesc chooses the
 * description key, decides whether the ability is shown, prefixes a cost from appendCost for
 * Activate-triggered abilities and fills the localization parameters. The flag helpers combine
 * effect flags of abilities revealed to the local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardAbilities
	{
		/// <summary>
		/// Created on the first call to initialize, which every public icon lookup makes before
		/// touching it.
		/// </summary>
		static CardAbilities instance { get; set; }
		string AbilityIconPath = "Sprites/ability";
		/// <summary>
		/// Stays null until loadIcons runs; keyed by sprite name.
		/// </summary>
		Dictionary<string, Sprite> byname;

		/// <summary>
		/// A null asset array leaves the lookup empty; two sprites with the same name make
		/// Dictionary.Add throw.
		/// </summary>
		void loadIcons(string path)
		{
			UnityEngine.Object[] assets = Util.GlobalSingleton<AssetBundleLoader>.Instance.LoadAssetWithSubAssets(path);
			if (assets != null)
			{
				foreach (var it in assets)
				{
					if (it is Sprite)
					{
						Sprite sprite = (it as Sprite);
						if (sprite)
							byname.Add(sprite.name, sprite);
					}
				}
			}
		}

		/// <summary>
		/// The null check on byname makes loading happen only once per instance.
		/// </summary>
		void loadIcons()
		{
			if (byname == null)
			{
				byname = new Dictionary<string, Sprite>();
				loadIcons(AbilityIconPath);
			}
		}

		static void initialize()
		{
			if (instance == null)
			{
				instance = new CardAbilities();
				instance.loadIcons();
			}
		}

		/// <summary>
		/// Non-null only when the ability shows its icon outside tooltips or a tooltip is
		/// requested; an empty icon name returns null silently, and an unknown name logs a warning
		/// and returns null because TryGetValue clears the out value.
		/// </summary>
		public static Sprite GetAbilityIcon(CardAbilityData abilityData, bool tooltip = false)
		{
			initialize();
			Sprite icon = null;
			if (tooltip || !abilityData.tooltipOnlyIcon)
			{
				if (!String.IsNullOrEmpty(abilityData.iconName) && !instance.byname.TryGetValue(abilityData.iconName, out icon))
				{
					BrisaTec.XDebug.LogWarning("Icon name '{0}' not found in sprite sheet", abilityData.iconName);
				}
			}
			return icon;
		}

		public static Sprite GetActionIcon(CardAbilityData abilityData)
		{
			initialize();
			Sprite icon = null;
			if (!String.IsNullOrEmpty(abilityData.actionIcon) && !instance.byname.TryGetValue(abilityData.actionIcon, out icon))
			{
				BrisaTec.XDebug.LogWarning("Action Icon '{0}' not found in sprite sheet", abilityData.actionIcon);
			}
			return icon;
		}

		/// <summary>
		/// Returns false and writes nothing when the keyword has no localization entry; a format
		/// string needing more arguments than given throws FormatException.
		/// </summary>
		public static bool BuildKeyword( StringBuilder strb, CardEffect.KeywordData keyworddata, object[] args )
		{
			if (!Localization.HasKey(keyworddata.data.name))
				return false;

			string str = Localization.Get(keyworddata.data.name);
			strb.AppendFormat(str, args);

			return true;
		}

		/// <summary>
		/// Values are copied into an object array for AppendFormat; a format failure is logged with
		/// the ability GUID and every argument, then rethrown wrapped.
		/// </summary>
		public static bool BuildAbilityName( StringBuilder strb, SCardAbility ability )
		{
			if (!Localization.HasKey(ability.Data.name))
				return false;

			string str = Localization.Get(ability.Data.name);
			object[] args = new object[ability.Values.Length];
			for (int i = 0; i < ability.Values.Length; i++)
				args[i] = ability.Values[i];

			try
			{
				strb.AppendFormat(str, args);
			}
			catch (System.FormatException ex)
			{
				GUID cardAbilityGUID = GUID.Invalid;
				CardAbilityData cardAbilityData = ability.Data;
				if (cardAbilityData != null)
				{
					cardAbilityGUID = cardAbilityData.guid;
				}

				string error = string.Format("Failed to format ability name: {0}[{1}] with args: {2}", str, cardAbilityGUID, string.Join(", ", args.Select(a => string.Format("[{0}]", a)).ToArray()));
				XDebug.LogError(error);
				throw new System.FormatException(error, ex);
			}

			return true;
		}

		public static char ToManaCharCode( int clearManaCost )
		{
			// Offsets the cost by 16 with no range check; for example a cost of 3 gives character
			// code 19.
			return (char)(16 + clearManaCost);
		}


		/// <summary>
		/// The cost is built in a separate builder so that graying at the end affects only the cost
		/// and not text already in strb.
		/// </summary>
		static void appendCost( StringBuilder strb, CardData carddata, SCardAbility ability, CardTextMaterials cardTextMaterials )
		{
			StringBuilder tmpstrb = new StringBuilder();

			SCardAbilityCost cost = ability.Cost;
			bool nofullcost = true;

			if (cost != null)
			{
				// mana components
				if (cost.costMana != null)
				{
					// Index 6 of costMana is drawn as one glyph carrying the amount, while indices
					// 0 to 5 repeat a type glyph once per unit; for example {2,0,0,0,0,0,1} writes
					// the index-6 glyph for 1, then two copies of the index-0 glyph.
					if (cost.costMana.Length > 6 && cost.costMana[6] > 0)
					{
						tmpstrb.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial, ToManaCharCode(cost.costMana[6]), cardTextMaterials.NormalTextMaterial);
						nofullcost = false;
					}

					for (int i = 0; i < cost.costMana.Length && i < 6; ++i)
					{
						if (cost.costMana[i] > 0)
						{
							for (int j = 0; j < cost.costMana[i]; ++j)
							{
                                tmpstrb.Append(ManaTypeExtensions.ManaTypeToTextEntry[i].FormattedCharCode);
							}
							nofullcost = false;
						}
					}
				}

				// energy component
				if (cost.costEnergy > 0)
				{
					tmpstrb.AppendFormat("{0}{1}\u000F{2}", cost.costEnergy, cardTextMaterials.GlyphTextMaterial, cardTextMaterials.NormalTextMaterial);
					nofullcost = false;
				}
				else if (cost.costEnergy < 0)
				{
					// This should never happen here...
					XDebug.LogWarning(ability.Data.name + " needs update");
					nofullcost = false;
				}

				// action size
				if (cost.costAction)
				{
					// Power cards never show the action glyph even when the cost includes an
					// action.
					if (carddata.type != CardType.Power)
					{
						tmpstrb.AppendFormat("{0}\u0001{1}", cardTextMaterials.GlyphTextMaterial, cardTextMaterials.NormalTextMaterial);
						nofullcost = false;
					}
				}

				if (cost.costEnergyAction)
				{
					{
						tmpstrb.AppendFormat("{0}\u001A{1}", cardTextMaterials.GlyphTextMaterial, cardTextMaterials.NormalTextMaterial);
						nofullcost = false;
					}
				}

				// discarding cards
				if (cost.costDiscardCards > 0)
				{
					// A comma goes in front of a text component only when some glyph component was
					// already written; the text components themselves leave nofullcost unchanged.
					if (!nofullcost)
						tmpstrb.Append(", ");

					tmpstrb.AppendFormat(Localization.Get( (cost.costDiscardCards == 1) ? "Discard1Desc" : "DiscardNDesc"), cost.costDiscardCards);
				}

				//sacrifice gems
				if (cost.costSacrificeGem > 0)
				{
					if (!nofullcost)
						tmpstrb.Append(", ");
					tmpstrb.AppendFormat(Localization.Get((cost.costSacrificeGem == 1) ? "Sac1GemDesc" : "SacNGemDesc"), cost.costSacrificeGem);
				}

				//sacrifice Creature life
				if (cost.costCreatureLife > 0)
				{
					if (!nofullcost)
						tmpstrb.Append(", ");
					tmpstrb.AppendFormat(Localization.Get("CreatureLifeCostDesc"), cost.costCreatureLife);
				}

				//sacrifice Player life
				if (cost.costPlayerLife > 0)
				{
					if (!nofullcost)
						tmpstrb.Append(", ");
					tmpstrb.AppendFormat(Localization.Get("PlayerLifeCostDesc"), cost.costPlayerLife);
				}

				// sacrificing this card
				if (cost.costSacrificeSelf)
				{
					if (!nofullcost)
						tmpstrb.Append(", ");

					tmpstrb.AppendFormat(Localization.Get("SacrificeSelf"));
				}

				// sacrificing another creature
				if (cost.costSacrificeCreature > 0)
				{
					if (!nofullcost)
						tmpstrb.Append(", ");

					tmpstrb.AppendFormat(Localization.Get( (cost.costSacrificeCreature == 1) ? "SacACreature" : "SacNCreatures" ), cost.costSacrificeCreature);
				}
			}

			// no cost is a zero mana cost
			if (nofullcost)
			{
				tmpstrb.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial, ToManaCharCode(0), cardTextMaterials.NormalTextMaterial);
			}
			tmpstrb.Append(": ");

			string costDesription = tmpstrb.ToString();
			if (ability.IsRemoved || ability.IsDisabled)
			{
				costDesription = CardTextMaterials.ReplaceWithGrayMaterials( costDesription );
			}

			strb.Append(costDesription);
		}

		/// <summary>
		/// With lines null everything accumulates in strb; otherwise the keyword line becomes one
		/// entry and each remaining ability is cleared into its own entry. strb is not cleared
		/// first, so existing text counts when deciding on commas.
		/// </summary>
		public static void BuildCardText(StringBuilder strb, List<string> lines, CardData carddata, SActivationContext activationContext, SAbilities sabilities, ushort standardActions, ushort moveActions, int energy, CardTextMaterials cardTextMaterials, IBuildCardTextData buildData)
		{
			SCardAbility[] scardabilities = sabilities.GetAbilities(carddata);

			// add the action counts to the strb
			for (int i = 0; i < scardabilities.Length; i++)
			{
				SCardAbility ability = scardabilities[i];

				if (BrisaTec.XDebug.Verify(ability != null))
				{
					if (BrisaTec.XDebug.Verify(ability.Data != null) && ability.Data.keywordOrder < 0)
					{
					    appendAbilityDesc(strb, lines, carddata, activationContext, i, ability, cardTextMaterials, buildData, true);
					}
				}
			}

			string glyphTextMaterial = cardTextMaterials.GlyphTextMaterial;
			string normalTextMaterial = cardTextMaterials.NormalTextMaterial;

			// A single standard action is not shown; move actions show from 1, and energy only for
			// cards with energy and a non-negative value.
			if (standardActions > 1)
			{
				if (strb.Length > 0)
					strb.Append(", ");
				strb.Append(string.Format("{0}{1}{2}\u0001{3}", normalTextMaterial, standardActions, glyphTextMaterial, normalTextMaterial));
			}

			if (moveActions > 0)
			{
				if (strb.Length > 0)
					strb.Append(", ");
				strb.Append(string.Format("{0}{1}{2}\u000E{3}", normalTextMaterial, moveActions, glyphTextMaterial, normalTextMaterial));
			}

			if (carddata.HasEnergy && energy >= 0)
			{
				if (strb.Length > 0)
					strb.Append(", ");
				strb.AppendFormat("{2}{0}{1}\u000F{2}", energy, glyphTextMaterial, normalTextMaterial);
			}

			CardEffectFlagSet visibleEffectFlags;
			SAbilities visibleEffects;

			// The editor shows every effect flag and the full ability set; in play only revealed,
			// unsuppressed flags and a clone of the visible abilities are used for cached values.
			if (buildData.IsEditor)
			{
				visibleEffectFlags = sabilities.GetEffectFlags(carddata);
				visibleEffects = sabilities;
			}
			else
			{
			    visibleEffectFlags = VisibleCardEffectFlags(sabilities, carddata);
			    visibleEffects = sabilities.CloneVisible(ref activationContext, carddata);
			}

			foreach (var it in CardEffect.KeywordList)
			{
				bool hasKeyword = false;

				object[] args = new object[] { };

				// Only the keyword's first effect is checked: a matching visible flag shows it
				// without arguments, otherwise a non-zero cached value shows it with that value as
				// the argument.
				CardEffectFlagSet cacheFlags = it.data.effects[0].Effect.Flags;
				CardEffect.EffectCache cacheIndex = it.data.effects[0].Effect.CacheIndex;

				if (cacheFlags != CardEffectFlagSet.None)
				{
					if ((visibleEffectFlags & cacheFlags).HasAnyFlags)
					{
						hasKeyword = true;
					}
				}

				if (!hasKeyword && cacheIndex != CardEffect.EffectCache.None)
				{
					int cachedValue = visibleEffects.GetCachedValue(carddata, cacheIndex);
					if (cachedValue != 0)
					{
						args = new object[] { cachedValue };
						hasKeyword = true;
					}
				}

				//special case for "silence immune" status.
				if (it.type == CardEffect.Type.Silenced && visibleEffectFlags.HasFlags(CardEffectFlag.Unsilenceable))
					hasKeyword = false;

				if (hasKeyword)
				{
					if (strb.Length > 0)
						strb.Append(", ");

					// A broken-stealth Stealth keyword gets the same "\\3" marker used for
					// disabled abilities instead of the link material.
					if (it.type == CardEffect.Type.Stealth && buildData.HasBrokenStealth)
					{
						strb.Append("\\3");
					}
					else
					{
						strb.Append(cardTextMaterials.LinkTextMaterial);
					}
					// Formatting errors are swallowed so one bad keyword doesn't stop the card
					// text; the normal material is still appended afterwards.
					try
					{
						BuildKeyword(strb, it, args);
					}
					catch
					{
					}
					strb.Append(cardTextMaterials.NormalTextMaterial);
				}
			}

			if (lines != null && strb.Length > 0)
			{
				lines.Add(strb.ToString());
			}

			// add the abilities to the strb
			for (int i = 0; i < scardabilities.Length; i++)
			{
				SCardAbility ability = scardabilities[i];

				// Abilities with negative keywordOrder were already written on the keyword line by
				// the first loop.
				if (ability.Data.keywordOrder < 0)
					continue;

				if (lines == null)
				{
				    appendAbilityDesc(strb, lines, carddata, activationContext, i, ability, cardTextMaterials, buildData);
				}
				else
				{
					strb.Clear();
					appendAbilityDesc(strb, lines, carddata, activationContext, i, ability, cardTextMaterials, buildData);
					if (strb.Length > 0)
					{
						lines.Add(strb.ToString());
					}
				}
			}
		}

		/// <summary>
		/// The highlighted ability uses default materials, and when any ability is highlighted
		/// every other one is grayed.
		/// </summary>
		static void appendAbilityDesc(StringBuilder strb, List<string> lines, CardData carddata, SActivationContext activationContext, int ii, SCardAbility ability, CardTextMaterials originalCardTextMaterials, IBuildCardTextData buildData, bool keywordLine = false)
		{
			CardTextMaterials cardTextMaterials = ((ii == buildData.HighlightedAbilityIndex) ? CardTextMaterials.Default : originalCardTextMaterials);

			string description;

			// The editor override applies in the editor or outside a real match; otherwise an
			// alternative evaluator appends its number to the description key before localization,
			// so key "X" with value 2 looks up "X2".
			if ((buildData.IsEditor || (activationContext.sgame == null || activationContext.sgame.MatchType == MatchType.None)) && (!String.IsNullOrEmpty(ability.Data.EditorDescriptionOverride)))
			{
				description = ability.Data.EditorDescriptionOverride;
			}
			else if (ability.Data.alternativeDescriptionEval != null)
			{
				long value = ability.Data.alternativeDescriptionEval.Evaluate(ref activationContext);
				description = ability.Data.description + value;
			}
			else
			{
				description = ability.Data.description;
			}

			bool drawThisAbility = true;

 			// Suppressed or removed abilities, abilities not revealed to the local player outside
 			// the editor, and failed-condition abilities flagged to hide are all skipped.
 			if (ability.IsSuppressed || ability.IsRemoved)
			{
				drawThisAbility = false;
			}
			else if (!(buildData.IsEditor || Player.IsAbilityRevealedToLocalPlayer(ability)))
			{
				drawThisAbility = false;
			}
			else if (ability.IsFailedConditionEval && ability.Data.HideIfFailedConditionEval)
			{
			    drawThisAbility = false;
			}
            
            if (drawThisAbility && !string.IsNullOrEmpty(description))
			{
			    // On the keyword line abilities are comma separated; in single-string mode each
			    // ability starts on a new line, and in lines mode no separator is needed.
			    if (keywordLine)
			    {
                    if (strb.Length > 0)
                        strb.Append(", ");
                }
                else if (lines == null)
			    {
				    strb.Append("\n");
                }

				strb.Append( ability.IsDisabled ? "\\3" : cardTextMaterials.NormalTextMaterial );

				string desc = Localization.Get(description);
				if ( ability.IsDisabled || (buildData.HighlightedAbilityIndex >= 0 && ii != buildData.HighlightedAbilityIndex) )
				{
					desc = CardTextMaterials.ReplaceWithGrayMaterials( desc );
				}

			    // Abilities triggered by use of the activate ability - used when activating from both the board and the card browser
			    if (ability.IsTriggered(Trigger.Activate))
				{
					appendCost(strb, carddata, ability, cardTextMaterials);
				}
			    
				int evalsCount = (ability.Data.descriptionValueEvals != null) ? ability.Data.descriptionValueEvals.Length : 0;
				// Parameters 0 to 2 come from ability.Values, which therefore needs at least three
				// entries, and description evaluators fill positions from 3 on, with an empty
				// string where an evaluator is null.
				LocaleString[] localeParams = new LocaleString[3 + evalsCount];
				

				// The first value is shown as a card name, as a localization key's text, or as raw
				// non-breaking text, depending on the ability data.
				if (ability.Data.IsValuesCardGuid)
				{
					string cardName = Localization.Get("UnknownCard");
					CardData cardData = Util.MTSingleton<CardDatabase>.Instance.GetCardData(ability.Values[0].EvaluateGuid(ref activationContext), "BuildCardText");
				    if (cardData != null)
					    cardName = Localization.Get(cardData.name);

					localeParams[0] = BuildAbilityLocaleString(cardName);
				}
				else if (ability.Data.IsValuesStringKey)
				{
					localeParams[0] = BuildAbilityLocaleString(Localization.Get(ability.Values[0].String));
				}
				else
				{
					localeParams[0] = BuildAbilityLocaleString(Util.XString.ForceNonBreaking(ability.Values[0].String));
				}				

				localeParams[1] = BuildAbilityLocaleString(Util.XString.ForceNonBreaking(ability.Values[1].String));
				localeParams[2] = BuildAbilityLocaleString(Util.XString.ForceNonBreaking(ability.Values[2].String));
				
				for (int i = 0; i < evalsCount; ++i)
				{
					if (ability.Data.descriptionValueEvals[i] != null)
					{
						localeParams[3 + i] = BuildAbilityLocaleString(Util.XString.ForceNonBreaking(ability.Data.descriptionValueEvals[i].EvaluateUntyped(ref activationContext).ToString()));
					}
					else
					{
						localeParams[3 + i] = BuildAbilityLocaleString(string.Empty);
					}
				}

				string formattedText;

				Localization.TryFormatLocaleString(desc, out formattedText, localeParams);
				// A null result from the formatter is replaced by an error line naming the card
				// and ability.
				if (formattedText != null)
				{
					strb.Append(formattedText);
                }
				else
				{
					strb.Append("Error building text for card:" + carddata.name + "  ability:" + ability.Data.name);
				}
			}
		}

		/// <summary>
		/// Whole-number text becomes a number parameter and anything else a literal; "5" is a
		/// number, "5a" a literal.
		/// </summary>
		static LocaleString BuildAbilityLocaleString(string text)
		{
			long numberValue;
			if (long.TryParse(text, out numberValue))
			{
				return LocaleString.CreateNumber(numberValue);
			}
			else
			{
				return new LocaleString(text, LocaleString.EConstructType.LS_Lit);
			}
		}

		/// <summary>
		/// Returns false at the first triggered ability needing other than exactly one target
		/// unless it targets cards out of play; with no such ability, including none at all, it
		/// returns true.
		/// </summary>
		public static bool UseSingleTargetTargetingController(SGame sgame, ISEntity sentity, TriggerSet triggers)
		{
			foreach (SCardAbility ability in sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers))
			{
				SActivationContext context = new SActivationContext(sgame, sentity, triggers, NullSEntity.Instance);

				int targetsMin = (int)ability.TargetsMin.Evaluate(ref context);
				int targetsMax = (int)ability.TargetsMax.Evaluate(ref context);

				if (targetsMin != 1 || targetsMax != 1)
				{
					if (!ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Defaults to one target; each ability targeting cards out of play overwrites the counts,
		/// so the last one wins.
		/// </summary>
		public static void GetPlayerCardTargetCounts(SGame sgame, ISEntity sentity, TriggerSet triggers, ISEntity starget, out int targetsMin, out int targetsMax)
		{
			targetsMin = 1;
			targetsMax = 1;

			foreach (SCardAbility ability in sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers))
			{
				if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay) )
				{
					SActivationContext context = new SActivationContext( sgame, sentity, triggers, starget );
					targetsMin = (int)ability.TargetsMin.Evaluate(ref context);		
					targetsMax = (int)ability.TargetsMax.Evaluate(ref context);
				}
			}
		}

		/// <summary>
		/// A null set does nothing; each GUID plays its add or remove effect on the entity,
		/// skipping abilities with no effect path.
		/// </summary>
		public static void TryPlayConditionEvalAbilitiesFx(HashSet<GUID> changedConditionEvalAbilities, Entity entity, bool added)
		{
			if (changedConditionEvalAbilities != null)
			{
				foreach (GUID conditionEvalAbilityGUID in changedConditionEvalAbilities)
				{
					CardAbilityData ability = Util.MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(conditionEvalAbilityGUID);
					if (XDebug.Verify(ability != null))
					{
						string fxPath = added ? ability.ConditionEvalFxAdd : ability.ConditionEvalFxRemove;
						if (!String.IsNullOrEmpty(fxPath))
						{
							FxRoot.PlayFromResource(fxPath, new FxParams(entity, entity));
						}
					}
				}
			}
		}

		public static CardEffectFlagSet VisibleCardEffectFlags(SAbilities sabilities, CardData carddata)
		{
			return VisibleCardEffectFlags(sabilities.GetAbilities(carddata));
		}

		/// <summary>
		/// Flags are combined from live, revealed abilities, then any flag suppressed by one of
		/// them is removed for all; flags {A,B} and suppression {B} give {A}.
		/// </summary>
		public static CardEffectFlagSet VisibleCardEffectFlags(SCardAbility[] abilities)
		{
			CardEffectFlagSet effectFlags = CardEffectFlagSet.None;
			CardEffectFlagSet suppressedEffectFlags = CardEffectFlagSet.None;
			if (abilities != null)
			{
				foreach (SCardAbility ability in abilities)
				{
					if (ability.IsAlive && Player.IsAbilityRevealedToLocalPlayer(ability))
					{
						effectFlags |= ability.Data.effectFlags;
						suppressedEffectFlags |= ability.Data.suppressedEffectFlags;
					}
				}
				effectFlags &= ~suppressedEffectFlags;
			}
			return effectFlags;
		}

		/// <summary>
		/// Combines flags of active, revealed abilities without removing suppressed flags.
		/// </summary>
		public static CardEffectFlagSet ActiveAndVisibleCardEffectFlags(CardData carddata, SAbilities abilities)
		{
			CardEffectFlagSet effectFlags = CardEffectFlagSet.None;

			foreach (SCardAbility ability in abilities.GetAbilities(carddata))
			{
				if (abilities.IsActiveAbility(carddata, ability) && Player.IsAbilityRevealedToLocalPlayer(ability))
				{
					effectFlags |= ability.Data.effectFlags;
				}
			}

			return effectFlags;
		}
	}
}

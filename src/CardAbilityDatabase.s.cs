using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

// Collection of CardAbilityDatabase data which represent either player abilities played intentionally by the player like "sacrifice" in Cards/Spell mode as well as conditional triggers which might act as stateful triggered ability to cause right-click modes and / game augments for targeting to be modified in the player's hand/quest graph
public class CardAbilityDatabase : BrisaTec.Util.MTSingleton<CardAbilityDatabase>, ISingleton {

	[OmitFromChecksum] const string filename = "CardAbilityDb"; // json
	[NonSerialized,OmitFromChecksum] public uint checksum;

	public Dictionary<GUID,CardAbilityData>
					byguid= new Dictionary<GUID, CardAbilityData>();
	[NonSerialized]
	public Dictionary<string,CardAbilityData>
					byname;
	[NonSerialized]
	public Dictionary<SCardAbilityCost,SCardAbilityCost>
					costmap = new Dictionary<SCardAbilityCost, SCardAbilityCost>();

	#region CachedCardAbilityGuids
	public CardAbilityData AttackHealthModifier { get; private set; }
	public CardAbilityData BlightModifier { get; private set; }
	public CardAbilityData SapModifier { get; private set; }
	public CardAbilityData Energy { get; private set; }
	[OmitFromChecksum] const string AwakenAbilityName = "Awaken";
	public CardAbilityData Awaken { get; private set; }
	public CardAbilityData Demise { get; private set; }
	public CardAbilityData DefyDeathActivate { get; private set; }
	public CardAbilityData TransformationMemento { get; private set; }
	public CardAbilityData Depletion { get; private set; }
	#endregion
	
	public ISingleton Init() {
		return LoadFromResource();
	}

	public static CardAbilityDatabase LoadFromResource() {
		CardAbilityDatabase db = Json.FromJsonResouceFile<CardAbilityDatabase>(filename,true, Json.OptionFlags.PerformVersioning);
		// The instance is published as pending before PostProcess, so lookups made during
		// post-processing can find it.
		setPendingInstance(db);
		db.PostProcess();
		UserSettings.Init(db);
		return db;
	}


	public CardAbilityData GetCardAbilityData(GUID guid) {
		if (byguid.TryGetValue(guid, out var result)) return result;
		XDebug.LogError("CardAbilityDatabase: GUID[{0:X}] not found.", guid.value);
		return null;
	}

	/// <summary>
	/// Per entry, names are indexed before validation, so a duplicate name throws from
	/// Dictionary.Add even for entries later removed. Entries with no effects or no effects[0] are
	/// queued for removal. An effects[0] with type None takes its type from the ability name.
	/// </summary>
	void PostProcess() {

		List<GUID> removalList = new List<GUID>();
		var keywordAbilityData = new List<CardAbilityData>();

		// This is for error checking.
		this.byname = new Dictionary<string, CardAbilityData>();

		foreach (var kvp in byguid) {
			var data = kvp.Value;
			byname.Add(kvp.Value.name, kvp.Value);

			data.targetFlags.PostProcess();
			data.globalTargetFlags.PostProcess();
			XDebug.Verify(!data.globalTargetFlags.HasRedirectFlag, $"Illegal redirect flag found in global target flags for ability={data.name} [{data.guid}]");

			if (data.effects == null) {
				XDebug.LogWarning("CardAbility {0} (guid: {1}) missing effects.", data.name, data.guid);
				removalList.Add(kvp.Key);
				continue;
			}
			if (data.effects[0] == null) {
				XDebug.LogWarning("CardAbility {0} (guid: {1}) effects[0] missing type.", data.name, data.guid);
				removalList.Add(kvp.Key);
				continue;
			}
			if (data.effects[0].effectType == CardEffect.Type.None) {
				data.effects[0].effectType = CardEffect.GetTypeFromName(data.name);
				if (data.effects[0].effectType == CardEffect.Type.None) {
					XDebug.LogError("Invalid CardEffect.Type for ability {0}.", data.name);
					// Entries whose type can't be resolved are kept in byguid but skip
					// data.PostProcess and keyword registration, so TargetsMin and TargetsMax stay
					// null.
					continue;
				}
			}

			data.PostProcess(this);

			if (data.keywordOrder > 0) keywordAbilityData.Add(data);
		}


		// Cache some CardAbilityGuid values.
		XDebug.Verify((this.AttackHealthModifier = this.GetByName("AttackHealthModifier")) != null);
		XDebug.Verify((this.BlightModifier = this.GetByName("BlightModifier")) != null);
		XDebug.Verify((this.SapModifier = this.GetByName("HealthModifierSap")) != null);
		XDebug.Verify((this.Energy = this.GetByName("Energy")) != null);
		XDebug.Verify((this.Awaken = this.GetByName(AwakenAbilityName)) != null);
		XDebug.Verify((this.Demise = this.GetByName("Demise")) != null);
		XDebug.Verify((this.DefyDeathActivate = this.GetByName("DefyDeathPlayerActivate")) != null);
		XDebug.Verify((this.TransformationMemento = this.GetByName("TransformationMemento")) != null);
		XDebug.Verify((this.Depletion = this.GetByName("Depletion")) != null);

		// Removal is primarily for "dev" configurations where there are works in progress -- bad data that will make it into the database otherwise
		foreach (var guid in removalList) byguid.Remove(guid);

		CardEffect.KeywordList.Clear();

		// Keywords register in ascending keywordOrder. Only entries with an order above 0 reach
		// this list, and the global KeywordList is cleared first so reloading does not duplicate
		// entries.
		keywordAbilityData.Sort((a, b) => a.keywordOrder.CompareTo(b.keywordOrder));
		foreach (var d in keywordAbilityData)
			CardEffect.RegisterKeyword(d.effects[0].effectType, d);

		// The checksum is taken after removal and post-processing, so it reflects the run-time
		// state. Fields marked OmitFromChecksum, including the checksum itself, are left out.
		checksum = CRC32.AddObject<CardAbilityDatabase>(this);

		XDebug.Log("CardAbilityDatabase count: {0}   crc: {1:x}", byguid.Count, this.checksum);

		GameDatabase.Backup(this,filename,checksum);
	}

	/// <summary>
	/// Logs a warning in the console to tell designers to remove their bad reference.
	/// </summary>
	public CardAbilityData GetByName(string name) {
		// Null and empty names return null without logging, while an unknown name logs a warning
		// and returns null.
		if (name == null || name.Length == 0) {
			return null;
		}

		if (!byname.TryGetValue(name, out var cardAbility)) {
			XDebug.LogWarning("CardAbilityDb name [{0}] not found.", name);
		}
		return cardAbility;
	}
	/// <summary>
	/// Maps a given SCardAbilityCost (ie. Target Limit count / source limit count) to another possibly existing equal instance.
	/// </summary>
	public SCardAbilityCost MapAbilityCost(SCardAbilityCost key, bool addIfNotFound = false) {
		// Returns the interned equal instance if there is one. Otherwise it returns the key
		// itself, storing it only when addIfNotFound is true.
		if (key == null) return null;
		
		if(costmap.TryGetValue(key, out var existing))
			return existing;
		
		if(addIfNotFound)
			costmap.Add(key, key);
		return key;
	}
}
} // namespace

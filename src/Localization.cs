/*
 * Holds localized text in two forms: a plain key-to-text table per locale, and a table that maps a
 * key to weighted candidate string keys and picks one at random in proportion to weight. Lookups
 * on both return null, zero or the input key, rather than throwing, when a key is absent. After
 * JSON deserialization a null dictionary is replaced with an empty one.
 */
using BrisaTec.Util;
using SecHash = System.Security.Cryptography;
using Text = System.Text;

namespace BrisaTec.Ccg {
  [System.Serializable] public class StringTable : IJsonSerializeReceiver {
    public string locale;
    public string fallbackLocale;
    public System.Collections.Generic.Dictionary<string, string> items = new System.Collections.Generic.Dictionary<string, string>();

    StringTable() { }
    public StringTable(string locale) {
      this.locale = locale;
    }

    public string TryGetValue(string key) {
      string result;
      items.TryGetValue(key, out result);
      return result;
    }

    public bool ContainsKey(string key) {
      return items.ContainsKey(key);
    }

    public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }
    public void OnAfterJsonDeserialize(Json.OptionFlags flags) {
      if (this.items == null) {
        this.items = new System.Collections.Generic.Dictionary<string, string>();
      }
    }

    /// <summary>
    /// Hashes the table's JSON form, as UTF-8 bytes, with SHA-1 and returns the digest as hex, so
    /// two tables with the same serialized content give the same string.
    /// </summary>
    public string ComputeHashString() {
      using (var algo = new SecHash.SHA1Managed()) {
        return XString.ToHexString(algo.ComputeHash(Text.Encoding.UTF8.GetBytes(Json.Write<StringTable>(this, Json.OptionFlags.None, int.MaxValue))));
      }
    }
  }

  public class WeightedStringTable {
    public System.Collections.Generic.Dictionary<string, WeightedString> items = new System.Collections.Generic.Dictionary<string, WeightedString>();

    public class WeightedString {
      public int TotalWeight;
      public System.Collections.Generic.List<Entry> Entries = new System.Collections.Generic.List<Entry>();

      public struct Entry {
        public int Weight;
        public string StringKey;
      }
    }

    /// <summary>
    /// Seeded from the clock and kept out of serialization, so picks differ between runs and cannot
    /// be replayed.
    /// </summary>
    [System.NonSerialized] readonly MTRng rng = new MTRng(Rng.GetClockSeed());

    public string TryGet(string key) {
      WeightedString weights;
      if (items.TryGetValue(key, out weights) && weights.Entries != null && weights.Entries.Count > 0 && weights.TotalWeight > 0) {
        // The roll is drawn below the stored TotalWeight rather than a sum of Entries, and the
        // lambda subtracts each entry's Weight from it as Pick walks the list, so TotalWeight must
        // agree with the weights for choices to be proportional.
        var entryIndex = Algorithm.Pick(weights.Entries, rng.GenerateInt(weights.TotalWeight), (i, s) => { return i - s.Weight; });
        if (XDebug.Verify(entryIndex >= 0 && entryIndex < weights.Entries.Count)) {
          return weights.Entries[entryIndex].StringKey;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns 0 both for a missing or empty key and for a real pick of the first entry, so the
    /// caller cannot tell these apart.
    /// </summary>
    public int GetWeightedIndex(string key) {
      WeightedString weights;
      if (!items.TryGetValue(key, out weights)) {
        return 0;
      }
      if (weights.Entries == null || weights.Entries.Count < 0 || weights.TotalWeight <= 0) {
        return 0;
      }
      var entryIndex = Algorithm.Pick(weights.Entries, rng.GenerateInt(weights.TotalWeight), (i, s) => { return i - s.Weight; });
      if (XDebug.Verify(entryIndex >= 0 && entryIndex < weights.Entries.Count)) {
        return entryIndex;
      }
      return 0;
    }

    public int GetWeightedIndexExcludingIndexes(string key, System.Collections.Generic.IEnumerable<int> toExclude) {
      WeightedString weighted;
      if (!items.TryGetValue(key, out weighted)) { return 0; }
      // Only indexes not in toExclude join the picker, each weighted by its entry's Weight. For
      // example, with three entries and index 0 excluded, only 1 or 2 can come back. If every
      // index is excluded, 0 is returned.
      var picker = new Picker<int>(i => weighted.Entries[i].Weight);
      var excluded = new System.Collections.Generic.HashSet<int>(toExclude);
      for (int i = 0; i < weighted.Entries.Count; ++i) {
        if (excluded.Contains(i)) { continue; }
        picker.Add(i);
      }
      if (picker.Count <= 0) { return 0; }
      return picker.Pick(rng);
    }

    public string GetWeightedKey(string key, int index) {
      WeightedString weights;
      if (!items.TryGetValue(key, out weights)) {
        return key;
      }
      if (weights.Entries == null || weights.Entries.Count <= 0) {
        return key;
      }
      // An out-of-range index, such as -1, means there is no stored choice and triggers a fresh
      // weighted pick. A valid index returns that entry directly, which gives a stable key for a
      // remembered choice.
      if (index < 0 || index >= weights.Entries.Count) {
        index = Algorithm.Pick(weights.Entries, rng.GenerateInt(weights.TotalWeight), (i, s) => { return i - s.Weight; });
      }
      if (!XDebug.Verify(index >= 0 && index < weights.Entries.Count)) {
        return key;
      }
      return weights.Entries[index].StringKey;
    }

    public bool HasKey(string key) {
      return items.ContainsKey(key);
    }

    public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }
    public void OnAfterJsonDeserialize(Json.OptionFlags flags) {
      if (this.items == null) {
        this.items = new System.Collections.Generic.Dictionary<string, WeightedString>();
      }
    }
  }
}

/*
 * Loads the rarity table from the "RarityDb" resource and checks it before computing its checksum
 * and backing it up. Get reads the entry by using the rarity's integer value as a list index, so
 * the loaded order matters.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class RarityData
    {
        public CardRarity rarity;
        public string name;
        public int unmake;
        public int make;
        public int prestige;

        public static string GetStringKey(CardRarity rarity)
        {
            // Builds the key from the enum's integer value. For example, a rarity with value 2
            // gives "Rarity2".
            return string.Format("Rarity{0}", (int)rarity);
        }
    }

    [Serializable]
    public class RarityDatabase
    {
        public List<RarityData> data;

        [NonSerialized, OmitFromChecksum]
        private const string filename = "RarityDb";

        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        void PostSerialize()
        {
            // Expects exactly four entries. Entry i must have rarity value i, a name, positive
            // make, unmake and prestige values, and make at least twice unmake. For example,
            // unmake 5 with make 10 passes, while make 9 fails. Failures are only reported and
            // loading continues.
            if (XDebug.Verify(
                data != null &&
                data.Count == 4))
            {
                for (int i = 0; i < 4; ++i)
                {
                    XDebug.Verify(
                        data[i] != null &&
                        (int)data[i].rarity == i &&
                        !string.IsNullOrEmpty(data[i].name) &&
                        data[i].make > 0 &&
                        data[i].unmake > 0 &&
                        (data[i].unmake * 2) <= data[i].make &&
                        data[i].prestige > 0);
                }
            }

            checksum = CRC32.AddObject(this);
            XDebug.Log("RarityDb count: {0}   crc: {1:x}",
                data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static RarityDatabase LoadFromResource(WorldDatabase wdb)
        {
            var result = Json.FromJsonResouceFile<RarityDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            result.PostSerialize();
            return result;
        }

        /// <summary>
        /// Relies on the index-equals-rarity order checked at load. A value outside 0 to Count-1
        /// fails a Verify check and returns null.
        /// </summary>
        public RarityData Get(CardRarity rarity)
        {
            int r = (int)rarity;
            if (!XDebug.Verify(
                r >= 0 && r < data.Count,
                "Invalid rarity: {0}", rarity))
                return null;
            return data[r];
        }
    }
}

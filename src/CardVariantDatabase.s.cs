/*
 * Two serializable databases each load a list from a JSON resource with versioning, then compute a
 * CRC32 checksum over the loaded object. They log the list count and checksum in hex, and pass the
 * object and checksum to WorldDatabase.Backup under the resource name.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;


namespace BrisaTec.Ccg
{
    [Serializable]
    public class CardVariantDatabase
    {
        [NonSerialized, OmitFromChecksum]
        const string filename = "CardVariantDb";

        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        void PostSerialize()
        {
            // The CRC starts from seed 0 and is taken only after data is filled, so it reflects
            // the loaded list.
            checksum = CRC32.AddObject(this, 0);
            XDebug.Log("CardVariantDb count: {0}   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        public List<CardVariantData> data = new List<CardVariantData>();


        public static CardVariantDatabase LoadFromResource()
        {
            var db = Json.FromJsonResouceFile<CardVariantDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            // Callers get an object whose checksum is already set and backed up; skipping this
            // leaves checksum at 0.
            db.PostSerialize();
            return db;
        }

    }  // class CardVariantDatabase






    /// <summary>
    /// Same dance as CardVariantDatabase.
    /// </summary>
    [Serializable]
    public class RelicDatabase
    {
        [NonSerialized, OmitFromChecksum]
        const string filename = "RelicDb";

        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        void PostSerialize()
        {
            checksum = CRC32.AddObject(this, 0);
            XDebug.Log("RelicDb count: {0}   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        public List<RelicData> data = new List<RelicData>();


        public static RelicDatabase LoadFromResource()
        {
            var db = Json.FromJsonResouceFile<RelicDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            // Same order as the card database: load, then checksum, log and backup before
            // returning.
            db.PostSerialize();
            return db;
        }

    }  // class RelicDatabase




}  // namespace

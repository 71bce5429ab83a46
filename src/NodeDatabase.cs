/*
 * Loads map node records from the "NodeDb" resource and indexes them by GUID and by name.
 * PostSerialize computes the checksum, logs the count, builds nodesByName from byguid and backs
 * the data up. A node's Area property resolves its area GUID through the shared WorldDatabase
 * instance.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;

using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class NodeData
    {
        public GUID guid;
        public string name;
        public GUID area;
        public float x;
        public float y;
        public float zoffs;
        public NodeFunc nodefunc;
        public string param0;

        public AreaData Area
        {
            get
            {
                // An invalid area GUID returns null without touching WorldDatabase. Any other
                // value needs WorldDatabase.Instance to be set.
                if (area == GUID.Invalid)
                    return null;
                return WorldDatabase.Instance.GetArea(area);
            }
        }
    }

    [Serializable]
    public class NodeDatabase
    {
        public Dictionary<GUID, NodeData> byguid;

        [NonSerialized, OmitFromChecksum]
        private const string filename = "NodeDb";

        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        [NonSerialized, OmitFromChecksum]
        public Dictionary<string, NodeData> nodesByName;

        void PostSerialize()
        {
            // The checksum is taken before nodesByName is built.
            checksum = CRC32.AddObject(this);
            XDebug.Log("NodeDb areas: {0}   crc: {1:x}",
                byguid.Count, checksum);

            // The name index is rebuilt on every load. Two nodes with the same name make
            // Dictionary.Add throw.
            nodesByName = new Dictionary<string, NodeData>();
            foreach (var kvp in byguid)
                nodesByName.Add(kvp.Value.name, kvp.Value);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static NodeDatabase LoadFromResource(WorldDatabase wdb)
        {
            var result = Json.FromJsonResouceFile<NodeDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            result.PostSerialize();
            return result;
        }
    }
}

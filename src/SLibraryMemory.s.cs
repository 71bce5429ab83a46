/*
 * Stores card abilities keyed by IID behind a reference-counted inner object, so copies of the
 * SLibraryMemory struct share one instance until one of them writes. CoW makes a copy that raises
 * the count. Every write goes through modify, which clones the inner object when it is shared, and
 * then through Rebuild, which refreshes the cached CRC. Recall hands out new arrays of cloned
 * abilities. Deserialization runs the abilities' two phases, then recomputes the checksum and
 * resets the count to one.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    [System.Serializable]
    public struct SLibraryMemory {
        [SerializeToJson]
        private SLibraryMemoryInternal memory;
        /// <summary>
        /// Referencing raises the shared count, but an inner object with no data yields null, so a
        /// copy of an empty memory starts with nothing.
        /// </summary>
        SLibraryMemory(SLibraryMemoryInternal memory) { this.memory = (memory != null) ? memory.Reference() : null; }

        #region Util
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer) {
            return (memory == null) ? true : memory.OnAfterJsonDeserialize1Self(sgame, splayer);
        }

        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer) {
            return (memory == null) ? true : memory.OnAfterJsonDeserialize2Post(sgame, splayer);
        }

        public uint Checksum(ChecksumFlags checksumFlags) {
            return (memory == null) ? 0 : memory.Checksum(checksumFlags);
        }

        public uint Print(System.Text.StringBuilder strb, ChecksumFlags checksumFlags) {
            return (memory == null) ? 0 : memory.Print(strb, checksumFlags);
        }
        #endregion

        #region Copy-On-Write
        public SLibraryMemory CoW() { return new SLibraryMemory(memory); }

        /// <summary>
        /// Must run before any write. It gives this struct an inner object it alone may change: it
        /// creates one if none exists, or gets a clone from Modify when the count is above one.
        /// Either way the cached checksum is cleared.
        /// </summary>
        void modify() {
            if (memory == null) {
                memory = SLibraryMemoryInternal.Create();
            } else {
                memory = memory.Modify();
            }
        }
        #endregion

        #region Remember
        public void Remember(IID iid, SCardAbility[] abilities) {
            // Null abilities means removing the entry for iid; with no memory there is nothing to
            // remove.
            if (memory == null && abilities == null) { return; }
            try {
                modify();
                if (memory.data == null) {
                    if (abilities != null) {
                        memory.data = new System.Collections.Generic.SortedList<IID, SCardAbility[]>();
                        memory.data.Add(iid, abilities);
                        return;
                    }
                } else if (memory.data.ContainsKey(iid)) {
                    if (abilities != null) {
                        memory.data[iid] = abilities;
                        return;
                    } else {
                        memory.data.Remove(iid);
                        // Removing the last entry drops the inner object, so an emptied memory is
                        // null again and checksums to 0.
                        if (memory.data.Count == 0) {
                            memory = null;
                            return;
                        }
                    }
                } else if (abilities != null) {
                    memory.data.Add(iid, abilities);
                    return;
                }
            } finally {
                // Runs on every exit, including the early returns, so the cached checksum is
                // recomputed after each change. It is skipped when the memory was just dropped.
                if (memory != null) {
                    memory.Rebuild();
                }
            }
        }

        public void Forget(IID iid) {
            // These checks come before modify, so a Forget that changes nothing never clones
            // shared data or clears the cache. Unlike Remember, emptying the list here keeps the
            // inner object.
            if (memory == null || memory.data == null || iid == IID.Invalid) { return; }
            if (!memory.data.ContainsKey(iid)) { return; }
            try {
                modify();
                memory.data.Remove(iid);
            } finally {
                memory.Rebuild();
            }
        }

        public SCardAbility[] Recall(IID iid) {
            if (memory == null || memory.data == null || (!memory.data.ContainsKey(iid))) { return null; }
            SCardAbility[] data = memory.data[iid];
            if (!XDebug.Verify(data != null)) { return null; }
            // Builds a new array with each ability passed through Clone(false), so changes to the
            // result do not reach the stored arrays, which other copies may share.
            SCardAbility[] copy = new SCardAbility[data.Length];
            for (int i = 0; i < copy.Length; i++) {
                copy[i] = data[i].Clone(false);
            }
            return copy;
        }
        #endregion

        #region Private
        [System.Serializable]
        class SLibraryMemoryInternal {
            public System.Collections.Generic.SortedList<IID, SCardAbility[]> data;
            private ChecksumFlags cachedChecksumFlags;
            private uint cachedChecksum;
            private volatile int refcount;

            private SLibraryMemoryInternal() {
                this.refcount = 1;
            }

            public bool IsMutable { get { return refcount == 1; } }

            public static SLibraryMemoryInternal Create() {
                return new SLibraryMemoryInternal();
            }

            public SLibraryMemoryInternal Reference() {
                if (this.data == null) { return null; }
                ++this.refcount;
                return this;
            }

            /// <summary>
            /// Copies the ability arrays element by element through Clone(false), skipping null
            /// arrays, and keeps the cached checksum. The new object starts with a count of one.
            /// </summary>
            SLibraryMemoryInternal clone() {
                var x = new SLibraryMemoryInternal();
                if (this.data != null) {
                    x.data = new System.Collections.Generic.SortedList<IID, SCardAbility[]>(this.data.Count);
                    foreach (var kv in this.data) {
                        if (!XDebug.Verify(kv.Value != null)) { continue; }
                        SCardAbility[] copy = new SCardAbility[kv.Value.Length];
                        for (int i = 0; i < copy.Length; i++) {
                            copy[i] = kv.Value[i].Clone(false);
                        }
                        x.data.Add(kv.Key, copy);
                    }
                }
                x.cachedChecksumFlags = this.cachedChecksumFlags;
                x.cachedChecksum = this.cachedChecksum;
                return x;
            }

            public SLibraryMemoryInternal Modify() {
                var x = this;
                // A shared object is cloned instead of changed, so other holders keep their view.
                // The cache is cleared either way because the caller is about to write.
                if (x.refcount > 1) {
                    x = this.clone();
                }
                x.cachedChecksum = 0;
                x.cachedChecksumFlags = ChecksumFlags.None;
                return x;
            }

            public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer) {
                if (this.data != null) {
                    foreach (var array in this.data.Values) {
                        foreach (var ability in array) {
                            if (!ability.OnAfterJsonDeserialize1Self()) {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }

            public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer) {
                if (this.data != null) {
                    foreach (var array in this.data.Values) {
                        foreach (var ability in array) {
                            if (!ability.OnAfterJsonDeserialize2Post()) {
                                return false;
                            }
                        }
                    }
                }
                this.Checksum();
                // A freshly deserialized object has a single holder, so the count is set back to
                // one.
                this.refcount = 1;
                return true;
            }

            public uint Checksum(ChecksumFlags checksumFlags = ChecksumFlags.None) {
                // Zero doubles as "not cached", so a hit needs a nonzero value computed with the
                // same flags. An empty memory returns 0 and is recounted each time, which costs
                // nothing.
                if (cachedChecksum != 0 && cachedChecksumFlags == checksumFlags) { return cachedChecksum; }
                if (this.data == null || this.data.Count == 0) {
                    cachedChecksum = 0;
                    cachedChecksumFlags = checksumFlags;
                    return this.cachedChecksum;
                }
                uint crc = 0;
                // Folds in the entry count, then each key and each ability's checksum in
                // SortedList key order, so equal contents give the same CRC whatever order they
                // were added in.
                crc = CRC32.Add((uint)data.Count, crc);
                foreach (var kv in this.data) {
                    crc = CRC32.Add(kv.Key, crc);
                    if (!XDebug.Verify(kv.Value != null)) { continue; }
                    for (int i = 0; i < kv.Value.Length; i++) {
                        if (!XDebug.Verify(kv.Value[i] != null)) { continue; }
                        crc = kv.Value[i].Checksum(crc, checksumFlags);
                    }
                }
                // A non-empty memory never reports 0, which keeps 0 for the empty and not-cached
                // states; a computed CRC of 0 is stored as 1.
                crc = (crc == 0) ? 1u : crc;

                cachedChecksum = crc;
                cachedChecksumFlags = checksumFlags;
                return crc;
            }

            public uint Print(System.Text.StringBuilder strb, ChecksumFlags checksumFlags, bool allCards = false) {
                if (this.data == null || this.data.Count == 0) { return 0; }
                uint crc = 0;

                // Follows the same CRC sequence as Checksum (count, then keys and abilities) while
                // writing each step's running value. It takes ability CRCs from Print and does not
                // use the cache.
                strb.AppendFormat("LibraryMemory:\nCount: {0} [{1:x}]\n", data.Count, crc = CRC32.Add((uint)data.Count, crc));
                foreach (var kv in this.data) {
                    strb.AppendFormat("  {0} [{1:x}]:", kv.Key, crc = CRC32.Add(kv.Key, crc));
                    if (!XDebug.Verify(kv.Value != null)) { continue; }
                    for (int i = 0; i < kv.Value.Length; i++) {
                        if (!XDebug.Verify(kv.Value[i] != null)) { continue; }
                        crc = kv.Value[i].Print(strb, crc, checksumFlags);
                    }
                }
                crc = (crc == 0) ? 1u : crc;

                return crc;
            }

            public void Rebuild() {
                this.Checksum();
            }
            #endregion
        }
    }
}

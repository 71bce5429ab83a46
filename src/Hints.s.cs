/*
 * Keeps a count for each Hint value in one dictionary, and that dictionary is the part written to
 * JSON. Add raises a hint's count by one and Get reads it. Clear drops one hint or all of them.
 * Merge overwrites counts from another dictionary and reports what changed.
 */
using BrisaTec;
using System.Collections.Generic;
using System.Text;

namespace BrisaTec.Ccg
{
    public class SHints
    {
        public SHints()
        {
            this.hints = new Dictionary<Hint, int>();
        }

        public SHints(SHints other)
        {
            // Copies the other instance's dictionary, so later changes through either instance
            // do not show in the other.
            this.hints = other.hints != null ? new Dictionary<Hint, int>(other.hints, other.hints.Comparer) : null;
        }

        public int Get(Hint hint)
        {
            int value = 0;
            // TryGetValue leaves value at its default of 0 when the hint is missing, so an unknown
            // hint reads as 0.
            this.hints.TryGetValue(hint, out value);
            return value;
        }

        /// <summary>
        /// A missing hint starts at 0 before the increment, so its first Add gives 1; value
        /// receives the count after adding, and the method returns true in every case.
        /// </summary>
        public bool Add(Hint hint, out int value)
        {
            value = 0;

            // Create
            if (!this.hints.ContainsKey(hint))
            {
                this.hints[hint] = value;
            }

            // Add
            this.hints[hint]++;

            value = this.hints[hint];
            return true;
        }

        public void Clear(Hint hint)
        {
            if (this.hints.ContainsKey(hint))
            {
                this.hints.Remove(hint);
            }
        }

        public void Clear()
        {
            this.hints.Clear();
        }

        /// <summary>
        /// Entries are only added or overwritten, so keys that exist only in this instance are
        /// kept. New keys are logged as [key=value], changed ones as [key=&gt;value], and equal
        /// ones are not logged; the method returns null when nothing changed.
        /// </summary>
        public string Merge(Dictionary<Hint, int> other)
        {
            StringBuilder changelog = new StringBuilder();
            if (XDebug.Verify(this.hints != null))
            {
                foreach (var kvp in other)
                {
                    if (!this.hints.ContainsKey(kvp.Key))
                    {
                        this.hints[kvp.Key] = kvp.Value;
                        changelog.AppendFormat("[{0}={1}]", kvp.Key, kvp.Value);
                    }
                    else if (this.hints[kvp.Key] != kvp.Value)
                    {
                        this.hints[kvp.Key] = kvp.Value;
                        changelog.AppendFormat("[{0}=>{1}]", kvp.Key, kvp.Value);
                    }
                }
            }
            return changelog.Length > 0 ? changelog.ToString() : null;
        }

        public override string ToString()
        {
            if (this.hints == null)
            {
                return "null";
            }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<Hint, int> kvp in this.hints)
            {
                // The separator is added only once the builder holds something, so entries come
                // out as key:count joined by commas.
                sb.AppendFormat("{0}{1}:{2}", (sb.Length > 0 ? ", " : ""), kvp.Key, kvp.Value);
            }
            return sb.ToString();
        }

        [SerializeToJson]
        private Dictionary<Hint, int> hints = new Dictionary<Hint, int>();
    };
}

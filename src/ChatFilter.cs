/*
 * Checks chat text against blacklist terms read from the game settings, lowering both sides so
 * matching ignores case. FindBlockedTerms refreshes the lists, then scans each term's occurrences
 * and reports the term unless every occurrence sits inside a whitelisted word. IsClean only asks
 * whether that list is empty. The lists are cached together with the source strings they were
 * built from.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A blacklisted term matches anywhere inside the text (case-insensitive), unless the word it
    /// sits in is whitelisted (so "class" can pass a filter holding "ass"). The lists are
    /// whitespace-separated and reread whenever the settings change.
    /// </summary>
    public class ChatFilter
    {
        private static readonly char[] separators = { ' ', '\t', '\r', '\n', ',', ';' };

        private readonly IGameSettingsHandle settingsHandle;
        private string cachedBlacklistSource;
        private string cachedWhitelistSource;
        /// <summary>
        /// Terms are stored in lower case to match the lowered text with an ordinal search; the
        /// whitelist compares while ignoring case instead.
        /// </summary>
        private List<string> blacklist = new List<string>();
        private HashSet<string> whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ChatFilter(IGameSettingsHandle settingsHandle)
        {
            this.settingsHandle = settingsHandle;
        }

        /// <summary>True when no blacklisted term is found.</summary>
        public bool IsClean(string text)
        {
            return FindBlockedTerms(text).Count == 0;
        }

        /// <summary>The blacklisted terms found in text, each once.</summary>
        public List<string> FindBlockedTerms(string text)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return found;
            }
            refreshLists();
            string lower = text.ToLowerInvariant();
            foreach (string term in blacklist)
            {
                int index = lower.IndexOf(term, StringComparison.Ordinal);
                // Tries each occurrence in turn; e.g. with blacklist "ass" and whitelist "class",
                // "class ass" skips the match inside "class" and reports the second one, whose
                // word is "ass".
                while (index >= 0)
                {
                    if (!whitelist.Contains(wordAt(lower, index, term.Length)))
                    {
                        found.Add(term);
                        break;
                    }
                    // Searching from index + 1 also finds overlapping occurrences.
                    index = lower.IndexOf(term, index + 1, StringComparison.Ordinal);
                }
            }
            return found;
        }

        /// <summary>
        /// Widens the match left and right across letters and digits, so spaces and punctuation end
        /// a word; e.g. "ass!" yields "ass".
        /// </summary>
        private static string wordAt(string text, int index, int length)
        {
            int start = index;
            while (start > 0 && char.IsLetterOrDigit(text[start - 1]))
            {
                start--;
            }
            int end = index + length;
            while (end < text.Length && char.IsLetterOrDigit(text[end]))
            {
                end++;
            }
            return text.Substring(start, end - start);
        }

        private void refreshLists()
        {
            GameSettings settings = settingsHandle != null ? settingsHandle.GameSettings : null;
            string black = settings != null ? settings.ChatFilterBlacklist : null;
            string white = settings != null ? settings.ChatFilterWhitelist : null;
            // String equality compares contents, so the lists are rebuilt only when a setting's
            // text changes. When both settings are null on the first call they match the null
            // caches, and the lists stay empty.
            if (black == cachedBlacklistSource && white == cachedWhitelistSource)
            {
                return;
            }
            cachedBlacklistSource = black;
            cachedWhitelistSource = white;
            // New collections are built instead of clearing the old ones.
            blacklist = new List<string>();
            if (!string.IsNullOrEmpty(black))
            {
                foreach (string term in black.Split(separators, StringSplitOptions.RemoveEmptyEntries))
                {
                    blacklist.Add(term.ToLowerInvariant());
                }
            }
            whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(white))
            {
                foreach (string word in white.Split(separators, StringSplitOptions.RemoveEmptyEntries))
                {
                    whitelist.Add(word);
                }
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Built by CardFilters.GetFilterInfo (or by hand) and read by CardFilters.ApplyFilter. A null
    /// SearchString means no text search; a null FilterSet means no set restriction.
    /// </summary>
    public class FilterInfo
    {
        public EditorFilterFlags FilterFlags;
        public HashSet<CardSet> FilterSet;
        public string[] SearchString;
        public string dbgSearchString;
        public int Essence;

        /// <summary>
        /// Searchable text per card, built once per card and language.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> searchableTextCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Splits the typed search into lower-case terms. Text in double quotes is one term, so
        /// `"deal 2" fire` gives {"deal 2", "fire"}. Returns null when nothing is left to search
        /// for.
        /// </summary>
        public static string[] Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            List<string> terms = new List<string>();
            StringBuilder term = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    flushTerm(term, terms);
                }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    flushTerm(term, terms);
                }
                else
                {
                    term.Append(c);
                }
            }
            flushTerm(term, terms);

            return terms.Count == 0 ? null : terms.ToArray();
        }

        private static void flushTerm(StringBuilder term, List<string> terms)
        {
            string s = term.ToString().Trim();
            term.Length = 0;
            if (s.Length > 0)
                terms.Add(s.ToLowerInvariant());
        }

        /// <summary>
        /// True when every search term occurs in the card's name, type line or rules text.
        /// </summary>
        public bool Eval(EditorCardInfo info)
        {
            if (SearchString == null || SearchString.Length == 0)
                return true;
            if (info == null)
                return false;

            CardData cardData = info.Data;
            if (cardData == null)
                return false;

            string searchable = getSearchableText(cardData);
            foreach (string term in SearchString)
            {
                if (searchable.IndexOf(term, StringComparison.Ordinal) < 0)
                    return false;
            }
            return true;
        }

        private static string getSearchableText(CardData cardData)
        {
            string language = Localization.Instance.Locale;
            string key = language + "|" + cardData.guid.ToString();
            return searchableTextCache.GetOrAdd(key, k => buildSearchableText(cardData));
        }

        private static string buildSearchableText(CardData cardData)
        {
            StringBuilder strb = new StringBuilder();
            appendLocalized(strb, cardData.name);
            if (cardData.tags != null)
            {
                foreach (string tag in cardData.tags)
                    appendLocalized(strb, tag);
            }
            appendLocalized(strb, cardData.type.ToString());
            appendLocalized(strb, cardData.text);
            return CardFilters.formSearchableString(strb).ToLowerInvariant();
        }

        private static void appendLocalized(StringBuilder strb, string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            string s = Localization.Get(key);
            if (string.IsNullOrEmpty(s))
                s = key;
            strb.Append(s);
            strb.Append(' ');
        }
    }
}

/*
 * Describes a card set's rotation window and reads these windows from a game-setting string.
 * ParseGameSetting turns each valid line into a CardSetData and skips unknown set names with a
 * warning. IsInCurrentRotation checks a card's set against CurrentCardSetData in the settings at
 * the current UTC time. The class also builds the localization key and text for a set's name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The setting holds one line per set (lines split by newline or ';'), each with tab-separated
    /// fields: set name, NotBefore, a field this client does not use, NotAfter. An empty date
    /// means no bound. A set is in rotation strictly between NotBefore and NotAfter.
    /// </summary>
    public class CardSetData
    {
        public CardSet CardSet;
        public DateTime NotBefore = DateTime.MinValue;
        public DateTime NotAfter = DateTime.MaxValue;

        public bool IsActive(DateTime utcNow)
        {
            // Both bounds are exclusive, so a set whose NotAfter equals utcNow is already out of
            // rotation.
            return NotBefore < utcNow && utcNow < NotAfter;
        }

        public static IEnumerable<CardSetData> ParseGameSetting(string setting)
        {
            List<CardSetData> result = new List<CardSetData>();
            if (string.IsNullOrEmpty(setting))
            {
                return result;
            }
            // RemoveEmptyEntries and the trim below drop blank lines, including the ones CRLF line
            // endings leave behind.
            foreach (string rawLine in setting.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = rawLine.Trim('\r', ' ');
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                CardSet set;
                // Split always yields at least one field. IsDefined rejects numeric text such as
                // "99", which Enum.TryParse accepts even though no member has that name.
                if (!Enum.TryParse(fields[0].Trim(), true, out set) || !Enum.IsDefined(typeof(CardSet), set))
                {
                    XDebug.LogWarning("CardSetData: unknown card set in '{0}'", line);
                    continue;
                }
                CardSetData data = new CardSetData();
                data.CardSet = set;
                DateTime date;
                // A missing, blank or unparsable date keeps the default, leaving the set unbounded
                // on that side.
                if (fields.Length > 1 && tryParseDate(fields[1], out date))
                {
                    data.NotBefore = date;
                }
                // The third field is never read; a line with only three fields keeps NotAfter at
                // MaxValue.
                if (fields.Length > 3 && tryParseDate(fields[3], out date))
                {
                    data.NotAfter = date;
                }
                result.Add(data);
            }
            return result;
        }

        /// <summary>Whether the card's set is in rotation now; without configured sets only Core is.</summary>
        public static bool IsInCurrentRotation(GameSettings gameSettings, CardData cardData)
        {
            if (cardData == null)
            {
                return false;
            }
            // A null settings object or a null CurrentCardSetData falls back to Core only, while
            // an empty set means no card is in rotation.
            HashSet<CardSetData> sets = gameSettings != null ? gameSettings.CurrentCardSetData : null;
            if (sets == null)
            {
                return cardData.set == CardSet.Core;
            }
            DateTime now = DateTime.UtcNow;
            foreach (CardSetData data in sets)
            {
                if (data.CardSet == cardData.set && data.IsActive(now))
                {
                    return true;
                }
            }
            return false;
        }

        public static string GetSetStringKey(CardSet set)
        {
            return string.Format("CardSet_{0}", set);
        }

        public static string GetSetString(CardSet set)
        {
            return Localization.Get(GetSetStringKey(set));
        }

        private static bool tryParseDate(string text, out DateTime date)
        {
            text = text.Trim();
            if (text.Length == 0)
            {
                date = default(DateTime);
                return false;
            }
            // Dates without an offset are taken as UTC and the result is converted to UTC,
            // matching the DateTime.UtcNow compared in IsInCurrentRotation.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date);
        }
    }
}

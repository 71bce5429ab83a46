/*
 * Checks a proposed player name against every rule at once and returns the localization key of
 * each rule it breaks, so a caller can show all problems together. An empty result means the name
 * is valid. A null name is treated as empty, so it fails the minimum-length rule whenever that
 * minimum is above zero.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public static class AccountDataShared
    {
        public const string NameTooShortKey = "PlayerNameTooShort";
        public const string NameTooLongKey = "PlayerNameTooLong";
        public const string NameInvalidCharactersKey = "PlayerNameInvalidCharacters";
        public const string NameSpacingKey = "PlayerNameSpacing";
        public const string NameInappropriateKey = "PlayerNameInappropriate";

        /// <summary>
        /// The problems with a proposed player name, as localization keys; none when it is valid.
        /// </summary>
        public static IEnumerable<string> ValidatePlayerName(ChatFilter chatFilter, string name)
        {
            var issues = new List<string>();
            if (name == null)
            {
                name = string.Empty;
            }
            // Leading and trailing spaces don't count toward the minimum, but the maximum check
            // below counts the full length, spaces included.
            if (name.Trim().Length < Globals.MinPlayerNameLength)
            {
                issues.Add(NameTooShortKey);
            }
            if (name.Length > Globals.MaxPlayerNameLength)
            {
                issues.Add(NameTooLongKey);
            }
            foreach (char ch in name)
            {
                if (Globals.NameWhitelist.IndexOf(ch) < 0)
                {
                    issues.Add(NameInvalidCharactersKey);
                    // One bad character is enough, and the break keeps the key from being added
                    // once per bad character.
                    break;
                }
            }
            // The length guard keeps name[0] from throwing on an empty name.
            if (name.Length > 0 && (name[0] == ' ' || name[name.Length - 1] == ' ' || name.Contains("  ")))
            {
                issues.Add(NameSpacingKey);
            }
            // A null filter skips the inappropriate-content check.
            if (chatFilter != null && !chatFilter.IsClean(name))
            {
                issues.Add(NameInappropriateKey);
            }
            return issues;
        }
    }
}

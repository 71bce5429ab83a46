// Stand-in for the zxcvbn password-strength API the game calls (global Zxcvbn.zxcvbn -> ZxcvbnResult with score and feedback), handing on to the zxcvbn-core package.
extern alias ZxcvbnCore;

using System.Collections.Generic;

public class ZxcvbnFeedback
{
    public string warning;
    public List<string> suggestions = new List<string>();
}

public class ZxcvbnResult
{
    // 0 (too guessable) to 4 (very unguessable).
    public int score;
    public ZxcvbnFeedback feedback;
}

public static class Zxcvbn
{
    public static ZxcvbnResult zxcvbn(string password)
    {
        return zxcvbn(password, null);
    }

    public static ZxcvbnResult zxcvbn(string password, IEnumerable<string> userInputs)
    {
        ZxcvbnCore::Zxcvbn.Result r = ZxcvbnCore::Zxcvbn.Zxcvbn.MatchPassword(password ?? string.Empty, userInputs);
        return new ZxcvbnResult
        {
            score = r.Score,
            feedback = Feedback(r),
        };
    }

    // zxcvbn's feedback rules: none for strong passwords; otherwise the warning and suggestions
    // come from the longest pattern the password was matched against.
    private static ZxcvbnFeedback Feedback(ZxcvbnCore::Zxcvbn.Result r)
    {
        ZxcvbnFeedback f = new ZxcvbnFeedback();
        if (r.MatchSequence == null || r.MatchSequence.Count == 0)
        {
            f.suggestions.Add("Use a few words, avoid common phrases");
            f.suggestions.Add("No need for symbols, digits, or uppercase letters");
            return f;
        }
        if (r.Score > 2) return f;

        // zxcvbn takes the longest match with bruteforce runs included and gives no warning when
        // one of those wins, while skipping them here can give a warning about a shorter match.
        ZxcvbnCore::Zxcvbn.Match longest = null;
        foreach (ZxcvbnCore::Zxcvbn.Match m in r.MatchSequence)
            if (m.Pattern != "bruteforce" && (longest == null || (m.Token ?? string.Empty).Length > (longest.Token ?? string.Empty).Length))
                longest = m;

        f.suggestions.Add("Add another word or two. Uncommon words are better.");
        if (longest == null) return f;

        switch (longest.Pattern)
        {
            case "dictionary":
                ZxcvbnCore::Zxcvbn.Matcher.DictionaryMatch dm = longest as ZxcvbnCore::Zxcvbn.Matcher.DictionaryMatch;
                bool soleMatch = r.MatchSequence.Count == 1;
                // Unlike zxcvbn, there are no capitalization or reversed-word suggestions, and the
                // 'similar' warning is given for any other password match, not only for low-guess
                // ones.
                if (dm != null && dm.DictionaryName == "passwords")
                {
                    if (soleMatch && !(dm is ZxcvbnCore::Zxcvbn.Matcher.L33tDictionaryMatch))
                        f.warning = dm.Rank <= 10 ? "This is a top-10 common password" : dm.Rank <= 100 ? "This is a top-100 common password" : "This is a very common password";
                    else
                        f.warning = "This is similar to a commonly used password";
                }
                else if (dm != null && (dm.DictionaryName == "english" || dm.DictionaryName == "us_tv_and_film"))
                {
                    if (soleMatch) f.warning = "A word by itself is easy to guess";
                }
                else if (dm != null && (dm.DictionaryName == "surnames" || dm.DictionaryName == "male_names" || dm.DictionaryName == "female_names"))
                {
                    f.warning = soleMatch ? "Names and surnames by themselves are easy to guess" : "Common names and surnames are easy to guess";
                }
                if (dm is ZxcvbnCore::Zxcvbn.Matcher.L33tDictionaryMatch)
                    f.suggestions.Add("Predictable substitutions like '@' instead of 'a' don't help very much");
                break;
            case "spatial":
                f.warning = "Short keyboard patterns are easy to guess";
                f.suggestions.Add("Use a longer keyboard pattern with more turns");
                break;
            case "repeat":
                f.warning = "Repeats like \"aaa\" are easy to guess";
                f.suggestions.Add("Avoid repeated words and characters");
                break;
            case "sequence":
                f.warning = "Sequences like abc or 6543 are easy to guess";
                f.suggestions.Add("Avoid sequences");
                break;
            case "year":
                f.warning = "Recent years are easy to guess";
                f.suggestions.Add("Avoid recent years");
                f.suggestions.Add("Avoid years that are associated with you");
                break;
            case "date":
                f.warning = "Dates are often easy to guess";
                f.suggestions.Add("Avoid dates and years that are associated with you");
                break;
        }
        return f;
    }
}

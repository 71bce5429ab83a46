/*
 * Static helpers for Unity UI dropdowns: one adds a text option to an option list, the other
 * selects an option by its text.
 */
using System.Collections.Generic;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public static class DropdownExtensions
    {
        public static void AddOption(List<Dropdown.OptionData> options, string text)
        {
            // A null option list is ignored, so nothing is added.
            if (options != null)
            {
                options.Add(new Dropdown.OptionData(text));
            }
        }

        /// <summary>Selects the first option whose text is `text`; false (selection unchanged) when none is.</summary>
        public static bool SetValue(Dropdown dropdown, string text)
        {
            if (dropdown == null || dropdown.options == null)
            {
                return false;
            }
            // Options are searched in order, so when texts repeat the lowest index is selected;
            // null entries are skipped.
            for (int i = 0; i < dropdown.options.Count; i++)
            {
                if (dropdown.options[i] != null && dropdown.options[i].text == text)
                {
                    dropdown.value = i;
                    return true;
                }
            }
            return false;
        }
    }
}

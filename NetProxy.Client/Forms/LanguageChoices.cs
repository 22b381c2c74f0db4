/*
 * Builds the language dialog's list and maps a language code back to a position in it. Index 0 is
 * always an automatic entry with an empty code, followed by one entry per supported culture sorted
 * by native name. IndexOf relies on that layout: it returns 0 when it finds no match and searches
 * only from index 1.
 */
using NTDLS.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Builds the list of choices shown by the language dialog.
    /// </summary>
    public static class LanguageChoices
    {
        public static List<LanguageChoice> Build(Localizer localizer)
        {
            var choices = new List<LanguageChoice>
            {
                new LanguageChoice(string.Empty, localizer.Localize("Automatic: {0}", Capitalize(CultureInfo.CurrentUICulture.NativeName)))
            };

            var supported = new SupportedCultures();
            // Sorted by the capitalized native name, case-insensitive under the current culture,
            // so the order does not depend on the interface language.
            var entries = supported.Collection
                .Select(o => new
                {
                    o.Code,
                    Native = Capitalize(o.Culture.NativeName),
                    Name = localizer.Localize(o.Name)
                })
                .OrderBy(o => o.Native, StringComparer.CurrentCultureIgnoreCase);

            foreach (var entry in entries)
            {
                // When the two names match, the name is shown once; a native name of "Deutsch"
                // with a localized name of "German" gives "Deutsch (German)".
                string text = entry.Name.Equals(entry.Native, StringComparison.CurrentCultureIgnoreCase)
                    ? entry.Native
                    : entry.Native + " (" + entry.Name + ")";
                choices.Add(new LanguageChoice(entry.Code, text));
            }

            return choices;
        }

        /// <summary>
        /// The index of the choice for a language code, or the automatic choice if none matches.
        /// </summary>
        public static int IndexOf(IList<LanguageChoice> choices, string code)
        {
            // Null, blank or "auto" in any case, with or without spaces, selects the automatic
            // entry.
            if (string.IsNullOrWhiteSpace(code) || code.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            CultureInfo culture;
            try
            {
                culture = CultureInfo.GetCultureInfo(code.Trim());
            }
            catch (CultureNotFoundException)
            {
                // Codes the runtime cannot resolve to a culture also fall back to the automatic
                // entry.
                return 0;
            }

            // Walks up the parent cultures, so "pt-BR" can match a "pt" entry; the loop ends at
            // the invariant culture, whose Name is empty.
            for (var search = culture; !string.IsNullOrEmpty(search.Name); search = search.Parent)
            {
                // Starts at 1 to skip the automatic entry.
                for (int i = 1; i < choices.Count; i++)
                {
                    if (choices[i].Code.Equals(search.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Upper-cases only the first character using the current culture, so "français" becomes
        /// "Français"; null or empty input is returned unchanged.
        /// </summary>
        private static string Capitalize(string name)
            => string.IsNullOrEmpty(name) ? name : char.ToUpper(name[0], CultureInfo.CurrentCulture) + name.Substring(1);
    }
}

// Stand-in for the maker's NTDLS.Localization library (not served by any registry). No translations exist for this
// program, so the text given is the text shown, formatted with its arguments; choosing a language sets the culture
// that numbers, dates and the native language names follow.
using System.Globalization;

namespace NTDLS.Localization
{
    public class Localizer
    {
        public static Localizer Default { get; } = new();

        /// <summary>A culture name such as "de-DE"; empty or "auto" keeps the system's.</summary>
        public void SetLanguage(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                var culture = CultureInfo.GetCultureInfo(code.Trim());
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
            }
            catch (CultureNotFoundException)
            {
                // An unknown language keeps the system's.
            }
        }

        public string Localize(string text, params object[] args)
            => args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    public static class StaticLocalizer
    {
        public static string Localize(string text, params object[] args) => Localizer.Default.Localize(text, args);
    }

    /// <summary>The languages the program can be shown in.</summary>
    public class SupportedCultures
    {
        public class SupportedCulture
        {
            public SupportedCulture(string code, string name)
            {
                Code = code;
                Name = name;
                Culture = CultureInfo.GetCultureInfo(code);
            }

            public string Code { get; }
            /// <summary>The English name.</summary>
            public string Name { get; }
            public CultureInfo Culture { get; }
        }

        public List<SupportedCulture> Collection { get; } =
        [
            new("en", "English"), new("de", "German"), new("fr", "French"), new("es", "Spanish"), new("it", "Italian"),
            new("nl", "Dutch"), new("pt", "Portuguese"), new("ja", "Japanese"), new("zh-Hans", "Chinese (Simplified)")
        ];
    }

#if NETFRAMEWORK
    public static class FormLocalizer
    {
        /// <summary>Localizes the text of the form and of its controls.</summary>
        public static void Apply(System.Windows.Forms.Form form)
        {
            form.Text = StaticLocalizer.Localize(form.Text);
            Apply(form.Controls);
        }

        private static void Apply(System.Windows.Forms.Control.ControlCollection controls)
        {
            foreach (System.Windows.Forms.Control control in controls)
            {
                control.Text = StaticLocalizer.Localize(control.Text);
                Apply(control.Controls);
            }
        }
    }
#endif
}

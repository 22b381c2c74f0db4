namespace NetProxy.Client.Forms
{
    /// <summary>
    /// A choice in the language dialog: a culture and how it is shown.
    /// </summary>
    public sealed class LanguageChoice
    {
        /// <summary>
        /// The language code, or empty for automatic.
        /// </summary>
        public string Code { get; }

        /// <summary>
        /// The text shown in the dialog.
        /// </summary>
        public string DisplayName { get; }

        public LanguageChoice(string code, string displayName)
        {
            Code = code;
            DisplayName = displayName;
        }

        /// <summary>
        /// The list box shows each item through ToString, so this is the visible text.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}

/*
 * Edits one stream plugin configuration. The constructor copies the given configuration, or a new
 * one, into the controls. Save checks the name, the assembly path, the time limit and each
 * settings line, then writes the values back into that same object and closes with OK. When the
 * caller passes an existing configuration, that object is what gets changed, and Result returns
 * it. Cancel, or a failed check, leaves it as it was. The browse button works only if a message
 * client was given.
 */
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.Routing;
using NTDLS.Localization;
using NTDLS.ReliableMessaging;
using NTDLS.WinFormsHelpers;
using System.Linq;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Edits a single stream plugin configuration.
    /// </summary>
    public partial class FormPlugin : Form
    {
        private readonly RmClient? _messageClient;
        private readonly NpPluginConfiguration _plugin = new();

        /// <summary>
        /// The plugin configuration that was chosen on the form.
        /// </summary>
        public NpPluginConfiguration Result => _plugin;

        /// <summary>
        /// Initializes a new instance of the <see cref="FormPlugin"/> class.
        /// </summary>
        public FormPlugin()
            : this(null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FormPlugin"/> class.
        /// </summary>
        /// <param name="plugin">The existing configuration to edit, or null for a new one.</param>
        /// <param name="messageClient">Connection to the service, used to browse the service's machine for the plugin assembly.</param>
        public FormPlugin(NpPluginConfiguration? plugin, RmClient? messageClient = null)
        {
            _messageClient = messageClient;
            InitializeComponent();
            FormLocalizer.Apply(this);
            Theming.InitializeForm(this);

            // Keeping the caller's instance rather than a copy means a successful save edits that
            // object in place.
            _plugin = plugin ?? new NpPluginConfiguration();

            Text = StaticLocalizer.Localize(plugin == null ? "Add plugin" : "Edit plugin");

            textBoxName.Text = _plugin.Name;
            textBoxDescription.Text = _plugin.Description;
            // A new plugin starts enabled, while an existing one keeps its stored flag.
            checkBoxEnabled.Checked = plugin == null || _plugin.Enabled;
            textBoxAssemblyPath.Text = _plugin.AssemblyPath;
            textBoxTypeName.Text = _plugin.TypeName;
            textBoxTimeout.Text = $"{_plugin.TimeoutMilliseconds}";

            // Settings are shown in the same name=value-per-line form that ButtonSave_Click parses
            // back.
            textBoxSettings.Text = string.Join(Environment.NewLine,
                _plugin.Settings.Select(o => o.Key + "=" + o.Value));
        }

        private void ButtonBrowse_Click(object? sender, EventArgs e)
        {
            // Without a connection to the service there is no way to browse its machine, so the
            // click does nothing.
            if (_messageClient == null)
            {
                return;
            }

            using var form = new FormRemoteBrowser(_messageClient, false, new[] { ".dll" },
                textBoxAssemblyPath.Text, StaticLocalizer.Localize("Select the plugin assembly"));

            if (form.ShowDialog(this) == DialogResult.OK)
            {
                textBoxAssemblyPath.Text = form.SelectedPath;
            }
        }

        private void ButtonSave_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textBoxName.Text))
            {
                Complain(StaticLocalizer.Localize("The plugin name is required."));
                return;
            }

            if (string.IsNullOrWhiteSpace(textBoxAssemblyPath.Text))
            {
                Complain(StaticLocalizer.Localize("The plugin assembly is required."));
                return;
            }

            // Both limits are inclusive. For example, "10" and "600000" pass, while "5", "600001",
            // "abc" or an empty box are rejected.
            if (!int.TryParse(textBoxTimeout.Text, out var timeout) || timeout < 10 || timeout > 600000)
            {
                Complain(StaticLocalizer.Localize("The time limit must be between 10 and 600000 milliseconds."));
                return;
            }

            // Names are matched ignoring case, so "Key=a" followed by "key=b" leaves one entry
            // holding "b".
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in textBoxSettings.Lines.Where(o => !string.IsNullOrWhiteSpace(o)))
            {
                var equals = line.IndexOf('=');
                // A result of -1 (no '=') or 0 (an empty name, as in "=x") rejects the line and
                // aborts the whole save.
                if (equals <= 0)
                {
                    Complain(StaticLocalizer.Localize("'{0}' is not a setting. Use name=value.", line));
                    return;
                }

                // The split is at the first '=', so "a=b=c" gives the name "a" and the value
                // "b=c". A repeated name keeps its last value.
                settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }

            // Nothing is written until every check has passed, so a rejected save never leaves the
            // configuration half updated.
            _plugin.Name = textBoxName.Text.Trim();
            _plugin.Description = textBoxDescription.Text.Trim();
            _plugin.Enabled = checkBoxEnabled.Checked;
            _plugin.AssemblyPath = textBoxAssemblyPath.Text.Trim();
            _plugin.TypeName = textBoxTypeName.Text.Trim();
            _plugin.TimeoutMilliseconds = timeout;
            _plugin.Settings = settings;

            DialogResult = DialogResult.OK;
            Close();
        }

        private static void Complain(string text)
        {
            MessageBox.Show(text, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

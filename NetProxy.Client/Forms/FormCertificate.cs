/*
 * Edits a certificate configuration through a modal dialog. The constructor fills the fields from
 * the given object, or from a new one. Browse picks a .pfx or .p12 path on the service through the
 * message client, and Save checks the fields, writes them back and closes with OK. Callers read
 * Result after OK; Cancel leaves the object unchanged.
 */
using NetProxy.Library.Payloads.Routing;
using NTDLS.Localization;
using NTDLS.ReliableMessaging;
using NTDLS.WinFormsHelpers;
using System.IO;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Adds or edits a TLS certificate configuration. The file lives on the machine that runs the service and is
    /// browsed for there: the path is stored as given.
    /// </summary>
    public partial class FormCertificate : Form
    {
        /// <summary>
        /// When the caller passes a configuration, this is that same object, so Save changes the
        /// caller's instance directly.
        /// </summary>
        private readonly NpCertificateConfiguration _certificate;
        private readonly RmClient? _messageClient;

        public NpCertificateConfiguration Result => _certificate;

        public FormCertificate()
            : this(null, null)
        {
        }

        public FormCertificate(NpCertificateConfiguration? certificate, RmClient? messageClient = null)
        {
            InitializeComponent();
            FormLocalizer.Apply(this);
            Theming.InitializeForm(this);

            _messageClient = messageClient;
            _certificate = certificate ?? new NpCertificateConfiguration();

            // The title picks add or edit by whether a configuration was passed in, not by what it
            // contains.
            Text = StaticLocalizer.Localize(certificate == null ? "Add certificate" : "Edit certificate");
            textBoxName.Text = _certificate.Name;
            textBoxDescription.Text = _certificate.Description;
            textBoxPath.Text = _certificate.Path;
            textBoxPassword.Text = _certificate.Password;
        }

        private void ButtonBrowse_Click(object? sender, EventArgs e)
        {
            // The parameterless constructor has no message client, so browsing does nothing there.
            if (_messageClient == null)
            {
                return;
            }

            using var frm = new FormRemoteBrowser(_messageClient, false,
                new[] { ".pfx", ".p12" }, textBoxPath.Text, StaticLocalizer.Localize("Select the TLS certificate"));
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                textBoxPath.Text = frm.SelectedPath;
                if (string.IsNullOrWhiteSpace(textBoxName.Text))
                {
                    // Backslashes become slashes first, so a service path such as
                    // C:\certs\site.pfx gives the default name site.
                    textBoxName.Text = Path.GetFileNameWithoutExtension(frm.SelectedPath.Replace('\\', '/'));
                }
            }
        }

        private void ButtonSave_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textBoxName.Text))
            {
                Complain(StaticLocalizer.Localize("The certificate name is required."));
                return;
            }
            if (string.IsNullOrWhiteSpace(textBoxPath.Text))
            {
                Complain(StaticLocalizer.Localize("The certificate file is required."));
                return;
            }

            _certificate.Name = textBoxName.Text.Trim();
            _certificate.Description = textBoxDescription.Text.Trim();
            _certificate.Path = textBoxPath.Text.Trim();
            // Unlike the trimmed fields, the password is kept exactly as typed, spaces included.
            _certificate.Password = textBoxPassword.Text;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static void Complain(string text) => MessageBox.Show(text, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}

using NetProxy.Client.Classes;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NTDLS.Localization;
using NTDLS.ReliableMessaging;
using NTDLS.WinFormsHelpers;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Logs in to a service, opens its screens, and shows the totals of its proxies.
    /// </summary>
    public class FormMain : Form
    {
        private readonly TextBox _server = new() { Text = "localhost", Width = 160 };
        private readonly TextBox _port = new() { Text = "5854", Width = 60 };
        private readonly TextBox _userName = new() { Text = "administrator", Width = 120 };
        private readonly TextBox _password = new() { UseSystemPasswordChar = true, Width = 120 };
        private readonly ToolStripStatusLabel _status = new();
        private readonly ToolStripMenuItem _certificates = new() { Enabled = false };
        private readonly ToolStripMenuItem _plugins = new() { Enabled = false };
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2000 };
        private readonly PerformanceHistory _history = new();
        private ConnectionInfo? _connectionInfo;
        private RmClient? _messageClient;
        private bool _querying;

        public FormMain()
        {
            Text = "NetProxy";
            ClientSize = new Size(760, 120);

            _certificates.Text = "Certificates...";
            _certificates.Click += (_, _) => { using var form = new FormCertificates(_connectionInfo!); form.ShowDialog(this); };
            _plugins.Text = "Plugins...";
            _plugins.Click += (_, _) => { using var form = new FormPlugins(_connectionInfo!); form.ShowDialog(this); };
            var language = new ToolStripMenuItem("Language...");
            language.Click += (_, _) => ChooseLanguage();
            var menu = new MenuStrip();
            menu.Items.AddRange([_certificates, _plugins, language]);

            var logIn = new Button { Text = "Log in", AutoSize = true };
            logIn.Click += (_, _) => LogIn();
            AcceptButton = logIn;
            var fields = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8), WrapContents = false };
            fields.Controls.AddRange([Label("Server"), _server, Label("Port"), _port, Label("User"), _userName, Label("Password"), _password, logIn]);

            var status = new StatusStrip();
            status.Items.Add(_status);
            _status.Text = "Not logged in.";

            Controls.AddRange([fields, menu, status]);
            MainMenuStrip = menu;

            FormLocalizer.Apply(this);
            Theming.InitializeForm(this);

            _timer.Tick += (_, _) => RefreshStatistics();
            FormClosed += (_, _) => { _timer.Stop(); _messageClient?.Disconnect(); };
        }

        private static Label Label(string text) => new() { Text = text, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };

        private void LogIn()
        {
            if (!int.TryParse(_port.Text, out int port))
            {
                MessageBox.Show(StaticLocalizer.Localize("The port must be a number."), "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var connectionInfo = new ConnectionInfo { ServerName = _server.Text.Trim(), Port = port, UserName = _userName.Text.Trim(), Password = _password.Text };
            var client = MessageClientFactory.Create(connectionInfo, out string? errorMessage);
            if (client == null)
            {
                MessageBox.Show(errorMessage ?? StaticLocalizer.Localize("Could not connect to the service."), "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _messageClient?.Disconnect();
            _messageClient = client;
            _connectionInfo = connectionInfo;
            _history.Clear();
            _certificates.Enabled = _plugins.Enabled = true;
            _status.Text = StaticLocalizer.Localize("Logged in to {0}.", connectionInfo.ServerName);
            _timer.Start();
            RefreshStatistics();
        }

        private void RefreshStatistics()
        {
            var client = _messageClient;
            if (client == null || _querying)
            {
                return;
            }

            _querying = true;
            Task.Run(() => client.Query(new QueryProxyStatistics()).Collection).ContinueWith(task => BeginInvoke(new Action(() =>
            {
                _querying = false;
                if (task.Exception != null)
                {
                    _status.Text = StaticLocalizer.Localize("The statistics could not be read: {0}", task.Exception.GetBaseException().Message);
                    return;
                }

                _history.Add(task.Result, DateTime.UtcNow);
                var total = _history.Get(PerformanceHistory.All).LastOrDefault();
                _status.Text = StaticLocalizer.Localize("{0} proxies, {1} connections, sending {2}/s, receiving {3}/s.", task.Result.Count,
                    total?.Connections ?? 0, Formatting.Bytes((ulong)(total?.SendRate ?? 0)), Formatting.Bytes((ulong)(total?.ReceiveRate ?? 0)));
            })));
        }

        private void ChooseLanguage()
        {
            var settings = UISettings.Load();
            using var form = new FormLanguage(settings.Language);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                settings.Language = form.SelectedLanguage;
                settings.Save();
                Localizer.Default.SetLanguage(settings.Language);
                MessageBox.Show(StaticLocalizer.Localize("The language is used by the windows opened from now on; restart the program to see it everywhere."),
                    "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}

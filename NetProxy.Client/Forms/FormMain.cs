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
        private readonly PerformanceHistory _history = new();
        private ConnectionInfo? _connectionInfo;
        private RmClient? _messageClient;
        private bool _querying;

        public FormMain()
        {
            InitializeComponent();
            FormLocalizer.Apply(this);

            Theming.InitializeForm(this);

            // The connection belongs to this form and ends when it closes.
            FormClosed += (_, _) => { timerStatistics.Stop(); _messageClient?.Disconnect(); };
        }

        private void MenuItemCertificates_Click(object? sender, EventArgs e)
        {
            using var form = new FormCertificates(_connectionInfo!);
            form.ShowDialog(this);
        }

        private void MenuItemPlugins_Click(object? sender, EventArgs e)
        {
            using var form = new FormPlugins(_connectionInfo!);
            form.ShowDialog(this);
        }

        private void TimerStatistics_Tick(object? sender, EventArgs e) => RefreshStatistics();

        /// <summary>
        /// Connects with what is in the fields; a failed attempt keeps the connection there was.
        /// </summary>
        private void ButtonLogIn_Click(object? sender, EventArgs e)
        {
            if (!int.TryParse(textBoxPort.Text, out int port))
            {
                MessageBox.Show(StaticLocalizer.Localize("The port must be a number."), "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var connectionInfo = new ConnectionInfo { ServerName = textBoxServer.Text.Trim(), Port = port, UserName = textBoxUserName.Text.Trim(), Password = textBoxPassword.Text };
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
            menuItemCertificates.Enabled = menuItemPlugins.Enabled = true;
            statusLabel.Text = StaticLocalizer.Localize("Logged in to {0}.", connectionInfo.ServerName);
            timerStatistics.Start();
            RefreshStatistics();
        }

        /// <summary>
        /// Reads the statistics off the UI thread; a tick that comes while a read is still
        /// running is skipped.
        /// </summary>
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
                    statusLabel.Text = StaticLocalizer.Localize("The statistics could not be read: {0}", task.Exception.GetBaseException().Message);
                    return;
                }

                _history.Add(task.Result, DateTime.UtcNow);
                var total = _history.Get(PerformanceHistory.All).LastOrDefault();
                statusLabel.Text = StaticLocalizer.Localize("{0} proxies, {1} connections, sending {2}/s, receiving {3}/s.", task.Result.Count,
                    total?.Connections ?? 0, Formatting.Bytes((ulong)(total?.SendRate ?? 0)), Formatting.Bytes((ulong)(total?.ReceiveRate ?? 0)));
            })));
        }

        private void MenuItemLanguage_Click(object? sender, EventArgs e)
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

        #region Designer.

        private System.ComponentModel.IContainer? components = null;
        private MenuStrip menuStrip;
        private ToolStripMenuItem menuItemCertificates;
        private ToolStripMenuItem menuItemPlugins;
        private ToolStripMenuItem menuItemLanguage;
        private Label labelServer;
        private TextBox textBoxServer;
        private Label labelPort;
        private TextBox textBoxPort;
        private Label labelUserName;
        private TextBox textBoxUserName;
        private Label labelPassword;
        private TextBox textBoxPassword;
        private Button buttonLogIn;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.Timer timerStatistics;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            menuStrip = new MenuStrip();
            menuItemCertificates = new ToolStripMenuItem();
            menuItemPlugins = new ToolStripMenuItem();
            menuItemLanguage = new ToolStripMenuItem();
            labelServer = new Label();
            textBoxServer = new TextBox();
            labelPort = new Label();
            textBoxPort = new TextBox();
            labelUserName = new Label();
            textBoxUserName = new TextBox();
            labelPassword = new Label();
            textBoxPassword = new TextBox();
            buttonLogIn = new Button();
            statusStrip = new StatusStrip();
            statusLabel = new ToolStripStatusLabel();
            timerStatistics = new System.Windows.Forms.Timer(components);
            menuStrip.SuspendLayout();
            statusStrip.SuspendLayout();
            SuspendLayout();
            //
            // menuStrip
            //
            menuStrip.Items.AddRange(new ToolStripItem[] { menuItemCertificates, menuItemPlugins, menuItemLanguage });
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(760, 24);
            menuStrip.TabIndex = 0;
            //
            // menuItemCertificates
            //
            menuItemCertificates.Enabled = false;
            menuItemCertificates.Name = "menuItemCertificates";
            menuItemCertificates.Text = "Certificates...";
            menuItemCertificates.Click += MenuItemCertificates_Click;
            //
            // menuItemPlugins
            //
            menuItemPlugins.Enabled = false;
            menuItemPlugins.Name = "menuItemPlugins";
            menuItemPlugins.Text = "Plugins...";
            menuItemPlugins.Click += MenuItemPlugins_Click;
            //
            // menuItemLanguage
            //
            menuItemLanguage.Name = "menuItemLanguage";
            menuItemLanguage.Text = "Language...";
            menuItemLanguage.Click += MenuItemLanguage_Click;
            //
            // labelServer
            //
            labelServer.AutoSize = true;
            labelServer.Location = new Point(12, 44);
            labelServer.Name = "labelServer";
            labelServer.Text = "Server";
            //
            // textBoxServer
            //
            textBoxServer.Location = new Point(62, 40);
            textBoxServer.Name = "textBoxServer";
            textBoxServer.Size = new Size(160, 23);
            textBoxServer.TabIndex = 1;
            textBoxServer.Text = "localhost";
            //
            // labelPort
            //
            labelPort.AutoSize = true;
            labelPort.Location = new Point(232, 44);
            labelPort.Name = "labelPort";
            labelPort.Text = "Port";
            //
            // textBoxPort
            //
            textBoxPort.Location = new Point(268, 40);
            textBoxPort.Name = "textBoxPort";
            textBoxPort.Size = new Size(60, 23);
            textBoxPort.TabIndex = 2;
            textBoxPort.Text = "5854";
            //
            // labelUserName
            //
            labelUserName.AutoSize = true;
            labelUserName.Location = new Point(338, 44);
            labelUserName.Name = "labelUserName";
            labelUserName.Text = "User";
            //
            // textBoxUserName
            //
            textBoxUserName.Location = new Point(374, 40);
            textBoxUserName.Name = "textBoxUserName";
            textBoxUserName.Size = new Size(120, 23);
            textBoxUserName.TabIndex = 3;
            textBoxUserName.Text = "administrator";
            //
            // labelPassword
            //
            labelPassword.AutoSize = true;
            labelPassword.Location = new Point(504, 44);
            labelPassword.Name = "labelPassword";
            labelPassword.Text = "Password";
            //
            // textBoxPassword
            //
            textBoxPassword.Location = new Point(564, 40);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.Size = new Size(100, 23);
            textBoxPassword.TabIndex = 4;
            textBoxPassword.UseSystemPasswordChar = true;
            //
            // buttonLogIn
            //
            buttonLogIn.Location = new Point(672, 38);
            buttonLogIn.Name = "buttonLogIn";
            buttonLogIn.Size = new Size(76, 27);
            buttonLogIn.TabIndex = 5;
            buttonLogIn.Text = "Log in";
            buttonLogIn.UseVisualStyleBackColor = true;
            buttonLogIn.Click += ButtonLogIn_Click;
            //
            // statusStrip
            //
            statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel });
            statusStrip.Location = new Point(0, 98);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(760, 22);
            //
            // statusLabel
            //
            statusLabel.Name = "statusLabel";
            statusLabel.Text = "Not logged in.";
            //
            // timerStatistics
            //
            timerStatistics.Interval = 2000;
            timerStatistics.Tick += TimerStatistics_Tick;
            //
            // FormMain
            //
            AcceptButton = buttonLogIn;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(760, 120);
            Controls.Add(buttonLogIn);
            Controls.Add(textBoxPassword);
            Controls.Add(labelPassword);
            Controls.Add(textBoxUserName);
            Controls.Add(labelUserName);
            Controls.Add(textBoxPort);
            Controls.Add(labelPort);
            Controls.Add(textBoxServer);
            Controls.Add(labelServer);
            Controls.Add(statusStrip);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            Name = "FormMain";
            Text = "NetProxy";
            menuStrip.ResumeLayout(false);
            menuStrip.PerformLayout();
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}

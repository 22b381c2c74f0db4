/*
 * Shows the service's plugins in a grid in the order the service returns them, and lets the user
 * add, edit, delete, reorder and reload plugins and choose which proxies use one. Every action
 * goes as a query through the one messaging client the connecting constructor creates, and the
 * form disconnects it when it closes. After a change, RefreshList fetches the whole list again,
 * rebuilds the grid and reselects the affected plugin by its id. Row tags carry the plugin items,
 * so Selected reads the clicked row rather than indexing the list. Saving reopens the edit dialog
 * until the save succeeds or the user cancels.
 */
using NetProxy.Client.Classes;
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NetProxy.Library.Payloads.Routing;
using NTDLS.Helpers;
using NTDLS.Localization;
using NTDLS.ReliableMessaging;
using NTDLS.WinFormsHelpers;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Plugins modal window: the platform plugins, their execution order, and which proxies use them.
    /// </summary>
    public partial class FormPlugins : Form
    {
        /// <summary>
        /// Null when connecting failed or when the parameterless constructor was used.
        /// </summary>
        private readonly RmClient? _messageClient;
        /// <summary>
        /// Replaced as a whole on each successful refresh and never changed in place.
        /// </summary>
        private List<NpPluginGridItem> _plugins = [];

        /// <summary>
        /// Constructor used for design-time.
        /// </summary>
        public FormPlugins()
        {
            InitializeComponent();
            FormLocalizer.Apply(this);
            // Replaces the designer's header texts with localized ones; the "#" header is left as
            // it is.
            LocalizeGrids();
            Theming.InitializeForm(this);
        }

        /// <summary>
        /// Connects to the service, then populates the list.
        /// </summary>
        public FormPlugins(ConnectionInfo connectionInfo)
        {
            InitializeComponent();
            FormLocalizer.Apply(this);
            LocalizeGrids();
            Theming.InitializeForm(this);

            // On failure the client is null and errorMessage may carry the reason; a fallback text
            // is used when it is null.
            _messageClient = MessageClientFactory.Create(connectionInfo, out string? errorMessage);

            if (_messageClient == null)
            {
                MessageBox.Show(errorMessage ?? StaticLocalizer.Localize("Could not connect to the service."),
                    "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // A form cannot close while it is still being constructed, so closing waits for
                // Load, and the caller's ShowDialog returns without the form staying open.
                Load += (_, _) => Close();
                return;
            }

            // The list is fetched only once the window has been shown.
            Shown += (_, _) => RefreshList();
            FormClosed += (_, _) => _messageClient?.Disconnect();
        }

        private void LocalizeGrids()
        {
            ColumnName.HeaderText = StaticLocalizer.Localize("Name");
            ColumnEnabled.HeaderText = StaticLocalizer.Localize("Enabled");
            ColumnStatus.HeaderText = StaticLocalizer.Localize("Status");
            ColumnPlugin.HeaderText = StaticLocalizer.Localize("Plugin");
            ColumnVersion.HeaderText = StaticLocalizer.Localize("Version");
            ColumnAssembly.HeaderText = StaticLocalizer.Localize("Assembly");
        }

        /// <summary>
        /// Each row carries the plugin it shows, so a grid sorted by a column header still gives the
        /// one shown; a row with no backing item gives null.
        /// </summary>
        private NpPluginGridItem? Selected => dataGridViewPlugins.CurrentRow?.Tag as NpPluginGridItem;

        private void RefreshList(Guid? select = null)
        {
            // The design-time instance has no client, so nothing is fetched.
            if (_messageClient == null) return;

            QueryPluginListReply reply;
            try
            {
                reply = _messageClient.Query(new QueryPluginList());
            }
            catch (Exception ex)
            {
                // A failed query is reported like every other query here.
                MessageBox.Show(ex.GetBaseException().Message, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // On failure the grid and _plugins keep what they showed before.
                return;
            }

            _plugins = reply.Collection;

            dataGridViewPlugins.Rows.Clear();

            for (int i = 0; i < _plugins.Count; i++)
            {
                var plugin = _plugins[i];

                // An enabled plugin that failed to load with LoadError "x" shows "Not loaded: x";
                // a disabled plugin shows only "Disabled", whatever its load state.
                string status = plugin.Enabled
                    ? (plugin.IsLoaded ? StaticLocalizer.Localize("Loaded") : StaticLocalizer.Localize("Not loaded") + ": " + plugin.LoadError)
                    : StaticLocalizer.Localize("Disabled");

                // The first cell is the 1-based position, so the third plugin in the list shows 3;
                // Rows.Add returns the new row's index, which the next lines use.
                int rowIndex = dataGridViewPlugins.Rows.Add(i + 1, plugin.Name,
                    plugin.Enabled ? StaticLocalizer.Localize("Yes") : StaticLocalizer.Localize("No"),
                    status, plugin.PluginName, plugin.PluginVersion, plugin.AssemblyPath);

                // Selected reads this tag, so the right plugin is found even after the user sorts
                // by a column.
                dataGridViewPlugins.Rows[rowIndex].Tag = plugin;
                dataGridViewPlugins.Rows[rowIndex].Cells[ColumnStatus.Index].ToolTipText = status;
                dataGridViewPlugins.Rows[rowIndex].Cells[ColumnPlugin.Index].ToolTipText = plugin.PluginDescription;

                // When select is null the comparison is false for every row, and no row is made
                // current here.
                if (select == plugin.Id)
                {
                    dataGridViewPlugins.CurrentCell = dataGridViewPlugins.Rows[rowIndex].Cells[ColumnName.Index];
                }
            }
        }

        private void DataGridViewPlugins_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for a double-click on the column header, which is ignored.
            if (e.RowIndex >= 0) Edit();
        }

        private void DataGridViewPlugins_MouseUp(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;

            var hit = dataGridViewPlugins.HitTest(e.X, e.Y);

            if (hit.RowIndex >= 0)
            {
                // A right-click first makes the clicked row current, so the menu acts on the row
                // under the mouse rather than the one selected before.
                dataGridViewPlugins.CurrentCell = dataGridViewPlugins.Rows[hit.RowIndex].Cells[ColumnName.Index];
            }

            var menu = new ContextMenuStrip();
            menu.Closed += Theming.AssertOnCloseMenu;
            // Clicking outside any row still opens the menu, but with its item disabled.
            menu.Items.Add(StaticLocalizer.Localize("Select proxies..."), null, (_, _) => SelectProxies()).Enabled = hit.RowIndex >= 0;
            menu.Show(dataGridViewPlugins, e.X, e.Y);
        }

        private void SelectProxies()
        {
            var plugin = Selected;
            if (plugin == null) return;

            try
            {
                var client = _messageClient.EnsureNotNull();

                var proxies = client.Query(new QueryProxyConfigurationList()).Collection;

                // Without proxies the selection dialog is not opened at all.
                if (proxies.Count == 0)
                {
                    MessageBox.Show(StaticLocalizer.Localize("There are no proxies yet."), "NetProxy",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using var form = new FormPluginProxies(plugin.Name, plugin.Id, proxies);
                if (form.ShowDialog(this) != DialogResult.OK) return;

                // Sends the full set of proxy ids ticked in the dialog for this plugin.
                var reply = client.Query(new QuerySetPluginProxies
                {
                    PluginId = plugin.Id,
                    ProxyIds = form.SelectedProxyIds
                });

                if (reply.Problems.Count > 0 || !string.IsNullOrEmpty(reply.Message))
                {
                    // An empty leading Message is dropped by the length filter below: with Message
                    // null and Problems "a" and "b", only "a" and "b" are listed, one per line.
                    var messages = reply.Problems.Prepend(reply.Message ?? string.Empty);

                    MessageBox.Show(StaticLocalizer.Localize("Not every proxy could be changed: {0}", string.Join(Environment.NewLine, messages.Where(o => o.Length > 0))),
                        "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetBaseException().Message, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ButtonAdd_Click(object sender, EventArgs e) => EditAndSave(null);

        private void ButtonEdit_Click(object sender, EventArgs e) => Edit();

        private void ButtonMoveUp_Click(object sender, EventArgs e) => Do(NpPluginAction.MoveUp);

        private void ButtonMoveDown_Click(object sender, EventArgs e) => Do(NpPluginAction.MoveDown);

        private void ButtonReload_Click(object sender, EventArgs e) => Do(NpPluginAction.Reload);

        /// <summary>
        /// A null plugin adds a new one. After a failed save, the dialog reopens with the user's
        /// last input (form.Result), so nothing typed is lost; only Cancel or a successful save
        /// leaves the loop.
        /// </summary>
        private void EditAndSave(NpPluginConfiguration? plugin)
        {
            while (true)
            {
                using var form = new FormPlugin(plugin, _messageClient);
                if (form.ShowDialog(this) != DialogResult.OK) break;

                QueryUpsertPluginReply reply;

                try
                {
                    // MatchByName is false, so the upsert is sent without matching by name.
                    reply = _messageClient.EnsureNotNull().Query(new QueryUpsertPlugin
                    {
                        Plugin = form.Result,
                        MatchByName = false
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(StaticLocalizer.Localize("The plugin was not saved: {0}", ex.GetBaseException().Message),
                        "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    plugin = form.Result;
                    continue;
                }

                if (!reply.Success)
                {
                    MessageBox.Show(StaticLocalizer.Localize("The plugin was not saved. {0}", reply.Message ?? string.Empty),
                        "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    plugin = form.Result;
                    continue;
                }

                // The list is refreshed before the load error is shown, so a saved plugin appears
                // and is selected even when it could not be loaded.
                RefreshList(form.Result.Id);

                if (!string.IsNullOrEmpty(reply.LoadError))
                {
                    MessageBox.Show(StaticLocalizer.Localize("The plugin was saved but could not be loaded: {0}", reply.LoadError),
                        "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                break;
            }
        }

        private void Edit()
        {
            var plugin = Selected;
            if (plugin == null) return;

            // Builds an editable copy from the grid item; Settings is passed to a new collection
            // rather than shared, so edits in the dialog do not change the item the grid shows.
            EditAndSave(new NpPluginConfiguration
            {
                Id = plugin.Id,
                Name = plugin.Name,
                Description = plugin.Description,
                Enabled = plugin.Enabled,
                AssemblyPath = plugin.AssemblyPath,
                TypeName = plugin.TypeName,
                TimeoutMilliseconds = plugin.TimeoutMilliseconds,
                Settings = new(plugin.Settings)
            });
        }

        private void ButtonDelete_Click(object sender, EventArgs e)
        {
            var plugin = Selected;
            if (plugin == null) return;

            // Nothing is sent unless the user answers Yes.
            if (MessageBox.Show(StaticLocalizer.Localize("Delete the plugin '{0}'? Proxies stop using it.", plugin.Name),
                "NetProxy", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Do(NpPluginAction.Delete);
            }
        }

        private void Do(NpPluginAction action)
        {
            var plugin = Selected;
            if (plugin == null) return;

            try
            {
                var reply = _messageClient.EnsureNotNull().Query(new QueryPluginAction
                {
                    Id = plugin.Id,
                    Action = action
                });

                // A deleted plugin has no row to reselect. The list is refreshed before any
                // message is shown, so the grid already matches the service's state when the user
                // reads it.
                RefreshList(action == NpPluginAction.Delete ? null : plugin.Id);

                if (!string.IsNullOrEmpty(reply.Message))
                {
                    MessageBox.Show(reply.Message, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // A failed query leaves the grid as it was, because the refresh above is skipped.
                MessageBox.Show(ex.GetBaseException().Message, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}

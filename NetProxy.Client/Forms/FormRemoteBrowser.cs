using NetProxy.Client.Classes;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NTDLS.Localization;
using NTDLS.ReliableMessaging;
using NTDLS.WinFormsHelpers;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Browses the directories of the machine running the service over an
    /// already connected client, so that a program, document or folder is
    /// chosen where it will be used rather than somewhere else.
    /// </summary>
    public partial class FormRemoteBrowser : Form
    {
        private readonly RmClient? _client;
        private readonly bool _foldersOnly;
        private readonly List<string> _extensions = new();
        private readonly string _initialPath = string.Empty;

        private string? _parent;
        private string _currentPath = string.Empty;
        private bool _loading;

        public string SelectedPath { get; private set; } = string.Empty;

        public FormRemoteBrowser()
        {
            InitializeComponent();
            FormLocalizer.Apply(this);
            LocalizeGrids();

            Theming.InitializeForm(this);
        }

        /// <summary>
        /// Prepares the browser against the connected service.
        /// </summary>
        /// <param name="client">The connected client to query with.</param>
        /// <param name="foldersOnly">True to choose a folder, false to choose a file.</param>
        /// <param name="extensions">The file extensions the caller will accept.</param>
        /// <param name="initialPath">The path to start in, or empty for the start of the browse list.</param>
        /// <param name="title">The dialog title.</param>
        public FormRemoteBrowser(RmClient client, bool foldersOnly, IEnumerable<string> extensions, string initialPath, string title)
            : this()
        {
            _client = client;
            _foldersOnly = foldersOnly;
            _extensions.AddRange(extensions);
            // A null path is treated as empty, which starts at the drive list.
            _initialPath = initialPath?.Trim() ?? string.Empty;
            Text = title;

            // The all-files switch means nothing without a filter to switch off, or when only
            // folders are listed.
            checkBoxAllFiles.Visible = !foldersOnly && _extensions.Count > 0;
            ColumnSize.Visible = !foldersOnly;
            ColumnType.Visible = !foldersOnly;

            buttonSelect.Text = StaticLocalizer.Localize(foldersOnly ? "Select this folder" : "Select");
            buttonSelect.Width = foldersOnly ? 120 : 75;
            // The select button is resized per mode, so it is re-anchored to sit 6 pixels left of
            // Cancel.
            buttonSelect.Left = buttonCancel.Left - buttonSelect.Width - 6;
        }

        /// <summary>
        /// The grid columns are not controls, so their headers localize by hand.
        /// </summary>
        private void LocalizeGrids()
        {
            ColumnName.HeaderText = StaticLocalizer.Localize("Name");
            ColumnType.HeaderText = StaticLocalizer.Localize("Type");
            ColumnSize.HeaderText = StaticLocalizer.Localize("Size");
            ColumnModified.HeaderText = StaticLocalizer.Localize("Modified");
        }

        private async void FormRemoteBrowser_Shown(object? sender, EventArgs e)
        {
            // The parameterless constructor leaves no client, so the form shows empty instead of
            // querying.
            if (_client != null)
            {
                await NavigateAsync(_initialPath);
            }
        }

        /// <summary>
        /// Asks the service for a directory. An empty path lists the drives.
        /// </summary>
        private async Task NavigateAsync(string path)
        {
            // Only one request at a time: a second navigation while one is outstanding is dropped,
            // not queued, so a quick double click or Enter during a read does nothing.
            if (_client == null || _loading)
            {
                return;
            }

            _loading = true;
            labelStatus.Text = StaticLocalizer.Localize("Reading...");

            try
            {
                var query = new QueryBrowse
                {
                    Path = path,
                    FoldersOnly = _foldersOnly,
                    //Listing every file in a directory would dwarf the option it is
                    //being chosen for, so files are narrowed to what is acceptable.
                    Extensions = _foldersOnly || checkBoxAllFiles.Checked ? new() : _extensions
                };

                // The query blocks, so it runs off the UI thread; the form may be closed by the
                // time it returns, hence the disposal check before touching controls.
                var reply = await Task.Run(() => _client.Query(query));

                if (IsDisposed)
                {
                    return;
                }

                // A non-empty message means the service could not read the path; the previous
                // listing and current path are kept so the user can correct it.
                if (!string.IsNullOrEmpty(reply.Message))
                {
                    labelStatus.Text = reply.Message;
                    return;
                }

                ShowListing(reply);
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    // The base exception carries the underlying cause rather than a wrapper's
                    // message.
                    labelStatus.Text = ex.GetBaseException().Message;
                }
            }
            finally
            {
                // Cleared on every path, including the early returns and failures, or the browser
                // would ignore all further navigation.
                _loading = false;
            }
        }

        private void ShowListing(QueryBrowseReply reply)
        {
            _currentPath = reply.Path;
            _parent = reply.Parent;
            textBoxPath.Text = reply.Path;
            buttonUp.Enabled = reply.Parent != null;

            dataGridViewEntries.Rows.Clear();

            foreach (var entry in reply.Entries)
            {
                int index = dataGridViewEntries.Rows.Add(
                    entry.Name,
                    entry.IsDirectory ? StaticLocalizer.Localize("Folder") : StaticLocalizer.Localize("File"),
                    entry.IsDirectory ? string.Empty : Formatting.Bytes((ulong)entry.Size),
                    //Drives have no modification time of their own.
                    entry.IsDirectory && reply.Path.Length == 0 ? string.Empty : entry.ModifiedUtc.ToLocalTime().ToString("g")
                );

                dataGridViewEntries.Rows[index].Tag = entry;
            }

            // Without clearing, the grid selects its first row after filling, which would enable
            // Select on an entry the user never chose.
            dataGridViewEntries.ClearSelection();
            dataGridViewEntries.CurrentCell = null;

            // The service can name a file to highlight, letting the initial path point at a file
            // rather than its folder; only files match.
            if (reply.Selected != null)
            {
                foreach (DataGridViewRow row in dataGridViewEntries.Rows)
                {
                    if (row.Tag is NpBrowseEntry entry && !entry.IsDirectory && entry.Name == reply.Selected)
                    {
                        row.Selected = true;
                        dataGridViewEntries.CurrentCell = row.Cells[ColumnName.Index];
                        break;
                    }
                }
            }

            // When the service cut the listing short, the count is what was received, not what the
            // directory holds.
            labelStatus.Text = reply.Truncated
                ? StaticLocalizer.Localize("Only the first {0} items are shown.", reply.Entries.Count)
                : StaticLocalizer.Localize("{0} items", reply.Entries.Count);

            UpdateSelectButton();
        }

        /// <summary>
        /// The entry behind the selected row, if there is one.
        /// </summary>
        private NpBrowseEntry? SelectedEntry
            => dataGridViewEntries.SelectedRows.Count > 0 ? dataGridViewEntries.SelectedRows[0].Tag as NpBrowseEntry : null;

        private void UpdateSelectButton()
        {
            //A file cannot be chosen while the caller is waiting on a folder.
            buttonSelect.Enabled = _foldersOnly
                ? _currentPath.Length > 0
                : SelectedEntry is { IsDirectory: false };
        }

        private void DataGridViewEntries_SelectionChanged(object? sender, EventArgs e)
        {
            UpdateSelectButton();
        }

        private async void ButtonUp_Click(object? sender, EventArgs e)
        {
            if (_parent != null)
            {
                await NavigateAsync(_parent);
            }
        }

        private async void TextBoxPath_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                // Suppressing the key stops the text box from beeping on Enter.
                e.SuppressKeyPress = true;
                await NavigateAsync(textBoxPath.Text);
            }
        }

        private async void CheckBoxAllFiles_CheckedChanged(object? sender, EventArgs e)
        {
            // Re-reads the same folder with the new filter; the service decides which files pass.
            await NavigateAsync(_currentPath);
        }

        private async void DataGridViewEntries_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Header row double clicks arrive with a negative row index.
            if (e.RowIndex < 0
                || dataGridViewEntries.Rows[e.RowIndex].Tag is not NpBrowseEntry entry)
            {
                return;
            }

            if (entry.IsDirectory)
            {
                await NavigateAsync(entry.FullPath);
            }
            else if (!_foldersOnly)
            {
                Choose(entry.FullPath);
            }
        }

        private async void DataGridViewEntries_KeyDown(object? sender, KeyEventArgs e)
        {
            //Backspace goes up a level, as in the local file dialogs.
            if (e.KeyCode == Keys.Back)
            {
                e.Handled = true;
                if (_parent != null)
                {
                    await NavigateAsync(_parent);
                }
            }
            else if (e.KeyCode == Keys.Enter && SelectedEntry is { } entry)
            {
                e.Handled = true;
                if (entry.IsDirectory)
                {
                    await NavigateAsync(entry.FullPath);
                }
                else if (!_foldersOnly)
                {
                    Choose(entry.FullPath);
                }
            }
        }

        private void ButtonSelect_Click(object? sender, EventArgs e)
        {
            if (_foldersOnly)
            {
                if (_currentPath.Length > 0)
                {
                    Choose(_currentPath);
                }
            }
            else if (SelectedEntry is { IsDirectory: false } entry)
            {
                Choose(entry.FullPath);
            }
        }

        /// <summary>
        /// Setting the result before closing is what the caller reads to tell a choice from a
        /// cancel.
        /// </summary>
        private void Choose(string path)
        {
            SelectedPath = path;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

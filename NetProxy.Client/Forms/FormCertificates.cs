/*
 * A dialog that lists the certificate bundles held by the engine and lets the user add, edit,
 * delete and reload them over a reliable-messaging client. The connecting constructor opens that
 * client, fills the grid once the form is shown, and disconnects when the form closes. RefreshList
 * replaces both _certificates and the grid rows, and it stores each item in its row's Tag so that
 * Selected reads the item from the row. Add and Edit both go through EditAndSave, which reopens
 * the editor until the upsert succeeds or the user cancels. Delete refuses bundles that are still
 * in use, asks for confirmation, then sends a delete action and reloads.
 */
using NetProxy.Client.Classes;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NetProxy.Library.Payloads.Routing;
using NTDLS.Localization;
using NTDLS.ReliableMessaging;
using NTDLS.WinFormsHelpers;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// The certificate bundles the engine keeps on file.
    /// </summary>
    public class FormCertificates : Form
    {
        /// <summary>
        /// Replaced as a whole on each successful refresh. Grid rows point at these same items
        /// through their Tag.
        /// </summary>
        private List<NpCertificateGridItem> _certificates = [];
        /// <summary>
        /// Null when the parameterless constructor is used or the connection fails. Each query path
        /// here either returns early on null or calls EnsureNotNull.
        /// </summary>
        private readonly RmClient? _messageClient;

        /// <summary>
        /// Builds the form without a client, so RefreshList returns at once and the grid stays
        /// empty.
        /// </summary>
        public FormCertificates()
        {
            InitializeComponent();
            FormLocalizer.Apply(this);
            LocalizeGrids();

            Theming.InitializeForm(this);
        }

        /// <summary>
        /// Opens its own connection to the engine.
        /// </summary>
        public FormCertificates(ConnectionInfo connectionInfo)
        {
            InitializeComponent();
            FormLocalizer.Apply(this);

            LocalizeGrids();

            Theming.InitializeForm(this);

            _messageClient = MessageClientFactory.Create(connectionInfo, out string? connectError);
            if (_messageClient == null)
            {
                MessageBox.Show(connectError ?? StaticLocalizer.Localize("Could not connect to the service."), "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Closing is deferred to Load, so the caller's Show or ShowDialog runs normally
                // and the form then closes straight away.
                Load += (_, _) => Close();
                return;
            }

            // The first query runs once the form is on screen, so any error box it raises appears
            // over the visible form.
            Shown += (_, _) => RefreshList();

            // Releases the connection this form opened, and only when the form closes.
            FormClosed += (_, _) => _messageClient?.Disconnect();
        }

        /// <summary>
        /// Sets the grid headers through the localizer.
        /// </summary>
        private void LocalizeGrids()
        {
            ColumnName.HeaderText = StaticLocalizer.Localize("Name");
            ColumnExpires.HeaderText = StaticLocalizer.Localize("Expires");
            ColumnDaysLeft.HeaderText = StaticLocalizer.Localize("Days left");
            ColumnUsedBy.HeaderText = StaticLocalizer.Localize("Used by");
            ColumnFile.HeaderText = StaticLocalizer.Localize("File");
            ColumnSubject.HeaderText = StaticLocalizer.Localize("Subject");
        }

        /// <summary>
        /// The selected bundle, or null when none is. Each row carries its own, so a grid sorted by a
        /// column header still gives the one shown.
        /// </summary>
        private NpCertificateGridItem? Selected => dataGridViewCertificates.CurrentRow?.Tag as NpCertificateGridItem;

        /// <summary>
        /// Re-reads the grid from the engine and selects the given bundle.
        /// </summary>
        private void RefreshList(Guid? select = null)
        {
            if (_messageClient == null)
            {
                return;
            }

            // Sorting by name, ignoring case in the current culture, keeps the order stable
            // between refreshes. A failed query is reported like every other query here.
            try
            {
                // For example, names returned as "beta", "Alpha", "gamma" are listed as Alpha,
                // beta, gamma. If the query throws, the previous list and rows are left as they
                // were.
                _certificates = _messageClient.Query(new QueryCertificateList())
                    .Collection.OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetBaseException().Message, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Rows are cleared only after a successful query, so a failed refresh never blanks the
            // grid.
            dataGridViewCertificates.Rows.Clear();

            foreach (var item in _certificates)
            {
                // Values must follow the column order: Name, Expires, Days left, Used by, File,
                // Subject. A missing expiry or day count shows "-". A bundle that is not loaded
                // shows "Not loaded: " followed by its error in place of the subject.
                var index = dataGridViewCertificates.Rows.Add(
                    item.Name,
                    item.NotAfterUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? "-",
                    item.DaysLeft?.ToString() ?? "-",
                    string.Join(", ", item.UsedBy),
                    item.Path,
                    item.IsLoaded ? item.Subject : $"{StaticLocalizer.Localize("Not loaded")}: {item.Error}");

                var row = dataGridViewCertificates.Rows[index];
                // Selected reads the item from this Tag, so sorting by a column header cannot
                // point it at the wrong bundle.
                row.Tag = item;
                // Tooltips carry the full text of cells that may be too narrow to show it, and
                // UsedBy is listed one name per line.
                row.Cells[ColumnSubject.Index].ToolTipText = item.IsLoaded ? item.Subject ?? string.Empty : item.Error ?? string.Empty;
                row.Cells[ColumnFile.Index].ToolTipText = item.Path;
                row.Cells[ColumnUsedBy.Index].ToolTipText = string.Join(Environment.NewLine, item.UsedBy);

                // Red marks a bundle that is unloaded or has fewer than 14 days left. For example,
                // 13 or a negative count turns red and 14 does not. A null DaysLeft fails the
                // pattern, so it stays uncoloured unless the bundle is also unloaded.
                if (!item.IsLoaded || (item.DaysLeft is < 14))
                {
                    row.DefaultCellStyle.ForeColor = Color.Firebrick;
                }

                // When select is null this never matches, and no row is made current by the loop.
                if (select == item.Id)
                {
                    dataGridViewCertificates.CurrentCell = row.Cells[ColumnName.Index];
                }
            }
        }

        /// <summary>
        /// Double-clicking a row opens it.
        /// </summary>
        private void DataGridViewCertificates_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for the column header, so double-clicking a header does not open the
            // editor.
            if (e.RowIndex >= 0)
            {
                Edit();
            }
        }

        private void ButtonAdd_Click(object sender, EventArgs e)
        {
            // No existing bundle is passed, so a new one is saved through the same upsert path as
            // edits.
            EditAndSave(null);
        }

        private void ButtonEdit_Click(object sender, EventArgs e)
        {
            Edit();
        }

        private void ButtonRefresh_Click(object sender, EventArgs e)
        {
            // Reselects the same bundle by Id rather than by row position, because the reload may
            // reorder the rows.
            RefreshList(Selected?.Id);
        }

        /// <summary>
        /// Shows the editor, sends what it collects, and repeats when the engine refuses so
        /// nothing entered is lost.
        /// </summary>
        private void EditAndSave(NpCertificateConfiguration? certificate)
        {
            // The loop ends only when the editor is cancelled or a save succeeds. After either
            // kind of failure, the editor reopens seeded with what the user entered (frm.Result).
            while (true)
            {
                // Each editor is disposed at the end of its own pass, before the next one is
                // created.
                using var frm = new FormCertificate(certificate, _messageClient);
                if (frm.ShowDialog(this) != DialogResult.OK)
                {
                    break;
                }

                QueryUpsertCertificateReply reply;
                try
                {
                    reply = _messageClient.EnsureNotNull().Query(new QueryUpsertCertificate
                    {
                        Certificate = frm.Result,
                        MatchByName = false
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(StaticLocalizer.Localize("The certificate was not saved: {0}", ex.GetBaseException().Message),
                        "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    certificate = frm.Result;
                    continue;
                }

                if (!reply.Success)
                {
                    MessageBox.Show(StaticLocalizer.Localize("The certificate was not saved. {0}", reply.Message ?? string.Empty),
                        "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    certificate = frm.Result;
                    continue;
                }

                // The list is reloaded before any load warning appears, so the saved bundle is
                // already listed and current behind that message.
                RefreshList(frm.Result.Id);

                if (!string.IsNullOrEmpty(reply.LoadError))
                {
                    MessageBox.Show(StaticLocalizer.Localize("The certificate was saved but its file could not be loaded: {0}", reply.LoadError),
                        "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                break;
            }
        }

        private void Edit()
        {
            var selected = Selected;
            if (selected == null)
            {
                return;
            }

            // A fresh configuration is copied from the grid item, so the editor never works on the
            // object held in _certificates.
            EditAndSave(new NpCertificateConfiguration
            {
                Id = selected.Id,
                Name = selected.Name,
                Description = selected.Description,
                Path = selected.Path,
                Password = selected.Password
            });
        }

        private void ButtonDelete_Click(object sender, EventArgs e)
        {
            var selected = Selected;
            if (selected == null)
            {
                return;
            }

            // For example, a UsedBy of "web" and "api" blocks the delete and names "web, api" in
            // the message.
            if (selected.UsedBy.Count > 0)
            {
                MessageBox.Show(StaticLocalizer.Localize("The certificate '{0}' is used by {1}. Change those proxies first.",
                    selected.Name, string.Join(", ", selected.UsedBy)), "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // No is the default button, so pressing Enter on the prompt does not delete.
            if (MessageBox.Show(StaticLocalizer.Localize("Delete the certificate '{0}'?", selected.Name), "NetProxy",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                var reply = _messageClient.EnsureNotNull().Query(new QueryCertificateAction
                {
                    Id = selected.Id,
                    Action = NpCertificateAction.Delete
                });
                // The grid is reloaded whether or not the engine accepted the delete. A refusal
                // that carries no message shows nothing.
                RefreshList();
                if (!reply.Success && !string.IsNullOrEmpty(reply.Message))
                {
                    MessageBox.Show(reply.Message, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetBaseException().Message, "NetProxy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        #region Designer.

        private System.ComponentModel.IContainer? components = null;
        private DataGridView dataGridViewCertificates;
        private DataGridViewTextBoxColumn ColumnName;
        private DataGridViewTextBoxColumn ColumnExpires;
        private DataGridViewTextBoxColumn ColumnDaysLeft;
        private DataGridViewTextBoxColumn ColumnUsedBy;
        private DataGridViewTextBoxColumn ColumnFile;
        private DataGridViewTextBoxColumn ColumnSubject;
        private Button buttonAdd;
        private Button buttonEdit;
        private Button buttonDelete;
        private Button buttonRefresh;
        /// <summary>
        /// Has no Click handler. Its DialogResult closes the dialog, and as the CancelButton it
        /// also answers Escape.
        /// </summary>
        private Button buttonClose;
        private Label labelInfo;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Column FillWeights (16, 11, 8, 20, 25, 20) split the grid's width in that proportion,
        /// because the columns use Fill auto-sizing.
        /// </summary>
        private void InitializeComponent()
        {
            dataGridViewCertificates = new DataGridView();
            ColumnName = new DataGridViewTextBoxColumn();
            ColumnExpires = new DataGridViewTextBoxColumn();
            ColumnDaysLeft = new DataGridViewTextBoxColumn();
            ColumnUsedBy = new DataGridViewTextBoxColumn();
            ColumnFile = new DataGridViewTextBoxColumn();
            ColumnSubject = new DataGridViewTextBoxColumn();
            buttonAdd = new Button();
            buttonEdit = new Button();
            buttonDelete = new Button();
            buttonRefresh = new Button();
            buttonClose = new Button();
            labelInfo = new Label();
            ((System.ComponentModel.ISupportInitialize)dataGridViewCertificates).BeginInit();
            SuspendLayout();
            //
            // dataGridViewCertificates
            //
            DataGridViewCellStyle rightAligned = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight };
            dataGridViewCertificates.AllowUserToAddRows = false;
            dataGridViewCertificates.AllowUserToDeleteRows = false;
            dataGridViewCertificates.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dataGridViewCertificates.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewCertificates.BackgroundColor = SystemColors.ButtonFace;
            dataGridViewCertificates.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCertificates.Columns.AddRange(new DataGridViewColumn[] { ColumnName, ColumnExpires, ColumnDaysLeft, ColumnUsedBy, ColumnFile, ColumnSubject });
            dataGridViewCertificates.Location = new Point(12, 12);
            dataGridViewCertificates.MultiSelect = false;
            dataGridViewCertificates.Name = "dataGridViewCertificates";
            dataGridViewCertificates.ReadOnly = true;
            dataGridViewCertificates.RowHeadersVisible = false;
            dataGridViewCertificates.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridViewCertificates.Size = new Size(856, 330);
            dataGridViewCertificates.TabIndex = 0;
            dataGridViewCertificates.CellDoubleClick += DataGridViewCertificates_CellDoubleClick;
            //
            // ColumnName
            //
            ColumnName.FillWeight = 16F;
            ColumnName.HeaderText = "Name";
            ColumnName.Name = "ColumnName";
            ColumnName.ReadOnly = true;
            //
            // ColumnExpires
            //
            ColumnExpires.FillWeight = 11F;
            ColumnExpires.HeaderText = "Expires";
            ColumnExpires.Name = "ColumnExpires";
            ColumnExpires.ReadOnly = true;
            //
            // ColumnDaysLeft
            //
            ColumnDaysLeft.DefaultCellStyle = rightAligned;
            ColumnDaysLeft.FillWeight = 8F;
            ColumnDaysLeft.HeaderText = "Days left";
            ColumnDaysLeft.Name = "ColumnDaysLeft";
            ColumnDaysLeft.ReadOnly = true;
            //
            // ColumnUsedBy
            //
            ColumnUsedBy.FillWeight = 20F;
            ColumnUsedBy.HeaderText = "Used by";
            ColumnUsedBy.Name = "ColumnUsedBy";
            ColumnUsedBy.ReadOnly = true;
            //
            // ColumnFile
            //
            ColumnFile.FillWeight = 25F;
            ColumnFile.HeaderText = "File";
            ColumnFile.Name = "ColumnFile";
            ColumnFile.ReadOnly = true;
            //
            // ColumnSubject
            //
            ColumnSubject.FillWeight = 20F;
            ColumnSubject.HeaderText = "Subject";
            ColumnSubject.Name = "ColumnSubject";
            ColumnSubject.ReadOnly = true;
            //
            // buttonAdd
            //
            buttonAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonAdd.Location = new Point(12, 354);
            buttonAdd.Name = "buttonAdd";
            buttonAdd.Size = new Size(95, 28);
            buttonAdd.TabIndex = 1;
            buttonAdd.Text = "Add...";
            buttonAdd.UseVisualStyleBackColor = true;
            buttonAdd.Click += ButtonAdd_Click;
            //
            // buttonEdit
            //
            buttonEdit.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonEdit.Location = new Point(113, 354);
            buttonEdit.Name = "buttonEdit";
            buttonEdit.Size = new Size(95, 28);
            buttonEdit.TabIndex = 2;
            buttonEdit.Text = "Edit...";
            buttonEdit.UseVisualStyleBackColor = true;
            buttonEdit.Click += ButtonEdit_Click;
            //
            // buttonDelete
            //
            buttonDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonDelete.Location = new Point(214, 354);
            buttonDelete.Name = "buttonDelete";
            buttonDelete.Size = new Size(95, 28);
            buttonDelete.TabIndex = 3;
            buttonDelete.Text = "Delete";
            buttonDelete.UseVisualStyleBackColor = true;
            buttonDelete.Click += ButtonDelete_Click;
            //
            // buttonRefresh
            //
            buttonRefresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonRefresh.Location = new Point(315, 354);
            buttonRefresh.Name = "buttonRefresh";
            buttonRefresh.Size = new Size(95, 28);
            buttonRefresh.TabIndex = 4;
            buttonRefresh.Text = "Refresh";
            buttonRefresh.UseVisualStyleBackColor = true;
            buttonRefresh.Click += ButtonRefresh_Click;
            //
            // buttonClose
            //
            buttonClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonClose.DialogResult = DialogResult.OK;
            buttonClose.Location = new Point(773, 382);
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new Size(95, 28);
            buttonClose.TabIndex = 5;
            buttonClose.Text = "Close";
            buttonClose.UseVisualStyleBackColor = true;
            //
            // labelInfo
            //
            labelInfo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            labelInfo.AutoSize = true;
            labelInfo.Location = new Point(12, 392);
            labelInfo.Name = "labelInfo";
            labelInfo.Size = new Size(502, 15);
            labelInfo.TabIndex = 6;
            labelInfo.Text = "Proxies use a certificate by its name. A renewed file is picked up by every proxy that uses it.";
            //
            // FormCertificates
            //
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonClose;
            ClientSize = new Size(880, 420);
            Controls.Add(labelInfo);
            Controls.Add(buttonClose);
            Controls.Add(buttonRefresh);
            Controls.Add(buttonDelete);
            Controls.Add(buttonEdit);
            Controls.Add(buttonAdd);
            Controls.Add(dataGridViewCertificates);
            MinimumSize = new Size(720, 360);
            Name = "FormCertificates";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Certificates";
            ((System.ComponentModel.ISupportInitialize)dataGridViewCertificates).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}

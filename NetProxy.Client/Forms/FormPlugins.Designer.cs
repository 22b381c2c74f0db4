namespace NetProxy.Client.Forms
{
    partial class FormPlugins
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormPlugins));
            dataGridViewPlugins = new System.Windows.Forms.DataGridView();
            ColumnOrder = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColumnName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColumnEnabled = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColumnStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColumnPlugin = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColumnVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ColumnAssembly = new System.Windows.Forms.DataGridViewTextBoxColumn();
            buttonAdd = new System.Windows.Forms.Button();
            buttonEdit = new System.Windows.Forms.Button();
            buttonDelete = new System.Windows.Forms.Button();
            buttonMoveUp = new System.Windows.Forms.Button();
            buttonMoveDown = new System.Windows.Forms.Button();
            buttonReload = new System.Windows.Forms.Button();
            buttonClose = new System.Windows.Forms.Button();
            labelOrderInfo = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)dataGridViewPlugins).BeginInit();
            SuspendLayout();
            // 
            // dataGridViewPlugins
            // 
            dataGridViewPlugins.AllowUserToAddRows = false;
            dataGridViewPlugins.AllowUserToDeleteRows = false;
            dataGridViewPlugins.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            dataGridViewPlugins.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewPlugins.BackgroundColor = System.Drawing.SystemColors.ButtonFace;
            dataGridViewPlugins.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewPlugins.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { ColumnOrder, ColumnName, ColumnEnabled, ColumnStatus, ColumnPlugin, ColumnVersion, ColumnAssembly });
            dataGridViewPlugins.Location = new System.Drawing.Point(12, 12);
            dataGridViewPlugins.MultiSelect = false;
            dataGridViewPlugins.Name = "dataGridViewPlugins";
            dataGridViewPlugins.ReadOnly = true;
            dataGridViewPlugins.RowHeadersVisible = false;
            dataGridViewPlugins.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            dataGridViewPlugins.Size = new System.Drawing.Size(796, 330);
            dataGridViewPlugins.TabIndex = 0;
            dataGridViewPlugins.CellDoubleClick += DataGridViewPlugins_CellDoubleClick;
            dataGridViewPlugins.MouseUp += DataGridViewPlugins_MouseUp;
            // 
            // ColumnOrder
            // 
            ColumnOrder.FillWeight = 6F;
            ColumnOrder.HeaderText = "#";
            ColumnOrder.Name = "ColumnOrder";
            ColumnOrder.ReadOnly = true;
            // 
            // ColumnName
            // 
            ColumnName.FillWeight = 20F;
            ColumnName.HeaderText = "Name";
            ColumnName.Name = "ColumnName";
            ColumnName.ReadOnly = true;
            // 
            // ColumnEnabled
            // 
            ColumnEnabled.FillWeight = 10F;
            ColumnEnabled.HeaderText = "Enabled";
            ColumnEnabled.Name = "ColumnEnabled";
            ColumnEnabled.ReadOnly = true;
            // 
            // ColumnStatus
            // 
            ColumnStatus.FillWeight = 24F;
            ColumnStatus.HeaderText = "Status";
            ColumnStatus.Name = "ColumnStatus";
            ColumnStatus.ReadOnly = true;
            // 
            // ColumnPlugin
            // 
            ColumnPlugin.FillWeight = 16F;
            ColumnPlugin.HeaderText = "Plugin";
            ColumnPlugin.Name = "ColumnPlugin";
            ColumnPlugin.ReadOnly = true;
            // 
            // ColumnVersion
            // 
            ColumnVersion.FillWeight = 10F;
            ColumnVersion.HeaderText = "Version";
            ColumnVersion.Name = "ColumnVersion";
            ColumnVersion.ReadOnly = true;
            // 
            // ColumnAssembly
            // 
            ColumnAssembly.FillWeight = 30F;
            ColumnAssembly.HeaderText = "Assembly";
            ColumnAssembly.Name = "ColumnAssembly";
            ColumnAssembly.ReadOnly = true;
            // 
            // buttonAdd
            // 
            buttonAdd.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            buttonAdd.Location = new System.Drawing.Point(12, 354);
            buttonAdd.Name = "buttonAdd";
            buttonAdd.Size = new System.Drawing.Size(95, 28);
            buttonAdd.TabIndex = 1;
            buttonAdd.Text = "Add...";
            buttonAdd.UseVisualStyleBackColor = true;
            buttonAdd.Click += ButtonAdd_Click;
            // 
            // buttonEdit
            // 
            buttonEdit.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            buttonEdit.Location = new System.Drawing.Point(113, 354);
            buttonEdit.Name = "buttonEdit";
            buttonEdit.Size = new System.Drawing.Size(95, 28);
            buttonEdit.TabIndex = 2;
            buttonEdit.Text = "Edit...";
            buttonEdit.UseVisualStyleBackColor = true;
            buttonEdit.Click += ButtonEdit_Click;
            // 
            // buttonDelete
            // 
            buttonDelete.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            buttonDelete.Location = new System.Drawing.Point(214, 354);
            buttonDelete.Name = "buttonDelete";
            buttonDelete.Size = new System.Drawing.Size(95, 28);
            buttonDelete.TabIndex = 3;
            buttonDelete.Text = "Delete";
            buttonDelete.UseVisualStyleBackColor = true;
            buttonDelete.Click += ButtonDelete_Click;
            // 
            // buttonMoveUp
            // 
            buttonMoveUp.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            buttonMoveUp.Location = new System.Drawing.Point(315, 354);
            buttonMoveUp.Name = "buttonMoveUp";
            buttonMoveUp.Size = new System.Drawing.Size(95, 28);
            buttonMoveUp.TabIndex = 4;
            buttonMoveUp.Text = "Move up";
            buttonMoveUp.UseVisualStyleBackColor = true;
            buttonMoveUp.Click += ButtonMoveUp_Click;
            // 
            // buttonMoveDown
            // 
            buttonMoveDown.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            buttonMoveDown.Location = new System.Drawing.Point(416, 354);
            buttonMoveDown.Name = "buttonMoveDown";
            buttonMoveDown.Size = new System.Drawing.Size(95, 28);
            buttonMoveDown.TabIndex = 5;
            buttonMoveDown.Text = "Move down";
            buttonMoveDown.UseVisualStyleBackColor = true;
            buttonMoveDown.Click += ButtonMoveDown_Click;
            // 
            // buttonReload
            // 
            buttonReload.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            buttonReload.Location = new System.Drawing.Point(517, 354);
            buttonReload.Name = "buttonReload";
            buttonReload.Size = new System.Drawing.Size(95, 28);
            buttonReload.TabIndex = 6;
            buttonReload.Text = "Reload";
            buttonReload.UseVisualStyleBackColor = true;
            buttonReload.Click += ButtonReload_Click;
            // 
            // buttonClose
            // 
            buttonClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            buttonClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            buttonClose.Location = new System.Drawing.Point(713, 382);
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new System.Drawing.Size(95, 28);
            buttonClose.TabIndex = 7;
            buttonClose.Text = "Close";
            buttonClose.UseVisualStyleBackColor = true;
            // 
            // labelOrderInfo
            // 
            labelOrderInfo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            labelOrderInfo.AutoSize = true;
            labelOrderInfo.Location = new System.Drawing.Point(12, 392);
            labelOrderInfo.Name = "labelOrderInfo";
            labelOrderInfo.Size = new System.Drawing.Size(474, 15);
            labelOrderInfo.TabIndex = 8;
            labelOrderInfo.Text = "Plugins are called in this order. A proxy uses the plugins that are ticked on its Plugins tab.";
            // 
            // FormPlugins
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = buttonClose;
            ClientSize = new System.Drawing.Size(820, 420);
            Controls.Add(labelOrderInfo);
            Controls.Add(buttonClose);
            Controls.Add(buttonReload);
            Controls.Add(buttonMoveDown);
            Controls.Add(buttonMoveUp);
            Controls.Add(buttonDelete);
            Controls.Add(buttonEdit);
            Controls.Add(buttonAdd);
            Controls.Add(dataGridViewPlugins);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MinimumSize = new System.Drawing.Size(720, 360);
            Name = "FormPlugins";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Plugins";
            ((System.ComponentModel.ISupportInitialize)dataGridViewPlugins).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.DataGridView dataGridViewPlugins;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnOrder;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnName;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnEnabled;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnStatus;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnPlugin;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnVersion;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnAssembly;
        private System.Windows.Forms.Button buttonAdd;
        private System.Windows.Forms.Button buttonEdit;
        private System.Windows.Forms.Button buttonDelete;
        private System.Windows.Forms.Button buttonMoveUp;
        private System.Windows.Forms.Button buttonMoveDown;
        private System.Windows.Forms.Button buttonReload;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Label labelOrderInfo;
    }
}

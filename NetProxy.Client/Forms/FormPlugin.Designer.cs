namespace NetProxy.Client.Forms
{
    partial class FormPlugin
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.TextBox textBoxName;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.TextBox textBoxDescription;
        private System.Windows.Forms.CheckBox checkBoxEnabled;
        private System.Windows.Forms.Label labelAssemblyPath;
        private System.Windows.Forms.TextBox textBoxAssemblyPath;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.Label labelTypeName;
        private System.Windows.Forms.TextBox textBoxTypeName;
        private System.Windows.Forms.Label labelTimeout;
        private System.Windows.Forms.TextBox textBoxTimeout;
        private System.Windows.Forms.Label labelSettings;
        private System.Windows.Forms.TextBox textBoxSettings;
        private System.Windows.Forms.Label labelNotes;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonCancel;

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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormPlugin));
            labelName = new System.Windows.Forms.Label();
            textBoxName = new System.Windows.Forms.TextBox();
            labelDescription = new System.Windows.Forms.Label();
            textBoxDescription = new System.Windows.Forms.TextBox();
            checkBoxEnabled = new System.Windows.Forms.CheckBox();
            labelAssemblyPath = new System.Windows.Forms.Label();
            textBoxAssemblyPath = new System.Windows.Forms.TextBox();
            buttonBrowse = new System.Windows.Forms.Button();
            labelTypeName = new System.Windows.Forms.Label();
            textBoxTypeName = new System.Windows.Forms.TextBox();
            labelTimeout = new System.Windows.Forms.Label();
            textBoxTimeout = new System.Windows.Forms.TextBox();
            labelSettings = new System.Windows.Forms.Label();
            textBoxSettings = new System.Windows.Forms.TextBox();
            labelNotes = new System.Windows.Forms.Label();
            buttonSave = new System.Windows.Forms.Button();
            buttonCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // labelName
            // 
            labelName.AutoSize = true;
            labelName.Location = new System.Drawing.Point(12, 9);
            labelName.Name = "labelName";
            labelName.Size = new System.Drawing.Size(39, 15);
            labelName.TabIndex = 0;
            labelName.Text = "Name";
            // 
            // textBoxName
            // 
            textBoxName.Location = new System.Drawing.Point(13, 27);
            textBoxName.Name = "textBoxName";
            textBoxName.Size = new System.Drawing.Size(418, 23);
            textBoxName.TabIndex = 1;
            // 
            // labelDescription
            // 
            labelDescription.AutoSize = true;
            labelDescription.Location = new System.Drawing.Point(12, 55);
            labelDescription.Name = "labelDescription";
            labelDescription.Size = new System.Drawing.Size(67, 15);
            labelDescription.TabIndex = 2;
            labelDescription.Text = "Description";
            // 
            // textBoxDescription
            // 
            textBoxDescription.Location = new System.Drawing.Point(13, 73);
            textBoxDescription.Name = "textBoxDescription";
            textBoxDescription.Size = new System.Drawing.Size(418, 23);
            textBoxDescription.TabIndex = 3;
            // 
            // checkBoxEnabled
            // 
            checkBoxEnabled.AutoSize = true;
            checkBoxEnabled.Location = new System.Drawing.Point(13, 393);
            checkBoxEnabled.Name = "checkBoxEnabled";
            checkBoxEnabled.Size = new System.Drawing.Size(68, 19);
            checkBoxEnabled.TabIndex = 4;
            checkBoxEnabled.Text = "Enabled";
            checkBoxEnabled.UseVisualStyleBackColor = true;
            // 
            // labelAssemblyPath
            // 
            labelAssemblyPath.AutoSize = true;
            labelAssemblyPath.Location = new System.Drawing.Point(12, 101);
            labelAssemblyPath.Name = "labelAssemblyPath";
            labelAssemblyPath.Size = new System.Drawing.Size(85, 15);
            labelAssemblyPath.TabIndex = 5;
            labelAssemblyPath.Text = "Assembly (.dll)";
            // 
            // textBoxAssemblyPath
            // 
            textBoxAssemblyPath.Location = new System.Drawing.Point(13, 119);
            textBoxAssemblyPath.Name = "textBoxAssemblyPath";
            textBoxAssemblyPath.Size = new System.Drawing.Size(375, 23);
            textBoxAssemblyPath.TabIndex = 6;
            // 
            // buttonBrowse
            // 
            buttonBrowse.Location = new System.Drawing.Point(394, 119);
            buttonBrowse.Name = "buttonBrowse";
            buttonBrowse.Size = new System.Drawing.Size(37, 25);
            buttonBrowse.TabIndex = 7;
            buttonBrowse.Text = "...";
            buttonBrowse.UseVisualStyleBackColor = true;
            buttonBrowse.Click += ButtonBrowse_Click;
            // 
            // labelTypeName
            // 
            labelTypeName.AutoSize = true;
            labelTypeName.Location = new System.Drawing.Point(12, 147);
            labelTypeName.Name = "labelTypeName";
            labelTypeName.Size = new System.Drawing.Size(89, 15);
            labelTypeName.TabIndex = 8;
            labelTypeName.Text = "Class (optional)";
            // 
            // textBoxTypeName
            // 
            textBoxTypeName.Location = new System.Drawing.Point(13, 165);
            textBoxTypeName.Name = "textBoxTypeName";
            textBoxTypeName.Size = new System.Drawing.Size(418, 23);
            textBoxTypeName.TabIndex = 9;
            // 
            // labelTimeout
            // 
            labelTimeout.AutoSize = true;
            labelTimeout.Location = new System.Drawing.Point(12, 193);
            labelTimeout.Name = "labelTimeout";
            labelTimeout.Size = new System.Drawing.Size(88, 15);
            labelTimeout.TabIndex = 10;
            labelTimeout.Text = "Time limit (ms)";
            // 
            // textBoxTimeout
            // 
            textBoxTimeout.Location = new System.Drawing.Point(13, 211);
            textBoxTimeout.Name = "textBoxTimeout";
            textBoxTimeout.Size = new System.Drawing.Size(100, 23);
            textBoxTimeout.TabIndex = 11;
            // 
            // labelSettings
            // 
            labelSettings.AutoSize = true;
            labelSettings.Location = new System.Drawing.Point(12, 239);
            labelSettings.Name = "labelSettings";
            labelSettings.Size = new System.Drawing.Size(191, 15);
            labelSettings.TabIndex = 12;
            labelSettings.Text = "Settings (one name=value per line)";
            // 
            // textBoxSettings
            // 
            textBoxSettings.AcceptsReturn = true;
            textBoxSettings.Location = new System.Drawing.Point(13, 257);
            textBoxSettings.Multiline = true;
            textBoxSettings.Name = "textBoxSettings";
            textBoxSettings.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textBoxSettings.Size = new System.Drawing.Size(536, 130);
            textBoxSettings.TabIndex = 13;
            // 
            // labelNotes
            // 
            labelNotes.Location = new System.Drawing.Point(3, 428);
            labelNotes.Name = "labelNotes";
            labelNotes.Size = new System.Drawing.Size(536, 45);
            labelNotes.TabIndex = 14;
            labelNotes.Text = "The assembly path is on the machine that the service runs on. A relative path is relative to the folder of the service. The plugin reads its settings as typed here, so do not keep secrets in them.";
            // 
            // buttonSave
            // 
            buttonSave.Location = new System.Drawing.Point(331, 476);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new System.Drawing.Size(100, 27);
            buttonSave.TabIndex = 15;
            buttonSave.Text = "Save";
            buttonSave.UseVisualStyleBackColor = true;
            buttonSave.Click += ButtonSave_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(448, 476);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(100, 27);
            buttonCancel.TabIndex = 16;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // FormPlugin
            // 
            AcceptButton = buttonSave;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(560, 513);
            Controls.Add(buttonCancel);
            Controls.Add(buttonSave);
            Controls.Add(labelNotes);
            Controls.Add(textBoxSettings);
            Controls.Add(labelSettings);
            Controls.Add(textBoxTimeout);
            Controls.Add(labelTimeout);
            Controls.Add(textBoxTypeName);
            Controls.Add(labelTypeName);
            Controls.Add(buttonBrowse);
            Controls.Add(textBoxAssemblyPath);
            Controls.Add(labelAssemblyPath);
            Controls.Add(checkBoxEnabled);
            Controls.Add(textBoxDescription);
            Controls.Add(labelDescription);
            Controls.Add(textBoxName);
            Controls.Add(labelName);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormPlugin";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Plugin";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}

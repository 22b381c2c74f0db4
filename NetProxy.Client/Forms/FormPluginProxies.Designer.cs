namespace NetProxy.Client.Forms
{
    partial class FormPluginProxies
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label labelPrompt;
        private System.Windows.Forms.CheckBox checkBoxCheckAll;
        private System.Windows.Forms.CheckedListBox checkedListBoxProxies;
        private System.Windows.Forms.Button buttonOk;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormPluginProxies));
            labelPrompt = new System.Windows.Forms.Label();
            checkBoxCheckAll = new System.Windows.Forms.CheckBox();
            checkedListBoxProxies = new System.Windows.Forms.CheckedListBox();
            buttonOk = new System.Windows.Forms.Button();
            buttonCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // labelPrompt
            // 
            labelPrompt.Location = new System.Drawing.Point(12, 12);
            labelPrompt.Name = "labelPrompt";
            labelPrompt.Size = new System.Drawing.Size(320, 34);
            labelPrompt.TabIndex = 0;
            labelPrompt.Text = "Choose the proxies that use the plugin.";
            // 
            // checkBoxCheckAll
            // 
            checkBoxCheckAll.AutoSize = true;
            checkBoxCheckAll.Location = new System.Drawing.Point(14, 49);
            checkBoxCheckAll.Name = "checkBoxCheckAll";
            checkBoxCheckAll.Size = new System.Drawing.Size(77, 19);
            checkBoxCheckAll.TabIndex = 1;
            checkBoxCheckAll.Text = "Check all";
            checkBoxCheckAll.UseVisualStyleBackColor = true;
            checkBoxCheckAll.CheckedChanged += CheckBoxCheckAll_CheckedChanged;
            // 
            // checkedListBoxProxies
            // 
            checkedListBoxProxies.CheckOnClick = true;
            checkedListBoxProxies.FormattingEnabled = true;
            checkedListBoxProxies.IntegralHeight = false;
            checkedListBoxProxies.Location = new System.Drawing.Point(12, 74);
            checkedListBoxProxies.Name = "checkedListBoxProxies";
            checkedListBoxProxies.Size = new System.Drawing.Size(320, 275);
            checkedListBoxProxies.TabIndex = 2;
            checkedListBoxProxies.ItemCheck += CheckedListBoxProxies_ItemCheck;
            // 
            // buttonOk
            // 
            buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            buttonOk.Location = new System.Drawing.Point(150, 355);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new System.Drawing.Size(88, 27);
            buttonOk.TabIndex = 3;
            buttonOk.Text = "Ok";
            buttonOk.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(244, 355);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(88, 27);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // FormPluginProxies
            // 
            AcceptButton = buttonOk;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(344, 392);
            Controls.Add(labelPrompt);
            Controls.Add(checkBoxCheckAll);
            Controls.Add(checkedListBoxProxies);
            Controls.Add(buttonOk);
            Controls.Add(buttonCancel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormPluginProxies";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Select proxies";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}

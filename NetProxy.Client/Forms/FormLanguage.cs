/*
 * Shows a modal list of interface languages built by LanguageChoices, preselects the entry for the
 * code passed by the caller, and reports the picked code through SelectedLanguage once the dialog
 * closes. The Ok and Cancel buttons set the result through their DialogResult values, and a
 * double-click on an item also accepts. The list is filled only after the designer controls exist
 * and after localization and theming have been applied to them.
 */
using NTDLS.Localization;
using NTDLS.WinFormsHelpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Dialog for choosing the language of the user interface.
    /// </summary>
    public class FormLanguage : Form
    {
        private IContainer? components = null;

        private Label labelPrompt;
        private ListBox listBoxLanguages;
        private Button buttonOk;
        private Button buttonCancel;

        public FormLanguage(string currentLanguage)
        {
            InitializeComponent();

            // Runs after InitializeComponent so that the controls it works on have already been
            // created.
            FormLocalizer.Apply(this);

            Theming.InitializeForm(this);

            var choices = LanguageChoices.Build(Localizer.Default);
            listBoxLanguages.Items.AddRange(choices.ToArray());
            // IndexOf falls back to 0, and Build always puts the automatic entry at 0, so some
            // item is always selected when the dialog opens.
            listBoxLanguages.SelectedIndex = LanguageChoices.IndexOf(choices, currentLanguage);
        }

        private void ListBoxLanguages_DoubleClick(object sender, EventArgs e)
        {
            // IndexFromPoint gives -1 for a point below the last item, so a double-click on empty
            // list space leaves the dialog open.
            if (listBoxLanguages.IndexFromPoint(listBoxLanguages.PointToClient(Control.MousePosition)) >= 0)
            {
                // On a form shown with ShowDialog, setting DialogResult closes the dialog just as
                // the Ok button would.
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// The language code of the selection, or empty for automatic.
        /// </summary>
        public string SelectedLanguage
            => (listBoxLanguages.SelectedItem as LanguageChoice)?.Code ?? string.Empty;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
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
            ComponentResourceManager resources = new(typeof(FormLanguage));
            labelPrompt = new Label();
            listBoxLanguages = new ListBox();
            buttonOk = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            //
            // labelPrompt
            //
            labelPrompt.Location = new Point(12, 12);
            labelPrompt.Name = "labelPrompt";
            labelPrompt.Size = new Size(320, 34);
            labelPrompt.TabIndex = 0;
            labelPrompt.Text = "Choose the language of the user interface.";
            //
            // listBoxLanguages
            //
            listBoxLanguages.FormattingEnabled = true;
            listBoxLanguages.IntegralHeight = false;
            listBoxLanguages.Location = new Point(12, 49);
            listBoxLanguages.Name = "listBoxLanguages";
            listBoxLanguages.Size = new Size(320, 300);
            listBoxLanguages.TabIndex = 1;
            listBoxLanguages.DoubleClick += ListBoxLanguages_DoubleClick;
            //
            // buttonOk
            //
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Location = new Point(150, 355);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new Size(88, 27);
            buttonOk.TabIndex = 2;
            buttonOk.Text = "Ok";
            buttonOk.UseVisualStyleBackColor = true;
            //
            // buttonCancel
            //
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(244, 355);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(88, 27);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            //
            // FormLanguage
            //
            AcceptButton = buttonOk;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            this.ClientSize = new Size(344, 392);
            this.Controls.Add(labelPrompt);
            this.Controls.Add(listBoxLanguages);
            this.Controls.Add(buttonOk);
            this.Controls.Add(buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Text = "Language";
            this.Name = "FormLanguage";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }

        #endregion
    }
}

/*
 * A fixed-size modal dialog whose public properties read and write its controls directly, so
 * values set before ShowDialog appear in the controls. The getters return whatever the user left
 * there, whichever button closed the dialog, so the caller must check the DialogResult before
 * keeping them.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DorsaZo
{
    /// <summary>
    /// The user's preferences. MainForm fills the values before ShowDialog and takes them back on OK.
    /// </summary>
    public class PreferencesForm : Form
    {
        private IContainer components;
        private CheckBox CheckClearResult;
        private CheckBox CheckLogDiagnostic;
        private Label LabelBrowser;
        private TextBox TextBrowser;
        private Button ButtonOK;
        private Button ButtonCancel;

        public PreferencesForm()
        {
            this.InitializeComponent();
        }

        public bool ClearResultBeforeRunning
        {
            get { return CheckClearResult.Checked; }
            set { CheckClearResult.Checked = value; }
        }

        public bool LogDiagnostic
        {
            get { return CheckLogDiagnostic.Checked; }
            set { CheckLogDiagnostic.Checked = value; }
        }

        /// <summary>The program that opens the manual; empty for the system's own handler.</summary>
        public string ManualBrowser
        {
            get { return TextBrowser.Text; }
            set { TextBrowser.Text = value; }
        }

        public bool CanLogDiagnostic
        {
            // Write-only: false greys out the log check box so the user cannot change it, while
            // LogDiagnostic still reads and writes its Checked value.
            set { CheckLogDiagnostic.Enabled = value; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CheckClearResult = new CheckBox();
            this.CheckLogDiagnostic = new CheckBox();
            this.LabelBrowser = new Label();
            this.TextBrowser = new TextBox();
            this.ButtonOK = new Button();
            this.ButtonCancel = new Button();
            this.SuspendLayout();
            this.CheckClearResult.Location = new Point(12, 12);
            this.CheckClearResult.Name = "CheckClearResult";
            this.CheckClearResult.Size = new Size(330, 20);
            this.CheckClearResult.TabIndex = 0;
            this.CheckClearResult.Text = "Clear the result pane before running";
            this.CheckLogDiagnostic.Location = new Point(12, 38);
            this.CheckLogDiagnostic.Name = "CheckLogDiagnostic";
            this.CheckLogDiagnostic.Size = new Size(330, 20);
            this.CheckLogDiagnostic.TabIndex = 1;
            this.CheckLogDiagnostic.Text = "Keep a diagnostic log beside the script";
            this.LabelBrowser.Location = new Point(12, 68);
            this.LabelBrowser.Name = "LabelBrowser";
            this.LabelBrowser.Size = new Size(330, 18);
            this.LabelBrowser.Text = "Program that opens the manual (empty for the default):";
            this.TextBrowser.Location = new Point(12, 88);
            this.TextBrowser.Name = "TextBrowser";
            this.TextBrowser.Size = new Size(330, 20);
            this.TextBrowser.TabIndex = 2;
            this.ButtonOK.DialogResult = DialogResult.OK;
            this.ButtonOK.Location = new Point(186, 122);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new Size(75, 23);
            this.ButtonOK.TabIndex = 3;
            this.ButtonOK.Text = "OK";
            this.ButtonCancel.DialogResult = DialogResult.Cancel;
            this.ButtonCancel.Location = new Point(267, 122);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new Size(75, 23);
            this.ButtonCancel.TabIndex = 4;
            this.ButtonCancel.Text = "Cancel";
            this.AcceptButton = this.ButtonOK;
            this.CancelButton = this.ButtonCancel;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(354, 157);
            this.Controls.AddRange(new Control[] { this.CheckClearResult, this.CheckLogDiagnostic, this.LabelBrowser,
                this.TextBrowser, this.ButtonOK, this.ButtonCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(PreferencesForm);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Preferences";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

/*
 * A fixed-size modal dialog centred on its parent. Callers read the four internal text boxes after
 * ShowDialog returns, and the two buttons close it with DialogResult OK or Cancel, which Enter and
 * Escape also press.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DorsaZo
{
    /// <summary>
    /// Asks for the login values that a script did not give. OK takes the values; Cancel stops the script.
    /// </summary>
    public class LoginForm : Form
    {
        private IContainer components;
        private Label LabelURL;
        private Label LabelUsername;
        private Label LabelPassword;
        private Label LabelDomain;
        internal TextBox TextURL;
        internal TextBox TextUsername;
        /// <summary>
        /// Typed text shows masked on screen, but Text still returns what was typed.
        /// </summary>
        internal TextBox TextPassword;
        internal TextBox TextDomain;
        private Button ButtonOK;
        private Button ButtonCancel;

        public LoginForm()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.LabelURL = new Label();
            this.LabelUsername = new Label();
            this.LabelPassword = new Label();
            this.LabelDomain = new Label();
            this.TextURL = new TextBox();
            this.TextUsername = new TextBox();
            this.TextPassword = new TextBox();
            this.TextDomain = new TextBox();
            this.ButtonOK = new Button();
            this.ButtonCancel = new Button();
            this.SuspendLayout();
            this.LabelURL.Location = new Point(12, 15);
            this.LabelURL.Name = "LabelURL";
            this.LabelURL.Size = new Size(80, 20);
            this.LabelURL.Text = "Server URL:";
            this.LabelUsername.Location = new Point(12, 45);
            this.LabelUsername.Name = "LabelUsername";
            this.LabelUsername.Size = new Size(80, 20);
            this.LabelUsername.Text = "User name:";
            this.LabelPassword.Location = new Point(12, 75);
            this.LabelPassword.Name = "LabelPassword";
            this.LabelPassword.Size = new Size(80, 20);
            this.LabelPassword.Text = "Password:";
            this.LabelDomain.Location = new Point(12, 105);
            this.LabelDomain.Name = "LabelDomain";
            this.LabelDomain.Size = new Size(80, 20);
            this.LabelDomain.Text = "Domain:";
            this.TextURL.Location = new Point(98, 12);
            this.TextURL.Name = "TextURL";
            this.TextURL.Size = new Size(250, 20);
            this.TextURL.TabIndex = 0;
            this.TextUsername.Location = new Point(98, 42);
            this.TextUsername.Name = "TextUsername";
            this.TextUsername.Size = new Size(250, 20);
            this.TextUsername.TabIndex = 1;
            this.TextPassword.Location = new Point(98, 72);
            this.TextPassword.Name = "TextPassword";
            this.TextPassword.Size = new Size(250, 20);
            this.TextPassword.TabIndex = 2;
            this.TextPassword.UseSystemPasswordChar = true;
            this.TextDomain.Location = new Point(98, 102);
            this.TextDomain.Name = "TextDomain";
            this.TextDomain.Size = new Size(250, 20);
            this.TextDomain.TabIndex = 3;
            this.ButtonOK.DialogResult = DialogResult.OK;
            this.ButtonOK.Location = new Point(192, 138);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new Size(75, 23);
            this.ButtonOK.TabIndex = 4;
            this.ButtonOK.Text = "OK";
            this.ButtonCancel.DialogResult = DialogResult.Cancel;
            this.ButtonCancel.Location = new Point(273, 138);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new Size(75, 23);
            this.ButtonCancel.TabIndex = 5;
            this.ButtonCancel.Text = "Cancel";
            this.AcceptButton = this.ButtonOK;
            this.CancelButton = this.ButtonCancel;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(360, 173);
            this.Controls.AddRange(new Control[] { this.LabelURL, this.LabelUsername, this.LabelPassword, this.LabelDomain,
                this.TextURL, this.TextUsername, this.TextPassword, this.TextDomain, this.ButtonOK, this.ButtonCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(LoginForm);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

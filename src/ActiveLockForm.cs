/*
 * Runs the registration dialog for a 30-day evaluation, with one ActiveLock instance shared by
 * every handler. On load it reads the license status from IsValid and the used-day count to pick a
 * message and to decide whether evaluation may go on. Evaluate lets the user continue only while
 * days remain and otherwise ends the program. Register stores the typed key and reads
 * RegisteredUser to accept or reject it. Closing the form by any other route also ends the program
 * once the trial is over.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace DorsaZo
{
    public class ActiveLockForm : Form
    {
        private IContainer components;
        private TextBox textBox1;
        private TextBox txtTime;
        private TextBox txtRemaining;
        private Label label1;
        private Label label2;
        public TextBox txtCode;
        public TextBox txtKey;
        private Button ButtonRegister;
        private Button ButtonEvaluate;
        /// <summary>
        /// Created with the form; the UsedDays and license values read from it drive every message
        /// and exit decision below.
        /// </summary>
        public ActiveLock axActiveLock1 = new ActiveLock();
        private LinkLabel LinkLabel_GARRATIA;
        private Label label3;

        public ActiveLockForm()
        {
            this.InitializeComponent();
            // The designer text holds a # placeholder, and the 30 here matches the trial length
            // written out in Load, Evaluate and FormClosing, so changing the length means changing
            // all four places.
            this.txtTime.Text = this.txtTime.Text.Replace("#", 30.ToString());
        }

        private void ActiveLockForm_Load(object sender, EventArgs e)
        {
            txtCode.Text = ActiveLock.SoftwareCode;
            string str = this.axActiveLock1.IsValid();
            if (!string.IsNullOrEmpty(str))
            {
                if (str.Equals("missing", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, 12 used days leave 18 and keep Evaluate enabled, while 30 or
                    // more used days give zero or less, so Evaluate is disabled.
                    int num = 30 - this.axActiveLock1.UsedDays;
                    if (num > 0)
                        this.txtRemaining.Text = "Your evaluation period has " + num.ToString() + " days left! Please register.";
                    else
                    {
                        this.txtRemaining.Text = "Your evaluation period has expired! Please register.";
                        this.ButtonEvaluate.Enabled = false;
                    }
                }
                else if (((str.Equals("expired", StringComparison.OrdinalIgnoreCase) || str.Equals("damaged", StringComparison.OrdinalIgnoreCase)) || 
                        str.Equals("invalid", StringComparison.OrdinalIgnoreCase)))
                {
                    // Any of these three statuses hides the trial-length line and blocks
                    // evaluation; a null, empty or unrecognised status leaves the message blank
                    // and both buttons enabled.
                    this.txtRemaining.Text = "Your license is " + str + "! Please request a new Liberation Key.";
                    this.txtTime.Visible = false;
                    this.ButtonEvaluate.Enabled = false;
                }
            }
            this.txtKey.SelectionStart = this.txtKey.TextLength;
            this.txtKey.SelectionLength = 0;
            this.txtRemaining.SelectionStart = this.txtRemaining.TextLength;
            this.txtRemaining.SelectionLength = 0;
            this.txtTime.SelectionStart = this.txtTime.TextLength;
            this.txtTime.SelectionLength = 0;
            // The software code is selected and focused so it can be copied straight away, while
            // the other boxes only have their caret moved to the end.
            this.txtCode.SelectionStart = 0;
            this.txtCode.SelectionLength = this.txtCode.TextLength;
            this.txtCode.Focus();
        }

        private void ButtonEvaluate_Click(object sender, EventArgs e)
        {
            txtCode.Text = ActiveLock.SoftwareCode;
            if (30 - this.axActiveLock1.UsedDays <= 0)
            {
                int num2 = (int)MessageBox.Show("Your evaluation period has ended. Please register.", "DorsaZo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Application.Exit();
            }
            this.Close();
            this.Dispose();
        }

        private void ButtonRegister_Click(object sender, EventArgs e)
        {
            // Only an exactly empty key is refused here; a key made of spaces goes on to the check
            // below.
            if (this.txtKey.Text.Equals(""))
            {
                int num = (int)MessageBox.Show("Liberation Key cannot be empty string!", "DorsaZo - Bluefield Labs", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                // The key is assigned before RegisteredUser is read, and on failure the dialog
                // stays open so another key can be tried.
                this.axActiveLock1.LiberationKey = this.txtKey.Text;
                if (!this.axActiveLock1.RegisteredUser)
                {
                    int num1 = (int)MessageBox.Show("Invalid liberation key entered!", "DorsaZo - Bluefield Labs", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    int num2 = (int)MessageBox.Show("Thank you for registering!", "DorsaZo - Bluefield Labs", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    this.Close();
                    this.Dispose();
                }
            }
        }

        /// <summary>
        /// Closing the dialog any other way also ends the program once the trial is over, so
        /// closing cannot replace registering. Application.Exit closes this form once more, and
        /// that close must not call it again.
        /// </summary>
        private void ActiveLockForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            txtCode.Text = ActiveLock.SoftwareCode;
            if (e.CloseReason != CloseReason.ApplicationExitCall && 30 - this.axActiveLock1.UsedDays <= 0)
                Application.Exit();
        }

        private void LinkLabel_GARRATIA_Clicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(DorsaZo.URL_To_Product);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ActiveLockForm));
            this.textBox1 = new TextBox();
            this.txtTime = new TextBox();
            this.txtRemaining = new TextBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtCode = new TextBox();
            this.txtKey = new TextBox();
            this.ButtonRegister = new Button();
            this.ButtonEvaluate = new Button();
            this.LinkLabel_GARRATIA = new LinkLabel();
            this.label3 = new Label();
            this.SuspendLayout();
            this.textBox1.Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right);
            this.textBox1.BackColor = SystemColors.Control;
            this.textBox1.BorderStyle = BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(16, 12);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(338, 36);
            this.textBox1.TabIndex = 10;
            this.textBox1.TabStop = false;
            this.textBox1.Text = "Register your copy of DorsaZo using the Liberation Key provided by Bluefield Labs, Inc.";
            this.txtTime.Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right);
            this.txtTime.BackColor = SystemColors.Control;
            this.txtTime.BorderStyle = BorderStyle.None;
            this.txtTime.Location = new System.Drawing.Point(16, 52);
            this.txtTime.Name = "txtTime";
            this.txtTime.Size = new System.Drawing.Size(338, 13);
            this.txtTime.TabIndex = 11;
            this.txtTime.TabStop = false;
            this.txtTime.Text = "DorsaZo will run in evaluation mode for # days.";
            this.txtRemaining.Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right);
            this.txtRemaining.BackColor = SystemColors.Control;
            this.txtRemaining.BorderStyle = BorderStyle.None;
            this.txtRemaining.Location = new System.Drawing.Point(16, 72);
            this.txtRemaining.Multiline = true;
            this.txtRemaining.Name = "txtRemaining";
            this.txtRemaining.Size = new System.Drawing.Size(338, 32);
            this.txtRemaining.TabIndex = 12;
            this.txtRemaining.TabStop = false;
            this.label1.Location = new System.Drawing.Point(12, 142);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 23);
            this.label1.TabIndex = 3;
            this.label1.Text = "Software code:";
            this.label2.Location = new System.Drawing.Point(12, 186);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(80, 23);
            this.label2.TabIndex = 4;
            this.label2.Text = "Liberation Key:";
            this.txtCode.Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right);
            this.txtCode.Location = new System.Drawing.Point(90, 139);
            this.txtCode.Name = "txtCode";
            this.txtCode.ReadOnly = true;
            this.txtCode.Size = new System.Drawing.Size(264, 20);
            this.txtCode.TabIndex = 0;
            this.txtKey.Anchor = ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right);
            this.txtKey.Location = new System.Drawing.Point(90, 183);
            this.txtKey.Name = "txtKey";
            this.txtKey.Size = new System.Drawing.Size(264, 20);
            this.txtKey.TabIndex = 1;
            this.ButtonRegister.Location = new System.Drawing.Point(104, 215);
            this.ButtonRegister.Name = "ButtonRegister";
            this.ButtonRegister.Size = new System.Drawing.Size(75, 23);
            this.ButtonRegister.TabIndex = 2;
            this.ButtonRegister.Text = "Register";
            this.ButtonRegister.UseVisualStyleBackColor = true;
            this.ButtonRegister.Click += new EventHandler(this.ButtonRegister_Click);
            this.ButtonEvaluate.Location = new System.Drawing.Point(200, 215);
            this.ButtonEvaluate.Name = "ButtonEvaluate";
            this.ButtonEvaluate.Size = new System.Drawing.Size(75, 23);
            this.ButtonEvaluate.TabIndex = 3;
            this.ButtonEvaluate.Text = "Evaluate";
            this.ButtonEvaluate.UseVisualStyleBackColor = true;
            this.ButtonEvaluate.Click += new EventHandler(this.ButtonEvaluate_Click);
            this.LinkLabel_GARRATIA.AutoSize = true;
            this.LinkLabel_GARRATIA.Font = new System.Drawing.Font("Verdana", 9.75f);
            this.LinkLabel_GARRATIA.Location = new System.Drawing.Point(139, 107);
            this.LinkLabel_GARRATIA.Name = "LinkLabel_GARRATIA";
            this.LinkLabel_GARRATIA.Size = new System.Drawing.Size(144, 16);
            this.LinkLabel_GARRATIA.TabIndex = 13;
            this.LinkLabel_GARRATIA.TabStop = true;
            this.LinkLabel_GARRATIA.Text = "productinfo.example";
            this.LinkLabel_GARRATIA.LinkClicked += new LinkLabelLinkClickedEventHandler(LinkLabel_GARRATIA_Clicked);
            this.label3.Location = new System.Drawing.Point(12, 109);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(121, 23);
            this.label3.TabIndex = 14;
            this.label3.Text = "For product information:";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(366, 251);
            this.Controls.Add((Control)this.label3);
            this.Controls.Add((Control)this.LinkLabel_GARRATIA);
            this.Controls.Add((Control)this.ButtonEvaluate);
            this.Controls.Add((Control)this.ButtonRegister);
            this.Controls.Add((Control)this.txtKey);
            this.Controls.Add((Control)this.txtCode);
            this.Controls.Add((Control)this.label2);
            this.Controls.Add((Control)this.label1);
            this.Controls.Add((Control)this.txtRemaining);
            this.Controls.Add((Control)this.txtTime);
            this.Controls.Add((Control)this.textBox1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(ActiveLockForm);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Register DorsaZo - Bluefield Labs, Inc.";
            this.FormClosing += new FormClosingEventHandler(this.ActiveLockForm_FormClosing);
            this.Load += new EventHandler(this.ActiveLockForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

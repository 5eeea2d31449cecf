/*
 * Shows a fixed-size About dialog whose text comes from the running program's file version
 * resources, replacing the designer's default text. The constructor builds the controls first,
 * then overwrites the labels and description with those values and fills the read-only
 * installation box with the software code from ActiveLock.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;

namespace DorsaZo
{
    public class AboutForm : Form
    {
        private IContainer components;
        private Label Label1;
        private Label Label2;
        private TextBox TextBoxDesc;
        private LinkLabel LinkLabelGARRATIA;
        private Label Label3;

        public AboutForm()
        {
            this.InitializeComponent();

            FileVersionInfo aboutInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

            Label1.Text = aboutInfo.ProductName + " " + aboutInfo.FileVersion;
            Label2.Text = aboutInfo.LegalCopyright + " " + aboutInfo.CompanyName;
            TextBoxDesc.Text = aboutInfo.Comments;

            // Moving the caret to the end with no selection keeps the description from showing as
            // highlighted when the dialog opens.
            TextBoxDesc.SelectionStart = TextBoxDesc.TextLength;
            TextBoxDesc.SelectionLength = 0;
            TextInstallation.Text = ActiveLock.SoftwareCode;

        }

        // Opens the product page, as the same link in the registration dialog does.
        private void LinkLabelGARRATIA_Clicked(object sender, LinkLabelLinkClickedEventArgs e)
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutForm));
            this.Label1 = new Label();
            this.Label2 = new Label();
            this.TextBoxDesc = new TextBox();
            this.LinkLabelGARRATIA = new LinkLabel();
            this.Label3 = new Label();
            this.label4 = new Label();
            this.TextInstallation = new TextBox();
            this.SuspendLayout();
            this.Label1.AutoSize = true;
            this.Label1.Font = new System.Drawing.Font("Verdana", 9.75f);
            this.Label1.Location = new System.Drawing.Point(13, 13);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(198, 16);
            this.Label1.TabIndex = 0;
            this.Label1.Tag = "label1";
            this.Label1.Text = "ProductName ProductVersion";
            this.Label2.AutoSize = true;
            this.Label2.Font = new System.Drawing.Font("Verdana", 9.75f);
            this.Label2.Location = new System.Drawing.Point(12, 36);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(71, 16);
            this.Label2.TabIndex = 1;
            this.Label2.Text = "Copyright";
            this.TextBoxDesc.BackColor = SystemColors.Control;
            this.TextBoxDesc.BorderStyle = BorderStyle.None;
            this.TextBoxDesc.Font = new System.Drawing.Font("Verdana", 9.75f);
            this.TextBoxDesc.Location = new System.Drawing.Point(12, 60);
            this.TextBoxDesc.Multiline = true;
            this.TextBoxDesc.Name = "TextBoxDesc";
            this.TextBoxDesc.ReadOnly = true;
            this.TextBoxDesc.Size = new System.Drawing.Size(332, 60);
            this.TextBoxDesc.TabIndex = 2;
            this.TextBoxDesc.TabStop = false;
            this.TextBoxDesc.Text = "Description";
            this.LinkLabelGARRATIA.AutoSize = true;
            this.LinkLabelGARRATIA.Font = new System.Drawing.Font("Verdana", 9.75f);
            this.LinkLabelGARRATIA.Location = new System.Drawing.Point(191, 166);
            this.LinkLabelGARRATIA.Name = "LinkLabelGARRATIA";
            this.LinkLabelGARRATIA.Size = new System.Drawing.Size(144, 16);
            this.LinkLabelGARRATIA.TabIndex = 3;
            this.LinkLabelGARRATIA.TabStop = true;
            this.LinkLabelGARRATIA.Text = "productinfo.example";
            this.LinkLabelGARRATIA.LinkClicked += new LinkLabelLinkClickedEventHandler(LinkLabelGARRATIA_Clicked);
            this.Label3.Font = new System.Drawing.Font("Verdana", 9.75f);
            this.Label3.Location = new System.Drawing.Point(12, 166);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(173, 23);
            this.Label3.TabIndex = 15;
            this.Label3.Text = "For product information:";
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Verdana", 9.75f);
            this.label4.Location = new System.Drawing.Point(12, 132);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(87, 16);
            this.label4.TabIndex = 16;
            this.label4.Text = "Installation:";
            this.TextInstallation.Location = new System.Drawing.Point(105, 131);
            this.TextInstallation.Name = "TextInstallation";
            this.TextInstallation.ReadOnly = true;
            this.TextInstallation.Size = new System.Drawing.Size(230, 20);
            this.TextInstallation.TabIndex = 17;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(356, 202);
            this.Controls.Add(this.TextInstallation);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.LinkLabelGARRATIA);
            this.Controls.Add(this.TextBoxDesc);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.Label1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = nameof(AboutForm);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "About DorsaZo";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Label label4;
        private TextBox TextInstallation;
    }
}

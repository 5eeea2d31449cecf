/*
 * Provides a confirmation form that shows an alert line, a read-only detail text, an optional
 * handle and an optional note above Confirm, Skip and Cancel buttons. Callers set the string
 * properties before showing it, and each setter except Detail's hides its control when given null
 * or empty. The buttons carry DialogResult Yes, No and Cancel, so ShowDialog reports which one was
 * pressed; Enter maps to Confirm and Escape to Cancel.
 */
using System;
using System.Windows.Forms;

namespace DorsaZo
{
    public class ConfirmationDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label LabelAlert;
        private TextBox TextDetail;
        private Label LabelHandle;
        private TextBox TextHandle;
        private Button ButtonConfirm;
        private Button ButtonSkip;
        private Button ButtonCancel;
        private TextBox TextElaboration;

        /// <summary>
        /// The setter moves the caret to the start with nothing selected, so long text is shown
        /// from its beginning; the detail box stays visible even when cleared.
        /// </summary>
        public string Detail
        {
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    TextDetail.Clear();
                    return;
                }

                TextDetail.Text = value;
                TextDetail.SelectionStart = 0;
                TextDetail.SelectionLength = 0;
            }

            get
            {
                return TextDetail.Text;
            }
        }

        /// <summary>
        /// The setter shows or hides the handle box and its "Handle:" label together.
        /// </summary>
        public string ObjectHandle
        {
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    TextHandle.Clear();
                    TextHandle.Visible = false;
                    LabelHandle.Visible = false;
                    return;
                }

                TextHandle.Text = value;
                TextHandle.Visible = true;
                LabelHandle.Visible = true;
            }

            get
            {
                return TextHandle.Text;
            }
        }

        public string Elaboration
        {
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    TextElaboration.Clear();
                    TextElaboration.Visible = false;
                    return;
                }

                TextElaboration.Text = value;
                TextElaboration.Visible = true;
            }

            get
            {
                return TextElaboration.Text;
            }
        }

        public string Alert
        {
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    LabelAlert.Text = String.Empty;
                    LabelAlert.Visible = false;
                    return;
                }

                LabelAlert.Text = value;
                LabelAlert.Visible = true;
            }

            get
            {
                return LabelAlert.Text;
            }
        }

        /// <summary>
        /// Sets the confirm button's caption, which is "Upload" by default; an empty value hides
        /// the button, leaving only Skip and Cancel.
        /// </summary>
        public string ConfirmLabel
        {
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    ButtonConfirm.Text = String.Empty;
                    ButtonConfirm.Visible = false;
                    return;
                }

                ButtonConfirm.Text = value;
                ButtonConfirm.Visible = true;
            }

            get
            {
                return ButtonConfirm.Text;
            }
        }

        public ConfirmationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposes the designer container only when it exists, which InitializeComponent here
        /// never creates; base disposal always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls. LabelHandle, TextHandle and TextElaboration start
        /// hidden until their properties are given text.
        /// </summary>
        private void InitializeComponent()
        {
            this.LabelAlert = new System.Windows.Forms.Label();
            this.TextDetail = new System.Windows.Forms.TextBox();
            this.LabelHandle = new System.Windows.Forms.Label();
            this.TextHandle = new System.Windows.Forms.TextBox();
            this.ButtonConfirm = new System.Windows.Forms.Button();
            this.ButtonSkip = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.TextElaboration = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // LabelAlert
            // 
            this.LabelAlert.AutoSize = true;
            this.LabelAlert.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LabelAlert.Location = new System.Drawing.Point(12, 9);
            this.LabelAlert.Name = "LabelAlert";
            this.LabelAlert.Size = new System.Drawing.Size(37, 16);
            this.LabelAlert.TabIndex = 0;
            this.LabelAlert.Text = "Alert:";
            // 
            // TextDetail
            // 
            this.TextDetail.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TextDetail.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextDetail.Location = new System.Drawing.Point(12, 28);
            this.TextDetail.Multiline = true;
            this.TextDetail.Name = "TextDetail";
            this.TextDetail.ReadOnly = true;
            this.TextDetail.Size = new System.Drawing.Size(347, 39);
            this.TextDetail.TabIndex = 1;
            // 
            // LabelHandle
            // 
            this.LabelHandle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.LabelHandle.AutoSize = true;
            this.LabelHandle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LabelHandle.Location = new System.Drawing.Point(12, 80);
            this.LabelHandle.Name = "LabelHandle";
            this.LabelHandle.Size = new System.Drawing.Size(54, 16);
            this.LabelHandle.TabIndex = 2;
            this.LabelHandle.Text = "Handle:";
            this.LabelHandle.Visible = false;
            // 
            // TextHandle
            // 
            this.TextHandle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.TextHandle.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextHandle.Location = new System.Drawing.Point(73, 79);
            this.TextHandle.Name = "TextHandle";
            this.TextHandle.ReadOnly = true;
            this.TextHandle.Size = new System.Drawing.Size(182, 22);
            this.TextHandle.TabIndex = 3;
            this.TextHandle.Visible = false;
            // 
            // ButtonConfirm
            // 
            this.ButtonConfirm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonConfirm.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.ButtonConfirm.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ButtonConfirm.Location = new System.Drawing.Point(12, 140);
            this.ButtonConfirm.MaximumSize = new System.Drawing.Size(77, 42);
            this.ButtonConfirm.MinimumSize = new System.Drawing.Size(77, 42);
            this.ButtonConfirm.Name = "ButtonConfirm";
            this.ButtonConfirm.Size = new System.Drawing.Size(77, 42);
            this.ButtonConfirm.TabIndex = 4;
            this.ButtonConfirm.Text = "Upload";
            this.ButtonConfirm.UseVisualStyleBackColor = true;
            // 
            // ButtonSkip
            // 
            this.ButtonSkip.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonSkip.DialogResult = System.Windows.Forms.DialogResult.No;
            this.ButtonSkip.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ButtonSkip.Location = new System.Drawing.Point(95, 140);
            this.ButtonSkip.MaximumSize = new System.Drawing.Size(77, 42);
            this.ButtonSkip.MinimumSize = new System.Drawing.Size(77, 42);
            this.ButtonSkip.Name = "ButtonSkip";
            this.ButtonSkip.Size = new System.Drawing.Size(77, 42);
            this.ButtonSkip.TabIndex = 5;
            this.ButtonSkip.Text = "Skip";
            this.ButtonSkip.UseVisualStyleBackColor = true;
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ButtonCancel.Location = new System.Drawing.Point(178, 140);
            this.ButtonCancel.MaximumSize = new System.Drawing.Size(77, 42);
            this.ButtonCancel.MinimumSize = new System.Drawing.Size(77, 42);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(77, 42);
            this.ButtonCancel.TabIndex = 6;
            this.ButtonCancel.Text = "Cancel";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // TextElaboration
            // 
            this.TextElaboration.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.TextElaboration.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TextElaboration.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextElaboration.Location = new System.Drawing.Point(12, 112);
            this.TextElaboration.Name = "TextElaboration";
            this.TextElaboration.ReadOnly = true;
            this.TextElaboration.Size = new System.Drawing.Size(347, 15);
            this.TextElaboration.TabIndex = 7;
            this.TextElaboration.Visible = false;
            // 
            // ConfirmationDialog
            // 
            this.AcceptButton = this.ButtonConfirm;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(374, 194);
            this.Controls.Add(this.TextElaboration);
            this.Controls.Add(this.ButtonCancel);
            this.Controls.Add(this.ButtonSkip);
            this.Controls.Add(this.ButtonConfirm);
            this.Controls.Add(this.TextHandle);
            this.Controls.Add(this.LabelHandle);
            this.Controls.Add(this.TextDetail);
            this.Controls.Add(this.LabelAlert);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1000, 400);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 243);
            this.Name = "ConfirmationDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Confirmation";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

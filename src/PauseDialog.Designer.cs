namespace DorsaZo
{
    partial class PauseDialog
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The countdown may still run when Cancel or Resume closed the dialog.
            if (disposing)
                timer?.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.ButtonConfirm = new System.Windows.Forms.Button();
            this.LabelAlert = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ButtonCancel.Location = new System.Drawing.Point(146, 110);
            this.ButtonCancel.MaximumSize = new System.Drawing.Size(77, 42);
            this.ButtonCancel.MinimumSize = new System.Drawing.Size(77, 42);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(77, 42);
            this.ButtonCancel.TabIndex = 9;
            this.ButtonCancel.Text = "Cancel";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // ButtonConfirm
            // 
            this.ButtonConfirm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonConfirm.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.ButtonConfirm.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ButtonConfirm.Location = new System.Drawing.Point(40, 110);
            this.ButtonConfirm.MaximumSize = new System.Drawing.Size(77, 42);
            this.ButtonConfirm.MinimumSize = new System.Drawing.Size(77, 42);
            this.ButtonConfirm.Name = "ButtonConfirm";
            this.ButtonConfirm.Size = new System.Drawing.Size(77, 42);
            this.ButtonConfirm.TabIndex = 8;
            this.ButtonConfirm.Text = "Resume";
            this.ButtonConfirm.UseVisualStyleBackColor = true;
            // 
            // LabelAlert
            // 
            this.LabelAlert.AutoSize = true;
            this.LabelAlert.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LabelAlert.Location = new System.Drawing.Point(12, 9);
            this.LabelAlert.Name = "LabelAlert";
            this.LabelAlert.Size = new System.Drawing.Size(114, 16);
            this.LabelAlert.TabIndex = 7;
            this.LabelAlert.Text = "Execution paused";
            // 
            // PauseDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(268, 164);
            this.Controls.Add(this.ButtonCancel);
            this.Controls.Add(this.ButtonConfirm);
            this.Controls.Add(this.LabelAlert);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1000, 400);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(294, 213);
            this.Name = "PauseDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Pause";
            this.Load += new System.EventHandler(this.PauseDialog_Loaded);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button ButtonCancel;
        private System.Windows.Forms.Button ButtonConfirm;
        private System.Windows.Forms.Label LabelAlert;
    }
}

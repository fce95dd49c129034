namespace DIYPre_ConfigTool
{
    partial class EditDIYPREAMPMainBootloader
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditDIYPREAMPMainBootloader));
            this.gbUpdate = new System.Windows.Forms.GroupBox();
            this.bSelectUpdatefileAndUpdate = new System.Windows.Forms.Button();
            this.bStartMostRecentUpdate = new System.Windows.Forms.Button();
            this.bCancelUpdate = new System.Windows.Forms.Button();
            this.pbUpdate = new System.Windows.Forms.ProgressBar();
            this.label3 = new System.Windows.Forms.Label();
            this.lblUpdateResult = new System.Windows.Forms.Label();
            this.StartUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.gbUpdate.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbUpdate
            // 
            this.gbUpdate.Controls.Add(this.bSelectUpdatefileAndUpdate);
            this.gbUpdate.Controls.Add(this.bStartMostRecentUpdate);
            this.gbUpdate.Controls.Add(this.bCancelUpdate);
            this.gbUpdate.Controls.Add(this.pbUpdate);
            this.gbUpdate.Controls.Add(this.label3);
            this.gbUpdate.Controls.Add(this.lblUpdateResult);
            this.gbUpdate.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbUpdate.Location = new System.Drawing.Point(15, 13);
            this.gbUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbUpdate.Name = "gbUpdate";
            this.gbUpdate.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbUpdate.Size = new System.Drawing.Size(960, 185);
            this.gbUpdate.TabIndex = 0;
            this.gbUpdate.TabStop = false;
            this.gbUpdate.Text = "Update settings";
            // 
            // bSelectUpdatefileAndUpdate
            // 
            this.bSelectUpdatefileAndUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSelectUpdatefileAndUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSelectUpdatefileAndUpdate.Location = new System.Drawing.Point(25, 22);
            this.bSelectUpdatefileAndUpdate.Margin = new System.Windows.Forms.Padding(4);
            this.bSelectUpdatefileAndUpdate.Name = "bSelectUpdatefileAndUpdate";
            this.bSelectUpdatefileAndUpdate.Size = new System.Drawing.Size(228, 28);
            this.bSelectUpdatefileAndUpdate.TabIndex = 0;
            this.bSelectUpdatefileAndUpdate.Text = "Select updatefile and update";
            this.bSelectUpdatefileAndUpdate.UseVisualStyleBackColor = false;
            this.bSelectUpdatefileAndUpdate.Click += new System.EventHandler(this.bSelectUpdatefileAndUpdate_Click);
            // 
            // bStartMostRecentUpdate
            // 
            this.bStartMostRecentUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bStartMostRecentUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bStartMostRecentUpdate.Location = new System.Drawing.Point(307, 22);
            this.bStartMostRecentUpdate.Margin = new System.Windows.Forms.Padding(4);
            this.bStartMostRecentUpdate.Name = "bStartMostRecentUpdate";
            this.bStartMostRecentUpdate.Size = new System.Drawing.Size(521, 28);
            this.bStartMostRecentUpdate.TabIndex = 1;
            this.bStartMostRecentUpdate.Text = "Update device with most recent data";
            this.bStartMostRecentUpdate.UseVisualStyleBackColor = false;
            this.bStartMostRecentUpdate.Click += new System.EventHandler(this.bStartMostRecentUpdate_Click);
            // 
            // bCancelUpdate
            // 
            this.bCancelUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bCancelUpdate.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bCancelUpdate.Location = new System.Drawing.Point(23, 112);
            this.bCancelUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.bCancelUpdate.Name = "bCancelUpdate";
            this.bCancelUpdate.Size = new System.Drawing.Size(919, 28);
            this.bCancelUpdate.TabIndex = 2;
            this.bCancelUpdate.Text = "Cancel";
            this.bCancelUpdate.UseVisualStyleBackColor = false;
            this.bCancelUpdate.Click += new System.EventHandler(this.bCancelUpdate_Click);
            // 
            // pbUpdate
            // 
            this.pbUpdate.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.pbUpdate.Location = new System.Drawing.Point(92, 71);
            this.pbUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pbUpdate.Name = "pbUpdate";
            this.pbUpdate.Size = new System.Drawing.Size(849, 18);
            this.pbUpdate.TabIndex = 4;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.label3.Location = new System.Drawing.Point(19, 73);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(65, 16);
            this.label3.TabIndex = 5;
            this.label3.Text = "Progress:";
            // 
            // lblUpdateResult
            // 
            this.lblUpdateResult.AutoSize = true;
            this.lblUpdateResult.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.lblUpdateResult.Location = new System.Drawing.Point(19, 152);
            this.lblUpdateResult.Name = "lblUpdateResult";
            this.lblUpdateResult.Size = new System.Drawing.Size(0, 16);
            this.lblUpdateResult.TabIndex = 6;
            // 
            // StartUpdateTimer
            // 
            this.StartUpdateTimer.Interval = 500;
            this.StartUpdateTimer.Tick += new System.EventHandler(this.StartUpdateTimer_Tick);
            // 
            // EditDIYPREAMPMainBootloader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(989, 212);
            this.Controls.Add(this.gbUpdate);
            this.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditDIYPREAMPMainBootloader";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PreAmplifier main bootloader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EditDIYPREAMPMainBootloader_FormClosing);
            this.Load += new System.EventHandler(this.EditDIYPREAMPMainBootloader_Load);
            this.gbUpdate.ResumeLayout(false);
            this.gbUpdate.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.GroupBox gbUpdate;
        private System.Windows.Forms.Button bSelectUpdatefileAndUpdate;
        private System.Windows.Forms.Button bStartMostRecentUpdate;
        private System.Windows.Forms.Button bCancelUpdate;
        private System.Windows.Forms.ProgressBar pbUpdate;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lblUpdateResult;
        private System.Windows.Forms.Timer StartUpdateTimer;
    }
}

namespace DIYPre_ConfigTool
{
    partial class EditDIYPREAMPForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditDIYPREAMPForm));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.fileSystemWatcher1 = new System.IO.FileSystemWatcher();
            this.bSelectUpdatefileAndUpdate = new System.Windows.Forms.Button();
            this.gbUpdate = new System.Windows.Forms.GroupBox();
            this.bStartMostRecentUpdate = new System.Windows.Forms.Button();
            this.bCancelUpdate = new System.Windows.Forms.Button();
            this.pbUpdate = new System.Windows.Forms.ProgressBar();
            this.label3 = new System.Windows.Forms.Label();
            this.StartUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.gbUpdateLog = new System.Windows.Forms.GroupBox();
            this.lbDeviceInfo = new System.Windows.Forms.ListBox();
            this.gbSerialNumber = new System.Windows.Forms.GroupBox();
            this.bSetSerialNumber = new System.Windows.Forms.Button();
            this.edSerialNumber = new System.Windows.Forms.TextBox();
            this.gbAmplifierConfiguration = new System.Windows.Forms.GroupBox();
            this.pbLogoRead = new System.Windows.Forms.ProgressBar();
            this.pbCloneWrite = new System.Windows.Forms.ProgressBar();
            this.pbCloneRead = new System.Windows.Forms.ProgressBar();
            this.lblCloneWriteResult = new System.Windows.Forms.Label();
            this.bLoadAndWrite = new System.Windows.Forms.Button();
            this.lbCloneWrite = new System.Windows.Forms.Label();
            this.lblCloneReadResult = new System.Windows.Forms.Label();
            this.lbCloneRead = new System.Windows.Forms.Label();
            this.bReadAndSave = new System.Windows.Forms.Button();
            this.lblBTNameSet = new System.Windows.Forms.Label();
            this.lblSourceSet3 = new System.Windows.Forms.Label();
            this.lblSourceSet2 = new System.Windows.Forms.Label();
            this.lblSourceSet1 = new System.Windows.Forms.Label();
            this.lblLogoUploadResult = new System.Windows.Forms.Label();
            this.lbBitmapRequirements = new System.Windows.Forms.Label();
            this.lbCustomLogo = new System.Windows.Forms.Label();
            this.bLogoUpload = new System.Windows.Forms.Button();
            this.bSetSourceName3 = new System.Windows.Forms.Button();
            this.bSetSourceName2 = new System.Windows.Forms.Button();
            this.bSetSourceName1 = new System.Windows.Forms.Button();
            this.bSetBTName = new System.Windows.Forms.Button();
            this.label12 = new System.Windows.Forms.Label();
            this.edSourceName3 = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.edSourceName1 = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.edSourceName2 = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.edBTName = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.bWhatsnew = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).BeginInit();
            this.gbUpdate.SuspendLayout();
            this.gbUpdateLog.SuspendLayout();
            this.gbSerialNumber.SuspendLayout();
            this.gbAmplifierConfiguration.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // fileSystemWatcher1
            // 
            this.fileSystemWatcher1.EnableRaisingEvents = true;
            this.fileSystemWatcher1.SynchronizingObject = this;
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
            // gbUpdate
            // 
            this.gbUpdate.Controls.Add(this.bWhatsnew);
            this.gbUpdate.Controls.Add(this.bStartMostRecentUpdate);
            this.gbUpdate.Controls.Add(this.bCancelUpdate);
            this.gbUpdate.Controls.Add(this.bSelectUpdatefileAndUpdate);
            this.gbUpdate.Controls.Add(this.pbUpdate);
            this.gbUpdate.Controls.Add(this.label3);
            this.gbUpdate.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbUpdate.Location = new System.Drawing.Point(15, 415);
            this.gbUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbUpdate.Name = "gbUpdate";
            this.gbUpdate.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.gbUpdate.Size = new System.Drawing.Size(960, 159);
            this.gbUpdate.TabIndex = 3;
            this.gbUpdate.TabStop = false;
            this.gbUpdate.Text = "Update";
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
            this.bStartMostRecentUpdate.VisibleChanged += new System.EventHandler(this.bStartMostRecentUpdate_VisibleChanged);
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
            this.bCancelUpdate.TabIndex = 3;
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
            this.label3.TabIndex = 6;
            this.label3.Text = "Progress:";
            // 
            // StartUpdateTimer
            // 
            this.StartUpdateTimer.Interval = 500;
            this.StartUpdateTimer.Tick += new System.EventHandler(this.StartUpdateTimer_Tick);
            // 
            // gbUpdateLog
            // 
            this.gbUpdateLog.Controls.Add(this.lbDeviceInfo);
            this.gbUpdateLog.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbUpdateLog.Location = new System.Drawing.Point(15, 13);
            this.gbUpdateLog.Margin = new System.Windows.Forms.Padding(4);
            this.gbUpdateLog.Name = "gbUpdateLog";
            this.gbUpdateLog.Padding = new System.Windows.Forms.Padding(4);
            this.gbUpdateLog.Size = new System.Drawing.Size(960, 157);
            this.gbUpdateLog.TabIndex = 0;
            this.gbUpdateLog.TabStop = false;
            this.gbUpdateLog.Text = "Device info";
            // 
            // lbDeviceInfo
            // 
            this.lbDeviceInfo.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.lbDeviceInfo.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lbDeviceInfo.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbDeviceInfo.FormattingEnabled = true;
            this.lbDeviceInfo.ItemHeight = 17;
            this.lbDeviceInfo.Location = new System.Drawing.Point(24, 23);
            this.lbDeviceInfo.Margin = new System.Windows.Forms.Padding(4);
            this.lbDeviceInfo.Name = "lbDeviceInfo";
            this.lbDeviceInfo.ScrollAlwaysVisible = true;
            this.lbDeviceInfo.Size = new System.Drawing.Size(915, 123);
            this.lbDeviceInfo.TabIndex = 0;
            // 
            // gbSerialNumber
            // 
            this.gbSerialNumber.Controls.Add(this.bSetSerialNumber);
            this.gbSerialNumber.Controls.Add(this.edSerialNumber);
            this.gbSerialNumber.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbSerialNumber.Location = new System.Drawing.Point(15, 346);
            this.gbSerialNumber.Margin = new System.Windows.Forms.Padding(4);
            this.gbSerialNumber.Name = "gbSerialNumber";
            this.gbSerialNumber.Padding = new System.Windows.Forms.Padding(4);
            this.gbSerialNumber.Size = new System.Drawing.Size(960, 63);
            this.gbSerialNumber.TabIndex = 2;
            this.gbSerialNumber.TabStop = false;
            this.gbSerialNumber.Text = "PRE-Amplifier serial number";
            // 
            // bSetSerialNumber
            // 
            this.bSetSerialNumber.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetSerialNumber.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSetSerialNumber.Location = new System.Drawing.Point(883, 21);
            this.bSetSerialNumber.Margin = new System.Windows.Forms.Padding(4);
            this.bSetSerialNumber.Name = "bSetSerialNumber";
            this.bSetSerialNumber.Size = new System.Drawing.Size(57, 28);
            this.bSetSerialNumber.TabIndex = 1;
            this.bSetSerialNumber.Text = "SET!";
            this.bSetSerialNumber.UseVisualStyleBackColor = false;
            this.bSetSerialNumber.Click += new System.EventHandler(this.bSetSerialNumber_Click);
            // 
            // edSerialNumber
            // 
            this.edSerialNumber.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.edSerialNumber.Location = new System.Drawing.Point(24, 23);
            this.edSerialNumber.Margin = new System.Windows.Forms.Padding(4);
            this.edSerialNumber.Name = "edSerialNumber";
            this.edSerialNumber.Size = new System.Drawing.Size(849, 22);
            this.edSerialNumber.TabIndex = 0;
            this.edSerialNumber.TextChanged += new System.EventHandler(this.edSerialNumber_TextChanged);
            this.edSerialNumber.KeyDown += new System.Windows.Forms.KeyEventHandler(this.edSerialNumber_KeyDown);
            // 
            // gbAmplifierConfiguration
            // 
            this.gbAmplifierConfiguration.Controls.Add(this.pbLogoRead);
            this.gbAmplifierConfiguration.Controls.Add(this.pbCloneWrite);
            this.gbAmplifierConfiguration.Controls.Add(this.pbCloneRead);
            this.gbAmplifierConfiguration.Controls.Add(this.lblCloneWriteResult);
            this.gbAmplifierConfiguration.Controls.Add(this.bLoadAndWrite);
            this.gbAmplifierConfiguration.Controls.Add(this.lbCloneWrite);
            this.gbAmplifierConfiguration.Controls.Add(this.lblCloneReadResult);
            this.gbAmplifierConfiguration.Controls.Add(this.lbCloneRead);
            this.gbAmplifierConfiguration.Controls.Add(this.bReadAndSave);
            this.gbAmplifierConfiguration.Controls.Add(this.lblBTNameSet);
            this.gbAmplifierConfiguration.Controls.Add(this.lblSourceSet3);
            this.gbAmplifierConfiguration.Controls.Add(this.lblSourceSet2);
            this.gbAmplifierConfiguration.Controls.Add(this.lblSourceSet1);
            this.gbAmplifierConfiguration.Controls.Add(this.lblLogoUploadResult);
            this.gbAmplifierConfiguration.Controls.Add(this.lbBitmapRequirements);
            this.gbAmplifierConfiguration.Controls.Add(this.lbCustomLogo);
            this.gbAmplifierConfiguration.Controls.Add(this.bLogoUpload);
            this.gbAmplifierConfiguration.Controls.Add(this.bSetSourceName3);
            this.gbAmplifierConfiguration.Controls.Add(this.bSetSourceName2);
            this.gbAmplifierConfiguration.Controls.Add(this.bSetSourceName1);
            this.gbAmplifierConfiguration.Controls.Add(this.bSetBTName);
            this.gbAmplifierConfiguration.Controls.Add(this.label12);
            this.gbAmplifierConfiguration.Controls.Add(this.edSourceName3);
            this.gbAmplifierConfiguration.Controls.Add(this.label11);
            this.gbAmplifierConfiguration.Controls.Add(this.edSourceName1);
            this.gbAmplifierConfiguration.Controls.Add(this.label10);
            this.gbAmplifierConfiguration.Controls.Add(this.edSourceName2);
            this.gbAmplifierConfiguration.Controls.Add(this.label9);
            this.gbAmplifierConfiguration.Controls.Add(this.edBTName);
            this.gbAmplifierConfiguration.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gbAmplifierConfiguration.Location = new System.Drawing.Point(16, 178);
            this.gbAmplifierConfiguration.Margin = new System.Windows.Forms.Padding(4);
            this.gbAmplifierConfiguration.Name = "gbAmplifierConfiguration";
            this.gbAmplifierConfiguration.Padding = new System.Windows.Forms.Padding(4);
            this.gbAmplifierConfiguration.Size = new System.Drawing.Size(960, 160);
            this.gbAmplifierConfiguration.TabIndex = 1;
            this.gbAmplifierConfiguration.TabStop = false;
            this.gbAmplifierConfiguration.Text = "PRE-Amplifier configuration ";
            // 
            // pbLogoRead
            // 
            this.pbLogoRead.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.pbLogoRead.Location = new System.Drawing.Point(837, 29);
            this.pbLogoRead.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pbLogoRead.Name = "pbLogoRead";
            this.pbLogoRead.Size = new System.Drawing.Size(116, 11);
            this.pbLogoRead.TabIndex = 28;
            // 
            // pbCloneWrite
            // 
            this.pbCloneWrite.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.pbCloneWrite.Location = new System.Drawing.Point(837, 129);
            this.pbCloneWrite.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pbCloneWrite.Name = "pbCloneWrite";
            this.pbCloneWrite.Size = new System.Drawing.Size(116, 11);
            this.pbCloneWrite.TabIndex = 27;
            // 
            // pbCloneRead
            // 
            this.pbCloneRead.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.pbCloneRead.Location = new System.Drawing.Point(837, 89);
            this.pbCloneRead.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pbCloneRead.Name = "pbCloneRead";
            this.pbCloneRead.Size = new System.Drawing.Size(116, 11);
            this.pbCloneRead.TabIndex = 26;
            // 
            // lblCloneWriteResult
            // 
            this.lblCloneWriteResult.AutoSize = true;
            this.lblCloneWriteResult.Location = new System.Drawing.Point(834, 126);
            this.lblCloneWriteResult.Name = "lblCloneWriteResult";
            this.lblCloneWriteResult.Size = new System.Drawing.Size(62, 16);
            this.lblCloneWriteResult.TabIndex = 25;
            this.lblCloneWriteResult.Text = "Success!";
            // 
            // bLoadAndWrite
            // 
            this.bLoadAndWrite.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bLoadAndWrite.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bLoadAndWrite.Location = new System.Drawing.Point(693, 120);
            this.bLoadAndWrite.Margin = new System.Windows.Forms.Padding(4);
            this.bLoadAndWrite.Name = "bLoadAndWrite";
            this.bLoadAndWrite.Size = new System.Drawing.Size(134, 28);
            this.bLoadAndWrite.TabIndex = 10;
            this.bLoadAndWrite.Text = "Load and write";
            this.bLoadAndWrite.UseVisualStyleBackColor = false;
            this.bLoadAndWrite.Click += new System.EventHandler(this.bLoadAndWrite_Click);
            // 
            // lbCloneWrite
            // 
            this.lbCloneWrite.AutoSize = true;
            this.lbCloneWrite.Location = new System.Drawing.Point(598, 126);
            this.lbCloneWrite.Name = "lbCloneWrite";
            this.lbCloneWrite.Size = new System.Drawing.Size(75, 16);
            this.lbCloneWrite.TabIndex = 23;
            this.lbCloneWrite.Text = "Clone: write";
            // 
            // lblCloneReadResult
            // 
            this.lblCloneReadResult.AutoSize = true;
            this.lblCloneReadResult.Location = new System.Drawing.Point(834, 87);
            this.lblCloneReadResult.Name = "lblCloneReadResult";
            this.lblCloneReadResult.Size = new System.Drawing.Size(62, 16);
            this.lblCloneReadResult.TabIndex = 22;
            this.lblCloneReadResult.Text = "Success!";
            // 
            // lbCloneRead
            // 
            this.lbCloneRead.AutoSize = true;
            this.lbCloneRead.Location = new System.Drawing.Point(597, 87);
            this.lbCloneRead.Name = "lbCloneRead";
            this.lbCloneRead.Size = new System.Drawing.Size(76, 16);
            this.lbCloneRead.TabIndex = 21;
            this.lbCloneRead.Text = "Clone: read";
            // 
            // bReadAndSave
            // 
            this.bReadAndSave.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bReadAndSave.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bReadAndSave.Location = new System.Drawing.Point(693, 81);
            this.bReadAndSave.Margin = new System.Windows.Forms.Padding(4);
            this.bReadAndSave.Name = "bReadAndSave";
            this.bReadAndSave.Size = new System.Drawing.Size(134, 28);
            this.bReadAndSave.TabIndex = 9;
            this.bReadAndSave.Text = "Read and save";
            this.bReadAndSave.UseVisualStyleBackColor = false;
            this.bReadAndSave.Click += new System.EventHandler(this.bReadAndSave_Click);
            // 
            // lblBTNameSet
            // 
            this.lblBTNameSet.AutoSize = true;
            this.lblBTNameSet.Location = new System.Drawing.Point(448, 26);
            this.lblBTNameSet.Name = "lblBTNameSet";
            this.lblBTNameSet.Size = new System.Drawing.Size(62, 16);
            this.lblBTNameSet.TabIndex = 19;
            this.lblBTNameSet.Text = "Success!";
            // 
            // lblSourceSet3
            // 
            this.lblSourceSet3.AutoSize = true;
            this.lblSourceSet3.Location = new System.Drawing.Point(448, 129);
            this.lblSourceSet3.Name = "lblSourceSet3";
            this.lblSourceSet3.Size = new System.Drawing.Size(62, 16);
            this.lblSourceSet3.TabIndex = 18;
            this.lblSourceSet3.Text = "Success!";
            // 
            // lblSourceSet2
            // 
            this.lblSourceSet2.AutoSize = true;
            this.lblSourceSet2.Location = new System.Drawing.Point(448, 95);
            this.lblSourceSet2.Name = "lblSourceSet2";
            this.lblSourceSet2.Size = new System.Drawing.Size(62, 16);
            this.lblSourceSet2.TabIndex = 17;
            this.lblSourceSet2.Text = "Success!";
            // 
            // lblSourceSet1
            // 
            this.lblSourceSet1.AutoSize = true;
            this.lblSourceSet1.Location = new System.Drawing.Point(448, 62);
            this.lblSourceSet1.Name = "lblSourceSet1";
            this.lblSourceSet1.Size = new System.Drawing.Size(62, 16);
            this.lblSourceSet1.TabIndex = 16;
            this.lblSourceSet1.Text = "Success!";
            // 
            // lblLogoUploadResult
            // 
            this.lblLogoUploadResult.AutoSize = true;
            this.lblLogoUploadResult.Location = new System.Drawing.Point(834, 26);
            this.lblLogoUploadResult.Name = "lblLogoUploadResult";
            this.lblLogoUploadResult.Size = new System.Drawing.Size(62, 16);
            this.lblLogoUploadResult.TabIndex = 15;
            this.lblLogoUploadResult.Text = "Success!";
            // 
            // lbBitmapRequirements
            // 
            this.lbBitmapRequirements.AutoSize = true;
            this.lbBitmapRequirements.Location = new System.Drawing.Point(676, 52);
            this.lbBitmapRequirements.Name = "lbBitmapRequirements";
            this.lbBitmapRequirements.Size = new System.Drawing.Size(170, 16);
            this.lbBitmapRequirements.TabIndex = 14;
            this.lbBitmapRequirements.Text = "(24 bit color, 128 x 64 pixels)";
            // 
            // lbCustomLogo
            // 
            this.lbCustomLogo.AutoSize = true;
            this.lbCustomLogo.Location = new System.Drawing.Point(598, 26);
            this.lbCustomLogo.Name = "lbCustomLogo";
            this.lbCustomLogo.Size = new System.Drawing.Size(82, 16);
            this.lbCustomLogo.TabIndex = 13;
            this.lbCustomLogo.Text = "Custom logo";
            // 
            // bLogoUpload
            // 
            this.bLogoUpload.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bLogoUpload.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bLogoUpload.Location = new System.Drawing.Point(693, 20);
            this.bLogoUpload.Margin = new System.Windows.Forms.Padding(4);
            this.bLogoUpload.Name = "bLogoUpload";
            this.bLogoUpload.Size = new System.Drawing.Size(134, 28);
            this.bLogoUpload.TabIndex = 8;
            this.bLogoUpload.Text = "Select bitmap file";
            this.bLogoUpload.UseVisualStyleBackColor = false;
            this.bLogoUpload.Click += new System.EventHandler(this.bLogoUpload_Click);
            // 
            // bSetSourceName3
            // 
            this.bSetSourceName3.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetSourceName3.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSetSourceName3.Location = new System.Drawing.Point(384, 123);
            this.bSetSourceName3.Margin = new System.Windows.Forms.Padding(4);
            this.bSetSourceName3.Name = "bSetSourceName3";
            this.bSetSourceName3.Size = new System.Drawing.Size(57, 28);
            this.bSetSourceName3.TabIndex = 7;
            this.bSetSourceName3.Text = "SET!";
            this.bSetSourceName3.UseVisualStyleBackColor = false;
            this.bSetSourceName3.Click += new System.EventHandler(this.bSetSourceName3_Click);
            // 
            // bSetSourceName2
            // 
            this.bSetSourceName2.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetSourceName2.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSetSourceName2.Location = new System.Drawing.Point(384, 89);
            this.bSetSourceName2.Margin = new System.Windows.Forms.Padding(4);
            this.bSetSourceName2.Name = "bSetSourceName2";
            this.bSetSourceName2.Size = new System.Drawing.Size(57, 28);
            this.bSetSourceName2.TabIndex = 5;
            this.bSetSourceName2.Text = "SET!";
            this.bSetSourceName2.UseVisualStyleBackColor = false;
            this.bSetSourceName2.Click += new System.EventHandler(this.bSetSourceName2_Click);
            // 
            // bSetSourceName1
            // 
            this.bSetSourceName1.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetSourceName1.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSetSourceName1.Location = new System.Drawing.Point(384, 56);
            this.bSetSourceName1.Margin = new System.Windows.Forms.Padding(4);
            this.bSetSourceName1.Name = "bSetSourceName1";
            this.bSetSourceName1.Size = new System.Drawing.Size(57, 28);
            this.bSetSourceName1.TabIndex = 3;
            this.bSetSourceName1.Text = "SET!";
            this.bSetSourceName1.UseVisualStyleBackColor = false;
            this.bSetSourceName1.Click += new System.EventHandler(this.bSetSourceName1_Click);
            // 
            // bSetBTName
            // 
            this.bSetBTName.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bSetBTName.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bSetBTName.Location = new System.Drawing.Point(384, 20);
            this.bSetBTName.Margin = new System.Windows.Forms.Padding(4);
            this.bSetBTName.Name = "bSetBTName";
            this.bSetBTName.Size = new System.Drawing.Size(57, 28);
            this.bSetBTName.TabIndex = 1;
            this.bSetBTName.Text = "SET!";
            this.bSetBTName.UseVisualStyleBackColor = false;
            this.bSetBTName.Click += new System.EventHandler(this.bSetBTName_Click);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(9, 127);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(140, 16);
            this.label12.TabIndex = 7;
            this.label12.Text = "Custom sourcename 3";
            // 
            // edSourceName3
            // 
            this.edSourceName3.Location = new System.Drawing.Point(193, 126);
            this.edSourceName3.MaxLength = 14;
            this.edSourceName3.Name = "edSourceName3";
            this.edSourceName3.Size = new System.Drawing.Size(184, 22);
            this.edSourceName3.TabIndex = 6;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(9, 60);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(143, 16);
            this.label11.TabIndex = 5;
            this.label11.Text = "Custom source name 1";
            // 
            // edSourceName1
            // 
            this.edSourceName1.Location = new System.Drawing.Point(193, 59);
            this.edSourceName1.MaxLength = 14;
            this.edSourceName1.Name = "edSourceName1";
            this.edSourceName1.Size = new System.Drawing.Size(184, 22);
            this.edSourceName1.TabIndex = 2;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(9, 93);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(140, 16);
            this.label10.TabIndex = 3;
            this.label10.Text = "Custom sourcename 2";
            // 
            // edSourceName2
            // 
            this.edSourceName2.Location = new System.Drawing.Point(193, 92);
            this.edSourceName2.MaxLength = 14;
            this.edSourceName2.Name = "edSourceName2";
            this.edSourceName2.Size = new System.Drawing.Size(184, 22);
            this.edSourceName2.TabIndex = 4;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(9, 24);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(169, 16);
            this.label9.TabIndex = 1;
            this.label9.Text = "Bluetooth advertising name";
            // 
            // edBTName
            // 
            this.edBTName.Location = new System.Drawing.Point(193, 23);
            this.edBTName.MaxLength = 30;
            this.edBTName.Name = "edBTName";
            this.edBTName.Size = new System.Drawing.Size(184, 22);
            this.edBTName.TabIndex = 0;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Filter = "Bitmap files (*.bmp)|*.bmp";
            this.openFileDialog1.Title = "Select bitmap file";
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "cln";
            // 
            // bWhatsnew
            // 
            this.bWhatsnew.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.bWhatsnew.ForeColor = System.Drawing.SystemColors.Desktop;
            this.bWhatsnew.Location = new System.Drawing.Point(836, 22);
            this.bWhatsnew.Margin = new System.Windows.Forms.Padding(4);
            this.bWhatsnew.Name = "bWhatsnew";
            this.bWhatsnew.Size = new System.Drawing.Size(106, 28);
            this.bWhatsnew.TabIndex = 2;
            this.bWhatsnew.Text = "Whats new";
            this.bWhatsnew.UseVisualStyleBackColor = false;
            this.bWhatsnew.Click += new System.EventHandler(this.bWhatsnew_Click);
            // 
            // EditDIYPREAMPForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(989, 589);
            this.Controls.Add(this.gbAmplifierConfiguration);
            this.Controls.Add(this.gbSerialNumber);
            this.Controls.Add(this.gbUpdateLog);
            this.Controls.Add(this.gbUpdate);
            this.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditDIYPREAMPForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PreAmplifier configuration tool";
            this.Activated += new System.EventHandler(this.EditDIYPREAMPForm_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EditDIYPREAMPForm_FormClosing);
            this.Load += new System.EventHandler(this.EditDIYPREAMPForm_Load);
            this.Shown += new System.EventHandler(this.EditDIYPREAMPForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).EndInit();
            this.gbUpdate.ResumeLayout(false);
            this.gbUpdate.PerformLayout();
            this.gbUpdateLog.ResumeLayout(false);
            this.gbSerialNumber.ResumeLayout(false);
            this.gbSerialNumber.PerformLayout();
            this.gbAmplifierConfiguration.ResumeLayout(false);
            this.gbAmplifierConfiguration.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.Timer timer1;
        private System.IO.FileSystemWatcher fileSystemWatcher1;
        private System.Windows.Forms.Button bSelectUpdatefileAndUpdate;
        private System.Windows.Forms.GroupBox gbUpdate;
        private System.Windows.Forms.Button bCancelUpdate;
        private System.Windows.Forms.ProgressBar pbUpdate;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Timer StartUpdateTimer;
        private System.Windows.Forms.GroupBox gbUpdateLog;
        private System.Windows.Forms.ListBox lbDeviceInfo;
        private System.Windows.Forms.GroupBox gbSerialNumber;
        private System.Windows.Forms.TextBox edSerialNumber;
        private System.Windows.Forms.Button bSetSerialNumber;
        private System.Windows.Forms.Button bStartMostRecentUpdate;
        private System.Windows.Forms.GroupBox gbAmplifierConfiguration;
        private System.Windows.Forms.Button bSetSourceName3;
        private System.Windows.Forms.Button bSetSourceName2;
        private System.Windows.Forms.Button bSetSourceName1;
        private System.Windows.Forms.Button bSetBTName;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TextBox edSourceName3;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox edSourceName1;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox edSourceName2;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox edBTName;
        private System.Windows.Forms.Label lbBitmapRequirements;
        private System.Windows.Forms.Label lbCustomLogo;
        private System.Windows.Forms.Button bLogoUpload;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Label lblLogoUploadResult;
        private System.Windows.Forms.Label lblSourceSet3;
        private System.Windows.Forms.Label lblSourceSet2;
        private System.Windows.Forms.Label lblSourceSet1;
        private System.Windows.Forms.Label lblBTNameSet;
        private System.Windows.Forms.Label lbCloneRead;
        private System.Windows.Forms.Button bReadAndSave;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.Label lblCloneReadResult;
        private System.Windows.Forms.Button bLoadAndWrite;
        private System.Windows.Forms.Label lbCloneWrite;
        private System.Windows.Forms.Label lblCloneWriteResult;
        private System.Windows.Forms.ProgressBar pbCloneRead;
        private System.Windows.Forms.ProgressBar pbCloneWrite;
        private System.Windows.Forms.ProgressBar pbLogoRead;
        private System.Windows.Forms.Button bWhatsnew;
    }
}

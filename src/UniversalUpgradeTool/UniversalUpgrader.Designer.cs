namespace UniversalUpgradeTool
{
    partial class UniversalUpgrader
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.pictMainLogo = new System.Windows.Forms.PictureBox();
            this.lvClocks = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnAddress = new System.Windows.Forms.ColumnHeader();
            this.columnModel = new System.Windows.Forms.ColumnHeader();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.btnDiscover = new System.Windows.Forms.Button();
            this.btnUpgrade = new System.Windows.Forms.Button();
            this.btnQuit = new System.Windows.Forms.Button();
            this.gbFirmare = new System.Windows.Forms.GroupBox();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.btnLoad = new System.Windows.Forms.Button();
            this.lbFirmware = new System.Windows.Forms.ListBox();
            this.flEULA = new System.Windows.Forms.FlowLayoutPanel();
            this.lEula = new System.Windows.Forms.Label();
            this.llEula = new System.Windows.Forms.LinkLabel();
            this.tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictMainLogo)).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.gbFirmare.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.flEULA.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.pictMainLogo, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.lvClocks, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.gbFirmare, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.flEULA, 0, 3);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(6);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 231F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(1426, 792);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // pictMainLogo
            // 
            this.pictMainLogo.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.pictMainLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.pictMainLogo.Image = global::UniversalUpgradeTool.Properties.Resources.SolrenorLogo;
            this.pictMainLogo.Location = new System.Drawing.Point(1208, 566);
            this.pictMainLogo.Margin = new System.Windows.Forms.Padding(6);
            this.pictMainLogo.MinimumSize = new System.Drawing.Size(200, 158);
            this.pictMainLogo.Name = "pictMainLogo";
            this.pictMainLogo.Size = new System.Drawing.Size(200, 158);
            this.pictMainLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictMainLogo.TabIndex = 8;
            this.pictMainLogo.TabStop = false;
            // 
            // lvClocks
            // 
            this.lvClocks.CheckBoxes = true;
            this.lvClocks.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnAddress,
            this.columnModel});
            this.lvClocks.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvClocks.FullRowSelect = true;
            this.lvClocks.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvClocks.Location = new System.Drawing.Point(6, 6);
            this.lvClocks.Margin = new System.Windows.Forms.Padding(6);
            this.lvClocks.MultiSelect = false;
            this.lvClocks.Name = "lvClocks";
            this.tableLayoutPanel1.SetRowSpan(this.lvClocks, 3);
            this.lvClocks.Size = new System.Drawing.Size(1178, 749);
            this.lvClocks.TabIndex = 0;
            this.lvClocks.UseCompatibleStateImageBehavior = false;
            this.lvClocks.View = System.Windows.Forms.View.Details;
            // 
            // columnName
            // 
            this.columnName.Text = "Name/Serial";
            this.columnName.Width = 166;
            // 
            // columnAddress
            // 
            this.columnAddress.Text = "Address";
            this.columnAddress.Width = 122;
            // 
            // columnModel
            // 
            this.columnModel.Text = "Model";
            this.columnModel.Width = 295;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.btnDiscover);
            this.flowLayoutPanel1.Controls.Add(this.btnUpgrade);
            this.flowLayoutPanel1.Controls.Add(this.btnQuit);
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(1197, 272);
            this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(6);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(222, 249);
            this.flowLayoutPanel1.TabIndex = 1;
            // 
            // btnDiscover
            // 
            this.btnDiscover.AutoSize = true;
            this.btnDiscover.BackColor = System.Drawing.Color.FromArgb(0, 85, 104);
            this.btnDiscover.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnDiscover.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDiscover.ForeColor = System.Drawing.Color.White;
            this.btnDiscover.Location = new System.Drawing.Point(26, 12);
            this.btnDiscover.Margin = new System.Windows.Forms.Padding(26, 12, 26, 6);
            this.btnDiscover.Name = "btnDiscover";
            this.btnDiscover.Size = new System.Drawing.Size(170, 50);
            this.btnDiscover.TabIndex = 0;
            this.btnDiscover.Text = "Discover";
            this.btnDiscover.UseVisualStyleBackColor = false;
            // 
            // btnUpgrade
            // 
            this.btnUpgrade.AutoSize = true;
            this.btnUpgrade.BackColor = System.Drawing.Color.FromArgb(0, 85, 104);
            this.btnUpgrade.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnUpgrade.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.btnUpgrade.ForeColor = System.Drawing.Color.White;
            this.btnUpgrade.Location = new System.Drawing.Point(26, 93);
            this.btnUpgrade.Margin = new System.Windows.Forms.Padding(26, 25, 26, 6);
            this.btnUpgrade.Name = "btnUpgrade";
            this.btnUpgrade.Size = new System.Drawing.Size(170, 50);
            this.btnUpgrade.TabIndex = 1;
            this.btnUpgrade.Text = "Upgrade";
            this.btnUpgrade.UseVisualStyleBackColor = false;
            this.btnUpgrade.Click += new System.EventHandler(this.btnUpgrade_Click);
            // 
            // btnQuit
            // 
            this.btnQuit.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnQuit.AutoSize = true;
            this.btnQuit.BackColor = System.Drawing.Color.FromArgb(0, 85, 104);
            this.btnQuit.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnQuit.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.btnQuit.ForeColor = System.Drawing.Color.White;
            this.btnQuit.Location = new System.Drawing.Point(26, 193);
            this.btnQuit.Margin = new System.Windows.Forms.Padding(6, 44, 6, 6);
            this.btnQuit.Name = "btnQuit";
            this.btnQuit.Size = new System.Drawing.Size(170, 50);
            this.btnQuit.TabIndex = 3;
            this.btnQuit.Text = "Quit";
            this.btnQuit.UseVisualStyleBackColor = false;
            this.btnQuit.Visible = false;
            this.btnQuit.Click += new System.EventHandler(this.btnQuit_Click);
            // 
            // gbFirmare
            // 
            this.gbFirmare.AutoSize = true;
            this.gbFirmare.Controls.Add(this.tableLayoutPanel2);
            this.gbFirmare.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbFirmare.Location = new System.Drawing.Point(1196, 6);
            this.gbFirmare.Margin = new System.Windows.Forms.Padding(6);
            this.gbFirmare.Name = "gbFirmare";
            this.gbFirmare.Padding = new System.Windows.Forms.Padding(6);
            this.gbFirmare.Size = new System.Drawing.Size(224, 254);
            this.gbFirmare.TabIndex = 2;
            this.gbFirmare.TabStop = false;
            this.gbFirmare.Text = "Firmware";
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.AutoSize = true;
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.btnLoad, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.lbFirmware, 0, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(6, 30);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(6);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.Size = new System.Drawing.Size(212, 218);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // btnLoad
            // 
            this.btnLoad.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnLoad.BackColor = System.Drawing.Color.FromArgb(0, 85, 104);
            this.btnLoad.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnLoad.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnLoad.ForeColor = System.Drawing.Color.White;
            this.btnLoad.Location = new System.Drawing.Point(21, 162);
            this.btnLoad.Margin = new System.Windows.Forms.Padding(6, 25, 6, 6);
            this.btnLoad.Name = "btnLoad";
            this.btnLoad.Size = new System.Drawing.Size(170, 50);
            this.btnLoad.TabIndex = 14;
            this.btnLoad.Text = "Load";
            this.btnLoad.UseVisualStyleBackColor = false;
            this.btnLoad.Click += new System.EventHandler(this.btnLoad_Click);
            // 
            // lbFirmware
            // 
            this.lbFirmware.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lbFirmware.Dock = System.Windows.Forms.DockStyle.Top;
            this.lbFirmware.FormattingEnabled = true;
            this.lbFirmware.ItemHeight = 25;
            this.lbFirmware.Location = new System.Drawing.Point(6, 6);
            this.lbFirmware.Margin = new System.Windows.Forms.Padding(6);
            this.lbFirmware.Name = "lbFirmware";
            this.lbFirmware.SelectionMode = System.Windows.Forms.SelectionMode.None;
            this.lbFirmware.Size = new System.Drawing.Size(200, 125);
            this.lbFirmware.TabIndex = 15;
            // 
            // flEULA
            // 
            this.flEULA.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.flEULA.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.flEULA, 2);
            this.flEULA.Controls.Add(this.lEula);
            this.flEULA.Controls.Add(this.llEula);
            this.flEULA.Location = new System.Drawing.Point(549, 764);
            this.flEULA.Name = "flEULA";
            this.flEULA.Size = new System.Drawing.Size(328, 25);
            this.flEULA.TabIndex = 9;
            // 
            // lEula
            // 
            this.lEula.AutoSize = true;
            this.lEula.Location = new System.Drawing.Point(3, 0);
            this.lEula.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.lEula.Name = "lEula";
            this.lEula.Size = new System.Drawing.Size(255, 25);
            this.lEula.TabIndex = 0;
            this.lEula.Text = "Please review the Solrenor";
            // 
            // llEula
            // 
            this.llEula.AutoSize = true;
            this.llEula.Location = new System.Drawing.Point(258, 0);
            this.llEula.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.llEula.Name = "llEula";
            this.llEula.Size = new System.Drawing.Size(67, 25);
            this.llEula.TabIndex = 1;
            this.llEula.TabStop = true;
            this.llEula.Text = "EULA";
            this.llEula.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llEula_LinkClicked);
            // 
            // UniversalUpgrader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(1426, 792);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new System.Windows.Forms.Padding(6);
            this.MinimumSize = new System.Drawing.Size(1432, 800);
            this.Name = "UniversalUpgrader";
            this.Text = "Solrenor Universal Upgrade";
            this.Shown += new System.EventHandler(this.UniversalUpgrader_Shown);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictMainLogo)).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.gbFirmare.ResumeLayout(false);
            this.gbFirmare.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.flEULA.ResumeLayout(false);
            this.flEULA.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.ListView lvClocks;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnAddress;
        private System.Windows.Forms.ColumnHeader columnModel;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button btnDiscover;
        private System.Windows.Forms.Button btnUpgrade;
        private System.Windows.Forms.Button btnQuit;
        private System.Windows.Forms.GroupBox gbFirmare;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Button btnLoad;
        private System.Windows.Forms.ListBox lbFirmware;
        private System.Windows.Forms.PictureBox pictMainLogo;
        private System.Windows.Forms.FlowLayoutPanel flEULA;
        private System.Windows.Forms.Label lEula;
        private System.Windows.Forms.LinkLabel llEula;
    }
}

namespace FloatingLicenseService {
    partial class MainForm {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            mynotifyicon = new NotifyIcon(components);
            trayMenuStrip = new ContextMenuStrip(components);
            showStatusWindowToolStripMenuItem = new ToolStripMenuItem();
            exitStopServerToolStripMenuItem = new ToolStripMenuItem();
            menuStrip1 = new MenuStrip();
            serviceToolStripMenuItem = new ToolStripMenuItem();
            showCurrentFloatingUsersToolStripMenuItem = new ToolStripMenuItem();
            copyUriToClipbardToolStripMenuItem = new ToolStripMenuItem();
            copyHardwareIDToClipboardToolStripMenuItem = new ToolStripMenuItem();
            installAsWindowsServiceToolStripMenuItem = new ToolStripMenuItem();
            uninstallWindowsServiceToolStripMenuItem = new ToolStripMenuItem();
            uriLabel = new Label();
            windowsserviceLabel = new Label();
            licensestatusLabel = new Label();
            maxuserLabel = new Label();
            startstopButton = new Button();
            minimizeButton = new Button();
            currentusersLabel = new Label();
            timer1 = new System.Windows.Forms.Timer(components);
            trayMenuStrip.SuspendLayout();
            menuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // mynotifyicon
            // 
            mynotifyicon.ContextMenuStrip = trayMenuStrip;
            mynotifyicon.Icon = (Icon)resources.GetObject("mynotifyicon.Icon");
            mynotifyicon.Visible = true;
            mynotifyicon.DoubleClick += mynotifyicon_DoubleClick;
            // 
            // trayMenuStrip
            // 
            trayMenuStrip.ImageScalingSize = new Size(24, 24);
            trayMenuStrip.Items.AddRange(new ToolStripItem[] { showStatusWindowToolStripMenuItem, exitStopServerToolStripMenuItem });
            trayMenuStrip.Name = "trayMenuStrip";
            trayMenuStrip.Size = new Size(253, 68);
            // 
            // showStatusWindowToolStripMenuItem
            // 
            showStatusWindowToolStripMenuItem.Name = "showStatusWindowToolStripMenuItem";
            showStatusWindowToolStripMenuItem.Size = new Size(252, 32);
            showStatusWindowToolStripMenuItem.Text = "Show Status Window";
            showStatusWindowToolStripMenuItem.Click += showStatusWindowToolStripMenuItem_Click;
            // 
            // exitStopServerToolStripMenuItem
            // 
            exitStopServerToolStripMenuItem.Name = "exitStopServerToolStripMenuItem";
            exitStopServerToolStripMenuItem.Size = new Size(252, 32);
            exitStopServerToolStripMenuItem.Text = "Exit (Stop Service)";
            exitStopServerToolStripMenuItem.Click += exitStopServerToolStripMenuItem_Click;
            // 
            // menuStrip1
            // 
            menuStrip1.ImageScalingSize = new Size(24, 24);
            menuStrip1.Items.AddRange(new ToolStripItem[] { serviceToolStripMenuItem });
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(591, 33);
            menuStrip1.TabIndex = 1;
            menuStrip1.Text = "menuStrip1";
            // 
            // serviceToolStripMenuItem
            // 
            serviceToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { showCurrentFloatingUsersToolStripMenuItem, copyUriToClipbardToolStripMenuItem, copyHardwareIDToClipboardToolStripMenuItem, installAsWindowsServiceToolStripMenuItem, uninstallWindowsServiceToolStripMenuItem });
            serviceToolStripMenuItem.Name = "serviceToolStripMenuItem";
            serviceToolStripMenuItem.Size = new Size(83, 29);
            serviceToolStripMenuItem.Text = "Service";
            // 
            // showCurrentFloatingUsersToolStripMenuItem
            // 
            showCurrentFloatingUsersToolStripMenuItem.Name = "showCurrentFloatingUsersToolStripMenuItem";
            showCurrentFloatingUsersToolStripMenuItem.Size = new Size(366, 34);
            showCurrentFloatingUsersToolStripMenuItem.Text = "Show Current Floating Users";
            showCurrentFloatingUsersToolStripMenuItem.Click += showCurrentFloatingUsersToolStripMenuItem_Click;
            // 
            // copyUriToClipbardToolStripMenuItem
            // 
            copyUriToClipbardToolStripMenuItem.Name = "copyUriToClipbardToolStripMenuItem";
            copyUriToClipbardToolStripMenuItem.Size = new Size(366, 34);
            copyUriToClipbardToolStripMenuItem.Text = "Copy Uri To Clipbard";
            copyUriToClipbardToolStripMenuItem.Click += copyUriToClipbardToolStripMenuItem_Click;
            // 
            // copyHardwareIDToClipboardToolStripMenuItem
            // 
            copyHardwareIDToClipboardToolStripMenuItem.Name = "copyHardwareIDToClipboardToolStripMenuItem";
            copyHardwareIDToClipboardToolStripMenuItem.Size = new Size(366, 34);
            copyHardwareIDToClipboardToolStripMenuItem.Text = "Copy Hardware ID To Clipboard";
            copyHardwareIDToClipboardToolStripMenuItem.Click += copyHardwareIDToClipboardToolStripMenuItem_Click;
            // 
            // installAsWindowsServiceToolStripMenuItem
            // 
            installAsWindowsServiceToolStripMenuItem.Name = "installAsWindowsServiceToolStripMenuItem";
            installAsWindowsServiceToolStripMenuItem.Size = new Size(366, 34);
            installAsWindowsServiceToolStripMenuItem.Text = "Install As Windows Service";
            installAsWindowsServiceToolStripMenuItem.Click += installAsWindowsServiceToolStripMenuItem_Click;
            // 
            // uninstallWindowsServiceToolStripMenuItem
            // 
            uninstallWindowsServiceToolStripMenuItem.Name = "uninstallWindowsServiceToolStripMenuItem";
            uninstallWindowsServiceToolStripMenuItem.Size = new Size(366, 34);
            uninstallWindowsServiceToolStripMenuItem.Text = "Uninstall Windows Service";
            uninstallWindowsServiceToolStripMenuItem.Click += uninstallWindowsServiceToolStripMenuItem_Click;
            // 
            // uriLabel
            // 
            uriLabel.AutoSize = true;
            uriLabel.Location = new Point(15, 47);
            uriLabel.Name = "uriLabel";
            uriLabel.Size = new Size(74, 25);
            uriLabel.TabIndex = 2;
            uriLabel.Text = "uri label";
            // 
            // windowsserviceLabel
            // 
            windowsserviceLabel.AutoSize = true;
            windowsserviceLabel.Location = new Point(12, 77);
            windowsserviceLabel.Name = "windowsserviceLabel";
            windowsserviceLabel.Size = new Size(182, 25);
            windowsserviceLabel.TabIndex = 3;
            windowsserviceLabel.Text = "windows service label";
            // 
            // licensestatusLabel
            // 
            licensestatusLabel.AutoSize = true;
            licensestatusLabel.Location = new Point(12, 107);
            licensestatusLabel.Name = "licensestatusLabel";
            licensestatusLabel.Size = new Size(158, 25);
            licensestatusLabel.TabIndex = 4;
            licensestatusLabel.Text = "license status label";
            // 
            // maxuserLabel
            // 
            maxuserLabel.AutoSize = true;
            maxuserLabel.Location = new Point(12, 137);
            maxuserLabel.Name = "maxuserLabel";
            maxuserLabel.Size = new Size(125, 25);
            maxuserLabel.TabIndex = 5;
            maxuserLabel.Text = "max user label";
            // 
            // startstopButton
            // 
            startstopButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            startstopButton.Location = new Point(15, 236);
            startstopButton.Name = "startstopButton";
            startstopButton.Size = new Size(150, 40);
            startstopButton.TabIndex = 6;
            startstopButton.Text = "Run Service";
            startstopButton.UseVisualStyleBackColor = true;
            startstopButton.Click += startstopButton_Click;
            // 
            // minimizeButton
            // 
            minimizeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            minimizeButton.Location = new Point(429, 236);
            minimizeButton.Name = "minimizeButton";
            minimizeButton.Size = new Size(150, 40);
            minimizeButton.TabIndex = 7;
            minimizeButton.Text = "Minimize To Tray";
            minimizeButton.UseVisualStyleBackColor = true;
            minimizeButton.Click += minimizeButton_Click;
            // 
            // currentusersLabel
            // 
            currentusersLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            currentusersLabel.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point, 0);
            currentusersLabel.ForeColor = SystemColors.Highlight;
            currentusersLabel.Location = new Point(15, 186);
            currentusersLabel.Margin = new Padding(4, 0, 4, 0);
            currentusersLabel.Name = "currentusersLabel";
            currentusersLabel.Size = new Size(563, 38);
            currentusersLabel.TabIndex = 8;
            currentusersLabel.Text = "Current Users: 0";
            currentusersLabel.TextAlign = ContentAlignment.TopCenter;
            // 
            // timer1
            // 
            timer1.Enabled = true;
            timer1.Interval = 2000;
            timer1.Tick += timer1_Tick;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(10F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(591, 291);
            Controls.Add(currentusersLabel);
            Controls.Add(minimizeButton);
            Controls.Add(startstopButton);
            Controls.Add(maxuserLabel);
            Controls.Add(licensestatusLabel);
            Controls.Add(windowsserviceLabel);
            Controls.Add(uriLabel);
            Controls.Add(menuStrip1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MainMenuStrip = menuStrip1;
            Name = "MainForm";
            Text = "Floating License Service";
            FormClosed += MainForm_FormClosed;
            trayMenuStrip.ResumeLayout(false);
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private NotifyIcon mynotifyicon;
        private ContextMenuStrip trayMenuStrip;
        private ToolStripMenuItem showStatusWindowToolStripMenuItem;
        private ToolStripMenuItem exitStopServerToolStripMenuItem;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem serviceToolStripMenuItem;
        private ToolStripMenuItem showCurrentFloatingUsersToolStripMenuItem;
        private ToolStripMenuItem copyUriToClipbardToolStripMenuItem;
        private ToolStripMenuItem copyHardwareIDToClipboardToolStripMenuItem;
        private ToolStripMenuItem installAsWindowsServiceToolStripMenuItem;
        private ToolStripMenuItem uninstallWindowsServiceToolStripMenuItem;
        private Label uriLabel;
        private Label windowsserviceLabel;
        private Label licensestatusLabel;
        private Label maxuserLabel;
        private Button startstopButton;
        private Button minimizeButton;
        private Label currentusersLabel;

        private System.Windows.Forms.Timer timer1;
    }
}

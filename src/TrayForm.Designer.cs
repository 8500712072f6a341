using System;

namespace EssentialHousingCommunity
{
    partial class TrayForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayForm));
            this.TrayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.TrayIconMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.statusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.whatIsThisToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UpdateNowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.suspendDataExchangeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitApplicationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.uninstallApplicationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ProcessTimer = new System.Windows.Forms.Timer(this.components);
            this.Watcher = new System.IO.FileSystemWatcher();
            this.AutoUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.TrayIconMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Watcher)).BeginInit();
            this.SuspendLayout();
            // 
            // TrayIcon
            // 
            this.TrayIcon.ContextMenuStrip = this.TrayIconMenu;
            this.TrayIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("TrayIcon.Icon")));
            this.TrayIcon.Text = "Essential Housing Community";
            this.TrayIcon.Visible = true;
            // 
            // TrayIconMenu
            // 
            this.TrayIconMenu.AccessibleDescription = "";
            this.TrayIconMenu.AccessibleName = "Essential Housing Community system tray menu";
            this.TrayIconMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusToolStripMenuItem,
            this.toolStripSeparator1,
            this.whatIsThisToolStripMenuItem,
            this.UpdateNowToolStripMenuItem,
            this.suspendDataExchangeToolStripMenuItem,
            this.exitApplicationToolStripMenuItem,
            this.toolStripMenuItem1,
            this.uninstallApplicationToolStripMenuItem});
            this.TrayIconMenu.Name = "TrayIconMenu";
            this.TrayIconMenu.ShowImageMargin = false;
            this.TrayIconMenu.Size = new System.Drawing.Size(116, 147);
            this.TrayIconMenu.TabStop = true;
            this.TrayIconMenu.Text = "Essential Housing Community";
            this.TrayIconMenu.Opened += new System.EventHandler(this.TrayIconMenu_Opened);
            // 
            // statusToolStripMenuItem
            // 
            this.statusToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.statusToolStripMenuItem.Name = "statusToolStripMenuItem";
            this.statusToolStripMenuItem.Padding = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.statusToolStripMenuItem.ShowShortcutKeys = false;
            this.statusToolStripMenuItem.Size = new System.Drawing.Size(115, 21);
            this.statusToolStripMenuItem.Text = "Idle...";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(112, 6);
            // 
            // whatIsThisToolStripMenuItem
            // 
            this.whatIsThisToolStripMenuItem.Name = "whatIsThisToolStripMenuItem";
            this.whatIsThisToolStripMenuItem.Size = new System.Drawing.Size(115, 22);
            this.whatIsThisToolStripMenuItem.Text = "What is this?";
            this.whatIsThisToolStripMenuItem.Click += new System.EventHandler(this.whatIsThisToolStripMenuItem_Click);
            // 
            // UpdateNowToolStripMenuItem
            // 
            this.UpdateNowToolStripMenuItem.Name = "UpdateNowToolStripMenuItem";
            this.UpdateNowToolStripMenuItem.Size = new System.Drawing.Size(115, 22);
            this.UpdateNowToolStripMenuItem.Text = "Sync now";
            this.UpdateNowToolStripMenuItem.Click += new System.EventHandler(this.UpdateNowToolStripMenuItem_Click);
            // 
            // suspendDataExchangeToolStripMenuItem
            // 
            this.suspendDataExchangeToolStripMenuItem.Name = "suspendDataExchangeToolStripMenuItem";
            this.suspendDataExchangeToolStripMenuItem.Size = new System.Drawing.Size(115, 22);
            this.suspendDataExchangeToolStripMenuItem.Text = "Pause";
            this.suspendDataExchangeToolStripMenuItem.Click += new System.EventHandler(this.suspendDataExchangeToolStripMenuItem_Click);
            // 
            // exitApplicationToolStripMenuItem
            // 
            this.exitApplicationToolStripMenuItem.Name = "exitApplicationToolStripMenuItem";
            this.exitApplicationToolStripMenuItem.Size = new System.Drawing.Size(115, 22);
            this.exitApplicationToolStripMenuItem.Text = "Exit";
            this.exitApplicationToolStripMenuItem.Click += new System.EventHandler(this.exitApplicationToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(112, 6);
            // 
            // uninstallApplicationToolStripMenuItem
            // 
            this.uninstallApplicationToolStripMenuItem.Name = "uninstallApplicationToolStripMenuItem";
            this.uninstallApplicationToolStripMenuItem.Size = new System.Drawing.Size(115, 22);
            this.uninstallApplicationToolStripMenuItem.Text = "Uninstall";
            this.uninstallApplicationToolStripMenuItem.Click += new System.EventHandler(this.uninstallApplicationToolStripMenuItem_Click);
            // 
            // ProcessTimer
            // 
            this.ProcessTimer.Enabled = true;
            this.ProcessTimer.Interval = 10000;
            this.ProcessTimer.Tick += new System.EventHandler(this.ProcessTimer_Tick);
            // 
            // Watcher
            // 
            this.Watcher.EnableRaisingEvents = true;
            this.Watcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
            this.Watcher.SynchronizingObject = this;
            this.Watcher.Changed += new System.IO.FileSystemEventHandler(this.Watcher_Changed);
            // 
            // AutoUpdateTimer
            // 
            this.AutoUpdateTimer.Enabled = true;
            this.AutoUpdateTimer.Interval = 5000;
            this.AutoUpdateTimer.Tick += new System.EventHandler(this.AutoUpdateTimer_Tick);
            // 
            // TrayForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(293, 0);
            this.Name = "TrayForm";
            this.ShowInTaskbar = false;
            this.Text = "Essential Housing Community";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.TrayForm_Load);
            this.Shown += new System.EventHandler(this.TrayForm_Shown);
            this.TrayIconMenu.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Watcher)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        public System.Windows.Forms.NotifyIcon TrayIcon;
        public System.Windows.Forms.ContextMenuStrip TrayIconMenu;
        private System.Windows.Forms.ToolStripMenuItem whatIsThisToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem suspendDataExchangeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem uninstallApplicationToolStripMenuItem;
        private System.Windows.Forms.Timer ProcessTimer;
        private System.Windows.Forms.ToolStripMenuItem exitApplicationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem statusToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.IO.FileSystemWatcher Watcher;
        private System.Windows.Forms.ToolStripMenuItem UpdateNowToolStripMenuItem;
        private System.Windows.Forms.Timer AutoUpdateTimer;
    }
}

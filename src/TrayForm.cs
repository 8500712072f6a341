/*
 * Runs a hidden tray-icon form that keeps the exchange work going. A file watcher on the
 * saved-vars file, the process timer and the "Sync now" item all call ProcessData, which drops
 * calls that come too soon after the last one and runs Program.ProcessExchanges under ProcessLock.
 * The auto-update timer calls AutoUpdate under the same lock and exits when Program.AutoUpdate
 * returns nonzero. The Pause item flips Program's exchange flag and refreshes the menu text and
 * status line. Exit and Uninstall take the lock, then call PrepareToExit to stop every trigger
 * before quitting.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;

namespace EssentialHousingCommunity
{
    public partial class TrayForm : Form
    {
        /// <summary>
        /// ProcessData skips a call when at most this many seconds have passed since the last call
        /// it accepted, so a call exactly 3 seconds later is still skipped.
        /// </summary>
        private static readonly int MIN_PROCESS_DELAY_SECONDS = 3;

        /// <summary>
        /// Static, so every TrayForm instance shares it. A lock is re-entrant for the thread that
        /// holds it, so it only keeps other threads out.
        /// </summary>
        private static readonly object ProcessLock = new object();
        /// <summary>
        /// Starts a year in the past so the first ProcessData call is never skipped.
        /// </summary>
        private static DateTime LastProcessDate = DateTime.UtcNow.AddYears(-1);

        public TrayForm()
        {
            InitializeComponent();
        }

        #region Event Handlers

        private void TrayForm_Shown(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void TrayForm_Load(object sender, EventArgs e)
        {
            // Both Load and Shown hide the form, so only the tray icon stays visible.
            this.Hide();
            // The watcher's NotifyFilter is LastWrite, so each write to this single file raises
            // Watcher_Changed and then ProcessData.
            Watcher.Path = System.IO.Path.GetDirectoryName(Program.SavedVarsFileName);
            Watcher.Filter = System.IO.Path.GetFileName(Program.SavedVarsFileName);
            // These Program values replace the designer's 5000 ms and 10000 ms intervals.
            AutoUpdateTimer.Interval = Program.AutoUpdateInterval;
            ProcessTimer.Interval = Program.WakeInterval;
            // At startup only the Pause/Resume text is set; no balloon is shown.
            RefreshSuspendDataExchangeMenuItem(showBalloonTip: false);
            // Runs once right away instead of waiting for the first timer tick.
            ProcessData();
        }

        private void TrayIconMenu_Opened(object sender, EventArgs e)
        {
            Program.ExtendApplicationRecycleTime();
        }

        private void AutoUpdateTimer_Tick(object sender, EventArgs e)
        {
            AutoUpdate();
        }

        private void ProcessTimer_Tick(object sender, EventArgs e)
        {
            ProcessData();
        }

        private void Watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            ProcessData();
        }

        private void whatIsThisToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string version = Application.ProductVersion;
            // A null ProductVersion gives an empty suffix; otherwise the text becomes "Version "
            // plus the value.
            version = (null == version) ? "" : string.Format("Version {0}", version);
            MessageBox.Show("Essential Housing Community is the companion application for Essential Housing Tools for The Elder Scrolls Online.\n\n" +
                             "This application facilitates the exchange of player homes' visual FX, guest journals, open house events and more.\n\n" +
                             "Please note that Essential Housing Tools' Community features, including those listed above, require this application to work properly.\n\n" + version,
                             "Essential Housing Community " + version, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateNowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ProcessData();
        }

        private void suspendDataExchangeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Program.ToggleExchangeEnabled();
            RefreshSuspendDataExchangeMenuItem(showBalloonTip: true);
        }

        private void exitApplicationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (DialogResult.OK == MessageBox.Show(
                "Are you sure that you want to exit this application?\n\n" +
                "If this application is not running, the Community features of Essential Housing Tools will no longer be available, " +
                "including the global exchange of your ESO Homes' visual FX, guest journals and open houses.",
                "Exit Essential Housing Community",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
            {
                // Taking the lock first means shutdown waits for any ProcessData or AutoUpdate
                // running on another thread.
                lock (ProcessLock)
                {
                    PrepareToExit();
                    Application.Exit();
                }
            }
        }

        private void uninstallApplicationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (DialogResult.OK == MessageBox.Show(
                "Are you sure that you want to uninstall this application?\n\n" +
                "If this application is uninstalled, the Community features of Essential Housing Tools will no longer be available, " +
                "including the global exchange of your ESO Homes' visual FX, guest journals and open houses.",
                "Uninstall Essential Housing Community",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
            {
                lock (ProcessLock)
                {
                    PrepareToExit();
                    Program.UnregisterAutoRun();
                    MessageBox.Show("Essential Housing Community exchange application has been disabled and will no longer run at startup.\n\nNote that you may run the Essential Housing Community application again to reinstall and reactivate data exchange.");
                    Application.Exit();
                }
            }
        }

        #endregion /* Event Handlers */

        #region Implementation Routines

        private void RefreshSuspendDataExchangeMenuItem(bool showBalloonTip)
        {
            var isExchangeEnabled = Program.IsExchangeEnabled();
            // The label names the action a click will take, not the current state.
            suspendDataExchangeToolStripMenuItem.Text = isExchangeEnabled ? "Pause" : "Resume";
            if (showBalloonTip)
            {
                if (!isExchangeEnabled)
                {
                    TrayIcon.BalloonTipIcon = ToolTipIcon.Warning;
                    TrayIcon.BalloonTipTitle = "Sync paused";
                    TrayIcon.BalloonTipText = "Data will not be sent to or from the server temporarily.";
                    TrayIcon.ShowBalloonTip(6000);
                }
                else
                {
                    TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
                    TrayIcon.BalloonTipTitle = "Sync resumed";
                    TrayIcon.BalloonTipText = "Server synchronization has resumed.";
                    TrayIcon.ShowBalloonTip(6000);
                }
            }

            // Passing null resets the status line to "Idle..." or to the paused message.
            SetStatus(null);
        }

        public void SetStatus(string status)
        {
            // While paused, any status passed in is replaced by the paused message.
            if (!Program.IsExchangeEnabled())
            {
                statusToolStripMenuItem.BackColor = System.Drawing.Color.LightYellow;
                status = "You have paused the data sync";
            }
            else
            {
                statusToolStripMenuItem.BackColor = System.Drawing.SystemColors.Control;
                if (null == status)
                {
                    status = "Idle...";
                }
                else if (100 < status.Length)
                {
                    // Long text is cut to its first 100 characters, so a 130-character message
                    // keeps characters 0 to 99.
                    status = status.Substring(0, 100);
                }
            }

            statusToolStripMenuItem.Text = status;
            // Refresh plus DoEvents repaints the open menu before the method returns. DoEvents
            // also lets other queued messages, such as timer ticks, run at this point.
            TrayIconMenu.Refresh();
            Application.DoEvents();
        }

        public void PrepareToExit()
        {
            // Stops both timers and the watcher so no new tick or file event can start work during
            // shutdown.
            AutoUpdateTimer.Enabled = false;
            ProcessTimer.Enabled = false;
            TrayIcon.Visible = false;
            TrayIconMenu.Visible = false;
            Watcher.EnableRaisingEvents = false;
            Application.DoEvents();
        }

        public void AutoUpdate()
        {
            Program.LogInfo("Timer: AutoUpdate()");
            lock (ProcessLock)
            {
                try
                {
                    // Any nonzero result means the application should shut down.
                    var result = Program.AutoUpdate(null);
                    if (0 != result)
                    {
                        PrepareToExit();
                        Application.Exit();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the update step is logged and the application exits.
                    Program.LogException("Unhandled auto-update exception:\n{0}", ex.Message);
                    Application.Exit();
                }
            }
        }

        public void ProcessData()
        {
            // The throttle check and the update of LastProcessDate happen before the lock is
            // taken.
            if (MIN_PROCESS_DELAY_SECONDS >= DateTime.UtcNow.Subtract(LastProcessDate).TotalSeconds)
            {
                Program.LogInfo("Skipping successive ProcessData() call.");
                return;
            }

            LastProcessDate = DateTime.UtcNow;
            Program.LogInfo("Timer: ProcessData()");
            lock (ProcessLock)
            {
                try
                {
                    // A failure here is only logged, so the recycle check below still runs.
                    Program.ProcessExchanges();
                }
                catch (Exception ex)
                {
                    Program.LogException("Unhandled processing exception:\n{0}", ex.Message);
                }

                try
                {
                    // When a recycle is due, the triggers are stopped and Application.Restart
                    // starts a new process.
                    if (Program.IsApplicationRecycleDue())
                    {
                        Program.LogInfo("Automatically recycling application process...");
                        PrepareToExit();
                        Application.Restart();
                    }
                }
                catch (Exception ex)
                {
                    Program.LogException("Unhandled application restart exception:\n{0}", ex.Message);
                }
            }
        }

        #endregion /* Implementation Routines */
    }
}

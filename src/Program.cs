/*
 * Runs as a tray application that keeps a game addon's data in sync with a community server and
 * replaces its own executable when an update package is present. Main resolves the file paths,
 * runs the update handoff between the main executable and the patcher copy, ends other running
 * copies of itself and starts the tray form. Each exchange first parses the addon's SavedVariables
 * file and PUTs every changed record to the server, noting what was sent in PublicRecords.txt. It
 * then reads the CommunityData.lua cache, asks the server for records newer than the cached server
 * timestamp and rewrites the cache. All exchange state lives in static fields that ResetState
 * clears at the start and end of each exchange.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EssentialHousingCommunity
{
	/// <summary>
	/// Community Addon communication driver and auto-updater.
	/// </summary>
	static class Program
	{

        /****** CONFIGURATION ******/

        /// <summary>
        /// Software version.
        /// </summary>
        public static readonly string Version = Application.ProductVersion;

        /// <summary>
        /// Set TRUE to enable logging.
        /// </summary>
        public static readonly bool EnableLogging = true;

        /// <summary>
        /// Set TRUE to generate error message dialogs for fatal exceptions. 
        /// This option frequently results in an unusable application and should be FALSE for release.
        /// </summary>
        public static readonly bool EnableFatalException = false;

        /// <summary>
        /// When fatal exceptions occur this many times within a short period Users will be informed of the issue via dialog alerts.
        /// </summary>
        public static readonly int FatalExceptionAlertThreshold = 5;
        
        /// <summary>
        /// When fatal exceptions occur this many times within a short period Users will be informed of the issue and the application will terminate.
        /// </summary>
        public static readonly int FatalExceptionTerminateThreshold = 5;

        /// <summary>
        /// Set the interval that the software instance is killed at to rely on the Bootstrapper app to respawn the Community in case of a leak, crash or memory exhaustion.
        /// </summary>
        public static readonly int ApplicationRecycleInterval = 87840000; // ~24.4 hours

        /// <summary>
        /// Set the interval the software checks & applies patches at.
        /// </summary>
        public static readonly int AutoUpdateInterval = 1000 * 60; // 60s

        /// <summary>
        /// Set the maximum number of retry attempts Server or filesystem connections will reattempt on failure.
        /// </summary>
        public static readonly int MaxRetries = 100;
     
        /// <summary>
        /// Set the sleep timer between application wake cycles (between attempted server / disk activities)
        /// </summary>
        public static readonly int WakeInterval = 1000 * 3600 * 4; // 4 hours
        
        /// <summary>
        /// Set the end-point to communicate with the server at.
        /// </summary>
		private static readonly String ServerUrl = Properties.Settings.Default.ServerUrl;
        // {0} = Key, {1} = Addon Version, {2} = User Id, {3} = Request Hash

		/// <summary>
		/// Set the header tags for the server & local timestamps shared outbound from and received inbound by the server.
		/// </summary>
		private static readonly String ServerTimeStampPrefix = "EHT.Community.ServerTimeStamp = ";
		/// <summary>
		/// Both prefixes begin the first two lines of CommunityData.lua as MergeRecords writes
		/// them, and GetLocalRecords matches them character for character when reading back, so
		/// changing one side without the other makes the cached timestamps read as 0.
		/// </summary>
		private static readonly String LocalTimeStampPrefix = "EHT.Community.LocalTimeStamp = ";

		/****** CONFIGURATION END ******/

		private static TrayForm trayForm;
        /// <summary>
        /// Set once Init has resolved the file paths; later Init calls skip the path lookup but
        /// still reset exchange state.
        /// </summary>
        private static bool Initialized = false;
        /// <summary>
        /// When false, ProcessExchanges returns at once; ToggleExchangeEnabled flips it.
        /// </summary>
        private static bool ExchangeEnabled = true;
        /// <summary>
        /// Evaluated lazily by IsNewInstallation and never re-evaluated, so registering auto-run
        /// later in the same run does not change the answer.
        /// </summary>
        private static int NewInstallation = 0; // 0 = Unknown/Not-yet-evaluated; 1 = Existing Installation; 2 = First Installation

        /// <summary>
        /// Unix epoch used by GetTimeStamp.
        /// </summary>
        private static readonly DateTime BaseDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// One shared client serves every request; its two-minute timeout is set in the static
        /// constructor, so a stalled server call fails instead of blocking an exchange
        /// indefinitely.
        /// </summary>
        private static readonly HttpClient Server = new HttpClient();

        /// <summary>
        /// Counter and clock used only by FatalException to decide when repeated failures warrant
        /// an alert.
        /// </summary>
        private static int NumRecentExceptions = 0;
        private static DateTime LastRecordMerge = DateTime.MinValue;
        /// <summary>
        /// The first recycle deadline is fixed when the class is initialized, about 24.4 hours
        /// after start; ExtendApplicationRecycleTime pushes it forward.
        /// </summary>
        public static DateTime ApplicationRecycleTime = DateTime.UtcNow.AddMilliseconds(ApplicationRecycleInterval);
        public static DateTime LastExceptionTime = DateTime.UtcNow;

        /// <summary>
        /// These path fields stay null until Init fills them, so every file operation depends on
        /// Init having run.
        /// </summary>
        public static string AppFileName; // Core Application
        public static string AppUpdateFileName; // Proposed Software Update
        public static string AddonDataFileName; // Outbound comms cache
        public static string AddonDataTempFileName; // Outbound comms cache staging
        public static string PublicRecordsFileName; // Client patch data
        public static string SavedVarsFileName; // Inbound comms cache

        /// <summary>
        /// Option for developer troubleshooting without auto-update 
        /// </summary>
        public static bool AllowAutoUpdate = true;

        /// <summary>
        /// Option for developer troubleshooting with auto-update 
        /// </summary>
        public static bool ForceApplicationRecycle = false;

        /// <summary>
        /// Server timestamp from the latest response; GetServerRecords sets it and MergeRecords
        /// adopts it as ServerTimestamp when it is non-zero. ResetState does not clear it.
        /// </summary>
        static long UpdatedServerTimestamp = 0;
        /// <summary>
        /// Account name taken from the SavedVariables file during GetPublicRecords and sent with
        /// inbound requests; it keeps the last processed account across exchanges.
        /// </summary>
        static string UserId = "";
        /// <summary>
        /// Records from the latest server response, keyed exactly as received.
        /// </summary>
        static Dictionary<string, string> ServerRecords = null;
        /// <summary>
        /// Highest server timestamp known for the cache; it is sent as the earliest timestamp in
        /// the inbound request and written back into CommunityData.lua.
        /// </summary>
        static long ServerTimestamp = 0;
        /// <summary>
        /// Records parsed from CommunityData.lua, with lowercased keys and values kept in their
        /// escaped Lua form.
        /// </summary>
        static Dictionary<string, string> LocalRecords = null;
        static long LocalTimestamp = 0;
        /// <summary>
        /// Per-account record values assembled from SavedVariables: the outer key is the account
        /// name, the inner key the record name.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> PublicRecords = null;

        static Program()
        {
            // Set here before any request, because HttpClient refuses changes to Timeout once it
            // has started sending requests.
            Server.Timeout = new TimeSpan(0, 2, 0); // 2 minutes
        }

        /// <summary>
        /// Return the current date as the number of seconds since the UTC Unix Epoch.
        /// </summary>
        /// <returns>Seconds since the UTC Unix Epoch</returns>
        public static long GetTimeStamp()
        {
            // Whole seconds only; the fractional part of the elapsed time is dropped, so 1.9 s
            // after the epoch gives 1.
            return (long)Math.Floor((DateTime.UtcNow.Subtract(BaseDate)).TotalSeconds);
        }

		/// <summary>
		/// Format URL to request a JSON payload.
		/// </summary>
		/// <param name="key">Recordset name for which to request data</param>
		/// <param name="userId">Community User Name from which to request data</param>
		/// <param name="hash">Data Hash for cache validation</param>
		/// <returns>Request URL</returns>
		public static string CreateServerUrl(string key, string userId, string hash)
		{
			// ServerUrl is a composite format string; each argument is percent-escaped so spaces,
			// @ or slashes in a user id or key stay inside their slot, and a null key, user id or
			// hash becomes an empty string.
			return string.Format(ServerUrl, Uri.EscapeDataString(key ?? ""), Uri.EscapeDataString(Version), Uri.EscapeDataString(userId ?? ""), Uri.EscapeDataString(hash ?? ""));
		}

        /// <summary>
        /// Extend time to kill the software
        /// </summary>
        public static void ExtendApplicationRecycleTime()
        {
            // Restarts the countdown from now rather than adding to the previous deadline.
            ApplicationRecycleTime = DateTime.UtcNow.AddMilliseconds(ApplicationRecycleInterval);
        }

        /// <summary>
        /// Determine if it's time to kill the software
        /// </summary>
        /// <returns>TRUE if time to kill the software, otherwise FALSE</returns>
        public static bool IsApplicationRecycleDue()
        {
            // Order matters: a forced recycle wins even when auto-update is disabled, while
            // disabled auto-update otherwise suppresses the timed recycle.
            if (ForceApplicationRecycle) return true;
            if (!AllowAutoUpdate) return false;
            return DateTime.UtcNow > ApplicationRecycleTime;
        }

        /// <summary>
        /// Publish a message to the Bubble Tip feature
        /// </summary>
        /// <param name="msg">Message to display</param>
		public static void ShowBalloonTip(String msg)
        {
            try
            {
                // 1000 ms is the requested display time; exceptions from the tray icon are
                // swallowed so logging never throws into its caller.
                if (trayForm != null) trayForm.TrayIcon.ShowBalloonTip(1000, "Essential Housing Community", msg, ToolTipIcon.Warning);
            }
            catch {}
        }

		/// <summary>
		/// Assess the seriousness of application failures to determine when to terminate; and configure opportunity to clear out excessive failures over time. Will Alert and Terminate accordingly.
		/// </summary>
		/// <param name="msg"></param>
		public static void FatalException( string msg )
        {
            // Does nothing unless EnableFatalException is set, and it is false here.
            if (EnableFatalException)
            {
                NumRecentExceptions++;

                TimeSpan sinceLastExceptionTime = DateTime.UtcNow - LastExceptionTime;
				// One cool-down step per full two minutes, taken from the Minutes component of the
				// elapsed time rather than its total: 7 minutes gives 3 steps, while 1 hour 3
				// minutes gives 1.
				int coolDownIterations = (int)Math.Floor(sinceLastExceptionTime.Minutes / 2m);

				if ( 0 < coolDownIterations)
                {
                    // The clock restarts only when at least one step was earned, so failures a
                    // short time apart keep accumulating toward the next step.
                    LastExceptionTime = DateTime.UtcNow;
                }

                // Steps cancel earlier failures, floored at zero: with 4 recent failures and 3
                // steps the count drops to 1.
                if (coolDownIterations >= NumRecentExceptions)
                {
                    NumRecentExceptions = 0;
                }
                else
                {
                    NumRecentExceptions -= coolDownIterations;
                }

                // Both thresholds are 5, so every alert raised here is also the terminating one.
                if (NumRecentExceptions >= FatalExceptionAlertThreshold)
                {
                    bool isFatal = (NumRecentExceptions >= FatalExceptionTerminateThreshold);
                    string title = (isFatal ? "Essential Housing Community has run into a number of issues and will exit now:" : "Essential Housing Community is experiencing an issue at the moment:");
                    // ServiceNotification places the box on the active desktop.
                    MessageBox.Show(
                        title + "\n\n" +
                        msg + "\n\n" +
                        "If this problem persists, or if the Community features do not work properly for you, please right-click the application's \"E\" icon in the lower-right corner of your screen, choose \"Uninstall\" and then reinstall the application.\n\n" +
                        "If the issue still cannot be resolved, please contact @SupportAdmin on the NA server for assistance.",
                        "Essential Housing Community",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.ServiceNotification
                    );
                    if (isFatal)
                    {
                        // Marks a recycle as due, which IsApplicationRecycleDue then reports
                        // regardless of the other settings, before handing control to the tray
                        // form.
                        ForceApplicationRecycle = true;
                        trayForm.ProcessData();
                    }
                }
            }
        }

		/// <summary>
		/// Log exception message
		/// </summary>
		/// <param name="msg">Message Content</param>
		public static void LogException(string msg)
		{
			LogException(msg, null);
		}
		/// <summary>
		/// Log exception message
		/// </summary>
		/// <param name="msg">Message Content</param>
		/// <param name="data">Message Format Data</param>
		public static void LogException(string msg, params string[] data)
		{
			// Format items are applied only when data is given; a message logged on its own passes
			// through untouched, so braces in it are not read as placeholders.
			string logMsg = (null == data || 0 == data.Length ? msg : string.Format(msg, data));
			if (null == logMsg) return;

			logMsg = string.Format("Err: {0}\n", logMsg);
			// The 5000-character cap includes the prefix.
			if (logMsg.Length > 5000) logMsg = logMsg.Substring(0, 5000 );
			if (EnableLogging)
			{
				// Errors surface only as tray balloon tips; before trayForm exists, ShowBalloonTip
				// shows nothing.
				ShowBalloonTip(logMsg);
			}
		}

		/// <summary>
		/// Log info message
		/// </summary>
		/// <param name="msg">Message Content</param>
		public static void LogInfo(string msg)
		{
			LogInfo(msg, null);
		}
		/// <summary>
		/// Log info message
		/// </summary>
		/// <param name="msg">Message Content</param>
		/// <param name="data">Message Format Data</param>
		public static void LogInfo(string msg, params string[] data)
		{
			// Same formatting rule and 5000-character cap as LogException.
			string logMsg = (null == data || 0 == data.Length ? msg : string.Format(msg, data));
			if (null == logMsg) return;

			logMsg = string.Format("Inf: {0}\n", logMsg);
			if (logMsg.Length > 5000) logMsg = logMsg.Substring(0, 5000 );
		}

        /// <summary>
        /// Show MessageBox for specific situations
        /// </summary>
        /// <param name="msg">Message Content</param>
        /// <param name="force">True if not contingent on other factors</param>
        public static void ShowAlert(string msg, bool force)
        {
			// Non-forced alerts appear only on what IsNewInstallation judges a first installation.
			if (force || IsNewInstallation())
			{
				MessageBox.Show(msg);
			}
		}

        /// <summary>
        /// Exchange Enabled
        /// </summary>
        public static bool IsExchangeEnabled()
        {
            return ExchangeEnabled;
        }
        /// <summary>
        /// Toggle Exchange Enabled
        /// </summary>
        public static void ToggleExchangeEnabled()
        {
            ExchangeEnabled = !ExchangeEnabled;
        }

        public static void SetStatus(string status)
        {
            // Needs trayForm, which Main creates just before the message loop starts; an earlier
            // call throws a NullReferenceException.
            trayForm.SetStatus(status);
        }

		/// <summary>
		/// Kill Duplicate Processes
		/// </summary>
		/// <param name="args">Commandline arguments 'updated' indicates successful restart to auto-update the process</param>
		[STAThread]
		static void Main(string[] args)
		{
			// Init fills every path field, so it has to precede AutoUpdate, which reads them.
			if (!Init()) return;

			// AutoUpdate returns 1 when control has passed to another copy of the program and -1
			// when updating failed; in either case this process stops before creating the tray
			// form.
			if (0 != AutoUpdate(args))
			{
				Application.Exit();
				return;
			}

			// Runs only after the update handoff, so a freshly restarted copy ends any older
			// instance with the same process name; the patcher has a different file name and is
			// not matched.
			KillDuplicateInstances();

			Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
			trayForm = new TrayForm();
			// Blocks until the tray form's message loop ends.
			Application.Run(trayForm);
		}

        /// <summary>
        /// Runs one full sync cycle and blocks the caller throughout: outbound records first, then
        /// inbound.
        /// </summary>
        public static void ProcessExchanges()
        {
            if (!IsExchangeEnabled()) return;

            SetStatus("Server sync in progress...");

			try
			{
                // Clears any records left over from a previous cycle before outbound work begins.
                ResetState();
				// Processes pending window messages between the long blocking phases.
				Application.DoEvents();

				// Outbound
				ProcessOutbound();
				// Outbound comes first because GetPublicRecords sets UserId, which
				// GetServerRecords then puts into the inbound request URL.
				Application.DoEvents();

				// Inbound
				ProcessInbound();

                // Drops the record sets so they do not linger between cycles.
                ResetState();

                System.Threading.Thread.Sleep(3000); // Buffer to allow lua script access to updated cache file
            } catch (Exception e) {
				// Any exception from either phase ends the cycle here; the status still returns to
				// idle below.
				LogException("Essential Housing Community failed to process inbound / outbound communication with the Community server.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: Driver():\nFailed to process events.\n{0}", e.Message);
            }

			SetStatus("Idle...");
        }

        /// <summary>
        /// Initialize setup for this installation
        /// </summary>
        /// <returns>TRUE for success, FALSE for failure</returns>
        public static bool Init()
        {
            // Every call, including the repeat calls from GetPublicRecords and ProcessInbound,
            // clears exchange state; only the path lookup is skipped once it is done.
            ResetState();

            if (Initialized) return true;

            string appDir = Path.GetDirectoryName(Application.ExecutablePath);
            string svDir = null;

            if (null == appDir) throw new Exception("Failed to identify current Addon directory.");

            // Locate SavedVariables folder
            for (DirectoryInfo dir = Directory.GetParent(appDir); null != dir; dir = dir.Parent)
            {
				// Searches upward starting from the parent of the program folder and takes the
				// nearest ancestor that has a SavedVariables child; for a program in Game/AddOns/X
				// this checks AddOns first and then finds Game/SavedVariables.
				DirectoryInfo[] svDirs = dir.GetDirectories("SavedVariables", SearchOption.TopDirectoryOnly);
				if (0 == svDirs.Length) continue;

                svDir = svDirs[0].FullName;
				break;
            }

            // Without a SavedVariables folder Init throws rather than returning false, so callers
            // receive an exception.
            if (null == svDir) throw new Exception("Failed to identify SavedVariables directory.");

            // All program-side files sit next to the executable; only SavedVarsFileName lives in
            // the SavedVariables folder.
            AppFileName = Path.Combine(appDir, "EssentialHousingCommunity.exe");
            AppUpdateFileName = Path.Combine(appDir, "EssentialHousingCommunityUpdate.exe");
            AddonDataTempFileName = Path.Combine(appDir, "CommunityData.tmp");
            AddonDataFileName = Path.Combine(appDir, "CommunityData.lua");
            PublicRecordsFileName = Path.Combine(appDir, "PublicRecords.txt");
            SavedVarsFileName = Path.Combine(svDir, "EssentialHousingCommunity.lua");

            // Init returns true or throws; there is no path that returns false.
            Initialized = true;
            return true;
        }

        /// <summary>
        /// Determine, Download & Install Auto-Update package
        /// </summary>
        /// <param name="args">Commandline arguments 'updated' indicates successful restart to auto-update the process</param>
        /// <returns>0 for success, -1 for failure</returns>
        public static int AutoUpdate(string[] args)
        {
            // With auto-update off there is no update handoff, and auto-run registration is
            // skipped as well.
            if (!AllowAutoUpdate)
			{
                LogInfo("Skipping AutoUpdate()");
				return 0;
			}

            // Second half of the handoff: the patcher restarted the main executable with this
            // argument.
            if (null != args && 0 < args.Length && "updated" == args[0])
            {
                LogInfo("Auto-update complete.");

                try
                {
                    // Remove Update package
                    if (File.Exists(AppUpdateFileName))
                    {
						LogInfo("Software patched. Skipping patch process.");
						LogInfo("Waiting for patch application to terminate...");
						// Gives the patcher, which launched this process, time to exit so its file
						// can be deleted.
						Thread.Sleep(5000);

						LogInfo("Deleting patcher application...");
						File.Delete(AppUpdateFileName);
                    }
                }
                catch (Exception e)
                {
					LogException("Essential Housing Community could not remove the update package file after installing the update.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: AutoUpdate():\nFailed to delete installed software patch file.\n{0}", e.Message);
                    AllowAutoUpdate = false; // Prevent infinite spam of this issue every time auto-update loop fires.
                }
                
                // In case this is a new client, or the auto-run registry has been modified by AV, re-configure.
                if (0 > RegisterAutoRun())
                {
					// Only the -1 failure result alerts here; a first-time registration (1) has
					// already shown its own alert inside RegisterAutoRun.
					ShowAlert(
						"Essential Housing Community could not be registered to run at Start Up.\n\n" +
						"This failure may be the result of some Anti-Virus Software or if your account is not configured as an Administrator.\n\n" +
						"If your Community data does not update properly, please consider either adding an Exception for this application to your Anti-Virus Software or verify that your User Account is in the Administrators security group.",
						true
					);
                }

                // Returning 0 lets Main go on to start this restarted copy.
                return 0;
            }

            try
            {
                // A case-insensitive path comparison tells whether this process is running from
                // the update package, which is the patcher role.
                if (Application.ExecutablePath.ToLower() == AppUpdateFileName.ToLower())
                {
                    LogInfo("Software patcher loaded.");
					// Non-forced, so only a first installation sees this prompt, and the patcher
					// waits for OK before continuing.
					ShowAlert("Click OK to install Essential Housing Community.",false);

					try
                    {
                        // Remove Current Version
                        if (File.Exists(AppFileName))
                        {
							LogInfo("Waiting for previous version to exit.");
							// Gives the previous main executable, which launched the patcher and
							// then exited, time to release its file.
							Thread.Sleep(7000);

                            LogInfo("Removing previous version...");
						    File.Delete(AppFileName);
                        }
					} catch (Exception e)
                    {
						// Each step rethrows with its own prefix; the outer catch logs the
						// message, exits and returns -1.
						throw new Exception(string.Format("Failed to remove previous version: {0}", e.Message));
                    }

					try
                    {
                        // Apply New Version
                        LogInfo("Applying software patch...");
						// Copies rather than moves because the patcher is still running from the
						// update file; the restarted copy deletes that file later.
						File.Copy(AppUpdateFileName, AppFileName);
                    } catch (Exception e)
                    {
						throw new Exception(string.Format("Failed to copy software patch: {0}", e.Message));
                    }

					try
                    {
                        // Restart
                        LogInfo("Restarting patched application...");
						Process proc = Process.Start(AppFileName, "updated" );
						// The restarted copy must still be running after 2 s; an early exit is
						// treated as a failed update.
						proc.WaitForExit(2000);

						if (!proc.HasExited)
						{
							LogInfo("Software patch applied. Exiting...");
							Application.Exit();
							// 1 tells Main to stop this patcher process.
							return 1;
						}
						throw new Exception("Application exited unexpectedly.");
                    } catch (Exception e)
                    {
						// The unexpected-exit exception thrown just above is also caught here and
						// wrapped again, so the final message carries both prefixes.
						throw new Exception(string.Format("Failed to restart patched software: {0}", e.Message));
                    }
                }
                else
                {
					try
					{
                        // Install Update
                        if (File.Exists(AppUpdateFileName))
						{
							LogInfo("Software patch detected.");
							LogInfo("Launching patcher application...");
							// First half of the handoff: an existing update package is launched as
							// the patcher, and this copy exits so its file can be replaced.
							Process proc = Process.Start(AppUpdateFileName);
							// Waits up to 1 s; a patcher still running by then counts as started.
							proc.WaitForExit(1000);
							
                            if (!proc.HasExited)
							{
								LogInfo("Patcher launched. Exiting...");
                                Application.Exit();
                                return 1;
                            }
                            throw new Exception("Application exited unexpectedly.");
                        }
						else
						{
							LogInfo("No new software patches.");
							// No update is pending, so the auto-run entry is refreshed; its result
							// is ignored on this path.
							RegisterAutoRun();
						}
					}
					catch (Exception e)
					{
						throw new Exception(string.Format("Software patcher failed to start: {0}", e.Message));
					}
                }
            } catch (Exception e)
            {
				LogException("Essential Housing Community could not install the latest update package.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: AutoUpdate():\nFailed to apply software update.\n{0}", e.Message);
				Application.Exit();
				return -1;
            }

            // Reached only in the normal role when no update package exists.
            return 0;
        }

        /// <summary>
        /// Close or kill any other running instance of this application
        /// </summary>
        public static void KillDuplicateInstances()
        {
            try
            {
                // Determine if this is a duplicate instance
                Process thisProc = Process.GetCurrentProcess();
                // Matches by process name, which is the executable file name without its
                // extension.
                Process[] procs = Process.GetProcessesByName(thisProc.ProcessName);
                int thisId = thisProc.Id;
                foreach (Process proc in procs)
                {
                    if (proc.Id != thisId)
                    {
                        // Attempt to close gracefully first
                        proc.CloseMainWindow();
                        try
                        {
                            // Any exception while waiting is ignored so the exit check below still
                            // runs.
                            proc.WaitForExit(5000);
                        } catch { }
                        if (!proc.HasExited)
                        {
                            // Force-ends an instance that did not close within 5 s of being asked
                            // to close its main window.
                            proc.Kill();
                            LogInfo("Killed duplicate application instance.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
				LogException("Essential Housing Community cannot determine if another instance is already running.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: IsDuplicateInstance():\nFailed to determine if process is a duplicate instance:\n{0}", e.Message);
                LogException("Exiting to prevent additional duplicate instances.");
                // When called from Main, trayForm is still null, so only Application.Exit applies
                // and this copy exits rather than risk two copies running.
                if (trayForm != null) trayForm.PrepareToExit();
                Application.Exit();
            }
        }

        /// <summary>
        /// Loads CommunityData.lua into LocalRecords along with its two header timestamps; returns
        /// false only when the file cannot be read or parsed.
        /// </summary>
        public static bool GetLocalRecords()
        {
            // Starts empty on each call; a missing cache file is not an error and yields no
            // records and a local timestamp of 0.
            LocalRecords = new Dictionary<string, string>();
            LocalTimestamp = 0;

            string fileText, line, key, value;
            Match recordLine;
            try
            {
                if (!File.Exists(AddonDataFileName)) return true;

                StreamReader reader = new StreamReader(AddonDataFileName);
                fileText = reader.ReadToEnd();
                reader.Close();
            }
            catch (Exception e)
            {
				LogException("Essential Housing Community could not open the local record cache file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: GetLocalRecords():\nFailed to read local records file.\n{0}", e.Message);
                return false;
            }

			try
			{
                // Parse changes
                StringReader stringReader = new StringReader(fileText);

                // Parse updated server timestamp if exists
                line = stringReader.ReadLine();
                // The first line counts only if it starts with the server prefix and has something
                // after it; a parsed value raises ServerTimestamp but never lowers it, and an
                // unparsable one is ignored.
                if (null != line && ServerTimeStampPrefix.Length < line.Length && ServerTimeStampPrefix == line.Substring(0, ServerTimeStampPrefix.Length))
                {
                    long testServerTimestamp = 0;
                    if (!long.TryParse(line.Substring(ServerTimeStampPrefix.Length), out testServerTimestamp)) testServerTimestamp = 0;
                    if (testServerTimestamp > ServerTimestamp) ServerTimestamp = testServerTimestamp;
                }

                // Parse updated local timestamp if exists
                line = stringReader.ReadLine();
                // A missing or malformed second line leaves the local timestamp at 0.
                if (null != line && LocalTimeStampPrefix.Length < line.Length && LocalTimeStampPrefix == line.Substring(0, LocalTimeStampPrefix.Length))
                {
                    if (!long.TryParse(line.Substring(LocalTimeStampPrefix.Length), out LocalTimestamp)) LocalTimestamp = 0;
                }

                // Parse lua intro line
                stringReader.ReadLine();

                // Parse r-code lines
                while ((line = stringReader.ReadLine()) != null)
                {
                    // The first three lines are always consumed as the header, whatever they hold.
                    // Record lines are read back in the R["key"]="value" form MergeRecords writes;
                    // the value group is greedy, so it runs to the last quote on the line and
                    // keeps escape sequences such as \" exactly as written. Lines that do not
                    // match are skipped.
                    recordLine = LocalRecordRegex.Match(line);
                    if (null == recordLine || !recordLine.Success || 2 >= recordLine.Groups.Count) continue;

                    // Keys are lowercased and the first occurrence wins, so a later line with the
                    // same key is ignored.
                    key = recordLine.Groups[1].Value.ToLower();
                    value = recordLine.Groups[2].Value;
                    if (LocalRecords.ContainsKey(key)) continue;

                    LocalRecords.Add(key, value);
                }
                stringReader.Close();
            }
            catch (Exception e)
            {
				LogException("Essential Housing Community could not read the local record cache file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: GetLocalRecords():\nFailed to parse local records.\n{0}", e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update records from the Community server
        /// </summary>
        /// <param name="earliestTimestamp">Earliest UTC timestamp of data to request</param>
        /// <returns>TRUE if updated records found, else FALSE</returns>
        public static bool GetServerRecords(long earliestTimestamp)
        {
            // Cleared first, so a failed request leaves no stale server records or timestamp for
            // MergeRecords.
            ServerRecords = null;
            UpdatedServerTimestamp = 0;

			// The earliest timestamp travels in the key slot, and the hash slot is left empty.
			string uri = CreateServerUrl(earliestTimestamp.ToString(), UserId, "");

			// Synchronous call to server for answers
			string result = null;
            string error = null;
            int attempt = 0;
            // Up to 10 attempts with 10 s pauses; with the two-minute client timeout, an
            // unreachable server can hold the exchange for up to 10 × (120 s + 10 s), about 21
            // minutes.
            while (null == result && attempt < 10)
            {
                try
                {
                    LogInfo("Issuing server request:\n{0}", uri);
                    // .Result blocks the calling thread until the response arrives; a failure
                    // surfaces as an AggregateException whose message is kept in error.
                    result = Server.GetStringAsync(uri).Result;
                    LogInfo("Response:\n{0}", result??"");
                }
                catch (Exception getRecordsException)
                {
                    error = getRecordsException.Message;
                    attempt++;
                    System.Threading.Thread.Sleep(10000);
                }
            }
            if (null == result) LogException("Essential Housing Community could not connect to the Community server.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: GetUpdatedRecords():\nServer request timed out.\n{0}", error ?? "Unknown error");

            // Handle no records returned
            if (null == result || "" == result) return false;

			result = result.Substring( 1, result.Length-1)
				.Replace("\\\\\\", "\\")
				.Replace("\\r\\n", "\r");

			StringReader reader = new StringReader(result);
            ServerRecords = new Dictionary<string, string>();

			// Handle updated server timestamp if exists
			string line = reader.ReadLine();
            // The first line is the server's timestamp; anything unparsable counts as 0.
            if (null != line && !long.TryParse(line, out UpdatedServerTimestamp))
            {
                UpdatedServerTimestamp = 0;
            }
            // ServerTimestamp only moves forward.
            if (0 < UpdatedServerTimestamp && ServerTimestamp < UpdatedServerTimestamp)
            {
                ServerTimestamp = UpdatedServerTimestamp;
            }

			// Handle record data
			while (true)
            {
                // The remaining lines pair up as key then value; a trailing key with no value line
                // is dropped. A repeated key makes Dictionary.Add throw, and that exception
                // propagates to the caller.
                line = reader.ReadLine();
                if (line == null) break;

                string lineVal = reader.ReadLine();
                if (lineVal == null) break;

                ServerRecords.Add(line, lineVal);
                LogInfo("Updated record:\n{0}: {1}", line, lineVal);
            }
            reader.Close();
            // True means a response was parsed, even if it held no records.
            return true;
        }

        /// <summary>
        /// Must follow GetLocalRecords and GetServerRecords: it combines their records and rewrites
        /// CommunityData.lua in the layout GetLocalRecords reads back.
        /// </summary>
        public static bool MergeRecords()
        {
            try
            {
                LastRecordMerge = DateTime.UtcNow;

                // Delete outdated outbound cache file
                if (File.Exists(AddonDataTempFileName)) File.Delete(AddonDataTempFileName);
                
                // Merge server records into local cache
                if (null != ServerRecords)
                {
                    // Server values replace local ones key by key; server keys are used as
                    // received, without the lowercasing applied to local keys. LocalRecords must
                    // already be loaded, which ProcessInbound ensures.
                    foreach (string key in ServerRecords.Keys)
                    {
                        if (LocalRecords.ContainsKey(key)) LocalRecords.Remove(key);
                        LocalRecords.Add(key, ServerRecords[key]);
                    }
                }

                // The new cache is written to the temporary file first and only moved over
                // CommunityData.lua afterwards, so a failure while writing leaves the previous
                // cache in place.
                using (Stream outputStream = File.Create(AddonDataTempFileName))
                using (StreamWriter stringWriter = new StreamWriter(outputStream))
                {
                    // Adopts the response timestamp; when no response arrived it stays 0 and the
                    // value read from the cache is kept.
                    if (0 != UpdatedServerTimestamp)
                    {
                        ServerTimestamp = UpdatedServerTimestamp;
                    }
                    stringWriter.WriteLine("{0}{1}", ServerTimeStampPrefix, ServerTimestamp);
                    // The local timestamp is always the time of this write.
                    stringWriter.WriteLine("{0}{1}", LocalTimeStampPrefix, GetTimeStamp());
                    stringWriter.WriteLine("local R = EHT.Community.GetRecords()");
                    foreach (string key in LocalRecords.Keys)
                    {
                        // Keys outside RecordKeyRegex, such as ones containing a quote or a dot,
                        // are left out, so every written key fits inside its quoted Lua index.
                        if (null == key || !RecordKeyRegex.IsMatch(key)) continue;
                        // EscapeLuaStringContent leaves existing escape pairs alone, so a value
                        // read back from this file and written again comes out unchanged.
                        stringWriter.WriteLine("R[\"{0}\"]=\"{1}\"", key, EscapeLuaStringContent(LocalRecords[key]));
                   }
                    stringWriter.Close();
                    outputStream.Close();
                }

                // Deletes before moving because File.Move does not overwrite an existing file;
                // between these two calls no cache file exists.
                if (File.Exists(AddonDataFileName))
                {
                    File.Delete(AddonDataFileName);
                }
                File.Move(AddonDataTempFileName, AddonDataFileName);
            }
			catch (Exception e)
            {
                LogException("Essential Housing Community failed to merge server records with the local cache.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: MergeRecords():\nFailed to merge local and server records.\n{0}", e.Message);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Tells whether key=value is absent from PublicRecords.txt; any read failure counts as
        /// changed, so the record gets sent.
        /// </summary>
        public static bool HasRecordChanged(string key, string value)
        {
            try
            {
                // With no PublicRecords.txt, every record counts as changed.
                if (!File.Exists(PublicRecordsFileName)) return true;
            }
                catch (Exception e) {
				LogException("Essential Housing Community failed to read the PublicRecords.txt file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: HasRecordChanged():\nFailed to load record state.\n{0}", e.Message);
                return true;
            }

            string[] recordsCache = null;
            int attempts = 0;
            bool fail = true;
            Exception lastException = null;
            // Up to MaxRetries (100) reads with 500 ms pauses, about 50 s in total while another
            // program holds the file.
            while (fail && attempts < MaxRetries)
            {
                try
                {
                    recordsCache = File.ReadAllLines(PublicRecordsFileName);
                    fail = false;
                }
                catch (Exception e)
                {
                    lastException = e;
                    fail = true;
                    recordsCache = null;
                }

                if (fail)
                {
                    attempts++;
                    Thread.Sleep(500);
                }
            }

			// Unreadable state counts as changed, so the record is sent again rather than skipped.
			if (fail || null == recordsCache)
			{
                string msg = "Essential Housing Community failed to read the PublicRecords.txt file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.";
                if (null != lastException) msg += string.Format("\n\nException: HasRecordChanged():\nFailed to load record state.\n{0}", lastException);
                LogException(msg);
                return true;
            }

            try
            {
                foreach (string recordLine in recordsCache)
                {
                    int i = recordLine.IndexOf("=");
                    // Splits at the first '='; a line with no '=', an '=' at the start or nothing
                    // after it is skipped, so a stored empty value never matches and an empty
                    // value always counts as changed.
                    if (0 >= i || i >= recordLine.Length - 1) continue;

                    string recordKey = recordLine.Substring(0, i);
                    string recordValue = recordLine.Substring(i + 1);

                    // Exact, case-sensitive comparison of both parts; PutRecord lowercases the key
                    // beforehand to match what UpdateRecordState stores.
                    if (recordKey != key || recordValue != value) continue;
                    return false;
                }
            }
            catch (Exception e)
            {
				LogException("Essential Housing Community failed to process the PublicRecords.txt file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: HasRecordChanged():\nFailed to load record state.\n{0}", e.Message);
            }

			return true;
        }

        /// <summary>
        /// Stores the last value sent for a key in PublicRecords.txt as one key=value line,
        /// replacing the existing line or appending a new one.
        /// </summary>
        public static void UpdateRecordState(string key, string value)
        {
            List<string> records = null;

            try
            {
                // Stored keys are lowercase; a null key throws here, and the outer catch logs it.
                key = key.ToLower();

                try
                {
                    // A missing file is created holding just this record; any error during
                    // creation is ignored, and the read below is tried instead.
                    if (!File.Exists(PublicRecordsFileName))
                    {
                        using (StreamWriter w = File.CreateText(PublicRecordsFileName))
                        {
                            w.WriteLine("{0}={1}", key, value);
                            w.Close();
                        }
                        return;
                    }
                }
                catch {}

                int attempts = 0;
                bool fail = true;
                Exception lastException = null;
                // Same 100 × 500 ms retry pattern as HasRecordChanged.
                while (fail && attempts < MaxRetries)
                {
                    try
                    {
                        records = new List<string>(File.ReadAllLines(PublicRecordsFileName));
                        fail = false;
                    }
                    catch (Exception e)
                    {
                        attempts++;
                        fail = true;
                        lastException = e;
                        Thread.Sleep(500);
                    }
                }
                if (fail || null == records)
                {
                    string msg = "Essential Housing Community open the PublicRecords.txt file for reading.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.";
                    if (null != lastException) msg += string.Format("\n\nException: UpdateRecordState():\nFailed to open PublicRecords.txt.\n{0}", lastException);
                    LogException(msg);
                    return;
                }

                bool found = false;
                string line;
                for (int i = 0; i < records.Count; i++)
                {
                    line = records[i];
                    int j = line.IndexOf("=");
                    // Same skip rule as HasRecordChanged: a line with an empty value is never
                    // replaced, so the new record is appended after it.
                    if (0 >= j || j >= line.Length - 1) continue;

                    // Stored keys are compared lowercased, and only the first matching line is
                    // replaced.
                    string recordKey = line.Substring(0, j).ToLower();

                    if (recordKey != key) continue;

                    records[i] = string.Format("{0}={1}", key, value);
                    found = true;
                    break;
                }
                if (!found) records.Add(string.Format("{0}={1}", key, value));
            }
            catch (Exception e)
            {
				LogException("Essential Housing Community could not read the PublicRecords.txt file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: UpdateRecordState():\nFailed to update record state.\n{0}", e.Message);
                return;
            }

            try
            {
                int attempts = 0;
                bool fail = true;
                Exception lastException = null;
                // The whole list is rewritten, with its own 100 × 500 ms retries.
                while (fail && attempts < MaxRetries)
                {
                    try
                    {
                        File.WriteAllLines(PublicRecordsFileName, records);
                        fail = false;
                    }
                    catch (Exception e)
                    {
                        attempts++;
                        fail = true;
                        lastException = e;
                        Thread.Sleep(500);
                    }
                }
                if (fail)
                {
                    string msg = "Essential Housing Community open the PublicRecords.txt file for writing.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.";
                    if (null != lastException) msg += string.Format("\n\nException: UpdateRecordState():\nFailed to open PublicRecords.txt.\n{0}", lastException);
                    LogException(msg);
                }
            }
            catch (Exception e)
            {
				LogException("Essential Housing Community could not update the PublicRecords.txt file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: UpdateRecordState():\nFailed to update record state.\n{0}", e.Message);
                return;
            }
        }

        /// <summary>
        /// Sends one record to the server unless PublicRecords.txt shows this exact value was
        /// already sent, then records it there.
        /// </summary>
        public static void PutRecord(string userId, string key, string value)
        {
            // Incomplete records are ignored without logging.
            if (null == userId || null == key || null == value) return;

            key = key.ToLower();
            if (!HasRecordChanged(key, value)) return;

            LogInfo("Submitting record:\n[{0}] {1}: {2}", userId, key, value);
            
            int attempts = 0;
            bool fail = true;
            Exception lastException = null;
            // Up to MaxRetries (100) attempts with 5 s pauses, so one record can take more than
            // eight minutes to give up, plus any HttpClient timeouts.
            while (fail && attempts < MaxRetries)
            {

                try
                {
					// The hash covers the user id and the value; the URL is rebuilt on every
					// attempt.
					string uri = CreateServerUrl(key, userId, GenerateHash(userId ?? "", value));

					if (EnableLogging) LogInfo("Issuing server request:\n{0}", uri);
                    // The raw value becomes the body with a JSON content type; it is neither
                    // serialized nor checked here.
                    HttpContent content = new StringContent(value, Encoding.UTF8, "application/json");
                    // .Result blocks until the server answers or the two-minute timeout elapses.
                    HttpResponseMessage response = Server.PutAsync(uri, content).Result;
                    if (EnableLogging) LogInfo("Response:\n{0}", response.StatusCode.ToString());

                    // PutAsync does not throw on an error status code, so an error status is
                    // turned into an exception and retried like a transport failure.
                    response.EnsureSuccessStatusCode();
                    // The record is stored locally only after the server accepted it, so a send
                    // that failed is attempted again on the next exchange.
                    UpdateRecordState(key, value);
                    fail = false;
                }
                catch (Exception e)
				{
                    attempts++;
                    fail = true;
                    lastException = e;
                    Thread.Sleep(5000);
                }
            }
            if (fail)
            {
                string msg = "Essential Housing Community could not connect to the Community server.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.";
                if (null != lastException) msg += string.Format("\n\nException: PutRecord():\nFailed to connect to server.\n{0}", lastException);
                LogException(msg);
            }
        }
        
        /// <summary>
        /// Joins a record's fragments into one string and stores it under the account and key.
        /// </summary>
        public static void AddPublicRecord(string userId, string key, string[] values)
        {
            if (null == userId || null == key || null == values) return;

            // Replaces any earlier entry for this account and key; PublicRecords must already
            // exist, as GetPublicRecords ensures.
            if (PublicRecords.ContainsKey(userId) && PublicRecords[userId].ContainsKey(key)) PublicRecords[userId].Remove(key);

            string val = "";
            // Fragments are joined in index order and null slots skipped: ab at 1 and cd at 3 with
            // nothing at 2 give abcd.
            for (int i = 0; i < values.Length; i++)
            {
                if (null == values[i]) continue;
                val += values[i];
            }

            if (!PublicRecords.ContainsKey(userId)) PublicRecords.Add(userId, new Dictionary<string, string>());

            PublicRecords[userId].Add(key, val);
        }

		/// <summary>
		/// Parses each account's PublicRecords table out of the SavedVariables Lua text; returns
		/// false when the file cannot be read or its structure breaks off, and true otherwise, even
		/// when nothing was found.
		/// </summary>
		public static bool GetPublicRecords()
		{
            // Init also clears all exchange state, including PublicRecords, before the new
            // dictionary is created.
            if (!Init()) return false;

            PublicRecords = new Dictionary<string, Dictionary<string, string>>();

            // Fragment buffer indexed by the numeric keys of one record's Lua table; indices 2000
            // and above are dropped.
            string[] chars = new string[2000];
            string userId = null;
            string key = null;
            string charsString = null;
            int charCursor = 0;
            int end = 0;
            int start = 0;
            int cursor = 0;
            int cursorEnd = 0;
            try
            {
                // No SavedVariables file means nothing to send, which counts as success with no
                // records.
                if (!File.Exists(SavedVarsFileName)) return true;

                string text = null;
                int attempt = 0;
                bool fail = true;
                Exception lastException = null;
                // Same 100 × 500 ms retry pattern as the other file reads.
                while (fail && attempt < MaxRetries)
                {
                    try
                    {
                        text = File.ReadAllText(SavedVarsFileName);
                        fail = false;
                    }
                    catch (Exception e)
                    {
                        lastException = e;
                        fail = true;
                        text = null;
                    }
                    if (fail)
                    {
                        attempt++;
                        Thread.Sleep(500);
                    }
                }

                if (fail || null == text)
                {
                    string msg = "Essential Housing Community failed to read the local cache file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.";
                    if (null != lastException) msg += string.Format( "\n\nException: GetPublicRecords():\nFailed to load local cache.\n{0}", lastException);
                    LogException(msg);
                    return false;
                }

        		// Each ["@..."] occurrence anywhere in the text starts an account; the text from
        		// it up to the next occurrence, or to the end, is that account's block.
        		MatchCollection accountLines = AccountRecordRegex.Matches(text);
		        if (null != accountLines && 0 < accountLines.Count)
				{
                    for (int accountNum = 0; accountNum < accountLines.Count; accountNum++)
                    {
                        Match account = accountLines[accountNum];
                        if (null != account.Groups && 1 <= account.Groups.Count)
                        {
                            Group accountGroup = account.Groups[1];
                            userId = accountGroup.Value;
                            start = accountGroup.Index;
                            UserId = userId; // Save username for use in API calls
            
                            // Determine end of this block - beginning of next
                            if (accountNum < accountLines.Count - 1 && null != accountLines[accountNum + 1].Groups && 0 < accountLines[accountNum + 1].Groups.Count)
                            {
                                // Set end to beginning of next block
                                cursorEnd = accountLines[accountNum + 1].Groups[1].Index;
                            }
                            else
                            {
                                // Set end to end of data
                                cursorEnd = text.Length;
                            }

                            LogInfo("Community User Id: {0}", userId ?? "");
                    
                            // This search is not limited to the account's block; when no
                            // PublicRecords table follows, parsing stops for all remaining
                            // accounts but still reports success.
                            start = text.IndexOf("[\"PublicRecords\"]", start);
                            if (0 > start) return true;
                            // cursor sits at the brace opening the PublicRecords table; every
                            // later search starts just after cursor.
                            cursor = text.IndexOf("{", start + 1);

                            // Outer loop, one record per pass. The expected shape is ["key"] = {
                            // [1] = "part", [2] = "part", }; for ["home1"] = { [1] = "ab", [2] =
                            // "cd", } the record home1 receives abcd.
                            while (start < cursorEnd)
                            {
                                start = text.IndexOf("[\"", cursor + 1);
                                end = text.IndexOf("}", cursor + 1);
                                // No further [" before the next closing brace means the
                                // PublicRecords table has ended.
                                if (0 > start || start > end)
                                {
                                    // End of PublicRecords section
                                    if (null != key) AddPublicRecord(userId, key, chars);
                                    key = null;
                                    for (int i = 0; i < chars.Length; i++) chars[i] = null;
                                    break;
                                }

                                // Takes the record name between [" and "], then moves to the brace
                                // that opens its fragment table.
                                cursor = text.IndexOf("\"]", start + 2);
                                if (0 > cursor || cursor < start + 2) return false;
			                    key = text.Substring(start + 2, cursor - start - 2);
                                cursor = text.IndexOf("{", cursor + 2);
                                if (0 > cursor) return false;

                                // Inner loop, one numbered fragment per pass.
                                while (start < cursorEnd)
                                {
                                    start = text.IndexOf("[", cursor + 1);
                                    end = text.IndexOf("}", cursor + 1);
                                    // A closing brace before any further [ ends this record: the
                                    // collected fragments are stored and the buffer cleared before
                                    // the outer loop looks for the next record.
                                    if (0 > start || start > end)
                                    {
                                        cursor = end;
                                        // Purge Buffered Characters 
                                        if (null != key) AddPublicRecord(userId, key, chars);
                                        key = null;
                                        for (int i = 0; i < chars.Length; i++) chars[i] = null;
                                        break;
                                    }

                                    cursor = text.IndexOf("]", start);
                                    // A non-numeric or negative index discards the whole record
                                    // and returns to the outer loop.
                                    if (0 >= cursor || !int.TryParse(text.Substring(start + 1, cursor - start - 1), out charCursor) || 0 > charCursor)
                                    {
                                        // Skip invalid character array entry
                                        key = null;
                                        for (int i = 0; i < chars.Length; i++) chars[i] = null;
                                        break;
                                    }

                                    start = cursor;
                                    // Skips past the ] and the character after it to reach the
                                    // opening quote of the fragment text.
                                    cursor = text.IndexOf("\"", start + 2);
                                    if (0 > cursor || cursor < start + 2) return false;

                                    // Gets the text between the quotes with escapes left
                                    // undecoded; null comes back only for null text.
                                    charsString = ParseEscapedString(text, cursor);
                                    if (null == charsString) return false;

                                    // Leaves cursor on the fragment's last character, so the next
                                    // search begins at its closing quote and brackets or braces
                                    // inside the string are never mistaken for structure.
                                    cursor += charsString.Length;

                                    // Only indices 0 through 1999 are kept.
                                    if (0 <= charCursor && charCursor < chars.Length)
                                    {
                                        chars[charCursor] = charsString;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
				// Logs the stack trace as well as the message.
				LogException("Essential Housing Community could not read the PublicRecords.txt file.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: GetPublicRecords():\nFailed to read public records.\n{0}\nStack:\n{1}", e.Message, e.StackTrace);
                return false;
			}

			return true;
		}

        /// <summary>
        /// Returns false when SavedVariables could not be parsed; failures to send individual
        /// records are only logged.
        /// </summary>
        public static bool ProcessOutbound()
        {
			// A parse failure skips all sending.
			if (!GetPublicRecords()) return false;
			if (null == PublicRecords) return false;

			foreach (string userId in PublicRecords.Keys)
			{
				foreach (string key in PublicRecords[userId].Keys)
				{
					// Records are sent one after another, and PutRecord blocks through its own
					// retries, so one slow record delays all the later ones.
					PutRecord(userId, key, PublicRecords[userId][key]);
				}
			}
			return true;
		}

		public static bool ProcessInbound()
		{
			// Init clears the outbound state too, so PublicRecords is empty from here on.
			if (!Init()) return false;

			// Get Local Cache
			if (!GetLocalRecords()) return false;
			if (null == LocalRecords) return false;

			// Contact Server for Remote Records
			GetServerRecords(ServerTimestamp);

			// The server result is not checked: without a response ServerRecords stays null, and
			// MergeRecords still rewrites the cache from local records alone with a fresh local
			// timestamp.
			if (!MergeRecords()) return false;
			return true;
		}

        /// <summary>
        /// Returns the content of a quoted string starting at startIndex, without the surrounding
        /// quotes and with escapes kept as written.
        /// </summary>
        private static String ParseEscapedString(String text, int startIndex)
        {
            if (null == text) return null;
            if (0 == text.Length) return "";

            bool escapedChar = false;
            int i = startIndex;
            if (i >= text.Length) return "";
            // An opening quote at startIndex is skipped; otherwise scanning starts at startIndex
            // itself.
            if ('"' == text[i])
            {
                i++;
                startIndex = i;
            }

            for (; i < text.Length; i++)
            {
                char c = text[i];
                if ('"' == c && !escapedChar) break;
                // Each backslash flips the escape state, so paired backslashes cancel: in "a\"b"
                // the quote after the backslash is kept and the result is a\"b, while in "a\\" the
                // second backslash clears the state and the next quote ends the string, giving
                // a\\.
                if ('\\' == c)
                {
                    escapedChar = !escapedChar;
                    continue;
                }
                if (escapedChar) escapedChar = false;
            }
            // With no closing quote, the result runs to the end of the text.
            return text.Substring(startIndex, i - startIndex);
        }

        /// <summary>
        /// Clears the record sets and timestamps shared by one exchange.
        /// </summary>
        private static void ResetState()
        {
            // UpdatedServerTimestamp and UserId are not touched here.
            ServerRecords = null;
            ServerTimestamp = 0;
            LocalRecords = null;
            LocalTimestamp = 0;
            PublicRecords = null;
        }

		/// <summary>
		/// Open the Registry Key set to run this application on login
		/// </summary>
		/// <returns>The opened Registry Key, or null on failure</returns>
		private static RegistryKey GetAutoRunRegistryKey()
		{
			try
			{
				// Opens the current user's Run key for writing; OpenSubKey returns null rather
				// than throwing when the key does not exist.
				return Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
			} catch (Exception e)
			{
				LogException("Your startup applications could not be accessed in order to schedule Essential Housing Community to run at startup.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: GetAutoRunRegistryKey():\n{0}", e.Message);
			}
			return null;
		}

        /// <summary>
		/// Determine if this is a new installation of this software.
		/// </summary>
        /// <returns>true if this is probably a new installation, false if this is not</returns>
        private static bool IsNewInstallation()
        {
            // Decided once: the installation is assumed existing (1) unless the Run key opens and
            // lacks this program's value (2).
            if (0 == NewInstallation)
            {
                NewInstallation = 1;

                // Detect if Registry data exists for auto-run setup
                try
                {
                    RegistryKey key = GetAutoRunRegistryKey();

                    // When the key cannot be opened, the installation counts as existing.
                    if (null != key && null == key.GetValue("Essential Housing Community")) NewInstallation = 2;
                }
                catch (Exception e)
                {
                    LogException("Could not access startup applications to determine if this is a new installation of Essential Housing Community.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: IsNewInstallation():\nCould not read registry key.\n{0}", e.Message);
                }
            }

            if (1 == NewInstallation) return false;
            return true;
        }

		/// <summary>
		/// Configure this software to run automatically on login
		/// </summary>
		/// <returns>0 for success, -1 for failure, 1 of first-time installation requiring special message warning.</returns>
		public static int RegisterAutoRun()
		{
			bool isFirstInstallation = false;
			try
			{
				RegistryKey key = GetAutoRunRegistryKey();
				// A null key from GetAutoRunRegistryKey makes this call throw, which the catch
				// turns into -1.
				if (null == key.GetValue("Essential Housing Community")) isFirstInstallation = true;

				// Always rewrites the value with the main executable path, restoring an entry that
				// was removed or altered.
				key.SetValue("Essential Housing Community", AppFileName);
            }
			catch (Exception e)
			{
				LogException("Essential Housing Community could not be configured to run automatically at startup.\nPlease check any Antivirus / Firewall / Security software that may be blocking the Essential Housing Community app.\n\nException: RegisterAutoRun():\nFailed to update Registry key.\n{0}", e.Message);
				isFirstInstallation = false;
				return -1;
			}

			// The forced setup alert appears only when the value was absent before.
			if ( isFirstInstallation ) ShowAlert("Essential Housing Community setup complete.", true);
				
            if (!isFirstInstallation) return 0;
			return 1;
		}

		/// <summary>
		/// Configure this software to no longer run automatically on login
		/// </summary>
		public static void UnregisterAutoRun()
		{
			try
			{
				RegistryKey key = GetAutoRunRegistryKey();
				// Nothing to remove when the value is absent; a null key throws, and the catch
				// logs it.
				if (null == key.GetValue("Essential Housing Community")) return;

				key.DeleteValue("Essential Housing Community");
			}
			catch (Exception e)
			{
				LogException("Exception: UnregisterAutoRun():\nFailed to update Registry key.\n{0}", e.Message);
			}
		}

		/// <summary>
		/// Builds the six-hex-digit request check value from the user id and the record value.
		/// </summary>
		public static String GenerateHash(String key, String value)
        {
            long hash = 0;

            // A null or empty user id, or a null value, gives 000000.
            if (null == key || 0 >= key.Length || null == value) return hash.ToString("X6");

            // Base value derived from the key and value lengths
            long range = (long)Math.Pow(0x10, 6);
            // range is 16^6 = 16777216, and the base shrinks as the lengths grow: user id @abc (4)
            // with value ab (2) gives floor(16777216 / sqrt(8)) = 5931641.
            hash = (long)Math.Floor(range / Math.Sqrt(key.Length * value.Length));

            // Append request character maps
            for (int i = 0; i < value.Length; i++)
            {
                // Apply value to hash
                hash += value[i];
            }

            // Scale hash between 0 and range
            hash %= range;

            // Continuing the example, adding the character codes 97 + 98 gives 5931836, below
            // range, which formats as 5A833C; X6 pads to at least six uppercase hex digits.
            return hash.ToString("X6");
        }

        /// <summary>
        /// Keep existing escape sequences of a Lua string body and escape any quote, line break or trailing backslash that would end the string literal.
        /// </summary>
        private static string EscapeLuaStringContent(string value)
        {
            // Null becomes an empty Lua string.
            if (null == value) return "";

            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ('\\' == c)
                {
                    // A backslash followed by anything other than a line break is copied together
                    // with that character as an existing escape pair, so already escaped text is
                    // not doubled: a\"b stays a\"b. A backslash at the end or before a line break
                    // is escaped itself, so ab\ becomes ab\\.
                    if (i + 1 < value.Length && '\r' != value[i + 1] && '\n' != value[i + 1])
                    {
                        sb.Append(c).Append(value[i + 1]);
                        i++;
                    }
                    else
                    {
                        sb.Append("\\\\");
                    }
                }
                else if ('"' == c) sb.Append("\\\"");
                else if ('\r' == c) sb.Append("\\r");
                else if ('\n' == c) sb.Append("\\n");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keys written to the cache may contain only letters, digits, underscore, @, space,
        /// apostrophe and hyphen.
        /// </summary>
        private static readonly Regex RecordKeyRegex = new Regex(@"^[\@\w _'-]+$");
        /// <summary>
        /// Matches one cache line: group 1 is the key, and group 2 is the still-escaped value up to
        /// the last quote on the line.
        /// </summary>
        private static readonly Regex LocalRecordRegex = new Regex(@"^R\[\""([\@\w\s_'-]+)\""\]=\""(.+)\""$");
        private static readonly Regex AccountRecordRegex = new Regex(@"\[""(@[^""]+)""\]");
    }
}

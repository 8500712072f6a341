/*
 * Drives the tray menu in-process. Tray puts a fresh TrayForm into Program's private trayForm
 * field and starts a timer that notes and dismisses message boxes, so clicks that show a dialog
 * return on their own. Tests click items by index, then read the menu texts, balloon windows,
 * dialog captions and the registry. Program is static, so recycle time and registry values changed
 * here are restored or checked within the same test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EssentialHousingCommunity.Tests
{
    /// <summary>
    /// The tray form as Main hands it to Program. Each message box shown on its thread is noted by
    /// caption and answered OK.
    /// </summary>
    public class Tray : IDisposable
    {
        public readonly TrayForm Form = new TrayForm();
        public readonly List<string> Dialogs = new List<string>();
        /// <summary>
        /// A Windows Forms timer ticks on its thread's message loop, and a modal message box runs
        /// one, so this can answer a box that its own thread is blocked showing.
        /// </summary>
        private readonly System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 200 };

        public Tray()
        {
            AddonFolder.SetProgramField("trayForm", Form);
            answer.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => "MessageBoxForm" == f.GetType().Name).ToList())
                {
                    Dialogs.Add(dialog.Text);
                    // Setting DialogResult on a modal form closes it, so MessageBox.Show returns
                    // OK to the clicked handler.
                    dialog.DialogResult = DialogResult.OK;
                }
            };
            answer.Start();
        }

        public string Item(int index)
        {
            return Form.TrayIconMenu.Items[index].Text;
        }

        public void Click(int index)
        {
            Form.TrayIconMenu.Items[index].PerformClick();
        }

        public static bool ShowsBalloon(string text)
        {
            return Application.OpenForms.Cast<Form>().Any(f => "BalloonWindow" == f.GetType().Name && f.Text.Contains(text));
        }

        public void Dispose()
        {
            answer.Dispose();
            Form.Dispose();
        }
    }

    [Collection("Program")]
    public class TrayMenuTests
    {
        /// <summary>
        /// These indices must match the item order in TrayForm's menu; positions 1 and 6 are never
        /// clicked.
        /// </summary>
        private const int Status = 0, WhatIsThis = 2, SyncNow = 3, PauseResume = 4, Exit = 5, Uninstall = 7;
        private readonly AddonFolder folder;

        public TrayMenuTests(AddonFolder folder)
        {
            this.folder = folder;
        }

        [Fact]
        public void SyncNowRunsOnlyUnpausedAndThreeSecondsAfterTheLastStart()
        {
            // Deleting the cache lets a missing CommunityData.lua show that no inbound sync has
            // run.
            File.WriteAllText(Program.SavedVarsFileName, @"[""@Menu""] = { [""PublicRecords""] = { [""Menu Sync""] = { [1] = ""now"", }, }, }");
            File.Delete(Program.AddonDataFileName);
            using (Tray tray = new Tray())
            {
                tray.Click(PauseResume);
                Assert.Equal("Resume", tray.Item(PauseResume));
                Assert.Equal("You have paused the data sync", tray.Item(Status));
                Assert.True(Tray.ShowsBalloon("Data will not be sent to or from the server temporarily."));
                // While paused, this click must do nothing, which 499 and 500 confirm together
                // with the click at 498.
                tray.Click(SyncNow);

                tray.Click(PauseResume);
                Assert.Equal("Pause", tray.Item(PauseResume));
                Assert.True(Tray.ShowsBalloon("Server synchronization has resumed."));
                // This comes right after the pause and resume clicks, within the 3 s the test name
                // ties to the last start, so it is ignored too.
                tray.Click(SyncNow);
                Assert.False(folder.ServerRecords().ContainsKey("menu sync"));
                Assert.False(File.Exists(Program.AddonDataFileName));

                Thread.Sleep(3000);
                // The asserts follow without Eventually, so a sync allowed here finishes inside
                // the click.
                tray.Click(SyncNow);
                Assert.Equal("now", folder.ServerRecords()["menu sync"]);
                Assert.True(File.Exists(Program.AddonDataFileName));
                Assert.Equal("Idle...", tray.Item(Status));
            }
        }

        [Fact]
        public void WhatIsThisShowsTheVersion()
        {
            using (Tray tray = new Tray())
            {
                tray.Click(WhatIsThis);
                Assert.Equal(new[] { "Essential Housing Community Version " + Program.Version }, tray.Dialogs);
            }
        }

        [Fact]
        public void ExitAsksThenRemovesTheIcon()
        {
            Tray tray = OnOwnThread(Exit);
            Assert.Equal(new[] { "Exit Essential Housing Community" }, tray.Dialogs);
            Assert.False(tray.Form.TrayIcon.Visible);
        }

        [Fact]
        public void UninstallRemovesTheAutoRunThatStartRegisters()
        {
            // This is the test process's own CurrentUser registry. A stale path makes
            // RegisterAutoRun return 0 and still rewrite the value to AppFileName.
            RegistryKey run = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
            run.SetValue("Essential Housing Community", "an earlier path");
            Assert.Equal(0, Program.RegisterAutoRun());
            Assert.Equal(Program.AppFileName, run.GetValue("Essential Housing Community"));

            Tray tray = OnOwnThread(Uninstall);
            // Uninstall shows two boxes, the confirmation and then one with an empty caption.
            Assert.Equal(new[] { "Uninstall Essential Housing Community", "" }, tray.Dialogs);
            Assert.Null(run.GetValue("Essential Housing Community"));
            Assert.False(tray.Form.TrayIcon.Visible);

            // The next start is a first start again.
            using (tray = new Tray())
            {
                // With the value removed by Uninstall, RegisterAutoRun takes the first-start path
                // again: it returns 1, shows the empty-caption box and registers the value once
                // more.
                Assert.Equal(1, Program.RegisterAutoRun());
                Assert.Equal(new[] { "" }, tray.Dialogs);
                Assert.Equal(Program.AppFileName, run.GetValue("Essential Housing Community"));
            }
        }

        [Fact]
        public void OpeningTheMenuPushesBackTheRecycle()
        {
            using (Tray tray = new Tray())
            {
                try
                {
                    // A time one second in the past makes a recycle due, so opening the menu has
                    // to push it later for 561 to pass.
                    Program.ApplicationRecycleTime = DateTime.UtcNow.AddSeconds(-1);
                    Assert.True(Program.IsApplicationRecycleDue());
                    tray.Form.TrayIconMenu.Show(Point.Empty);
                    tray.Form.TrayIconMenu.Close();
                    Assert.False(Program.IsApplicationRecycleDue());
                }
                finally
                {
                    // In finally, so the past recycle time set at 557 does not stay in the shared
                    // static state if an assertion fails.
                    Program.ExtendApplicationRecycleTime();
                }
            }
        }

        [Fact]
        public void ErrorsShowAsBalloonTips()
        {
            using (new Tray())
            {
                // The format arguments are applied and the message is shown with an "Err: "
                // prefix, giving "Err: Failed: disk full".
                Program.LogException("Failed: {0}", "disk full");
                Assert.True(Tray.ShowsBalloon("Err: Failed: disk full"));
            }
        }

        /// <summary>
        /// Exit and Uninstall end the message loop of the thread they run on, so each runs on a
        /// thread of its own.
        /// </summary>
        private static Tray OnOwnThread(int item)
        {
            Tray tray = null;
            // The Tray is built on the new thread, so its form and timer belong to that thread.
            // When Exit or Uninstall ends that thread's message loop, the test's thread is not
            // affected.
            Thread thread = new Thread(() =>
            {
                tray = new Tray();
                tray.Click(item);
            });
            thread.Start();
            // Join waits until the click handler, dialogs included, has returned. The Tray is
            // handed back undisposed so its Dialogs and icon can still be read.
            thread.Join();
            return tray;
        }
    }
}

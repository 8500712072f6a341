/*
 * Runs the built exe as its own mono process against the fixture's records server and checks the
 * results by polling the server and the add-on folder. One test checks that a start syncs the
 * sample saved variables both ways and picks up a later edit. The other checks that a patch exe
 * placed beside the main exe is applied and then deleted. xUnit builds a new instance for each
 * test, so the constructor gives each test its own folder layout. It copies the files, rewrites
 * the config, then writes the saved variables and registry files before any process starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EssentialHousingCommunity.Tests
{
    /// <summary>
    /// Runs the built exe the way the start command does: from a folder laid out like the game's,
    /// its config pointed at the stand-in, with its own HOME whose Run value is already set.
    /// </summary>
    [Collection("Program")]
    public class ExeTests
    {
        private readonly AddonFolder folder;
        private readonly string appDir;
        private readonly string savedVarsFileName;
        private readonly ProcessStartInfo start;

        public ExeTests(AddonFolder folder)
        {
            this.folder = folder;
            // A random subfolder keeps the two tests' layouts apart, and it sits under the
            // fixture's Root, which Dispose deletes recursively.
            string root = Path.Combine(folder.Root, Path.GetRandomFileName());
            appDir = Path.Combine(root, "AddOns", "EssentialHousingCommunity");
            savedVarsFileName = Path.Combine(root, "SavedVariables", "EssentialHousingCommunity.lua");
            // Mono keeps the CurrentUser registry as files under HOME/.mono/registry, and this
            // path mirrors the Run key there; HOME is pointed at root at 208 so the exe reads this
            // copy.
            string run = Path.Combine(root, "home", ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run");
            Directory.CreateDirectory(appDir);
            Directory.CreateDirectory(Path.GetDirectoryName(savedVarsFileName));
            Directory.CreateDirectory(run);

            // The exe* pattern brings the exe's .config along, which 203 then edits.
            foreach (string file in Directory.GetFiles(AddonFolder.Bin, "EssentialHousingCommunity.exe*").Concat(Directory.GetFiles(AddonFolder.Bin, "System.*.dll")))
            {
                File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)));
            }
            string config = Path.Combine(appDir, "EssentialHousingCommunity.exe.config");
            // If the config names any other base URL, Replace changes nothing and the exe would
            // not reach the fixture's server.
            File.WriteAllText(config, File.ReadAllText(config).Replace("https://records-server.example/", folder.ServerUrl));
            File.Copy(Path.Combine(AddonFolder.Bin, "EssentialHousingCommunity.lua"), savedVarsFileName);
            // A Run value already present is the case where RegisterAutoRun returns 0, as the tray
            // test shows, rather than the first-start path.
            File.WriteAllText(Path.Combine(run, "values.xml"), "<values><value name=\"Essential Housing Community\" type=\"string\">set</value></values>");

            start = new ProcessStartInfo("mono", "EssentialHousingCommunity.exe") { WorkingDirectory = appDir, UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
        }

        [Fact]
        public void StartSyncsTheSampleAndEachEditOfIt()
        {
            string communityData = Path.Combine(appDir, "CommunityData.lua");
            Process app = Process.Start(start);
            try
            {
                // Eventually swallows exceptions, so the KeyNotFoundException thrown before the
                // record reaches the server just counts as not yet.
                Assert.True(AddonFolder.Eventually(() =>
                    "event=open house;date=2026-12-20;note=all guests welcome" == folder.ServerRecords()["open house lakeside manor"] &&
                    File.Exists(communityData) && File.ReadAllText(communityData).Contains("R[\"guest journal lakeside manor\"]=\"signed=GuestWriter;text=\\\"Lovely gardens\\\"\"")));

                // Editing the saved variables while the exe runs checks that it sends a changed
                // record again without a restart.
                File.WriteAllText(savedVarsFileName, File.ReadAllText(savedVarsFileName).Replace("all guests welcome", "bring a friend"));
                Assert.True(AddonFolder.Eventually(() => folder.ServerRecords()["open house lakeside manor"].EndsWith("bring a friend")));
            }
            finally
            {
                // Killing in finally keeps a failed assertion from leaving the exe running.
                app.Kill();
            }
        }

        [Fact]
        public void PatchBesideTheExeReplacesItAndIsDeleted()
        {
            string patch = Path.Combine(appDir, "EssentialHousingCommunityUpdate.exe");
            File.Copy(Path.Combine(appDir, "EssentialHousingCommunity.exe"), patch);
            // The process is not kept, because this run exits and the patched run is a different
            // process.
            Process.Start(start);
            try
            {
                // The patcher waits 7 s for this run to exit, the patched run 5 s before it deletes
                // the patcher, and only then does it sync.
                Assert.True(AddonFolder.Eventually(() => !File.Exists(patch) && File.Exists(Path.Combine(appDir, "CommunityData.lua"))));
            }
            finally
            {
                // The patched run is a process of its own: it is found by its command line.
                foreach (Process process in Process.GetProcesses())
                {
                    // A process may exit between listing and reading its cmdline, and some entries
                    // cannot be read, so each failure is skipped; appDir is unique to this test,
                    // so no other run matches.
                    try
                    {
                        if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(appDir)) process.Kill();
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}

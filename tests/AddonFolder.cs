using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace EssentialHousingCommunity.Tests
{
    /// <summary>
    /// Starts the records-server stand-in on a free port and points the ServerUrl setting at it, then
    /// lays out a temporary folder like the game's, with Program's data file names pointed into it
    /// and Init marked done, as Init would find it beside the built exe.
    /// </summary>
    public class AddonFolder : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ehc-" + Path.GetRandomFileName());
        public readonly string ServerUrl;
        private readonly Process server;

        public AddonFolder()
        {
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(Bin, "RecordsServer.exe"), port)) { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            ServerUrl = string.Format("http://127.0.0.1:{0}/", port);
            Properties.Settings.Default["ServerUrl"] = ServerUrl + "api/values/{0}?ver={1}&user={2}&reqh={3}";

            string appDir = Path.Combine(Root, "AddOns", "EssentialHousingCommunity");
            Directory.CreateDirectory(appDir);
            Directory.CreateDirectory(Path.Combine(Root, "SavedVariables"));

            Program.AppFileName = Path.Combine(appDir, "EssentialHousingCommunity.exe");
            Program.AppUpdateFileName = Path.Combine(appDir, "EssentialHousingCommunityUpdate.exe");
            Program.AddonDataTempFileName = Path.Combine(appDir, "CommunityData.tmp");
            Program.AddonDataFileName = Path.Combine(appDir, "CommunityData.lua");
            Program.PublicRecordsFileName = Path.Combine(appDir, "PublicRecords.txt");
            Program.SavedVarsFileName = Path.Combine(Root, "SavedVariables", "EssentialHousingCommunity.lua");
            SetProgramField("Initialized", true);
        }

        public static void SetProgramField(string name, object value)
        {
            typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        /// <summary>
        /// Every record the stand-in holds, by key, read the way the program asks for them.
        /// </summary>
        public Dictionary<string, string> ServerRecords()
        {
            string answer = JsonConvert.DeserializeObject<string>(new WebClient().DownloadString(ServerUrl + "api/values/0"));
            string[] lines = answer.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Dictionary<string, string> records = new Dictionary<string, string>();
            for (int i = 1; i + 1 < lines.Length; i += 2) records[lines[i]] = lines[i + 1];
            return records;
        }

        /// <summary>
        /// Waits up to a minute for a condition that another process brings about.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (condition()) return true;
                }
                catch (Exception) { }
                Thread.Sleep(500);
            }
            return false;
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Program is static and shares its state, so the tests that touch it run one at a time.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<AddonFolder>
    {
    }
}

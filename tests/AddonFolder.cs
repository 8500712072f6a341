using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace EssentialHousingCommunity.Tests
{
    /// <summary>
    /// A temporary folder laid out like the game's, with Program's data file names pointed into it
    /// and Init marked done, as Init would find it beside the built exe.
    /// </summary>
    public class AddonFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ehc-" + Path.GetRandomFileName());
        public readonly string AppDir;

        public AddonFolder()
        {
            AppDir = Path.Combine(Root, "AddOns", "EssentialHousingCommunity");
            Directory.CreateDirectory(AppDir);
            Directory.CreateDirectory(Path.Combine(Root, "SavedVariables"));

            Program.AppFileName = Path.Combine(AppDir, "EssentialHousingCommunity.exe");
            Program.AppUpdateFileName = Path.Combine(AppDir, "EssentialHousingCommunityUpdate.exe");
            Program.AddonDataTempFileName = Path.Combine(AppDir, "CommunityData.tmp");
            Program.AddonDataFileName = Path.Combine(AppDir, "CommunityData.lua");
            Program.PublicRecordsFileName = Path.Combine(AppDir, "PublicRecords.txt");
            Program.SavedVarsFileName = Path.Combine(Root, "SavedVariables", "EssentialHousingCommunity.lua");
            SetProgramField("Initialized", true);
        }

        public static void SetProgramField(string name, object value)
        {
            typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        public void Dispose()
        {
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

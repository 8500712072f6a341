using System.IO;
using System.Net;
using Xunit;

namespace EssentialHousingCommunity.Tests
{
    [Collection("Program")]
    public class SyncTests
    {
        private readonly AddonFolder folder;

        public SyncTests(AddonFolder folder)
        {
            this.folder = folder;
        }

        [Fact]
        public void OutboundSendsChangedRecordsAndInboundWritesTheServers()
        {
            File.WriteAllText(Program.SavedVarsFileName, @"X =
{
    [""@First""] =
    {
        [""PublicRecords""] =
        {
            [""Bob's Place""] =
            {
                [2] = ""world"",
                [1] = ""hello "",
            },
        },
    },
    [""@Second""] =
    {
        [""PublicRecords""] =
        {
            [""Quote""] =
            {
                [1] = ""say \""hi\"""",
            },
        },
    },
}");

            Assert.True(Program.ProcessOutbound());
            Assert.Equal("hello world", folder.ServerRecords()["bob's place"]);
            Assert.Equal("say \\\"hi\\\"", folder.ServerRecords()["quote"]);

            new WebClient().UploadString(folder.ServerUrl + "api/values/bob's%20place", "PUT", "from the server");
            Assert.True(Program.ProcessOutbound());
            Assert.Equal("from the server", folder.ServerRecords()["bob's place"]);

            File.WriteAllLines(Program.AddonDataFileName, new[]
            {
                "EHT.Community.ServerTimeStamp = 1",
                "EHT.Community.LocalTimeStamp = 1",
                "local R = EHT.Community.GetRecords()",
                "R[\"bob's place\"]=\"cached\"",
            });
            long before = Program.GetTimeStamp();
            Assert.True(Program.ProcessInbound());

            string[] lines = File.ReadAllLines(Program.AddonDataFileName);
            Assert.InRange(long.Parse(lines[0].Substring("EHT.Community.ServerTimeStamp = ".Length)), before, Program.GetTimeStamp());
            Assert.Contains("R[\"bob's place\"]=\"from the server\"", lines);
            Assert.Contains("R[\"quote\"]=\"say \\\"hi\\\"\"", lines);
        }
    }
}

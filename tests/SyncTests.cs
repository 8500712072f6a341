/*
 * Drives Program's outbound and inbound sync against the fixture's records server, plus a send
 * retried after a server error. Outbound reads the saved variables and sends records under
 * lowercase keys. Inbound writes what the server holds into CommunityData.lua with a fresh server
 * stamp.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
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
            // Parts are listed with [2] before [1] yet arrive as "hello " + "world" = "hello
            // world", so they are joined by index. Records under both characters are sent.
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

            // The server's value survives the next outbound run at 370, so a record whose local
            // text has not changed since it was last sent is not sent again.
            new WebClient().UploadString(folder.ServerUrl + "api/values/bob's%20place", "PUT", "from the server");
            Assert.True(Program.ProcessOutbound());
            Assert.Equal("from the server", folder.ServerRecords()["bob's place"]);

            // The cache holds a stale value for the same key, which inbound has to replace with
            // the server's.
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
            // The written stamp is the server's time of answering, so it falls between the
            // readings taken before and after.
            Assert.InRange(long.Parse(lines[0].Substring("EHT.Community.ServerTimeStamp = ".Length)), before, Program.GetTimeStamp());
            Assert.Contains("R[\"bob's place\"]=\"from the server\"", lines);
            Assert.Contains("R[\"quote\"]=\"say \\\"hi\\\"\"", lines);
        }

        [Fact]
        public void OutboundSendsARecordAgainWhenTheServerAnswersAnError()
        {
            // The private Server field is replaced for the rest of the collection; after one
            // failure ErrorOnce passes every request on, so later tests still reach the server.
            AddonFolder.SetProgramField("Server", new HttpClient(new ErrorOnce { InnerHandler = new HttpClientHandler() }));
            Program.PutRecord("@First", "Refused Once", "sent again");
            Assert.Equal("sent again", folder.ServerRecords()["refused once"]);
        }

        /// <summary>
        /// Answers the first request with 500 and hands the rest on to the server.
        /// </summary>
        private class ErrorOnce : DelegatingHandler
        {
            /// <summary>
            /// Per handler instance, so only the very first request through it gets the 500.
            /// </summary>
            private bool answered;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (answered) return base.SendAsync(request, cancellationToken);
                answered = true;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }
        }
    }
}

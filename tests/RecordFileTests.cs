/*
 * Calls Program's record-file methods directly in the fixture's folder, covering a merge of a
 * hand-written CommunityData.lua, the changed-record check and the hash.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EssentialHousingCommunity.Tests
{
    [Collection("Program")]
    public class RecordFileTests
    {
        [Fact]
        public void MergeRewritesTheLocalCache()
        {
            // The input mixes keys differing only in case, a key with a tab and unescaped quotes.
            // The expected lines at 291 show that Alpha and alpha collapse to one lowercase key
            // keeping the first value, the tab key is dropped and the bare quotes get escaped.
            File.WriteAllLines(Program.AddonDataFileName, new[]
            {
                "EHT.Community.ServerTimeStamp = 1700000000",
                "EHT.Community.LocalTimeStamp = 1600000000",
                "local R = EHT.Community.GetRecords()",
                "R[\"Alpha\"]=\"first\"",
                "R[\"alpha\"]=\"second\"",
                "R[\"tab\tkey\"]=\"dropped\"",
                "R[\"quote\"]=\"say \"hi\" and \\\"bye\\\"\"",
            });
            Program.Init();
            AddonFolder.SetProgramField("UpdatedServerTimestamp", 0L);
            long before = Program.GetTimeStamp();

            Assert.True(Program.GetLocalRecords());
            Assert.True(Program.MergeRecords());

            string[] lines = File.ReadAllLines(Program.AddonDataFileName);
            Assert.Equal("EHT.Community.ServerTimeStamp = 1700000000", lines[0]);
            Assert.True(long.Parse(lines[1].Substring("EHT.Community.LocalTimeStamp = ".Length)) >= before);
            Assert.Equal(new[]
            {
                "local R = EHT.Community.GetRecords()",
                "R[\"alpha\"]=\"first\"",
                "R[\"quote\"]=\"say \\\"hi\\\" and \\\"bye\\\"\"",
            }, lines.Skip(2));
            Assert.False(File.Exists(Program.AddonDataTempFileName));
        }

        [Fact]
        public void WrittenRecordIsUnchangedUntilItsValueChanges()
        {
            Program.UpdateRecordState("State Key", "one");

            Assert.False(Program.HasRecordChanged("state key", "one"));
            Assert.True(Program.HasRecordChanged("state key", "two"));
        }

        [Fact]
        public void HashFollowsItsWorkedExample()
        {
            Assert.Equal("80018A", Program.GenerateHash("k", "abcd"));
        }
    }
}

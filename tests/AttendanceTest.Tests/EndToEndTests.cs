/*
 * End-to-end tests that run the built program as a separate process against the server, then
 * compare its log and saved reply files with what the data file holds. The three happy-path tests
 * share one run through the HappyRun class fixture, so the program runs once for all of them. The
 * failure tests each start their own run with no data, or with the data changed to remove the ELM
 * class or its learners.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AttendanceTest.Tests
{
    /// <summary>
    /// xUnit builds this fixture once for the test class. The data is parsed once and the program
    /// runs against it before any of the tests that share it.
    /// </summary>
    public class HappyRun
    {
        public JObject Data = ProgramRun.Data();

        public ProgramRun Run;

        public HappyRun()
        {
            Run = new ProgramRun(Data);
        }
    }

    public class EndToEndTests : IClassFixture<HappyRun>
    {
        /// <summary>
        /// The week the program is expected to query. The ends are compared differently for
        /// sessions and for marks below.
        /// </summary>
        static readonly DateTime Start = new DateTime(2020, 6, 1, 9, 0, 0, DateTimeKind.Utc), End = new DateTime(2020, 6, 5, 13, 0, 0, DateTimeKind.Utc);

        JObject data;

        ProgramRun run;

        public EndToEndTests(HappyRun happy)
        {
            data = happy.Data;
            run = happy.Run;
        }

        static string[] Ids(IEnumerable<JToken> items)
        {
            return items.Select(i => (string)i["ExternalID"]).ToArray();
        }

        static string ElmId(JObject data)
        {
            return (string)data["LearnerGroups"].First(g => (string)g["GroupType"] == "PrimaryClass" && (string)g["ShortName"] == "ELM")["ExternalID"];
        }

        [Fact]
        public void FindsTheElmClassAndReadsItsLearners()
        {
            string elm = ElmId(data);
            JToken[] learners = data["Learners"].Where(l => (string)l["CurrentPrimaryClass"]["ExternalID"] == elm).ToArray();

            string log = run.Log();

            // The learner count must be logged directly before the end marker of the ELM learner
            // call, so a count logged anywhere else does not match.
            Assert.Contains("Items returned: " + learners.Length + Environment.NewLine + "End of:Get Learners in ELM", log);
            Assert.Contains(" Learner: " + learners[0]["Forename"] + " " + learners[0]["Surname"] + " Age: " + learners[0]["AgeMonths"] + " months", log);
        }

        [Fact]
        public void SavesTheWeeksSessionsCodesAndMarks()
        {
            // Sessions are expected with both ends of the week included, but marks only when they
            // fall strictly inside it.
            JToken[] sessions = data["StatutoryAttendanceSessions"].Where(s => (DateTime)s["StartDateTime"] >= Start && (DateTime)s["StartDateTime"] <= End).ToArray();
            JToken[] marks = data["AttendanceRecords"].Where(r => (DateTime)r["AttendableEventStart"] > Start && (DateTime)r["AttendableEventStart"] < End).ToArray();

            string[] savedMarks = Ids(run.Saved("AttendanceRecordsV3.json"));

            Assert.Equal(Ids(sessions), Ids(run.Saved("AttendanceSessionsV3.json")));
            Assert.True(JToken.DeepEquals(data["AttendanceLookups"], run.Saved("AttendanceCodesV3.json")));
            Assert.Equal(Ids(marks), savedMarks);
            // Because marks must fall strictly inside the week, a mark that starts exactly at
            // Start must be missing from the saved file. This requires the data to hold such a
            // mark, or First throws.
            Assert.DoesNotContain((string)data["AttendanceRecords"].First(r => (DateTime)r["AttendableEventStart"] == Start)["ExternalID"], savedMarks);
        }

        [Fact]
        public void PostsTheAbsentThenThePresentMarkAndReadsThemBack()
        {
            // The marks are found by their code letters: "I" for the absent mark and "/" for the
            // present one. Their ExternalIDs are what the log is expected to show.
            string absent = (string)data["AttendanceLookups"].First(c => (string)c["Code"] == "I")["ExternalID"];
            string present = (string)data["AttendanceLookups"].First(c => (string)c["Code"] == "/")["ExternalID"];

            string log = run.Log();
            // Passing the log as the message means a failed assert prints the whole log.
            int first = log.IndexOf("Saved mark as requested: " + absent);

            Assert.True(first >= 0, log);
            Assert.True(log.IndexOf("Saved mark as requested: " + present) > first, log);
            // The log must end with this closing line and its dash rule, which shows the run
            // reached its end.
            Assert.EndsWith("Test Ends" + Environment.NewLine + "----------------------------------------" + Environment.NewLine, log);
        }

        [Fact]
        public void UnreachableTokenServiceSkipsTheRunWithoutALog()
        {
            // With null data no server is started, so the token request fails. The program is
            // expected to exit with 0 and leave its working folder empty.
            ProgramRun failed = new ProgramRun(null);

            Assert.Equal(0, failed.ExitCode);
            Assert.Empty(Directory.GetFileSystemEntries(failed.Folder));
        }

        [Fact]
        public void StopsWhenThereIsNoElmClass()
        {
            JObject noElm = ProgramRun.Data();
            string elm = ElmId(noElm);
            // With the group removed, the server answers the group lookup with a NotFound error
            // object.
            noElm["LearnerGroups"].First(g => (string)g["ExternalID"] == elm).Remove();

            ProgramRun failed = new ProgramRun(noElm);

            Assert.NotEqual(0, failed.ExitCode);
            Assert.Contains("Couldn't get a Primary Class", failed.Output);
        }

        [Fact]
        public void StopsWhenTheElmClassHasNoLearners()
        {
            JObject empty = ProgramRun.Data();
            string elm = ElmId(empty);
            // The matches are copied with ToList first, so Remove does not change the sequence
            // being walked.
            foreach (JToken learner in empty["Learners"].Where(l => (string)l["CurrentPrimaryClass"]["ExternalID"] == elm).ToList())
            {
                learner.Remove();
            }

            ProgramRun failed = new ProgramRun(empty);

            Assert.NotEqual(0, failed.ExitCode);
            Assert.Contains("No learners returned", failed.Output);
        }
    }
}

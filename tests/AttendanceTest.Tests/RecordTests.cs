/*
 * Unit tests of the program's own classes, run without any server. They check the JSON bodies an
 * AttendanceRecord writes for a single save and for a batch, when the qualifier's MinutesLate is
 * written, and which replies ErrorCheck rejects and logs.
 */
using Newtonsoft.Json.Linq;
using PostitCommon;
using SIMS8Sample;
using System;
using System.IO;
using Xunit;

namespace AttendanceTest.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// Each record gets fresh random IDs for its learner, session and code, so the asserts can
        /// only pass if the formats copy those IDs through.
        /// </summary>
        static AttendanceRecord NewRecord()
        {
            LearnerIdentifier learner = new LearnerIdentifier();
            learner.ExternalID = Guid.NewGuid();
            AttendanceStatutorySessions session = new AttendanceStatutorySessions();
            session.ExternalID = Guid.NewGuid();
            session.StartDateTime = new DateTime(2020, 6, 1, 9, 0, 0);
            Attendance_Code code = new Attendance_Code();
            code.ExternalID = Guid.NewGuid();
            return new AttendanceRecord(Guid.Empty, false, true, null, DateTime.Now, "Test", DateTime.Now.ToString(), learner, session, code);
        }

        [Fact]
        public void SingleSaveFormatWritesTheMarkAsJson()
        {
            AttendanceRecord record = NewRecord();

            JObject body = JObject.Parse(record.SingleSaveFormat());

            Assert.False((bool)body["Present"]);
            Assert.True((bool)body["Absent"]);
            Assert.Equal(record.Event.ExternalID.ToString(), (string)body["Event"]["ExternalID"]);
            Assert.Equal(record.Attendee.ExternalID.ToString(), (string)body["Attendee"]["ExternalID"]);
            Assert.Equal(record.AttendanceCode.ExternalID.ToString(), (string)body["AttendanceCode"]["ExternalID"]);
            Assert.Equal("Testing", (string)body["Qualifier"]["Comment"]);
        }

        [Fact]
        public void BatchFormatWritesTheMarkAsJson()
        {
            AttendanceRecord record = NewRecord();

            JObject body = JObject.Parse(record.BatchFormat());

            Assert.False((bool)body["Present"]);
            Assert.True((bool)body["Absent"]);
            Assert.Equal(record.Event.ExternalID.ToString(), (string)body["AttendableEvent"]);
            Assert.Equal(record.AttendanceCode.ExternalID.ToString(), (string)body["SchoolAttendanceCode"]);
        }

        /// <summary>
        /// Null and zero must both leave MinutesLate out of the qualifier. Only a positive value
        /// such as 5 is written, and it must come back unchanged.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData(0, false)]
        [InlineData(5, true)]
        public void QualifierWritesMinutesLateOnlyWhenPositive(int? minutesLate, bool written)
        {
            AttendanceRecord record = NewRecord();
            record.Qualifier.MinutesLate = minutesLate;

            JObject qualifier = (JObject)JObject.Parse(record.SingleSaveFormat())["Qualifier"];

            // A null lookup means the key is absent from the qualifier object.
            Assert.Equal(written, qualifier["MinutesLate"] != null);
            if (written)
            {
                Assert.Equal(minutesLate, (int)qualifier["MinutesLate"]);
            }
        }

        [Fact]
        public void ErrorCheckRejectsEmptyAndErrorRepliesAndLogsThem()
        {
            // A new temporary file gives Log.WriteShort a path to append to, since ErrorCheck logs
            // through it.
            Log.LogFile = Path.GetTempFileName();
            string error = "{\"error\":{\"code\":\"NotFound\",\"message\":\"No such group\"}}";

            Assert.False(ErrorCheck.test(error));
            Assert.False(ErrorCheck.test(""));
            Assert.True(ErrorCheck.test("{\"value\":[{\"ExternalID\":\"" + Guid.NewGuid() + "\"}]}"));
            // Only the two rejected replies are logged: the error text plus a newline, then the
            // empty reply as a bare newline. The accepted reply adds nothing to the file.
            Assert.Equal(error + Environment.NewLine + Environment.NewLine, File.ReadAllText(Log.LogFile));
        }
    }
}

/*
 * Models one attendance mark in two directions. Json.NET fills it from read replies, and the
 * opt-in attribute limits that to fields marked JsonProperty. SingleSaveFormat hand-builds the
 * body posted to save one mark by joining fragments written by the event, learner, code and
 * qualifier objects. Each fragment ends in a comma except the qualifier's, which closes the
 * object. The constructor wires those parts together and attaches a fresh qualifier.
 */
using Newtonsoft.Json;
using SIMS8Sample;
using System;
using System.Text;

namespace AttendanceTest
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AttendanceRecord
    {
        [JsonProperty]
        public Guid ExternalID; 
        /// <summary>
        /// Neither static value is read by this program.
        /// </summary>
        public static Guid PresentGuid = Guid.Empty;
        public static Guid AbsentGuid = Guid.NewGuid();

        [JsonProperty]
        public bool? Present;

        [JsonProperty]
        public bool? Absent;

        [JsonProperty]
        public AttendanceRecorder RecordedBy;

        /// <summary>
        /// This field has no JsonProperty attribute, so under opt-in serialization it is neither
        /// read from nor written to JSON.
        /// </summary>
        public DateTime? RecordedOn;

        [JsonProperty]
        public string ChangeProcessName;

        [JsonProperty]
        public string AttendableEventStart;

        [JsonProperty]
        public LearnerIdentifier Attendee;

        [JsonProperty]
        public AttendanceStatutorySessions Event;

        [JsonProperty]
        public Attendance_Code AttendanceCode;

        [JsonProperty]
        public AttendanceQualifier Qualifier;

        string ToJSONDateTimeFromString(string sd)
        {
            return ToJSONDateTime(DateTime.Parse(sd));
        }

        string ToJSONDateTime(DateTime? sdn)
        {
            if ( !sdn.HasValue)
            {
                return "null";
            }
            DateTime d = sdn.Value;

            StringBuilder tc = new StringBuilder();

            tc.Append(d.Year);
            tc.Append("-");
            if ( d.Month < 10)
            {
                tc.Append("0" + d.Month.ToString());
            }
            else
            {
                tc.Append(d.Month);
            }
            tc.Append("-");
            if ( d.Day < 10)
            {
                tc.Append("0" + d.Day.ToString());
            }
            else
            {
                tc.Append(d.Day);
            }
            tc.Append("T");

            if (d.Hour < 10) 
            { 
                tc.Append("0" + d.Hour.ToString()); 
                }
            else
            {
                tc.Append(d.Hour);
            }
            tc.Append(":");
            if (d.Minute < 10) 
            { 
                tc.Append("0" + d.Minute.ToString()); }
            else
            {
                tc.Append(d.Minute);
            }
            tc.Append(":");
            if (d.Second < 10) 
            { 
                tc.Append("0" + d.Second.ToString()); }
            else
            {
                tc.Append(d.Second);
            }
            tc.Append("Z");

            return tc.ToString();
        }

        public string SingleSaveFormat()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("{");
            // A nullable bool's ToString gives "True" or "False", which is lowered to a JSON
            // literal. A null value gives an empty string and leaves the property with no value.
            sb.AppendLine("  \"Present\": " + Present.ToString().ToLower() + ",");
            sb.AppendLine("  \"Absent\": " + Absent.ToString().ToLower() + ",");

            // Event, Attendee, AttendanceCode and Qualifier are all dereferenced here, so each
            // must be set. The constructor creates only Qualifier itself.
            sb.Append(Event.ToString());

            // AppendLine after a fragment that already ends in a newline adds one blank line,
            // which JSON ignores.
            sb.AppendLine(Attendee.ToAttendanceMarkInsert());

            sb.Append(AttendanceCode.ToAttendanceCodeInsert());

            sb.Append(Qualifier.ToString());

            sb.AppendLine("}");

            return sb.ToString();
        }

        /// <summary>
        /// Not called by this program.
        /// </summary>
        public string BatchFormat()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("{");
            sb.AppendLine("\"@odata.type\":\"#AttendanceService.Models.OData.AttendanceRecord\",");
            sb.AppendLine("\"Present\":" + Present.ToString().ToLower() + ",");
            sb.AppendLine("\"Absent\":" + Absent.ToString().ToLower() + ",");
            sb.AppendLine("\"AttendableEvent\":\"" + Event.ExternalID.ToString() + "\",");
            sb.AppendLine("\"SchoolAttendanceCode\":\"" + AttendanceCode.ExternalID.ToString() + "\",");
            sb.AppendLine("\"Learner\":\"" + Attendee.ExternalID.ToString() + "\",");
            sb.AppendLine("\"Comment\":\"Added for testing batch\",");
            sb.AppendLine("\"MinutesLate\":null");
            sb.AppendLine("}");

            return sb.ToString();
        }
        public AttendanceRecord(Guid ID, bool? _Present, bool? _Absent, AttendanceRecorder _RecordedBy, DateTime? _RecordedOn, string _ChangeProcessName, string _Start, LearnerIdentifier _Learner, AttendanceStatutorySessions _Event, Attendance_Code _AttCode)
        {
            Present = _Present;
            Absent = _Absent;
            RecordedBy = _RecordedBy;
            RecordedOn = _RecordedOn;
            ChangeProcessName = _ChangeProcessName;
            AttendableEventStart = _Start;
            Attendee = _Learner;
            Event = _Event;
            AttendanceCode = _AttCode;
            // Every record gets a qualifier with no lateness and a fixed comment, so the posted
            // body carries only the Comment property in its Qualifier.
            Qualifier = new AttendanceQualifier();
            Qualifier.MinutesLate = null;
            Qualifier.Comments = "Testing";

        }
    }
}

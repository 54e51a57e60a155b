/*
 * Holds one attendance lookup as read from replies. Program keeps entries whose LookupType is
 * SchoolAttendanceCode and picks the present and absent entries by Code.
 */
using System;
using System.Text;

namespace AttendanceTest
{
    public class Attendance_Code
    {
        public Guid ExternalID;

        public string Code;

        public string Description;

        public string LookupType;

        /// <summary>
        /// Writes the AttendanceCode fragment, which refers to the lookup only by ExternalID.
        /// </summary>
        public string ToAttendanceCodeInsert()
        {
            StringBuilder sb = new StringBuilder();

                sb.AppendLine("  \"AttendanceCode\": {");
                    sb.AppendLine("    \"ExternalID\": \"" + ExternalID.ToString() + "\",");
                    sb.AppendLine("    \"Type\": \"Attendance.Lookup\"");
                sb.AppendLine("  },");


            return sb.ToString();
        }
    }
}

/*
 * Holds a session's fields as read from replies and writes the Event fragment of a saved mark,
 * which refers to the session only by its ExternalID.
 */
using System;
using System.Text;

namespace AttendanceTest
{
    public class AttendableEvent
    {
        public Guid ExternalID;

        public string Name;

        public string Description;

        public Guid? SessionType;

        public DateTime? StartDateTime;

        public DateTime? EndDateTime;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // The closing "}," leaves a trailing comma so the next fragment can follow inside the
            // same JSON object.
            sb.AppendLine("  \"Event\": {");
            sb.AppendLine("    \"ExternalID\": \"" + ExternalID.ToString() + "\",");
            sb.AppendLine("    \"Type\": \"Attendance.AttendanceSession\"");
            sb.AppendLine("  },");

            return sb.ToString();
        }
    }
}

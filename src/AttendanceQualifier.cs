/*
 * Carries the lateness and comment of a mark and writes them as the last fragment of a saved
 * record, so its closing brace has no trailing comma.
 */
using System;
using System.Text;

namespace AttendanceTest
{
    public class AttendanceQualifier
    {
        public Guid ExternalID;

        public int? MinutesLate;

        public string Comments;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("  \"Qualifier\": {");

            // A MinutesLate of zero is treated like null, so only Comment is written. For example,
            // 5 gives both Comment and MinutesLate.
            if (MinutesLate.HasValue && MinutesLate != 0)
            {
                sb.AppendLine("    \"Comment\":\"" + Comments + "\",");
                sb.AppendLine("    \"MinutesLate\":" + MinutesLate.ToString());
            }
            else
            {
                sb.AppendLine("    \"Comment\":\"" + Comments + "\"");
            }

            sb.AppendLine("  }");

            return sb.ToString();
        }
    }
}

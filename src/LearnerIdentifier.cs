/*
 * Holds learner and group records as deserialized from replies. Program picks a group by its type
 * and short name and takes the group's first learner. That learner is logged via ToString and
 * embedded in a saved mark via ToAttendanceMarkInsert.
 */
using System;
using System.Text;

namespace AttendanceTest
{
    public class LearnerGroup
    {
        public Guid ExternalID;
        public string GroupType;
        public int DisplayOrder;
        public string ShortName;
        public string FullName;
    }

    public class LearnerIdentifier
    {
        public Guid ExternalID;
        public string Forename, Surname;

        public string GenderCategory;

        public int AgeMonths;

        public bool DoNotCommunicate;

        public LearnerGroup CurrentYearGroup;

        public LearnerGroup CurrentPrimaryClass;

        public LearnerGroup CurrentHouse;

        public string OnRollState;

        public override string ToString()
        {
            // With Forename "A", Surname "B" and AgeMonths 130, this gives "A B Age: 130 months".
            return Forename + " " + Surname + " Age: " + AgeMonths.ToString() + " months";
        }

        public string ToAttendanceMarkInsert()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("  \"Attendee\": {");
            sb.AppendLine("    \"ExternalID\": \"" + ExternalID.ToString() + "\",");
            sb.AppendLine("    \"Type\": \"Learner\"");
            // Ends with a comma because SingleSaveFormat places the attendance code fragment after
            // this one.
            sb.AppendLine("  },");

            return sb.ToString();
        }
    }
}

using System;

namespace SIMS8Sample
{
    /// <summary>
    /// Reference to whoever recorded a mark; deserialized from replies, never set by this
    /// program.
    /// </summary>
    public class AttendanceRecorder
    {
        public Guid ExternalID;
        public string Type;
    }
}

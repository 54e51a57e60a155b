/*
 * Gives statutory sessions their own type; all fields come from AttendableEvent.
 */
namespace AttendanceTest
{
    public class AttendanceStatutorySessions : AttendableEvent
    {
    }
}

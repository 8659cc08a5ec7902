/*
 * Finds the midnight that starts the week containing a date.
 */
namespace LanvaTor.Helpers
{
    public static class DateTimeExtensions
    {
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // Adding 7 before the modulo keeps diff in 0..6. For example, a Sunday with a Monday
            // start gives (7 + (0 - 1)) % 7 = 6 days back.
            int diff = (7 + (dt.DayOfWeek - startOfWeek)) % 7;
            return dt.AddDays(-1 * diff).Date;
        }
        
    }
}

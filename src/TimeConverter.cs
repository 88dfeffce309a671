using System;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Converts time to string and vice versa
    /// </summary>
    public static class TimeConverter
    {
        /// <summary>
        /// Times cross the native boundary as fractional hours counted from midnight on 1 January
        /// 1900 UTC.
        /// </summary>
        static TimeConverter()
        {
            ZERODATE = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        private static readonly DateTime ZERODATE;

        /// <summary>
        /// The DateTime's Kind is not checked, so a local time is treated as if it were UTC.
        /// Example: 1900-01-02 06:00 gives 30.0.
        /// </summary>
        internal static double dateTimeToDouble(DateTime time)
        {
            return time.Subtract(ZERODATE).TotalHours;
        }

        /// <summary>
        /// This is the inverse of dateTimeToDouble. Example: 36.5 gives 1900-01-02 12:30 UTC.
        /// </summary>
        internal static DateTime doubleToDateTime(double doubleTime)
        {
            return ZERODATE.Add(TimeSpan.FromHours(doubleTime));
        }
    }
}

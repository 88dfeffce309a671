using System;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Converts OLE automation dates by hand: whole days since the OLE epoch, with the fraction
    /// giving the time of day.
    /// </summary>
    internal static class OLEDateTimeConverter
    {
        /// <summary>
        /// Returns DateTime object using OLE date format (Unspecified native timezone)
        /// </summary>
        /// <param name="date">Date</param>
        /// <returns>DateTime object</returns>
        public static DateTime FromOADate(Double date)
        {
            return new DateTime(DoubleDateToTicks(date), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Returns OLE date format represetation of the DateTime object. It does not matter in what timezone the time is specified.
        /// </summary>
        /// <param name="date">DateTime object</param>
        /// <returns>OLE date</returns>
        public static Double ToOADate(DateTime date)
        {
            if (date.Ticks == 0)
                return 0;

            double d = 0;
            Int64 ticks = date.Ticks;

            // Values under one day are treated as a time only and moved onto the OLE epoch day.
            if (ticks < TicksPerDay)
            {
                ticks += DoubleDateOffset;
            }
            if (ticks < OADateMinInTicks)
            {
                throw new System.OverflowException("OLE date is invalid");
            }
            Int64 milliseconds = (ticks - DoubleDateOffset) / TicksPerMillSec;

            // Example: noon on the epoch day is 43200000 ms, and 43200000 / 86400000 gives 0.5.
            if (milliseconds >= 0)
            {
                d = ((double)milliseconds) / MillSecPerDay;
            }
            else
            {
                // Before the epoch the integer part counts backwards while the fraction stays
                // positive, so -1.25 means 6:00 on the day before the epoch.
                Int64 remainder = milliseconds % MillSecPerDay;

                if (remainder != 0)//it is non integer so represents day and time 
                {
                    //substract day and add value of current day time
                    Int64 timeValue = MillSecPerDay + remainder;
                    // Example: 6:00 one day before the epoch is -64800000 ms, with remainder
                    // -64800000 and timeValue 21600000; subtracting 43200000 gives -108000000,
                    // which is -1.25 days.
                    milliseconds -= (timeValue * 2);
                }

                d = ((double)milliseconds) / MillSecPerDay;
            }

            return d;
        }
    
        private static Int64 DoubleDateToTicks(Double value)
        {
            if (value <= OADateMin)
                throw new System.ArgumentException("Not a valid value");
            if (value >= OADateMax)
                throw new System.ArgumentException("Not a valid value");

            // Rounds to the nearest millisecond away from zero.
            double d = 0.5;
            if (value < 0d)
                d = -0.5;
            Int64 n = (Int64)(d + value * MillSecPerDay);

            // This reverses the sign of the fraction on negative dates, mirroring ToOADate.
            if (n < 0L)
            {
                Int64 remainder = n % MillSecPerDay;
                n -= remainder * 2L;
            }
            n += DoubleDateOffsetInMillSec;

            if (n < 0)
                throw new System.ArgumentException("Not a valid value");
            // Results at or past the DateTime maximum, counted in milliseconds, are rejected.
            if (n >= MaxValueOfMillSec)
                throw new System.ArgumentException("Not a valid value");

            return TicksPerMillSec * n;
        }

        private static readonly Int64 TicksPerMillSec = 10000;
        private static readonly Double OADateMin = -657435;
        private static readonly Double OADateMax = 2958466;
        private static readonly Int64 MillSecPerDay = 86400000;
        /// <summary>
        /// 10000 ticks per ms times 86400000 ms per day.
        /// </summary>
        private static readonly Int64 TicksPerDay = 864000000000;
        private static readonly Int64 OADateMinInTicks = 31241376000000000;
        private static readonly Int64 DoubleDateOffsetInMillSec = 59926435200000;
        /// <summary>
        /// DoubleDateOffsetInMillSec times TicksPerMillSec, so the two constants must stay
        /// consistent.
        /// </summary>
        private static readonly Int64 DoubleDateOffset = 599264352000000000;
        private static readonly Int64 MaxValueOfMillSec = 315537897600000;
    }
}

using System;

[assembly: CLSCompliant(false)]

namespace Ralvotor.QuotesMgr
{
    internal class Constants
    {
        public const double ZEROTIME = 0.0;
        /// <summary>
        /// Same epoch as TimeConverter. Used as the "no date" result for unknown timeframes.
        /// </summary>
        public static readonly DateTime ZERODATE = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    public enum OpenPriceCandlesMode
    {
        OpenPriceCandlesModeDisabled = 0,
        OpenPriceCandlesModeEnabled = 1,
    }

    public enum WeekendCandleMode
    {
        WeekendCandleModeDisabled = 0,
        WeekendCandleModeEnabled = 1,
    }
}

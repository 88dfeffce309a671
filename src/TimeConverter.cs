using System;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Internal class.
    /// </summary>
    /// Convert DateTime to Double and backwards.
    internal static class TimeConverter
    {
        #region Public methods

        /// <summary>
        /// Convert double date to DateTime.
        /// </summary>
        /// <param name="date">The double representation of date and time.</param>
        /// <returns>The DateTime representation of date and time.</returns>
        internal static DateTime doubleToDateTime(double date)
        {
            // Zero is the native value for no date and maps to the sentinel instead of the OLE
            // epoch.
            if (Constants.ZEROTIME == date)
                return Constants.ZERODATE;
            return OLEDateTimeConverter.FromOADate(date);
        }
        /// <summary>
        /// Convert DateTime to double.
        /// </summary>
        /// <param name="date">The DateTime representation of date and time.</param>
        /// <returns>The double date.</returns>
        internal static double dateTimeToDouble(DateTime date)
        {
            // The sentinel maps back to 0, so the round trip through native code keeps it.
            if (DateTime.Equals(Constants.ZERODATE, date))
                return Constants.ZEROTIME;
            return OLEDateTimeConverter.ToOADate(date);
        }
        #endregion
    }
}

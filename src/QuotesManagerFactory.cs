using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// QuotesManager factory class
    /// </summary>
    public class QuotesManagerFactory
    {
        /// <summary>
        /// The default offsets of the trading day, in hours, and of the trading week, in days.
        /// </summary>
        private const int DefaultTradingDayOffset = -7;
        private const int DefaultTradingWeekOffset = 0;

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerFactory_setProxy([MarshalAs(UnmanagedType.LPStr)] string proxyHost, int port, [MarshalAs(UnmanagedType.LPStr)] string user, [MarshalAs(UnmanagedType.LPStr)] string password);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManager_addRef(nint nativeManager);

        /// <summary>
        ///  Create QuotesManager object for a native manager
        /// </summary>
        /// <returns>new created QuotesManager object or null if the native manager is not set</returns>
        public static QuotesManager create(nint nativeManager)
        {
            // A zero handle yields null instead of a manager.
            if (IntPtr.Zero == nativeManager)
                return null;

            // Takes its own native reference, so the caller still releases its own reference
            // separately.
            QuotesManager_addRef(nativeManager);

            return new QuotesManager(nativeManager);
        }

        /// <summary>
        ///  Setup proxy for http client
        /// </summary>
        public static void setProxy(string proxyHost, int port, string user, string password)
        {
            QuotesManagerFactory_setProxy(proxyHost, port, user, password);
        }

        /// <summary>
        /// Loads the native shim before the first P/Invoke goes through this type.
        /// </summary>
        static QuotesManagerFactory()
        {
            ShimLoader.load();
        }
    }
}

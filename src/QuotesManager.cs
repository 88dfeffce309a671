using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// This is main class of the Quotes Manager. Use "Dispose" to release an object.
    /// </summary>
    public partial class QuotesManager : IDisposable
    {
        /// <summary>
        /// Status of prepared quotes in cache
        /// </summary>
        public enum QuotesPreparedStatus
        {
            /// <summary>
            /// Quotes are prepared in the cache
            /// </summary>
            QuotesPrepared,
            /// <summary>
            /// Prepare quotes to use them
            /// </summary>
            QuotesPrepareRequired,
            /// <summary>
            /// No quotes
            /// </summary>
            NoQuotes,
            /// <summary>
            /// Quotes outside the catalog range
            /// </summary>
            OutOfCatalogRange
        }

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManager_release(nint nativeManager);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool QuotesManager_areInstrumentsUpdated(nint nativeManager, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool QuotesManager_isQuotesCatalogUpdated(nint nativeManager, [MarshalAs(UnmanagedType.LPStr)] string instrument, [MarshalAs(UnmanagedType.LPStr)] string timeframe, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern double QuotesManager_getOldestQuoteDate(nint nativeManager, [MarshalAs(UnmanagedType.LPStr)] string instrument, [MarshalAs(UnmanagedType.LPStr)] string timeframe, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern double QuotesManager_getLatestQuoteDate(nint nativeManager, [MarshalAs(UnmanagedType.LPStr)] string instrument, [MarshalAs(UnmanagedType.LPStr)] string timeframe, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManager_areQuotesPreparedStatus(nint nativeManager, [MarshalAs(UnmanagedType.LPStr)] string instrument, double startDate, double endDate, int quotesCount, [MarshalAs(UnmanagedType.LPStr)] string timeframe, ref int amountToLoad, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool QuotesManager_areQuotesPreparedBool(nint nativeManager, [MarshalAs(UnmanagedType.LPStr)] string instrument, double startDate, double endDate, int quotesCount, [MarshalAs(UnmanagedType.LPStr)] string timeframe, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManager_createUpdateInstrumentsTask(nint nativeManager, nint callback, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManager_setStorageLimit(nint nativeManager, long bytes, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern long QuotesManager_getStorageLimit(nint nativeManager, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManager_createUpdateQuotesCatalogTask(nint nativeManager,
            [MarshalAs(UnmanagedType.LPStr)] string instrument,
            [MarshalAs(UnmanagedType.LPStr)] string timeframe,
            nint callback, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManager_createRemoveQuotesTask(nint nativeManager,
            [MarshalAs(UnmanagedType.LPStr)] string instrument,
            [MarshalAs(UnmanagedType.LPStr)] string timeframe,
            nint callback, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManager_createReceiveBarQuotesTask(nint nativeManager,
            [MarshalAs(UnmanagedType.LPStr)] string instrument,
            double startDate,
            double endDate,
            int quotesCount,
            [MarshalAs(UnmanagedType.LPStr)] string timeframe,
            nint callback, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManager_createPrepareQuotesTask(nint nativeManager,
            [MarshalAs(UnmanagedType.LPStr)] string instrument,
            double startDate,
            double endDate,
            int quotesCount,
            [MarshalAs(UnmanagedType.LPStr)] string timeframe,
            nint callback, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManager_getInstruments(nint nativeManager, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerInstruments_release(nint nativeInstruments);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 QuotesManager_getDataSize(nint nativeManager,
            [MarshalAs(UnmanagedType.LPStr)] string instrument,
            [MarshalAs(UnmanagedType.LPStr)] string timeframe,
            int year, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManager_getWeekendCandleMode(nint nativeManager);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManager_setWeekendCandleMode(nint nativeManager, int mode);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManager_getOpenPriceCandlesMode(nint nativeManager);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManager_setOpenPriceCandlesMode(nint nativeManager, int mode);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QuotesManager_getBaseTimeframes(IntPtr nativeManager);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerBaseTimeframes_release(IntPtr nativeBaseTimeframes);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool QuotesManager_executeTask(nint nativeManager, nint nativeTask, ref nint outError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManager_cancelTask(nint nativeManager, nint nativeTask);

        /// <summary>
        /// Creates a task for updating instruments and fetching quote catalog
        /// </summary>
        /// <param name="callback">The task callback</param>
        /// <returns>the task</returns>
        public UpdateInstrumentsTask createUpdateInstrumentsTask(IUpdateInstrumentsCallback callback)
        {
            checkNativeManager();

            if (callback == null)
                throw new ArgumentNullException("Callback is not initialized");

            // create an adapter interface
            UpdateInstrumentsAdapter adapter = new UpdateInstrumentsAdapter(callback, mTaskStorage);

            // create native task
            IntPtr nativeError = IntPtr.Zero;
            // The adapter is handed to the task so it stays alive as long as the task does.
            // Otherwise its finalizer could free callbacks still in use.
            IntPtr nativeTask = QuotesManager_createUpdateInstrumentsTask(mNativeManager, adapter.NativeCallback, ref nativeError);
            // On failure, throwError always throws, so the return below runs only with a non-zero
            // task.
            if (IntPtr.Zero == nativeTask)
                QuotesManagerError.throwError(nativeError);

            // return task 
            return new UpdateInstrumentsTask(nativeTask, adapter);
        }

        /// <summary>
        /// Creates a task for updating quotes catalog from the server
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="timeframe">target timeframe</param>
        /// <param name="callback">The task callback</param>
        /// <returns>the task</returns>
        public UpdateQuotesCatalogTask createUpdateQuotesCatalogTask(string instrument, string timeframe, IUpdateQuotesCatalogCallback callback)
        {
            checkNativeManager();

            if (instrument == null)
                throw new ArgumentNullException("instrument is null");
            if (timeframe == null)
                throw new ArgumentNullException("timeframe is null");
            if (callback == null)
                throw new ArgumentNullException("Callback is not initialized");

            // create an adapter interface
            UpdateQuotesCatalogAdapter adapter = new UpdateQuotesCatalogAdapter(callback, mTaskStorage);

            // create native task
            IntPtr nativeError = IntPtr.Zero;
            IntPtr nativeTask = QuotesManager_createUpdateQuotesCatalogTask(mNativeManager, instrument, timeframe, adapter.NativeCallback, ref nativeError);
            if (IntPtr.Zero == nativeTask)
                QuotesManagerError.throwError(nativeError);

            // return task 
            return new UpdateQuotesCatalogTask(nativeTask, adapter, instrument, timeframe);
        }

        /// <summary>
        /// Creates a task for preparing quotes
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="startDate">start date</param>
        /// <param name="endDate">end date</param>
        /// <param name="minCount">minimal number of bars; if the requested range turns to hold less bars, the beginning of period will get reduced.</param>
        /// <param name="timeframe">target timeframe</param>
        /// <param name="callback">The task callback</param>
        public PrepareQuotesTask createPrepareQuotesTask(string instrument, DateTime startDate, DateTime endDate, int minCount, string timeframe, IPrepareQuotesCallback callback)
        {
            checkNativeManager();

            if (instrument == null)
                throw new ArgumentNullException("instrument is null");
            if (timeframe == null)
                throw new ArgumentNullException("timeframe is null");
            if (callback == null)
                throw new ArgumentNullException("Callback is not initialized");

            // create an adapter interface
            PrepareQuotesAdapter adapter = new PrepareQuotesAdapter(callback, mTaskStorage);

            // create native task
            IntPtr nativeError = IntPtr.Zero;
            IntPtr nativeTask = QuotesManager_createPrepareQuotesTask(mNativeManager, instrument,
                TimeConverter.dateTimeToDouble(startDate),
                TimeConverter.dateTimeToDouble(endDate),
                minCount, timeframe, adapter.NativeCallback, ref nativeError);
            if (IntPtr.Zero == nativeTask)
                QuotesManagerError.throwError(nativeError);

            // return task 
            return new PrepareQuotesTask(nativeTask, adapter, instrument, startDate, endDate, minCount, timeframe);
        }

        /// <summary>
        /// Creates a bar stream task 
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="startDate">start date</param>
        /// <param name="endDate">end date</param>
        /// <param name="minCount">minimal number of bars, counted back from the end date</param>
        /// <param name="timeframe">target timeframe</param>
        /// <param name="callback">The task callback</param>
        public ReceiveBarQuotesTask createReceiveBarQuotesTask(string instrument,
            DateTime startDate, DateTime endDate, int minCount, string timeframe, IReceiveBarQuotesCallback callback)
        {
            checkNativeManager();

            if (instrument == null)
                throw new ArgumentNullException("instrument is null");
            if (timeframe == null)
                throw new ArgumentNullException("timeframe is null");
            if (callback == null)
                throw new ArgumentNullException("Callback is not initialized");

            // create an adapter interface
            ReceiveBarQuotesAdapter adapter = new ReceiveBarQuotesAdapter(callback, mTaskStorage);

            // create native task
            IntPtr nativeError = IntPtr.Zero;
            IntPtr nativeTask = QuotesManager_createReceiveBarQuotesTask(mNativeManager, instrument,
                TimeConverter.dateTimeToDouble(startDate),
                TimeConverter.dateTimeToDouble(endDate),
                minCount, timeframe, adapter.NativeCallback, ref nativeError);

            if (IntPtr.Zero == nativeTask)
                QuotesManagerError.throwError(nativeError);

            // return task 
            return new ReceiveBarQuotesTask(nativeTask, adapter, instrument, startDate, endDate, minCount, timeframe);
        }

        /// <summary>
        /// Creates a task for removing quotes
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="timeframe">target timeframe</param>
        /// <param name="callback">The task callback</param>
        public RemoveQuotesTask createRemoveQuotesTask(string instrument, string timeframe, IRemoveQuotesCallback callback)
        {
            checkNativeManager();

            if (instrument == null)
                throw new ArgumentNullException("instrument is null");
            if (timeframe == null)
                throw new ArgumentNullException("timeframe is null");
            if (callback == null)
                throw new ArgumentNullException("Callback is not initialized");

            // create an adapter interface
            RemoveQuotesAdapter adapter = new RemoveQuotesAdapter(callback, mTaskStorage);

            // create native task
            IntPtr nativeError = IntPtr.Zero;
            IntPtr nativeTask = QuotesManager_createRemoveQuotesTask(mNativeManager, instrument, timeframe, adapter.NativeCallback, ref nativeError);
            if (IntPtr.Zero == nativeTask)
                QuotesManagerError.throwError(nativeError);

            // return task 
            return new RemoveQuotesTask(nativeTask, adapter, instrument, timeframe);
        }

        /// <summary>
        /// Executes a task. The callbacks arrive on a native thread; the task stays registered
        /// until its adapter reports that it ended.
        /// </summary>
        /// <param name="task">the task</param>
        public void executeTask(Task task)
        {
            checkNativeManager();

            if (task == null)
                throw new ArgumentNullException("task is null");

            IntPtr nativeTask = task.getNative();
            mTaskStorage.registerTask(task);

            IntPtr nativeError = IntPtr.Zero;
            if (!QuotesManager_executeTask(mNativeManager, nativeTask, ref nativeError))
            {
                mTaskStorage.unregisterTask(task);
                QuotesManagerError.throwError(nativeError);
            }
        }

        /// <summary>
        /// Cancels a task
        /// </summary>
        /// <param name="task">the task</param>
        public void cancelTask(Task task)
        {
            checkNativeManager();

            if (task == null)
                throw new ArgumentNullException("task is null");

            // Only forwards the handle. Whether a callback follows a cancel depends on the native
            // side.
            QuotesManager_cancelTask(mNativeManager, task.getNative());
        }
        /// <summary>
        /// Gets instrument descriptions
        /// </summary>
        /// <returns>instrument descriptions</returns>
        public Instruments getInstruments()
        {
            checkNativeManager();

            IntPtr nativeError = IntPtr.Zero;
            IntPtr nativeInstruments = QuotesManager_getInstruments(mNativeManager, ref nativeError);
            // A zero result means failure, and the native error is thrown.
            if (IntPtr.Zero == nativeInstruments)
                QuotesManagerError.throwError(nativeError);

            Instruments instruments = null;
            try
            {
                // Builds a plain Instruments copy, so the native list can be released right away
                // in the finally block.
                instruments = new Instruments(nativeInstruments);
            }
            finally
            {
                // destroy the native object
                QuotesManagerInstruments_release(nativeInstruments);
            }

            return instruments;
        }

        public BaseTimeframes getBaseTimeframes()
        {
            checkNativeManager();
            // Unlike the other calls, this one has no error output. The native list is not
            // released if the BaseTimeframes constructor throws.
            IntPtr nativeBaseTimeframes = QuotesManager_getBaseTimeframes(mNativeManager);
            var baseTimeframes = new BaseTimeframes(nativeBaseTimeframes);
            QuotesManagerBaseTimeframes_release(nativeBaseTimeframes);
            return baseTimeframes;
        }

        /// <summary>
        /// Checks whether the instrument list has been updated
        /// </summary>
        public bool areInstrumentsUpdated()
        {
            checkNativeManager();

            IntPtr nativeError = IntPtr.Zero;
            bool updated = QuotesManager_areInstrumentsUpdated(mNativeManager, ref nativeError);
            checkError(nativeError);
            return updated;
        }

        /// <summary>
        /// Checks whether the quotes catalog of the instrument has been updated
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="timeframe">target timeframe</param>
        public bool isQuotesCatalogUpdated(string instrument, string timeframe)
        {
            checkNativeManager();
            checkNames(instrument, timeframe);

            IntPtr nativeError = IntPtr.Zero;
            bool updated = QuotesManager_isQuotesCatalogUpdated(mNativeManager, instrument, timeframe, ref nativeError);
            checkError(nativeError);
            return updated;
        }

        /// <summary>
        /// Returns the oldest quote date of the catalog
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="timeframe">target timeframe</param>
        public DateTime getOldestQuoteDate(string instrument, string timeframe)
        {
            checkNativeManager();
            checkNames(instrument, timeframe);

            IntPtr nativeError = IntPtr.Zero;
            double date = QuotesManager_getOldestQuoteDate(mNativeManager, instrument, timeframe, ref nativeError);
            checkError(nativeError);
            return TimeConverter.doubleToDateTime(date);
        }

        /// <summary>
        /// Returns the latest quote date of the catalog
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="timeframe">target timeframe</param>
        public DateTime getLatestQuoteDate(string instrument, string timeframe)
        {
            checkNativeManager();
            checkNames(instrument, timeframe);

            IntPtr nativeError = IntPtr.Zero;
            double date = QuotesManager_getLatestQuoteDate(mNativeManager, instrument, timeframe, ref nativeError);
            checkError(nativeError);
            return TimeConverter.doubleToDateTime(date);
        }

        /// <summary>
        /// Returns the status of the quotes of the range in the cache
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="startDate">start date</param>
        /// <param name="endDate">end date</param>
        /// <param name="quotesCount">minimal number of bars, counted back from the end date</param>
        /// <param name="timeframe">target timeframe</param>
        /// <param name="amountToLoad">the number of 15 minutes intervals to load</param>
        public QuotesPreparedStatus areQuotesPrepared(string instrument, DateTime startDate, DateTime endDate, int quotesCount, string timeframe, ref int amountToLoad)
        {
            checkNativeManager();
            checkNames(instrument, timeframe);

            IntPtr nativeError = IntPtr.Zero;
            int status = QuotesManager_areQuotesPreparedStatus(mNativeManager, instrument,
                TimeConverter.dateTimeToDouble(startDate),
                TimeConverter.dateTimeToDouble(endDate),
                quotesCount, timeframe, ref amountToLoad, ref nativeError);
            checkError(nativeError);
            return (QuotesPreparedStatus)status;
        }

        /// <summary>
        /// Checks whether the quotes of the range are prepared in the cache
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="startDate">start date</param>
        /// <param name="endDate">end date</param>
        /// <param name="quotesCount">minimal number of bars, counted back from the end date</param>
        /// <param name="timeframe">target timeframe</param>
        public bool areQuotesPrepared(string instrument, DateTime startDate, DateTime endDate, int quotesCount, string timeframe)
        {
            checkNativeManager();
            checkNames(instrument, timeframe);

            IntPtr nativeError = IntPtr.Zero;
            bool prepared = QuotesManager_areQuotesPreparedBool(mNativeManager, instrument,
                TimeConverter.dateTimeToDouble(startDate),
                TimeConverter.dateTimeToDouble(endDate),
                quotesCount, timeframe, ref nativeError);
            checkError(nativeError);
            return prepared;
        }

        /// <summary>
        /// Sets the storage limit of the cache in bytes, 0 for none
        /// </summary>
        public void setStorageLimit(long bytes)
        {
            checkNativeManager();

            IntPtr nativeError = IntPtr.Zero;
            QuotesManager_setStorageLimit(mNativeManager, bytes, ref nativeError);
            checkError(nativeError);
        }

        /// <summary>
        /// Returns the storage limit of the cache in bytes, 0 for none
        /// </summary>
        public long getStorageLimit()
        {
            checkNativeManager();

            IntPtr nativeError = IntPtr.Zero;
            long bytes = QuotesManager_getStorageLimit(mNativeManager, ref nativeError);
            checkError(nativeError);
            return bytes;
        }

        /// <summary>
        /// Returns the size in bytes of the cached quotes of the year
        /// </summary>
        /// <param name="instrument">instrument name</param>
        /// <param name="timeframe">target timeframe</param>
        /// <param name="year">the year</param>
        public long getDataSize(string instrument, string timeframe, int year)
        {
            checkNativeManager();
            checkNames(instrument, timeframe);

            IntPtr nativeError = IntPtr.Zero;
            long bytes = QuotesManager_getDataSize(mNativeManager, instrument, timeframe, year, ref nativeError);
            checkError(nativeError);
            return bytes;
        }

        /// <summary>
        /// Both accessors cast between the enum and int without validation, in either direction.
        /// </summary>
        public WeekendCandleMode mode
        {
            get
            {
                checkNativeManager();
                return (WeekendCandleMode)QuotesManager_getWeekendCandleMode(mNativeManager);
            }
            set
            {
                checkNativeManager();
                QuotesManager_setWeekendCandleMode(mNativeManager, (int)value);
            }
        }
        public OpenPriceCandlesMode openPriceCandlesMode
        {
            get
            {
                checkNativeManager();
                return (OpenPriceCandlesMode)QuotesManager_getOpenPriceCandlesMode(mNativeManager);
            }
            set
            {
                checkNativeManager();
                QuotesManager_setOpenPriceCandlesMode(mNativeManager, (int)value);
            }
        }

        internal QuotesManager(IntPtr nativeManager)
        {
            mNativeManager = nativeManager;
            mTaskStorage = new TaskStorage();
        }

        /// <summary>
        /// Guards every public call once the native handle has been cleared.
        /// </summary>
        private void checkNativeManager()
        {
            if (IntPtr.Zero == mNativeManager)
                throw new InvalidOperationException("QuotesManager is already disposed");
        }

        private static void checkNames(string instrument, string timeframe)
        {
            if (instrument == null)
                throw new ArgumentNullException("instrument is null");
            if (timeframe == null)
                throw new ArgumentNullException("timeframe is null");
        }

        /// <summary>
        /// Throws the native error, if there is one.
        /// </summary>
        private static void checkError(IntPtr nativeError)
        {
            if (IntPtr.Zero != nativeError)
                QuotesManagerError.throwError(nativeError);
        }

        /// <summary>
        /// Releases the native manager; on Dispose the task storage is cleared too.
        /// </summary>
        private void cleanup(bool disposing)
        {
            if (IntPtr.Zero != mNativeManager)
            {
                QuotesManager_release(mNativeManager);
                mNativeManager = IntPtr.Zero;
            }
            if (disposing)
                mTaskStorage.clear();
        }

        /// <summary>
        /// The finalizer passes false so that cleanup skips managed objects, which may already have
        /// been finalized.
        /// </summary>
        ~QuotesManager()
        {
            cleanup(false);
        }

        /// <summary>
        /// Disposes the object
        /// </summary>
        public void Dispose()
        {
            cleanup(true);
            GC.SuppressFinalize(this);
        }

        IntPtr mNativeManager;
        TaskStorage    mTaskStorage;
    }
}

/*
 * Copies instrument descriptions out of the native quotes library into managed objects. The
 * Instruments constructor walks the native collection by index. It builds an Instrument from each
 * native instrument and releases that native instrument as soon as the Instrument exists, so every
 * Instrument getter returns a value read during construction. The Instrument constructor first
 * reads the scalar properties, then wraps the native base timeframes in BaseTimeframes and asks
 * the native instrument for the oldest and latest quote dates of each timeframe name.
 * InstrumentsNative also keeps the native collection handle and releases it on Dispose or
 * finalization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Holds one instrument's properties as values read once from the native instrument; after
    /// construction none of its methods call native code.
    /// </summary>
    public class Instrument
    {
        /// <summary>
        /// Returns a pointer to a native ANSI string, which the constructor reads with
        /// PtrToStringAnsi.
        /// </summary>
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerInstrument_getName(nint nativeInstrument);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerInstrument_getContractCurrency(nint nativeInstrument);
        
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManagerInstrument_getPrecision(nint nativeInstrument);
        
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern double QuotesManagerInstrument_getPointSize(nint nativeInstrument);
        
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManagerInstrument_getInstrumentType(nint nativeInstrument);
        
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManagerInstrument_getBaseUnitSize(nint nativeInstrument);
        
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManagerInstrument_getContractMultiplier(nint nativeInstrument);
        
        /// <summary>
        /// The timeframe name is marshalled as an ANSI C string, and the result is a double date
        /// that TimeConverter turns into a DateTime.
        /// </summary>
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern double QuotesManagerInstrument_getOldestQuoteDate(nint nativeInstrument, [MarshalAs(UnmanagedType.LPStr)] string baseTimeframe);
        
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern double QuotesManagerInstrument_getLatestQuoteDate(nint nativeInstrument, [MarshalAs(UnmanagedType.LPStr)] string baseTimeframe);
        
        /// <summary>
        /// The returned timeframes handle is released by the constructor through
        /// QuotesManagerBaseTimeframes_release, in a finally block.
        /// </summary>
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerInstrument_getBaseTimeframes(nint nativeInstrument);
        
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerBaseTimeframes_release(nint nativeBaseTimeframes);

        public string getName()
        {
            return mName;
        }
        public string getContractCurrency()
        {
            return mContractCurrency;
        }
        public int getPrecision()
        {
            return mPrecision;
        }
        public double getPointSize()
        {
            return mPointSize;
        }
        /// <summary>
        /// Returns the raw native int rather than an InstrumentType; the values 0 to 8 correspond
        /// to that enum's members.
        /// </summary>
        public int getInstrumentType()
        {
            return mInstrumentType;
        }
        public int getBaseUnitSize()
        {
            return mBaseUnitSize;
        }
        public int getContractMultiplier()
        {
            return mContractMultiplier;
        }
        /// <summary>
        /// Returns oldest available quotes loaded in the catalog
        /// </summary>
        /// <returns>date and time</returns>
        public DateTime getOldestQuoteDate(string baseTimeframe)
        {
            if (baseTimeframe == null)
                throw new ArgumentNullException("BaseTimeframes is null");

            // An unknown timeframe returns Constants.ZERODATE (zero ticks) instead of
            // throwing.
            if (mBaseTimeframeDates.ContainsKey(baseTimeframe))
                return mBaseTimeframeDates[baseTimeframe].Key;

            // Because of this, ZERODATE cannot be told apart from a native OLE date of 0, which
            // also means no date.
            return Constants.ZERODATE;
        }
        /// <summary>
        /// Returns latest available time loaded in the catalog
        /// </summary>
        /// <returns>date and time</returns>
        public DateTime getLatestQuoteDate(string baseTimeframe)
        {
            if (baseTimeframe == null)
                throw new ArgumentNullException("BaseTimeframes is null");

            // Key holds the oldest date and Value the latest, in the order the constructor stored
            // them.
            if (mBaseTimeframeDates.ContainsKey(baseTimeframe))
                return mBaseTimeframeDates[baseTimeframe].Value;

            return Constants.ZERODATE;
        }
        /// <summary>
        /// Returns the same BaseTimeframes instance, built in the constructor, on every call.
        /// </summary>
        public BaseTimeframes getBaseTimeframes()
        {
            return mBaseTimeframes;
        }

        /// <summary>
        /// nativeInstrument must stay valid for the whole constructor, because the date queries
        /// inside the loop still use it; Instruments releases it only after this returns.
        /// </summary>
        internal Instrument(IntPtr nativeInstrument)
        {
            // PtrToStringAnsi yields null for a zero pointer, and the fallback keeps the stored
            // name and currency non-null so that find and callers can compare them directly.
            mName = Marshal.PtrToStringAnsi(QuotesManagerInstrument_getName(nativeInstrument)) ?? string.Empty;
            mContractCurrency = Marshal.PtrToStringAnsi(QuotesManagerInstrument_getContractCurrency(nativeInstrument)) ?? string.Empty;
            mPrecision = QuotesManagerInstrument_getPrecision(nativeInstrument);
            mPointSize = QuotesManagerInstrument_getPointSize(nativeInstrument);
            mInstrumentType = QuotesManagerInstrument_getInstrumentType(nativeInstrument);
            mBaseUnitSize = QuotesManagerInstrument_getBaseUnitSize(nativeInstrument);
            mContractMultiplier = QuotesManagerInstrument_getContractMultiplier(nativeInstrument);

            // The finally releases this handle even when BaseTimeframes construction, a date query
            // or the dictionary insert throws.
            IntPtr nativeBaseTimeframes = QuotesManagerInstrument_getBaseTimeframes(nativeInstrument);
            try
            {
                // BaseTimeframes
                mBaseTimeframes = new BaseTimeframes(nativeBaseTimeframes);

                int baseTimeframesCount = mBaseTimeframes.size();
                // Capacity is preset to the timeframe count, which is also the number of Add calls
                // when construction succeeds.
                mBaseTimeframeDates = new Dictionary<string, KeyValuePair<DateTime, DateTime>>(baseTimeframesCount);
                for (int i = 0; i < baseTimeframesCount; ++i)
                {
                    string basetimeframe = mBaseTimeframes.get(i);
                    //1) OldestQuote
                    DateTime oldestQuoteDate = TimeConverter.doubleToDateTime(QuotesManagerInstrument_getOldestQuoteDate(nativeInstrument, basetimeframe));
                    //2) LatestQuote
                    DateTime latestQuoteDate = TimeConverter.doubleToDateTime(QuotesManagerInstrument_getLatestQuoteDate(nativeInstrument, basetimeframe));
                    // Dictionary.Add throws ArgumentException if two timeframes share a name; that
                    // aborts construction once the finally has released the native timeframes.
                    mBaseTimeframeDates.Add(basetimeframe, new KeyValuePair<DateTime, DateTime>(oldestQuoteDate,latestQuoteDate));
                }
            }
            finally
            {
                // release native base timeframes
                QuotesManagerBaseTimeframes_release(nativeBaseTimeframes);
            }
        }

        private readonly string mName;
        private readonly string mContractCurrency;
        private readonly int mPrecision;
        private readonly double mPointSize;
        private readonly int mInstrumentType;
        private readonly int mBaseUnitSize;
        private readonly int mContractMultiplier;
        private readonly BaseTimeframes mBaseTimeframes;
        /// <summary>
        /// Maps a timeframe name to its (oldest, latest) pair; any name missing here makes both
        /// date getters return Constants.ZERODATE.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<DateTime, DateTime>> mBaseTimeframeDates;
    }

    /// <summary>
    /// Ordered list of Instrument objects copied from a native collection; its lookup methods work
    /// only on the managed list.
    /// </summary>
    public class Instruments
    {
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManagerInstruments_size(IntPtr nativeInstruments);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QuotesManagerInstruments_get(IntPtr nativeInstruments, int index);

        /// <summary>
        /// Releases one native instrument obtained from QuotesManagerInstruments_get; the
        /// constructor calls it once per index.
        /// </summary>
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerInstrument_release(IntPtr nativeInstrument);

        public virtual int size()
        {
            return mItems.Count;
        }

        /// <summary>
        /// Out-of-range indexes return null instead of throwing; with three items, get(3) and
        /// get(-1) both return null.
        /// </summary>
        public virtual Instrument get(int index)
        {
            if (index < 0 || index >= mItems.Count)
                return null;

            return mItems[index];
        }

        /// <summary>
        /// List.Find returns the first instrument whose name equals the argument under ordinal,
        /// case-sensitive string equality, or null when none does; "AB" does not match "ab".
        /// </summary>
        public virtual Instrument find(string name)
        {
            if (name == null)
                throw new ArgumentNullException("Name is null");

            return mItems.Find(item => item.getName() == name);
        }

        /// <summary>
        /// Copies every item during construction, so the native collection can be released right
        /// after this returns, as QuotesManager.getInstruments does.
        /// </summary>
        internal Instruments(IntPtr nativeInstruments)
        {
            int instrumentsSize = QuotesManagerInstruments_size(nativeInstruments);
            mItems = new List<Instrument>(instrumentsSize);
            for (int i = 0; i < instrumentsSize; ++i)
            {
                IntPtr nativeInstrument = QuotesManagerInstruments_get(nativeInstruments, i);
                // The finally releases each native instrument even when its Instrument constructor
                // throws; such an exception then leaves this constructor and stops the loop.
                try
                {
                    mItems.Add(new Instrument(nativeInstrument));
                }
                finally
                {
                    // release native instrument
                    QuotesManagerInstrument_release(nativeInstrument);
                }
            }
        }

        /// <summary>
        /// Keeps the native collection's index order, so get(i) corresponds to native index i.
        /// </summary>
        private readonly List<Instrument> mItems;
    }

    /// <summary>
    /// Variant that keeps the native collection alive after copying and owns its release through
    /// IDisposable.
    /// </summary>
    internal class InstrumentsNative : Instruments, IDisposable
    {
        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerInstruments_release(IntPtr nativeInstruments);

        /// <summary>
        /// The base constructor copies the items first; the handle is stored afterwards so Dispose
        /// can release the collection later.
        /// </summary>
        internal InstrumentsNative(IntPtr nativeInstruments)
            : base(nativeInstruments)
        {
            mNativeInstruments = nativeInstruments;
        }

        /// <summary>
        /// Releases the native collection at most once: the handle is zeroed after release, so a
        /// second Dispose call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (IntPtr.Zero != mNativeInstruments)
            {
                QuotesManagerInstruments_release(mNativeInstruments);
                mNativeInstruments = IntPtr.Zero;
            }

            // Stops the finalizer from running for an object whose handle is already released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the handle through Dispose when the object is collected without Dispose having
        /// been called.
        /// </summary>
        ~InstrumentsNative()
        {
            Dispose();
        }

        /// <summary>
        /// Zero once released; Dispose checks it before calling native code.
        /// </summary>
        private IntPtr mNativeInstruments;
    }
}

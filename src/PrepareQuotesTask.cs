using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Callback for PrepareQuotesTask; progress, completion and cancellation are each reported
	/// through their own method.
	/// </summary>
	public interface IPrepareQuotesCallback
	{
		/// <summary>Called by QuotesManager when data update in progress.</summary>
		/// <param name="task">The PrepareQuotesTask object.</param>
		/// <param name="error">The instance of the QuotesManagerError object.</param>
		void update(PrepareQuotesTask task, QuotesManagerError error);

		/// <summary>Called when action is completed.</summary>
		/// <param name="task">The PrepareQuotesTask object.</param>
		void onTaskCompleted(PrepareQuotesTask task);

		/// <summary>Called when action was canceled.</summary>
		/// <param name="task">The prepareQuotesTask object.</param>
		void onTaskCanceled(PrepareQuotesTask task);
	}

	public partial class PrepareQuotesTask : Task
	{
		/// <summary>Releasing the resources that are used by object.</summary>
		/// <param name="nativePrepareQuotesTask">The native object.</param>
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PrepareQuotesTask_release(IntPtr nativePrepareQuotesTask);

		/// <summary>
		/// Takes the native handle held by the task; callers go through getTotalSubtasks so a
		/// disposed task throws instead.
		/// </summary>
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern int PrepareQuotesTask_getTotalSubtasks(IntPtr nativePrepareQuotesTask);

		/// <summary>
		/// Type of the task.
		/// </summary>
		public override TaskType Type
		{
			get
			{
				// Even the constant type is guarded, so every public member of a disposed task
				// throws InvalidOperationException.
				checkNativeTask();
				return TaskType.PrepareQuotesTask;
			}
		}

		/// <summary>Returns amount of the 15 minutes intervals that will be processed to fetch requested amount of bars.</summary>
		/// <returns>Amount of 15 mins intervals</returns>
		/// <remarks>Available in QuotesManager 2.6.1.1 and higher. If any cached minutes exist withing \link PrepareQuotes Start and End Date \endlink, than amount of cached minutes will be returned\n In this case minutes will be download and cached for next time.</remarks>
		public int getTotalSubtasks()
		{
			checkNativeTask();
			// The count comes from the native task on each call and is not cached on the managed
			// side.
			return PrepareQuotesTask_getTotalSubtasks(mNativeTask);
		}

		/// <summary>
		/// For Instrument quotes,
		/// returns the symbol of the Instrument.
		/// </summary>
		/// <returns>Symbol of the Instrument for which prices need to prepare or empty string for Offer quotes.</returns>
		public string getInstrument()
		{
			checkNativeTask();
			return mInstrument;
		}

		/// <summary> Time frame to prepare quotes.</summary>
		/// <returns>Timeframe.</returns>
		public string getTimeframe()
		{
			checkNativeTask();
			return mTimeframe;
		}

		/// <summary>Start date defines the beginning of the time period for which the price history needs to prepared.</summary>
		/// <returns>Start date.</returns>
		public DateTime getStartDate()
		{
			checkNativeTask();
			return mStartDate;
		}

		/// <summary>End date defines the end of the time period for which the price history needs to prepared.</summary>
		/// <returns>End date.</returns>
		public DateTime getEndDate()
		{
			checkNativeTask();
			return mEndDate;
		}

		/// <summary>A minimum number of requested periods counting back from the end date.</summary>
		/// <returns>Number of requested periods.</returns>
		/// <remarks>Specify this value when you need the exact number of periods and timeframe has been equal "W1", "m1" or "Month". If you specify this value for other timeframes, the result will be undefined.</remarks>
		public int getQuotesCount()
		{
			checkNativeTask();
			// Returns the minCount value given at construction, unchanged.
			return mMinCount;
		}

		/// <summary>Returns IPrepareQuotesCallback interface</summary>
		/// <returns>IPrepareQuotesCallback instance.</returns>
		public IPrepareQuotesCallback getCallback()
		{
			checkNativeTask();
			// The callback lives on the adapter, not on the task, so the adapter must outlive
			// every call made through the task.
			return mAdapter.Callback;
		}

		internal override IntPtr getNative()
		{
			checkNativeTask();
			return mNativeTask;
		}

		/// <summary>
		/// The adapter gets a back reference to this task before any field is set, so it can pass
		/// the wrapper to the callback.
		/// </summary>
		internal PrepareQuotesTask(IntPtr nativeTask, PrepareQuotesAdapter adapter, string instrument, DateTime startDate, DateTime endDate, int minCount, string timeframe)
		{
			mNativeTask = nativeTask;
			mAdapter = adapter;
			mAdapter.Task = this;
			mInstrument = instrument;
			mStartDate = startDate;
			mEndDate = endDate;
			mMinCount = minCount;
			mTimeframe = timeframe;
		}

		public override void Dispose()
		{
			// cleanup gets true only on explicit disposal; after it the handle is
			// expected to read zero so checkNativeTask throws.
			cleanup(true);
			// The finalizer is skipped once cleanup has run, so native release is not attempted a
			// second time.
			GC.SuppressFinalize(this);
		}

		~PrepareQuotesTask()
		{
			// Finalizer path: cleanup gets false, so other managed objects should not be touched
			// here.
			cleanup(false);
		}

		/// <summary>
		/// Releases the native task and zeroes the handle; on Dispose the adapter goes too, which
		/// stops the task's callbacks.
		/// </summary>
		private void cleanup(bool disposing)
		{
			if (IntPtr.Zero != mNativeTask)
			{
				PrepareQuotesTask_release(mNativeTask);
				mNativeTask = IntPtr.Zero;
			}
			if (disposing)
				mAdapter.Dispose();
		}

		private void checkNativeTask()
		{
			// A zero handle marks the task as disposed; every accessor relies on this check.
			if (IntPtr.Zero == mNativeTask)
				throw new InvalidOperationException("PrepareQuotesTask is already disposed");
		}

		/// <summary>
		/// Not readonly, because the handle is cleared when the task is released.
		/// </summary>
		private IntPtr mNativeTask;
		private PrepareQuotesAdapter mAdapter;
		private readonly string mInstrument;
		private readonly DateTime mStartDate;
		private readonly DateTime mEndDate;
		private readonly int mMinCount;
		private readonly string mTimeframe;
	}
}

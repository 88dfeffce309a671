using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Callback interface for ReceiveBarQuotesTask class.
	/// </summary>
	public interface IReceiveBarQuotesCallback
	{
		/// <summary>Called when each bar quote is received.</summary>
		/// <param name="task">The ReceiveBarQuotesTask object.</param>
		/// <param name="date">For Instrument prices,
		///	DateTime object which define the open time
		///	of each quote that needs to be processed.
		///	For Offer quotes,
		///	daily close time of each quote that needs to be processed.</param>
		/// <param name="bidOpen">Bid open price.</param>
		/// <param name="bidHigh">Bid high price.</param>
		/// <param name="bidLow">Bid low price.</param>
		/// <param name="bidClose">Bid close price.</param>
		/// <param name="bidVolume">Bid volume.</param>
		/// <param name="askOpen">Ask open price.</param>
		/// <param name="askHigh">Ask high price.</param>
		/// <param name="askLow">Ask low price.</param>
		/// <param name="askClose">Ask close price.</param>
		/// <param name="askVolume">Ask volume.</param>
		void nextBarQuote(ReceiveBarQuotesTask task, DateTime date,
				double bidOpen, double bidHigh, double bidLow, double bidClose, double bidVolume,
				double askOpen, double askHigh, double askLow, double askClose, double askVolume);

		/// <summary>Called when action is completed.</summary>
		/// <param name="task">The ReceiveBarQuotesTask object.</param>
		/// <param name="lastMinute">The start time of the last closed daily candle.</param>
		/// <param name="lastMinuteVolume">The volume of the daily candle.</param>
		void onTaskCompleted(ReceiveBarQuotesTask task, DateTime lastMinute, double lastMinuteVolume);

		/// <summary>Called when action was canceled.</summary>
		/// <param name="task">The ReceiveBarQuotesTask object.</param>
		void onTaskCanceled(ReceiveBarQuotesTask task);

		/// <summary>Called when action was failed.</summary>
		/// <param name="task">The ReceiveBarQuotesTask object.</param>
		/// <param name="error">The instance of the QuotesManagerError object.</param>
		void onTaskFailed(ReceiveBarQuotesTask task, QuotesManagerError error);
	}
	/// <summary>
	/// Task to receive bar quotes.
	/// </summary>
	public partial class ReceiveBarQuotesTask : Task
	{
		/// <summary>Releasing the resources that are used by object.</summary>
		/// <param name="nativeReceiveBarQuotesTask">The native object.</param>
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ReceiveBarQuotesTask_release(IntPtr nativeReceiveBarQuotesTask);
		
		/// <summary>
		/// Type of the task.
		/// </summary>
		public override TaskType Type
		{
			// Guarded like the other members, so reading the type of a disposed task throws.
			get
			{
				checkNativeTask();
				return TaskType.ReceiveBarQuotesTask;
			}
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

		/// <summary> Time frame to prepare quotes. </summary>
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

		/// <summary>A minimum number of periods counting back from the end date.</summary>
		/// <returns>Minimum number of periods.</returns>
		public int getQuotesCount()
		{
			checkNativeTask();
			// Minimum number of periods requested back from the end date, stored as given at
			// construction.
			return mQuotesCount;
		}

		/// <summary>Returns IReceiveBarQuotesCallback interface</summary>
		/// <returns>IReceiveBarQuotesCallback instance.</returns>
		public IReceiveBarQuotesCallback getCallback()
		{
			checkNativeTask();
			// The callback is read through the adapter, which receives each bar and passes it on
			// with this task as sender.
			return mAdapter.Callback;
		}


		internal override IntPtr getNative()
		{
			checkNativeTask();
			return mNativeTask;
		}

		/// <summary>
		/// The adapter is tied back to this task before the other fields are set; the request
		/// parameters are fixed for the task's lifetime.
		/// </summary>
		internal ReceiveBarQuotesTask(IntPtr nativeTask, ReceiveBarQuotesAdapter adapter,
						string instrument, DateTime startDate, DateTime endDate, int quotesCount, string timeframe)
		{
			mNativeTask = nativeTask;
			mAdapter = adapter;
			mAdapter.Task = this;
			mInstrument = instrument;
			mStartDate = startDate;
			mEndDate = endDate;
			mQuotesCount = quotesCount;
			mTimeframe = timeframe;
		}

		public override void Dispose()
		{
			// Explicit disposal releases the native task through cleanup and then
			// stops finalization.
			cleanup(true);
			GC.SuppressFinalize(this);
		}

		~ReceiveBarQuotesTask()
		{
			// Runs only when Dispose was never called; cleanup gets false on this path.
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
				ReceiveBarQuotesTask_release(mNativeTask);
				mNativeTask = IntPtr.Zero;
			}
			if (disposing)
				mAdapter.Dispose();
		}

		private void checkNativeTask()
		{
			// A zero native handle means the task was disposed or never created; all public calls
			// go through here.
			if (IntPtr.Zero == mNativeTask)
				throw new InvalidOperationException("ReceiveBarQuotesTask is already disposed");
		}

		private IntPtr mNativeTask;
		private ReceiveBarQuotesAdapter mAdapter;
		private readonly string mInstrument;
		private readonly string mTimeframe;
		private readonly DateTime mStartDate;
		private readonly DateTime mEndDate;
		private readonly int mQuotesCount;
	}
}

using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Callback for catalog updates: failure, completion and cancellation.
	/// </summary>
	public interface IUpdateQuotesCatalogCallback
	{
		/// <summary>Called when action was failed.</summary>
		/// <param name="task">The UpdateQuotesCatalogTask object.</param>
		/// <param name="error">The instance of the QuotesManagerError object.</param>
		void onTaskFailed(UpdateQuotesCatalogTask task, QuotesManagerError error);

		/// <summary>Called when action is completed.</summary>
		/// <param name="task">The UpdateQuotesCatalogTask object.</param>
		void onTaskCompleted(UpdateQuotesCatalogTask task);

		/// <summary>Called when action was canceled.</summary>
		/// <param name="task">The UpdateQuotesCatalogTask object.</param>
		void onTaskCanceled(UpdateQuotesCatalogTask task);
	}

	/// <summary>
	/// Task to update quotes catalog.
	/// </summary>
	public partial class UpdateQuotesCatalogTask : Task
	{
		/// <summary>Releasing the resources that are used by object.</summary>
		/// <param name="nativeUpdateQuotesCatalogTask">The native object.</param>
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void UpdateQuotesCatalogTask_release(IntPtr nativeUpdateQuotesCatalogTask);

		/// <summary>
		/// Type of the task.
		/// </summary>
		public override TaskType Type
		{
			get
			{
				checkNativeTask();
				return TaskType.UpdateQuotesCatalogTask;
			}
		}

		/// <summary>
		/// For Instrument quotes,
		/// returns the symbol of the Instrument.
		/// </summary>
		/// <returns>Symbol of the Instrument for which quotes are updated. Empty string for Offer quotes.</returns>
		public string getInstrument()
		{
			checkNativeTask();
			// The instrument is an empty string for Offer quotes.
			return mInstrument;
		}

		/// <summary> Time frame. </summary>
		/// <returns>Timeframe.</returns>
		public string getTimeframe()
		{
			checkNativeTask();
			return mTimeframe;
		}

		/// <summary>Gets callback interface.</summary>
		/// <returns>IUpdateQuotesCatalogCallback instance.</returns>
		public IUpdateQuotesCatalogCallback getCallback()
		{
			checkNativeTask();
			// The adapter owns the callback reference.
			return mAdapter.Callback;
		}

		internal override IntPtr getNative()
		{
			checkNativeTask();
			return mNativeTask;
		}

		/// <summary>
		/// The adapter is tied back to this task before the instrument and timeframe are stored.
		/// </summary>
		internal UpdateQuotesCatalogTask(IntPtr nativeTask, UpdateQuotesCatalogAdapter adapter,
										string instrument, string timeframe)
		{
			mNativeTask = nativeTask;
			mAdapter = adapter;
			mAdapter.Task = this;
			mInstrument = instrument;
			mTimeframe = timeframe;
		}

		public override void Dispose()
		{
			// Explicit disposal path; the native object is freed through cleanup.
			cleanup(true);
			GC.SuppressFinalize(this);
		}

		~UpdateQuotesCatalogTask()
		{
			// Finalizer fallback when Dispose was never called.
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
				UpdateQuotesCatalogTask_release(mNativeTask);
				mNativeTask = IntPtr.Zero;
			}
			if (disposing)
				mAdapter.Dispose();
		}

		private void checkNativeTask()
		{
			// Guards every accessor against use after disposal.
			if (IntPtr.Zero == mNativeTask)
				throw new InvalidOperationException("UpdateQuotesCatalogTask is already disposed");
		}

		private IntPtr mNativeTask;
		private UpdateQuotesCatalogAdapter mAdapter;
		private readonly string mInstrument;
		private readonly string mTimeframe;
	}
}

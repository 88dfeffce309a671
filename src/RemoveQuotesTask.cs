using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Callback for RemoveQuotesTask; progress comes through update, and completion and
	/// cancellation each have their own method.
	/// </summary>
	public interface IRemoveQuotesCallback
	{
		/// <summary>Called by QuotesManager when data update in progress.</summary>
		/// <param name="task">The RemoveQuotesTask object.</param>
		/// <param name="error">The instance of the QuotesManagerError object.</param>
		void update(RemoveQuotesTask task, QuotesManagerError error);

		/// <summary>Called when action is completed.</summary>
		/// <param name="task">The RemoveQuotesTask object.</param>
		void onTaskCompleted(RemoveQuotesTask task);

		/// <summary>Called when action was canceled.</summary>
		/// <param name="task">The RemoveQuotesTask object.</param>
		void onTaskCanceled(RemoveQuotesTask task);
	}

	public partial class RemoveQuotesTask : Task
	{
		/// <summary>Releasing the resources that are used by object.</summary>
		/// <param name="nativeRemoveQuotesTask">The native object.</param>
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RemoveQuotesTask_release(IntPtr nativeRemoveQuotesTask);

		/// <summary>
		/// Years are stored on the native side; the managed wrapper keeps no copy of them.
		/// </summary>
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void RemoveQuotesTask_addYear(IntPtr nativeRemoveQuotesTask, int year);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern int RemoveQuotesTask_getYear(IntPtr nativeRemoveQuotesTask, int index);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern int RemoveQuotesTask_getYearsCount(IntPtr nativeRemoveQuotesTask);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern int RemoveQuotesTask_getTotalSubtasks(IntPtr nativeRemoveQuotesTask);

		/// <summary>
		/// Type of the task.
		/// </summary>
		public override TaskType Type
		{
			get
			{
				checkNativeTask();
				return TaskType.RemoveQuotesTask;
			}
		}

		/// <summary>
		/// For Instrument quotes,
		/// returns the symbol of the Instrument.
		/// </summary>
		/// <returns>Symbol of the Instrument for which quotes are removed.</returns>
		public string getInstrument()
		{
			checkNativeTask();
			return mInstrument;
		}

		/// <summary> Time frame of quotes. </summary>
		/// <returns>Timeframe.</returns>
		public string getTimeframe()
		{
			checkNativeTask();
			return mTimeframe;
		}

		/// <summary>Returns IRemoveQuotesCallback interface</summary>
		/// <returns>IRemoveQuotesCallback instance</returns>
		public IRemoveQuotesCallback getCallback()
		{
			checkNativeTask();
			return mAdapter.Callback;
		}

		/// <summary> Adds year to remove. </summary>
		/// <param name="year">A year to remove. A several years can be added.</param>
		/// <remarks> If no year is added to the task, all quotes are removed.</remarks>
		public void addYear(int year)
		{
			checkNativeTask();
			// Years accumulate with each call; leaving the list empty means all quotes are
			// removed.
			RemoveQuotesTask_addYear(mNativeTask, year);
		}

		/// <summary>Retrieves the year.</summary>
		/// <param name="index">Index of the year to retrieve. Valid values are from 0 to getYearsCount() - 1.</param>
		/// <returns>Year of quotes to remove.</returns>
		/// <remarks>Use getYearsCount() to determine number of available years.</remarks>
		public int getYear(int index)
		{
			checkNativeTask();
			// The index range is 0 to getYearsCount() - 1, and it is passed to native code
			// unchecked.
			return RemoveQuotesTask_getYear(mNativeTask, index);
		}

		/// <summary>Gets the number of year.</summary>
		/// <returns>Number of year to remove.</returns>
		/// <remarks>If no year is added to the task, all quotes are deleted.</remarks>
		public int getYearsCount()
		{
			checkNativeTask();
			// Zero means no year was added, which selects removal of all quotes.
			return RemoveQuotesTask_getYearsCount(mNativeTask);
		}

		/// <summary> Gets the number of bars from all year intervals selected for removing</summary>
		/// <returns>Number of tasks.</returns>
		public int getTotalSubtasks()
		{
			checkNativeTask();
			// Read from the native task each time, so the value can change after addYear.
			return RemoveQuotesTask_getTotalSubtasks(mNativeTask);
		}

		internal override IntPtr getNative()
		{
			checkNativeTask();
			return mNativeTask;
		}

		/// <summary>
		/// Only the instrument and timeframe are kept on the managed side; the years live in the
		/// native task.
		/// </summary>
		internal RemoveQuotesTask(IntPtr nativeTask, RemoveQuotesAdapter adapter,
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
			// Releases the native task; every member afterwards throws InvalidOperationException.
			cleanup(true);
			GC.SuppressFinalize(this);
		}

		~RemoveQuotesTask()
		{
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
				RemoveQuotesTask_release(mNativeTask);
				mNativeTask = IntPtr.Zero;
			}
			if (disposing)
				mAdapter.Dispose();
		}

		private void checkNativeTask()
		{
			// The handle being zero is the only disposed state this class tracks.
			if (IntPtr.Zero == mNativeTask)
				throw new InvalidOperationException("RemoveQuotesTask is already disposed");
		}

		private IntPtr mNativeTask;
		private RemoveQuotesAdapter mAdapter;
		private readonly string mInstrument;
		private readonly string mTimeframe;
	}
}

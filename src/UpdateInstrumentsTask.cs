using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Unlike the quote tasks, this callback reports failure instead of progress updates.
	/// </summary>
	public interface IUpdateInstrumentsCallback
	{
		/// <summary>Called when action was failed.</summary>
		/// <param name="task">The UpdateInstrumentsTask object.</param>
		/// <param name="error">The instance of the QuotesManagerError object.</param>
		void onTaskFailed(UpdateInstrumentsTask task, QuotesManagerError error);

		/// <summary>Called when action is completed.</summary>
		/// <param name="task">The UpdateInstrumentsTask object.</param>
		void onTaskCompleted(UpdateInstrumentsTask task);

		/// <summary>Called when action was canceled.</summary>
		/// <param name="task">The UpdateInstrumentsTask object.</param>
		void onTaskCanceled(UpdateInstrumentsTask task);
	}

	/// <summary>
	/// Task to update instruments catalog.
	/// </summary>
	public partial class UpdateInstrumentsTask : Task
	{
		/// <summary>Releasing the resources that are used by object.</summary>
		/// <param name="nativeUpdateInstrumentsTask">The native object.</param>
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void UpdateInstrumentsTask_release(IntPtr nativeUpdateInstrumentsTask);

		/// <summary>
		/// Type of the task.
		/// </summary>
		public override TaskType Type
		{
			get
			{
				checkNativeTask();
				return TaskType.UpdateInstrumentsTask;
			}
		}

		/// <summary>Gets IUpdateInstrumentsCallback instance.</summary>
		/// <returns>Instance of implementation callback interface.</returns>
		public IUpdateInstrumentsCallback getCallback()
		{
			checkNativeTask();
			// Callback is held by the adapter; the task only forwards it.
			return mAdapter.Callback;
		}

		internal override IntPtr getNative()
		{
			checkNativeTask();
			return mNativeTask;
		}

		/// <summary>
		/// Takes no request parameters; the adapter is tied back to this task so callbacks can
		/// report it as the sender.
		/// </summary>
		internal UpdateInstrumentsTask(IntPtr nativeTask, UpdateInstrumentsAdapter adapter)
		{
			mNativeTask = nativeTask;
			mAdapter = adapter;
			mAdapter.Task = this;
		}

		public override void Dispose()
		{
			// Releases the native task and suppresses the finalizer; later calls throw.
			cleanup(true);
			GC.SuppressFinalize(this);
		}

		~UpdateInstrumentsTask()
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
				UpdateInstrumentsTask_release(mNativeTask);
				mNativeTask = IntPtr.Zero;
			}
			if (disposing)
				mAdapter.Dispose();
		}

		private void checkNativeTask()
		{
			// Throws once the native handle is zero, which is the state disposal leaves.
			if (IntPtr.Zero == mNativeTask)
				throw new InvalidOperationException("UpdateInstrumentsTask is already disposed");
		}

		private IntPtr mNativeTask;
		private UpdateInstrumentsAdapter mAdapter;
	}
}

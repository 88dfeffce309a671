/*
 * Connects the native prepare-quotes callback object to a managed IPrepareQuotesCallback. The
 * constructor passes three managed delegates to the native side and keeps the handle it gets back.
 * Native code then calls updateTask, onTaskCompleted or onTaskCanceled, and each one forwards to
 * mCallback with the task stored through the Task setter. The two final events also remove that
 * task from the shared TaskStorage. Dispose or the finalizer stops and releases the native object,
 * and from then on every property throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	internal sealed partial class PrepareQuotesAdapter : IDisposable
	{
		/// <summary>
		/// Passed to every callback in place of the native task pointer, which is ignored. It stays
		/// null until the Task setter runs.
		/// </summary>
		private PrepareQuotesTask mTask;
		private IPrepareQuotesCallback mCallback;
		private TaskStorage mTaskStorage;
		private IntPtr mNativeCallback;

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void updateTaskDelegate(IntPtr task, IntPtr error);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskCompletedDelegate(IntPtr task);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskCanceledDelegate(IntPtr task);

		/// <summary>
		/// Kept in fields so the delegates stay reachable as long as the adapter lives. The native
		/// side holds only function pointers, and these become invalid if the delegates are
		/// garbage-collected.
		/// </summary>
		private updateTaskDelegate mUpdateTaskDelegate;
		private onTaskCompletedDelegate mOnTaskCompletedDelegate;
		private onTaskCanceledDelegate mOnTaskCanceledDelegate;

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr PrepareQuotesCallback_create(
			[MarshalAs(UnmanagedType.FunctionPtr)] updateTaskDelegate updateCallback,
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskCompletedDelegate onCompletedCallback,
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskCanceledDelegate onCanceledCallback);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PrepareQuotesCallback_release(IntPtr nativePrepareQuotesCallback);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void PrepareQuotesCallback_suppressCallbacks(IntPtr nativePrepareQuotesCallback);
		
		public PrepareQuotesAdapter(IPrepareQuotesCallback callback, TaskStorage taskStorage)
		{
			mCallback = callback;
			mTaskStorage = taskStorage;
			
			mUpdateTaskDelegate = updateTask;
			mOnTaskCompletedDelegate = onTaskCompleted;
			mOnTaskCanceledDelegate = onTaskCanceled;

			mNativeCallback = PrepareQuotesCallback_create(mUpdateTaskDelegate, mOnTaskCompletedDelegate, mOnTaskCanceledDelegate);
		}
		
		public void Dispose()
		{
			cleanup(true);
			GC.SuppressFinalize(this);
		}

		~PrepareQuotesAdapter()
		{
			cleanup(false);
		}
		
		public PrepareQuotesTask Task
		{
			set
			{
				checkNativeCallback();
				mTask = value;
			}
		}

		public IPrepareQuotesCallback Callback
		{
			get
			{
				checkNativeCallback();
				return mCallback;
			}
		}

		public IntPtr NativeCallback
		{
			get
			{
				checkNativeCallback();
				return mNativeCallback;
			}
		}
		
		private void updateTask(IntPtr task, IntPtr error)
		{
			// A progress report: the native error pointer is wrapped by
			// QuotesManagerError.createError, and the task stays registered.
			mCallback.update(mTask, QuotesManagerError.createError(error));
		}

		private void onTaskCompleted(IntPtr task)
		{
			// The handler runs before the task is removed from mTaskStorage, so the notification
			// comes first.
			mCallback.onTaskCompleted(mTask);
			mTaskStorage.unregisterTask(mTask);
		}

		private void onTaskCanceled(IntPtr task)
		{
			mCallback.onTaskCanceled(mTask);
			mTaskStorage.unregisterTask(mTask);
		}
		
		/// <summary>
		/// Stops the native callbacks before the native callback object is released, so no call
		/// reaches this adapter afterwards; a zero handle makes a second call do nothing.
		/// </summary>
		private void cleanup(bool disposing)
		{
			if (IntPtr.Zero == mNativeCallback)
				return;
			PrepareQuotesCallback_suppressCallbacks(mNativeCallback);
			PrepareQuotesCallback_release(mNativeCallback);
			mNativeCallback = IntPtr.Zero;
		}

		private void checkNativeCallback()
		{
			if(IntPtr.Zero == mNativeCallback)
				throw new System.InvalidOperationException("PrepareQuotesAdapter is already disposed");
		}
	}
}

/*
 * Connects the native update-instruments callback object to a managed IUpdateInstrumentsCallback.
 * The constructor passes three managed delegates to the native side and keeps the returned handle.
 * The only events are failure, completion and cancelation, and each one forwards to mCallback with
 * the task set through the Task setter. After that, the task is unregistered from the shared
 * TaskStorage. Dispose or the finalizer suppresses and releases the native object, and later
 * property access throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	internal sealed partial class UpdateInstrumentsAdapter : IDisposable
	{
		/// <summary>
		/// Passed to the callbacks in place of the native task pointer. It is null until the Task
		/// setter runs.
		/// </summary>
		private UpdateInstrumentsTask mTask;
		private IUpdateInstrumentsCallback mCallback;
		private TaskStorage mTaskStorage;
		private IntPtr mNativeCallback;

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskFailedDelegate(IntPtr task, IntPtr error);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskCompletedDelegate(IntPtr task);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskCanceledDelegate(IntPtr task);

		/// <summary>
		/// Kept in fields so the delegates stay reachable for the adapter's lifetime. The native
		/// side holds only their function pointers, which would become invalid once the delegates
		/// are collected.
		/// </summary>
		private onTaskFailedDelegate mOnTaskFailedDelegate;
		private onTaskCompletedDelegate mOnTaskCompletedDelegate;
		private onTaskCanceledDelegate mOnTaskCanceledDelegate;

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr UpdateInstrumentsCallback_create(
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskFailedDelegate onFailedCallback,
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskCompletedDelegate onCompletedCallback,
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskCanceledDelegate onCanceledCallback);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void UpdateInstrumentsCallback_release(IntPtr nativeUpdateInstrumentsCallback);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void UpdateInstrumentsCallback_suppressCallbacks(IntPtr nativeUpdateInstrumentsCallback);

		public UpdateInstrumentsAdapter(IUpdateInstrumentsCallback callback, TaskStorage taskStorage)
		{
			mCallback = callback;
			mTaskStorage = taskStorage;

			mOnTaskFailedDelegate = onTaskFailed;
			mOnTaskCompletedDelegate = onTaskCompleted;
			mOnTaskCanceledDelegate = onTaskCanceled;

			mNativeCallback = UpdateInstrumentsCallback_create(mOnTaskFailedDelegate, mOnTaskCompletedDelegate, mOnTaskCanceledDelegate);
		}

		public void Dispose()
		{
			cleanup(true);
			GC.SuppressFinalize(this);
		}

		~UpdateInstrumentsAdapter()
		{
			cleanup(false);
		}

		public UpdateInstrumentsTask Task
		{
			set
			{
				checkNativeCallback();
				mTask = value;
			}
		}

		public IUpdateInstrumentsCallback Callback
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

		private void onTaskFailed(IntPtr task, IntPtr error)
		{
			// The native error pointer is wrapped by QuotesManagerError.createError before the
			// handler sees it. The handler runs first, and only then is the task unregistered.
			mCallback.onTaskFailed(mTask, QuotesManagerError.createError(error));
			mTaskStorage.unregisterTask(mTask);
		}
		
		private void onTaskCompleted(IntPtr task)
		{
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
			UpdateInstrumentsCallback_suppressCallbacks(mNativeCallback);
			UpdateInstrumentsCallback_release(mNativeCallback);
			mNativeCallback = IntPtr.Zero;
		}

		private void checkNativeCallback()
		{
			// Every public property calls this check, so using the adapter after cleanup has
			// zeroed the handle throws instead of returning a zero pointer.
			if(IntPtr.Zero == mNativeCallback)
				throw new System.InvalidOperationException("UpdateInstrumentsAdapter is already disposed");
		}
	}
}

/*
 * Connects the native bar-quote receiving callback object to a managed IReceiveBarQuotesCallback.
 * Four managed delegates are handed to the native side in the constructor. Bars then arrive
 * through nextBarQuote, and the task ends through onTaskFailed, onTaskCompleted or onTaskCanceled.
 * Each call forwards to mCallback with the task set through the Task setter. The three final
 * events also unregister that task from the shared TaskStorage. Dispose or the finalizer
 * suppresses and releases the native object, after which every property throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	internal sealed partial class ReceiveBarQuotesAdapter : IDisposable
	{
		/// <summary>
		/// Used in place of the native task pointer in every callback. It remains null until the
		/// Task setter assigns it.
		/// </summary>
		private ReceiveBarQuotesTask mTask;
		private IReceiveBarQuotesCallback mCallback;
		private TaskStorage mTaskStorage;
		private IntPtr mNativeCallback;

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void nextBarQuoteDelegate(IntPtr task, double date, double bidOpen, double bidHigh, double bidLow,
			double bidClose, double bidVolume, double askOpen, double askHigh, double askLow, double askClose, double askVolume);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskFailedDelegate(IntPtr task, IntPtr error);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskCompletedDelegate(IntPtr task, double lastMinute, double lastMinuteVolume);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void onTaskCanceledDelegate(IntPtr task);

		/// <summary>
		/// Stored in fields so each delegate lives as long as the adapter. The native side keeps
		/// only the function pointers, which would become invalid if the delegates were collected.
		/// </summary>
		private nextBarQuoteDelegate mNextBarQuoteDelegate;
		private onTaskFailedDelegate mOnTaskFailedDelegate;
		private onTaskCompletedDelegate mOnTaskCompletedDelegate;
		private onTaskCanceledDelegate mOnTaskCanceledDelegate;

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr ReceiveBarQuotesCallback_create(
			[MarshalAs(UnmanagedType.FunctionPtr)] nextBarQuoteDelegate nextBarQuoteCallback,
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskFailedDelegate onFailedCallback,
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskCompletedDelegate onCompletedCallback,
			[MarshalAs(UnmanagedType.FunctionPtr)] onTaskCanceledDelegate onCanceledCallback);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ReceiveBarQuotesCallback_release(IntPtr nativeReceiveBarQuotesCallback);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ReceiveBarQuotesCallback_suppressCallbacks(IntPtr nativeReceiveBarQuotesCallback);
		
		public ReceiveBarQuotesAdapter(IReceiveBarQuotesCallback callback, TaskStorage taskStorage)
		{
			mCallback = callback;
			mTaskStorage = taskStorage;
			
			mNextBarQuoteDelegate = nextBarQuote;
			mOnTaskFailedDelegate = onTaskFailed;
			mOnTaskCompletedDelegate = onTaskCompleted;
			mOnTaskCanceledDelegate = onTaskCanceled;

			mNativeCallback = ReceiveBarQuotesCallback_create(mNextBarQuoteDelegate, mOnTaskFailedDelegate, mOnTaskCompletedDelegate, mOnTaskCanceledDelegate);
		}

		public void Dispose()
		{
			cleanup(true);
			GC.SuppressFinalize(this);
		}

		~ReceiveBarQuotesAdapter()
		{
			cleanup(false);
		}

		public ReceiveBarQuotesTask Task
		{
			set
			{
				checkNativeCallback();
				mTask = value;
			}
		}

		public IReceiveBarQuotesCallback Callback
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

		private void nextBarQuote(IntPtr task, double date, double bidOpen, double bidHigh, double bidLow,
			double bidClose, double bidVolume, double askOpen, double askHigh, double askLow, double askClose, double askVolume)
		{
			// The date arrives as a native double and is converted by
			// TimeConverter.doubleToDateTime. The ten remaining values pass through unchanged: bid
			// open, high, low, close and volume, then the same five for ask.
			mCallback.nextBarQuote(mTask, TimeConverter.doubleToDateTime(date), bidOpen, bidHigh, bidLow,
				bidClose, bidVolume, askOpen, askHigh, askLow, askClose, askVolume);
		}
		
		private void onTaskFailed(IntPtr task, IntPtr error)
		{
			// Failure, completion and cancelation are the final events. Each one notifies
			// mCallback first and then unregisters mTask from the shared storage.
			mCallback.onTaskFailed(mTask, QuotesManagerError.createError(error));
			mTaskStorage.unregisterTask(mTask);
		}

		private void onTaskCompleted(System.IntPtr task, double lastMinute, double lastMinuteVolume)
		{
			// Only lastMinute is converted to a DateTime; lastMinuteVolume is forwarded as
			// received.
			mCallback.onTaskCompleted(mTask, TimeConverter.doubleToDateTime(lastMinute), lastMinuteVolume);
			mTaskStorage.unregisterTask(mTask);
		}
		
		private void onTaskCanceled(System.IntPtr task)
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
			ReceiveBarQuotesCallback_suppressCallbacks(mNativeCallback);
			ReceiveBarQuotesCallback_release(mNativeCallback);
			mNativeCallback = IntPtr.Zero;
		}

		private void checkNativeCallback()
		{
			// Every public property calls this check, so any use after Dispose or finalization
			// throws instead of returning a zero handle.
			if(IntPtr.Zero == mNativeCallback)
				throw new System.InvalidOperationException("ReceiveBarQuotesAdapter is already disposed");
		}
	}
}

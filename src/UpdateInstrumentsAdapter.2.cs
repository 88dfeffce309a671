using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Callback interface for UpdateInstrumentsTask
    /// </summary>
    public interface IUpdateInstrumentsCallback
    {
        /// <summary>
        /// Called when Instruments are updated
        /// </summary>
        /// <param name="task">UpdateInstrumentsTask</param>
        void onUpdateInstrumentsFinished(UpdateInstrumentsTask task);

        /// <summary>
        /// Called when error occured
        /// </summary>
        /// <param name="task">UpdateInstrumentsTask</param>
        /// <param name="err">error description</param>
        void onUpdateInstrumentsFailed(UpdateInstrumentsTask task, QuotesManagerError err);
    }

    internal delegate void OnUpdateSucceededCallback(IntPtr nativeTask);

    internal delegate void OnUpdateFailedCallback(IntPtr nativeTask, IntPtr nativeError);
    
    /// <summary>
    /// Bridges the native update-instruments callbacks to an IUpdateInstrumentsCallback. It finds
    /// the managed task by its native handle in the shared TaskStorage.
    /// </summary>
    internal class UpdateInstrumentsAdapter
    {
        private IUpdateInstrumentsCallback mCallback;
        private TaskStorage              mTaskStorage;

        internal UpdateInstrumentsAdapter(IUpdateInstrumentsCallback callback, TaskStorage    storage)
        {
            mCallback = callback;
            mTaskStorage = storage;

            // The delegates are kept in fields so the garbage collector cannot collect them while
            // native code still holds the function pointers.
            mOnUpdateSucceeded = OnUpdateSucceeded;
            mOnUpdateFailed    = OnUpdateFailed;

            // create native callbacks
            mNativeCallback = QuotesManagerUpdateInstrumentsCallback_create(
                mOnUpdateSucceeded, mOnUpdateFailed);
        }

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerUpdateInstrumentsCallback_create(
            OnUpdateSucceededCallback onUpdateSucceeded,
            OnUpdateFailedCallback    onUpdateFailed);

        internal IntPtr NativeCallback => mNativeCallback;

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerUpdateInstrumentsCallback_release(IntPtr nativeCallback);

        /// <summary>
        /// A null task handle, or a handle with no matching stored task, is ignored and the user
        /// callback is not invoked.
        /// </summary>
        private void OnUpdateSucceeded(IntPtr nativeTask)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (UpdateInstrumentsTask task in mTaskStorage.UpdateInstrumentsTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    // Removing inside the foreach is allowed only because the loop breaks right
                    // after. Continuing to enumerate would throw.
                    mTaskStorage.UpdateInstrumentsTasks.Remove(task);
                    mCallback.onUpdateInstrumentsFinished(task);
                    break;
                }
            }
        }

        /// <summary>
        /// The native error handle is wrapped but never released here. A zero error gives the
        /// callback a null err.
        /// </summary>
        private void OnUpdateFailed(IntPtr nativeTask, IntPtr nativeError)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (UpdateInstrumentsTask task in mTaskStorage.UpdateInstrumentsTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.UpdateInstrumentsTasks.Remove(task);

                    QuotesManagerError error = QuotesManagerError.createError(nativeError);
                    mCallback.onUpdateInstrumentsFailed(task, error);
                    break;
                }
            }
        }

        /// <summary>
        /// Frees the native callback object only when the adapter is finalized. Native code must
        /// not call back after that.
        /// </summary>
        ~UpdateInstrumentsAdapter()
        {
            if (IntPtr.Zero != mNativeCallback)
                QuotesManagerUpdateInstrumentsCallback_release(mNativeCallback);
        }

        private IntPtr mNativeCallback;

        private OnUpdateSucceededCallback mOnUpdateSucceeded;
        private OnUpdateFailedCallback    mOnUpdateFailed;
    }
}

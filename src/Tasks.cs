/*
 * Bridges native task events to managed callback interfaces. Each adapter holds one user callback
 * and the TaskStorage shared with QuotesManager. It wraps its own private handlers in delegates
 * and hands them to the shim, which returns a native callback object that QuotesManager passes
 * when creating the native task. When the native side reports an event, the adapter looks up the
 * managed task with the same native pointer in the storage list for its task kind, unregisters it
 * on a final event and forwards the event to the user callback. Tasks enter the storage in
 * QuotesManager.executeTask, so events for tasks that were never executed or have already finished
 * find no match and are dropped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Receives the outcome of a PrepareQuotesTask; PrepareQuotesAdapter removes the task from the
    /// storage before calling either method.
    /// </summary>
    public interface IPrepareQuotesCallback
    {
        /// <summary> 
        /// Quotes are prepared
        /// </summary>
        /// <param name="task">the task</param>
        void onQuotesPrepared(PrepareQuotesTask task);
        
        /// <summary>
        /// Called when error occured
        /// </summary>
        /// <param name="task">the task</param>
        /// <param name="err">error description</param>
        void onPrepareQuotesFailed(PrepareQuotesTask task, QuotesManagerError err);
    }

    /// <summary>
    /// Callback interface for ReceiveBarQuotesTask
    /// </summary>
    public interface IReceiveBarQuotesCallback
    {
        /// <summary>
        /// Called when bar quotes received
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="quotes">OHLC quotes</param>
        /// <param name="isPriceFreezed">true if the price is freezed during this bar</param>
        void onBarQuotesReceived(ReceiveBarQuotesTask task, IQuotes<IBar> quotes, bool isPriceFreezed);

        /// <summary>
        /// Called when error occured
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="err">error description</param>
        void onReceiveBarQuotesFailed(ReceiveBarQuotesTask task, QuotesManagerError err);
    }

    /// <summary>
    /// Callback interface for UpdateQuotesCatalogTask
    /// </summary>
    public interface IUpdateQuotesCatalogCallback
    {
        /// <summary>
        /// Called periodically to notify progress
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="infoText">processing information</param>
        /// <param name="tradeSide">info is related to</param>
        /// <param name="progress">loading progress: 0 - 100</param>
        /// <param name="cancel">A parameter for cancelling: set this parameter to 'true' to cancel the task</param>
        void onUpdateQuotesCatalogProgress(UpdateQuotesCatalogTask task, string infoText, PriceType tradeSide, int progress, ref bool cancel);

        /// <summary>
        /// Called when quotes were updated
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="isSuccess">true if quotes are actualized successfuly, false if quotes are in the process of update at the moment</param>
        /// <param name="totalQuotesCount">quotes count</param>
        void onUpdateQuotesCatalogFinished(UpdateQuotesCatalogTask task, bool isSuccess, Int64 totalQuotesCount);

        /// <summary>
        /// Called when error occured
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="err">error description</param>
        void onUpdateQuotesCatalogFailed(UpdateQuotesCatalogTask task, QuotesManagerError err);
    }

    /// <summary>
    /// Callback interface for RemoveQuotesTask
    /// </summary>
    public interface IRemoveQuotesCallback
    {
        /// <summary>
        /// Called when quotes are removed
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="isSuccess">true if quotes are removed </param>
        void onRemoveQuotesFinished(RemoveQuotesTask task, bool isSuccess);

        /// <summary>
        /// Called when error occured
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="err">error description</param>
        void onRemoveQuotesFailed(RemoveQuotesTask task, QuotesManagerError err);
    }

    /// <summary>
    /// Native success signature; the pointer identifies which executed task finished preparing.
    /// </summary>
    internal delegate void OnPrepareQuotesSucceededCallback(IntPtr nativeTask);

    /// <summary>
    /// Native failure signature; nativeError becomes a QuotesManagerError, or null when it is zero.
    /// </summary>
    internal delegate void OnPrepareQuotesFailedCallback(IntPtr nativeTask, IntPtr nativeError);
    
    /// <summary>
    /// Connects one IPrepareQuotesCallback to the native callback object passed to
    /// QuotesManager_createPrepareQuotesTask.
    /// </summary>
    internal class PrepareQuotesAdapter
    {
        private IPrepareQuotesCallback mCallback;
        /// <summary>
        /// Shared with the owning QuotesManager; executeTask places the task in its
        /// PrepareQuotesTasks list, and the handlers here take it out.
        /// </summary>
        private TaskStorage            mTaskStorage;

        internal PrepareQuotesAdapter(IPrepareQuotesCallback callback, TaskStorage    storage)
        {
            mCallback = callback;
            mTaskStorage = storage;

            // Storing the delegates in fields ties their lifetime to the adapter; a delegate
            // handed to native code must stay reachable, or the function pointer held by the shim
            // would refer to a collected delegate.
            mOnSucceededCallback = onQuotesPrepared;
            mOnFailedCallback = onPrepareQuotesFailed;

            // The shim returns a handle that QuotesManager passes as the callback argument when
            // creating the native task; the finalizer releases it.
            mNativeCallback = QuotesManagerPrepareQuotesCallback_create(
                mOnSucceededCallback, mOnFailedCallback);
        }

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerPrepareQuotesCallback_create(
            OnPrepareQuotesSucceededCallback onSucceededCallback,
            OnPrepareQuotesFailedCallback    onFailedCallback);

        internal IntPtr NativeCallback => mNativeCallback;

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerPrepareQuotesCallback_release(IntPtr nativeCallback);

        /// <summary>
        /// Finds the task by native pointer identity; a zero pointer, or a task no longer in the
        /// list, results in no user call.
        /// </summary>
        private void onQuotesPrepared(IntPtr nativeTask)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (PrepareQuotesTask task in mTaskStorage.PrepareQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    // Removing before the user call means the task is already unregistered even if
                    // the callback throws, and the break right after keeps the loop from
                    // continuing over the changed list.
                    mTaskStorage.PrepareQuotesTasks.Remove(task);
                    mCallback.onQuotesPrepared(task);
                    break;
                }
            }
        }

        private void onPrepareQuotesFailed(IntPtr nativeTask, IntPtr nativeError)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (PrepareQuotesTask task in mTaskStorage.PrepareQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.PrepareQuotesTasks.Remove(task);

                    // createError returns null for a zero nativeError, so the callback's err
                    // argument can be null.
                    QuotesManagerError error = QuotesManagerError.createError(nativeError);
                    mCallback.onPrepareQuotesFailed(task, error);
                    break;
                }
            }
        }

        /// <summary>
        /// Releases the native callback object once the adapter itself is collected.
        /// </summary>
        ~PrepareQuotesAdapter()
        {
            if (IntPtr.Zero != mNativeCallback)
                QuotesManagerPrepareQuotesCallback_release(mNativeCallback);
        }

        /// <summary>
        /// Handle to the native callback object; zero only if creation returned zero, in which case
        /// the finalizer skips the release.
        /// </summary>
        private IntPtr mNativeCallback;

        private OnPrepareQuotesSucceededCallback mOnSucceededCallback;
        private OnPrepareQuotesFailedCallback    mOnFailedCallback;
    }

    /// <summary>
    /// Native bar signature: each price arrives as a double, the time as a double date that
    /// TimeConverter converts, and isPriceFreezed as a pointer-sized value read as a flag.
    /// </summary>
    internal delegate void OnReceiveBarQuoteCallback(IntPtr nativeTask, double datetime, double open, double high, double low, double close, double openBid, double openAsk, IntPtr isPriceFreezed);

    internal delegate void OnReceiveBarTradeSessionStatusCallback(IntPtr nativeTask, IntPtr sessionStatusInfo);

    /// <summary>
    /// Native end-of-stream signature for a bar task.
    /// </summary>
    internal delegate void OnReceiveBarDataCompleteCallback(IntPtr nativeTask);

    internal delegate void OnReceiveBarFailedCallback(IntPtr nativeTask, IntPtr nativeError);

    /// <summary>
    /// Connects one IReceiveBarQuotesCallback to the native callback object passed to
    /// QuotesManager_createReceiveBarQuotesTask, turning raw bar values into Quote&lt;Bar&gt;
    /// objects.
    /// </summary>
    internal class ReceiveBarQuotesAdapter
    {
        private IReceiveBarQuotesCallback mCallback;
        private TaskStorage mTaskStorage;

        internal ReceiveBarQuotesAdapter(IReceiveBarQuotesCallback callback, TaskStorage storage)
        {
            mCallback = callback;
            mTaskStorage = storage;

            // All four delegates are kept in fields so they stay reachable for as long as the
            // native side may call them through this adapter.
            mOnQuoteCallback = onQuote;
            mOnTradeSessionStatusCallback = onTradeSessionStatus;
            mOnCallback = onComplete;
            mOnFailedCallback = onFailed;

            mNativeCallback = QuotesManagerReceiveBarQuotesCallback_create(mOnQuoteCallback, mOnTradeSessionStatusCallback, mOnCallback, mOnFailedCallback);
        }

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerReceiveBarQuotesCallback_create(OnReceiveBarQuoteCallback onQuoteCallback, OnReceiveBarTradeSessionStatusCallback onTradeSessionStatusCallback,
            OnReceiveBarDataCompleteCallback onCallback, OnReceiveBarFailedCallback onFailedCallback);

        internal IntPtr NativeCallback => mNativeCallback;

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerReceiveBarQuotesCallback_release(IntPtr nativeCallback);

        /// <summary>
        /// Delivers one bar per call and leaves the task registered, because more bars can follow;
        /// the task stays in BarQuotesTasks until onComplete or onFailed removes it.
        /// </summary>
        private void onQuote(IntPtr nativeTask, double datetime, double open, double high, double low, double close, double openBid, double openAsk, IntPtr isPriceFreezed)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (ReceiveBarQuotesTask task in mTaskStorage.BarQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    // A native date equal to Constants.ZEROTIME becomes Constants.ZERODATE; any
                    // other value is converted from an OLE date.
                    DateTime dateTime = TimeConverter.doubleToDateTime(datetime);

                    // BID tasks get a bar that opens at open, and any other PriceType gets openAsk
                    // as the opening price, while high, low and close are the same in both
                    // branches; with open 1.1000 and openAsk 1.1002, an ASK task receives a bar
                    // opening at 1.1002.
                    if (task.PriceType == PriceType.BID)
                    {
                        // Precision is taken from the task's Instrument and passed into the Bar.
                        Bar bar = new Bar(dateTime, open, high, low, close, task.Instrument.getPrecision());
                        Quote<Bar> quote = new Quote<Bar>(bar, bar.Time);

                        // Any nonzero isPriceFreezed value reads as true, so both 1 and -1 report
                        // a frozen price.
                        if (mCallback != null)
                            mCallback.onBarQuotesReceived(task, quote, 0 != isPriceFreezed.ToInt64());
                    }
                    else
                    {
                        Bar barAsk = new Bar(dateTime, openAsk, high, low, close, task.Instrument.getPrecision());
                        Quote<Bar> quote = new Quote<Bar>(barAsk, barAsk.Time);

                        if (mCallback != null)
                            mCallback.onBarQuotesReceived(task, quote, 0 != isPriceFreezed.ToInt64());
                    }               

                    break;
                }
            }
        }

        private void onTradeSessionStatus(IntPtr nativeTask, IntPtr sessionStatusInfo)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (ReceiveBarQuotesTask task in mTaskStorage.BarQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    break;
                }
            }
        }

        /// <summary>
        /// Only unregisters the task; IReceiveBarQuotesCallback has no completion method, so the
        /// user callback gets no call here.
        /// </summary>
        private void onComplete(IntPtr nativeTask)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (ReceiveBarQuotesTask task in mTaskStorage.BarQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.BarQuotesTasks.Remove(task);
                    break;
                }
            }
        }

        /// <summary>
        /// Unregisters the task, then reports the error, which may be null when nativeError is
        /// zero.
        /// </summary>
        private void onFailed(IntPtr nativeTask, IntPtr nativeError)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (ReceiveBarQuotesTask task in mTaskStorage.BarQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.BarQuotesTasks.Remove(task);

                    QuotesManagerError error = QuotesManagerError.createError(nativeError);
                    mCallback.onReceiveBarQuotesFailed(task, error);
                    break;
                }
            }
        }

        /// <summary>
        /// Releases the native callback object once the adapter is collected.
        /// </summary>
        ~ReceiveBarQuotesAdapter()
        {
            if (IntPtr.Zero != mNativeCallback)
                QuotesManagerReceiveBarQuotesCallback_release(mNativeCallback);
        }

        private IntPtr mNativeCallback;

        private OnReceiveBarQuoteCallback mOnQuoteCallback;
        private OnReceiveBarTradeSessionStatusCallback mOnTradeSessionStatusCallback;
        private OnReceiveBarDataCompleteCallback mOnCallback;
        private OnReceiveBarFailedCallback mOnFailedCallback;
    }

    /// <summary>
    /// Progress signature: infoText is a native ANSI string, and cancel is an int the handler
    /// writes back, 1 to cancel and 0 to continue.
    /// </summary>
    internal delegate void OnUpdateQuotesCatalogProgressCallback(IntPtr nativeTask, IntPtr infoText, int priceType, int progress, ref int cancel);

    /// <summary>
    /// updated is an int flag, and any nonzero value counts as success.
    /// </summary>
    internal delegate void OnUpdateQuotesCatalogCompleteCallback(IntPtr nativeTask, int updated);

    internal delegate void OnUpdateQuotesCatalogFailedCallback(IntPtr nativeTask, IntPtr nativeError);

    /// <summary>
    /// Connects one IUpdateQuotesCatalogCallback to the native callback object passed to
    /// QuotesManager_createUpdateQuotesCatalogTask, converting native ints and strings to managed
    /// types.
    /// </summary>
    internal class UpdateQuotesCatalogAdapter
    {
        private IUpdateQuotesCatalogCallback mCallback;
        private TaskStorage mTaskStorage;

        internal UpdateQuotesCatalogAdapter(IUpdateQuotesCatalogCallback callback, TaskStorage storage)
        {
            mCallback = callback;
            mTaskStorage = storage;

            // The three delegates are kept in fields so the function pointers given to the shim
            // stay valid while the adapter lives.
            mOnProgressCallback = onUpdateQuotesCatalogProgress;

            mOnSucceededCallback = onUpdateQuotesCatalogFinished;
            mOnFailedCallback = onUpdateQuotesCatalogFailed;

            mNativeCallback = QuotesManagerUpdateQuotesCatalogCallback_create(
                mOnProgressCallback, mOnSucceededCallback, mOnFailedCallback);
        }

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerUpdateQuotesCatalogCallback_create(
            OnUpdateQuotesCatalogProgressCallback onProgressoCallback,
            OnUpdateQuotesCatalogCompleteCallback onSucceededCallback,
            OnUpdateQuotesCatalogFailedCallback onFailedCallback);

        internal IntPtr NativeCallback => mNativeCallback;

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerUpdateQuotesCatalogCallback_release(IntPtr nativeCallback);

        /// <summary>
        /// Progress leaves the task registered, and only finish or failure remove it; when no
        /// registered task matches, cancel keeps the value the native side passed in.
        /// </summary>
        private void onUpdateQuotesCatalogProgress(IntPtr nativeTask, IntPtr infoText, int priceType, int progress, ref int cancel)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (UpdateQuotesCatalogTask task in mTaskStorage.UpdateQuotesCatalogTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    // PtrToStringAnsi gives null for a zero pointer, which becomes an empty string
                    // before it reaches the user.
                    string text = Marshal.PtrToStringAnsi(infoText);
                    if (text == null)
                        text = "";

                    // Only the BID value maps to BID; every other int, such as 1 or an unexpected
                    // 7, maps to ASK.
                    PriceType tradeSide = priceType == (int)PriceType.BID ? PriceType.BID : PriceType.ASK;

                    // The user sees a bool that starts false on each call, so a cancel request
                    // from an earlier call is not carried over; whenever the task is found, the
                    // result is written to the native int.
                    bool cancelOp = false;
                    mCallback.onUpdateQuotesCatalogProgress(task, text, tradeSide, progress, ref cancelOp);
                    if (cancelOp)
                    {
                        cancel = 1;
                    }
                    else
                    {
                        cancel = 0;
                    }

                    break;
                }
            }
        }

        private void onUpdateQuotesCatalogFinished(IntPtr nativeTask, int updated)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (UpdateQuotesCatalogTask task in mTaskStorage.UpdateQuotesCatalogTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.UpdateQuotesCatalogTasks.Remove(task);
                    // isSuccess is updated != 0, and the total count comes from the managed task
                    // object rather than from the native call.
                    mCallback.onUpdateQuotesCatalogFinished(task, updated != 0, task.getQuotesCount());
                    break;
                }
            }
        }

        private void onUpdateQuotesCatalogFailed(IntPtr nativeTask, IntPtr nativeError)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (UpdateQuotesCatalogTask task in mTaskStorage.UpdateQuotesCatalogTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.UpdateQuotesCatalogTasks.Remove(task);

                    // err is null when nativeError is zero, because createError returns null for
                    // that case.
                    QuotesManagerError error = QuotesManagerError.createError(nativeError);
                    mCallback.onUpdateQuotesCatalogFailed(task, error);
                    break;
                }
            }
        }

        /// <summary>
        /// Releases the native callback object once the adapter is collected.
        /// </summary>
        ~UpdateQuotesCatalogAdapter()
        {
            if (IntPtr.Zero != mNativeCallback)
                QuotesManagerUpdateQuotesCatalogCallback_release(mNativeCallback);
        }

        private IntPtr mNativeCallback;

        private readonly OnUpdateQuotesCatalogProgressCallback mOnProgressCallback;
        private readonly OnUpdateQuotesCatalogCompleteCallback    mOnSucceededCallback;
        private readonly OnUpdateQuotesCatalogFailedCallback      mOnFailedCallback;
    }

    /// <summary>
    /// success is an int flag that the adapter turns into a bool.
    /// </summary>
    internal delegate void OnRemoveQuotesCompleteCallback(IntPtr nativeTask, int success);

    internal delegate void OnRemoveQuotesFailedCallback(IntPtr nativeTask, IntPtr nativeError);

    /// <summary>
    /// Connects one IRemoveQuotesCallback to the native callback object passed to
    /// QuotesManager_createRemoveQuotesTask.
    /// </summary>
    internal class RemoveQuotesAdapter
    {
        private IRemoveQuotesCallback mCallback;
        private TaskStorage           mTaskStorage;

        internal RemoveQuotesAdapter(IRemoveQuotesCallback callback, TaskStorage storage)
        {
            mCallback = callback;
            mTaskStorage = storage;

            mOnSucceededCallback = onComplete;
            mOnFailedCallback = onFailed;

            // Passing the delegates kept in fields keeps them reachable for the adapter's
            // lifetime, which the native function pointers rely on.
            mNativeCallback = QuotesManagerRemoveQuotesCallback_create(mOnSucceededCallback, mOnFailedCallback);
        }

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint QuotesManagerRemoveQuotesCallback_create(
            OnRemoveQuotesCompleteCallback onCompleteCallback,
            OnRemoveQuotesFailedCallback   onFailedCallback);

        internal IntPtr NativeCallback => mNativeCallback;

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerRemoveQuotesCallback_release(IntPtr nativeCallback);

        /// <summary>
        /// success != 0 becomes isSuccess, so a native 1 reports true and 0 reports false; in both
        /// cases the task is unregistered before the user call.
        /// </summary>
        private void onComplete(IntPtr nativeTask, int success)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (RemoveQuotesTask task in mTaskStorage.RemoveQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.RemoveQuotesTasks.Remove(task);
                    mCallback.onRemoveQuotesFinished(task, success != 0);
                    break;
                }
            }
        }

        /// <summary>
        /// Unregisters the task, then reports the error, which may be null when nativeError is
        /// zero.
        /// </summary>
        private void onFailed(IntPtr nativeTask, IntPtr nativeError)
        {
            if (IntPtr.Zero != nativeTask)
            {
                foreach (RemoveQuotesTask task in mTaskStorage.RemoveQuotesTasks)
                {
                    if (task.getNative() != nativeTask)
                        continue;

                    mTaskStorage.RemoveQuotesTasks.Remove(task);

                    QuotesManagerError error = QuotesManagerError.createError(nativeError);
                    mCallback.onRemoveQuotesFailed(task, error);
                    break;
                }
            }
        }

        /// <summary>
        /// Releases the native callback object once the adapter is collected.
        /// </summary>
        ~RemoveQuotesAdapter()
        {
            if (IntPtr.Zero != mNativeCallback)
                QuotesManagerRemoveQuotesCallback_release(mNativeCallback);
        }

        /// <summary>
        /// Starts at zero, so the finalizer skips the release if construction failed before the
        /// shim returned a handle.
        /// </summary>
        private IntPtr mNativeCallback = IntPtr.Zero;

        private OnRemoveQuotesCompleteCallback mOnSucceededCallback;
        private OnRemoveQuotesFailedCallback   mOnFailedCallback;
    }
}

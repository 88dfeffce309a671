using System;
using System.Runtime.InteropServices;

[assembly: CLSCompliant(false)]

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Class contains error info
    /// </summary>
    public class QuotesManagerError : Exception
    {
        /// <summary>
        /// QuotesManager error code
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// The database Locked
            /// </summary>
            Locked,
            /// <summary>
            /// The quotes catalog is busy
            /// </summary>
            QuotesCatalogBusy,
            /// <summary>
            /// The quotes cache is busy
            /// </summary>
            QuotesCacheBusy,
            /// <summary>
            /// The quotes cache is corrupted
            /// </summary>
            QuotesCacheCorrupted,
            /// <summary>
            /// The quotes server connection error
            /// </summary>
            QuotesServerConnectionError,
            /// <summary>
            /// Loading error
            /// </summary>
            LoadingError,
            /// <summary>
            /// Quotes loading error
            /// </summary>
            QuotesLoaderError,
            /// <summary>
            /// Quotes not found
            /// </summary>
            QuotesNotFound,
            /// <summary>
            /// Bad argument
            /// </summary>
            BadArgument,
            /// <summary>
            /// Other error
            /// </summary>
            OtherError,
            /// <summary>
            /// LimitReached
            /// </summary>
            LimitReached
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">error message</param>
        /// <param name="code">error code</param>
        /// <param name="subCode">subcode (only for OTHER_ERROR)</param>
        public QuotesManagerError(String message, ErrorCode code, int subCode)
            : base(message)
        {
            mCode = code;
            mSubCode = subCode;
        }

        public QuotesManagerError(String message)
            : base(message)
        {
        }

        /// <summary>
        /// Returns error code
        /// </summary>
        public ErrorCode Code
        {
            get
            {
                return mCode;
            }
        }

        /// <summary>
        /// Returns error subcode
        /// </summary>
        public int SubCode
        {
            get
            {
                return mSubCode;
            }
        }

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QuotesManagerError_getMessage(IntPtr nativeError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManagerError_getCode(IntPtr nativeError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern int QuotesManagerError_getSubCode(IntPtr nativeError);

        [DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QuotesManagerError_release(IntPtr nativeError);

        /// <summary>
        /// Always throws. The native error is converted first, then released, because the
        /// conversion reads from it.
        /// </summary>
        internal static void throwError(IntPtr nativeError)
        {
            // create a C# error from the native error message
            QuotesManagerError error = createError(nativeError);
            // delete the native error
            QuotesManagerError_release(nativeError);
            // throw C# exception
            throw error;
        }

        /// <summary>
        /// Returns null for a zero handle. It does not release the native error; that is the
        /// caller's job.
        /// </summary>
        internal static QuotesManagerError createError(IntPtr nativeError)
        {
            if (IntPtr.Zero == nativeError)
                return null;

            // get error message
            string message = Marshal.PtrToStringAnsi(QuotesManagerError_getMessage(nativeError));
            if (message == null)
                message = "Unknown error";
            // get error code
            ErrorCode code = (ErrorCode)QuotesManagerError_getCode(nativeError);
            // get error subcode
            int subCode = QuotesManagerError_getSubCode(nativeError);
            return new QuotesManagerError(message, code, subCode);
        }

        /// <summary>
        /// Defaults to OtherError for errors built from a message only.
        /// </summary>
        readonly ErrorCode mCode = ErrorCode.OtherError;

        readonly int mSubCode;
    }
}

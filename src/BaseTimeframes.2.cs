using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// A managed copy of the native timeframe name list. The caller keeps ownership of the list
	/// handle.
	/// </summary>
	public class BaseTimeframes
	{
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern int QuotesManagerBaseTimeframes_size(IntPtr nativeBaseTimeframes);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr QuotesManagerBaseTimeframes_get(IntPtr nativeBaseTimeframes, int index);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QuotesManagerBaseTimeframe_release(IntPtr nativeBaseTimeframe);

		public virtual int size()
		{
			return mItems.Count;
		}

		/// <summary>
		/// An out-of-range index returns null.
		/// </summary>
		public virtual string get(int index)
		{
			if (index < 0 || index >= mItems.Count)
				return null;

			return mItems[index];
		}

		internal BaseTimeframes(IntPtr nativeBaseTimeframes)
		{
			int size = QuotesManagerBaseTimeframes_size(nativeBaseTimeframes);
			for (int i = 0; i < size; i++)
			{
				// Each element is copied to a managed string before being released, since the
				// string must be read before the handle is freed.
				IntPtr nativeTimeframe = QuotesManagerBaseTimeframes_get(nativeBaseTimeframes, i);
				// A null element pointer is stored as null.
				string timeframe = Marshal.PtrToStringAnsi(nativeTimeframe);

				QuotesManagerBaseTimeframe_release(nativeTimeframe);

				mItems.Add(timeframe);
			}
		}

		private readonly List<string> mItems = new List<string>();
	}
}

/*
 * Copies a native list of timeframe names into managed strings once, at construction. After that,
 * size and get read only the managed list and never call the native library again. The caller
 * keeps ownership of the native collection handle passed in.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Represents list of base timeframes.
	/// </summary>
	public class BaseTimeframes
	{
		/// <summary>
		/// Filled only by the constructor and never changed afterwards, so its count is the native
		/// size read at construction.
		/// </summary>
		private readonly List<string> mItems;

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern int QuotesManagerBaseTimeframes_size(System.IntPtr nativeBaseTimeframes);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr QuotesManagerBaseTimeframes_get(System.IntPtr nativeBaseTimeframes, int index);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QuotesManagerBaseTimeframe_release(System.IntPtr nativeBaseTimeframe);

		/// <summary>
		/// The list capacity is preset to the native size. Each element is fetched by index,
		/// copied, and then released at once.
		/// </summary>
		internal BaseTimeframes(System.IntPtr nativeBaseTimeframes)
		{
			var size = QuotesManagerBaseTimeframes_size(nativeBaseTimeframes);
			mItems = new List<string>(size);
			for(int i = 0; i < size; ++i)
			{
				System.IntPtr nativeTimeframe = QuotesManagerBaseTimeframes_get(nativeBaseTimeframes, i);
				// PtrToStringAnsi returns null for a zero pointer, so a missing name becomes an
				// empty string and the list never holds null.
				var timeframe = Marshal.PtrToStringAnsi(nativeTimeframe) ?? string.Empty;
				// Released only after the copy is made, because the managed string no longer
				// depends on the native memory.
				QuotesManagerBaseTimeframe_release(nativeTimeframe);
				mItems.Add(timeframe);
			}
		}

		/// <summary>
		/// Returns number of items.
		/// </summary>
		/// <returns>number of items.</returns>
		public virtual int size()
		{
			return mItems.Count;
		}

		/// <summary>
		/// Returns item at specified index.
		/// </summary>
		/// <param name="index">index of item.</param>
		/// <returns>item at index.</returns>
		public virtual string get(int index)
		{
			// An out-of-range index returns null instead of throwing. With three items, get(3) and
			// get(-1) both return null, and get(2) returns the last name.
			if(index < 0 || index >= mItems.Count)
				return null;
			
			return mItems[index];
		}
	}
}

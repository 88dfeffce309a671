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
		/// Filled once in the constructor, so size and get never reach the native list again.
		/// </summary>
		private readonly List<string> mItems;

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern int QuotesManagerBaseTimeframes_size(System.IntPtr nativeBaseTimeframes);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern System.IntPtr QuotesManagerBaseTimeframes_get(System.IntPtr nativeBaseTimeframes, int index);

		internal BaseTimeframes(System.IntPtr nativeBaseTimeframes)
		{
			// Copies every name up front, so this object does not depend on the native list
			// staying alive after construction.
			var size = QuotesManagerBaseTimeframes_size(nativeBaseTimeframes);
			mItems = new List<string>(size);
			for(int i = 0; i < size; ++i)
			{
				// A null native string becomes an empty string, so stored items are never null.
				var t = Marshal.PtrToStringAnsi(QuotesManagerBaseTimeframes_get(nativeBaseTimeframes, i)) ?? string.Empty;
				mItems.Add(t);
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
			// An index out of range gives null rather than an exception; valid items are never
			// null.
			if(index < 0 || index >= mItems.Count)
				return null;
			
			return mItems[index];
		}
	}
}

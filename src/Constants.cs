using System;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Quotes manager constants.
	/// </summary>
    public class Constants
    {
		/// <summary>
		/// Zero ticks, which equals DateTime.MinValue; both public properties return this same
		/// value.
		/// </summary>
		private static readonly DateTime zeroDate = new DateTime(0);
		
		/// <summary>
		/// The date which has zero value.
		/// </summary>
		[Obsolete("User ZERODATE instead.")]
		public static DateTime ZeroDate { get { return zeroDate; } }

		/// <summary>
		/// The date which has zero value.
		/// </summary>
		public static DateTime ZERODATE { get { return zeroDate; } }
	}
}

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

		/// <summary>
		/// The native value of a zero time.
		/// </summary>
		public const double ZEROTIME = 0.0;
	}

	/// <summary>Defines what value of the open price will be in the result of the command.</summary>
	public enum OpenPriceCandlesMode
	{
		/// <summary>
		/// The open price of the current candle equals the close price of the previous candle.
		/// </summary>
		OpenPricePrevClose,

		/// <summary>
		/// The open price of the current candle implies the first tick within the candle.
		/// </summary>
		OpenPriceFirstTick
	}
	/// <summary>
	/// Defines how to treat weekend candles.
	/// </summary>
	public enum WeekendCandleMode
	{
		/// <summary>
		/// Don't generate weekend candles since market at that time was closed due to weekend.
		/// </summary>
		WeekendCandleHide,

		/// <summary>
		/// If at least one tick occurred during weekend, display such candle.
		/// </summary>
		WeekendCandleShow,

		/// <summary>
		/// If at least one tick occurred during weekend, generate a candle
		/// that has open price of the very first tick for the weekend period 
		/// and close price of the very last tick, and include such a candle
		/// as open candle in the start of the next week.
		/// </summary>
		WeekendCandleMergeToNextWeek
	}
}

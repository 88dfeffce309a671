namespace Ralvotor.QuotesMgr
{
	/// <summary>Instrument types used by the QuotesManager.</summary>
	public enum InstrumentType
	{
		/// <summary>
		/// Numeric values are fixed and may be exchanged with the native library.
		/// </summary>
		InstrumentTypeForex = 1,
		InstrumentTypeIndices = 2,
		InstrumentTypeCommodity = 3,
		InstrumentTypeTreasury = 4,
		InstrumentTypeBullion = 5,
		InstrumentTypeShares = 6,
		InstrumentTypeFXIndex = 7,
		InstrumentTypeCFDShares = 8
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

namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Price type in candle
    /// </summary>
    public enum PriceType
    {
        /// <summary>
        /// BID price type
        /// </summary>
        BID = 0,

        /// <summary>
        /// ASK price type
        /// </summary>
        ASK = 1
    }
}

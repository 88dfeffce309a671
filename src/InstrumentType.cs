namespace Ralvotor.QuotesMgr
{
    /// <summary>
    /// Types of instrument
    /// </summary>
    public enum InstrumentType
    {
        /// <summary>
        /// Unknown instrument
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// BID instrument
        /// </summary>
        BID = 1,

        /// <summary>
        /// ASK instrument
        /// </summary>
        ASK = 2
    }
}

/*
 * Numbers the instrument kinds with fixed integer values: Unknown is 0 and the named kinds run
 * from 1 to 8, matching the native integer codes.
 */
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

        InstrumentTypeForex = 1,
        InstrumentTypeIndices = 2,
        InstrumentTypeCommodity = 3,
        InstrumentTypeTreasury = 4,
        InstrumentTypeBullion = 5,
        InstrumentTypeShares = 6,
        InstrumentTypeFXIndex = 7,
        InstrumentTypeCFDShares = 8
    }
}

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// How the raw histogram bins that fall into one output bin are combined.
    /// </summary>
    public enum HistogramBinningOptions
    {
        BinAverage,
        BinSum,
        BinMaximum
    }
}

/*
 * Holds a quote as an immutable value compared field by field.
 */
namespace App.Outlines
{
    /// <summary>
    /// Only the first four fields are required.
    /// </summary>
    internal readonly record struct Quote(
        string Symbol,
        PlanarPoint Bid,
        PlanarPoint Ask,
        double BidSize,
        double AskSize = 0.1,
        RetryPolicy Side = RetryPolicy.Disabled,
        SyncMode Kind = SyncMode.Manual,
        double Spread = 0d);
}

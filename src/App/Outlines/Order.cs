/*
 * Holds an order as an immutable value compared field by field; callers must supply Instrument,
 * Venue, Quantity and LimitPrice.
 */
namespace App.Outlines
{
    /// <summary>
    /// Unset fields default to active, IsBuy false, 0.05 slippage.
    /// </summary>
    internal readonly record struct Order(
        WriteMode Instrument,
        ScanMode Venue,
        double Quantity,
        double LimitPrice,
        bool IsBuy = false,
        bool IsPostOnly = false,
        double StopPrice = 0d,
        FilterFlags TimeInForce = FilterFlags.None,
        bool IsHidden = false,
        double Slippage = 0.05,
        CacheState Route = CacheState.Cold,
        bool IsActive = true,
        int Priority = 0,
        double Commission = 0d,
        double Margin = 0d,
        double Markup = 0d);
}

/*
 * Mutable layout data made of two points and numeric weights; Label and Tag start as the ToString
 * text of RetryPolicy.Disabled and SyncMode.Manual.
 */
namespace App.Outlines;

internal sealed class PageLayout
{
    public PlanarPoint Primary { get; set; }

    public PlanarPoint Secondary { get; set; }

    public double Weight { get; set; }

    public double Ratio { get; set; }

    public string Label { get; set; } = RetryPolicy.Disabled.ToString();

    public string Tag { get; set; } = SyncMode.Manual.ToString();

    public double Threshold { get; set; }
}

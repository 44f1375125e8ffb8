namespace App.Outlines;

/// <summary>
/// The side (Sync), length ratio and end offset (MinimumGap) of an options rectangle
/// (PathOffsetter.InflateWithOptions).
/// </summary>
internal interface RectangleOptions
{
	ScanMode Sync { get; }

	double LengthRatio { get; }

	double MinimumGap { get; }
}

/// <summary>
/// The parameters of one arrangement. The solver reads BaseSpacing, PointSpacing, Tolerance and
/// Sync; the export writes them all.
/// </summary>
internal sealed class ArrangedDimensionCalculator : RectangleOptions
{
	public ExportKind Strategy { get; set; }

	public RetryPolicy Policy { get; }

	public double BaseSpacing { get; set; }

	public double PointSpacing { get; set; }

	public double Tolerance { get; set; }

	public double MinimumGap { get; }

	public double MaximumGap { get; }

	public int StepCount { get; }

	public int IterationLimit { get; }

	public double TextClearance { get; }

	public double ArrowClearance { get; }

	public double Weight { get; }

	public WriteMode Ordering { get; set; }

	public double TimeLimit { get; }

	public ScanMode Sync { get; set; }

	public double LengthRatio { get; }
}

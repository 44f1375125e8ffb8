namespace App.Outlines;

/// <summary>
/// Side, length ratio and end offset of an options rectangle (PathOffsetter.InflateWithOptions).
/// </summary>
internal interface U
{
	ScanMode a();

	double B();

	double b();
}

/// <summary>
/// The parameters of one arrangement. The solver reads BaseSpacing, PointSpacing, Tolerance,
/// IterationLimit, TimeLimit (milliseconds) and Sync; the export writes them all.
/// </summary>
internal sealed class ArrangedDimensionCalculator : U
{
	public ExportKind Strategy { get; set; }

	public RetryPolicy Policy { get; set; }

	public double BaseSpacing { get; set; }

	public double PointSpacing { get; set; }

	public double Tolerance { get; set; }

	public double MinimumGap { get; set; }

	public double MaximumGap { get; set; }

	public int StepCount { get; set; }

	public int IterationLimit { get; set; }

	public double TextClearance { get; set; }

	public double ArrowClearance { get; set; }

	public double Weight { get; set; }

	public WriteMode Ordering { get; set; }

	public double TimeLimit { get; set; }

	public ScanMode Sync { get; set; }

	public double LengthRatio { get; set; }

	ScanMode U.a()
	{
		return Sync;
	}

	double U.B()
	{
		return LengthRatio;
	}

	double U.b()
	{
		return MinimumGap;
	}
}

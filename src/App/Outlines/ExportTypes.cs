/*
 * Plain data holders for one export snapshot. ExportResult gathers the drawing name, the creation
 * time as text, the settings, the exported dimensions, the point groups and the failure records,
 * and the other three classes are its parts. None of them validates anything, so every reference
 * property stays null until a caller sets it.
 */
namespace App.Outlines;

/// <summary>
/// The snapshot written by DIMARRANGEEXPORT.
/// </summary>
internal sealed class ExportResult
{
	/// <summary>
	/// Get-only with an initializer, so every instance reports 1. ExportDocument.Version reads it
	/// from a fresh instance, so the two always match.
	/// </summary>
	public int FormatVersion { get; } = 1;

	public string DrawingName { get; set; }

	public string CreatedUtc { get; set; }

	public ExportSettings Settings { get; set; }

	public List<ExportedDimension> Dimensions { get; set; }

	public List<List<PlanarPoint>> PointGroups { get; set; }

	public List<SkipRecord> Failures { get; set; }
}

internal sealed class ExportSettings
{
	public string Strategy { get; set; }

	public string Policy { get; set; }

	public string Kind { get; set; }

	public double BaseSpacing { get; set; }

	public double PointSpacing { get; set; }

	public double Tolerance { get; set; }

	public double BlockScale { get; set; }

	public double MinimumGap { get; set; }

	public double MaximumGap { get; set; }

	public int StepCount { get; set; }

	public int IterationLimit { get; set; }

	public double TextClearance { get; set; }

	public double ArrowClearance { get; set; }

	public double Weight { get; set; }

	public double LayoutTolerance { get; set; }

	public int PointLimit { get; set; }

	public int GroupLimit { get; set; }

	public string Ordering { get; set; }

	public double TimeLimit { get; set; }

	public string TextHeightMode { get; set; }

	public string Sync { get; set; }
}

internal sealed class ExportedDimension
{
	public string Handle { get; set; }

	public string ObjectIdText { get; set; }

	public ExportedGeometry Summary { get; set; }

	/// <summary>
	/// Each entry carries both a flattened summary and the full geometry object.
	/// </summary>
	public DimensionGeometry Geometry { get; set; }
}

internal sealed class ExportedGeometry
{
	public PlanarPoint Start { get; set; }

	public PlanarPoint End { get; set; }

	public double CrossOffset { get; set; }

	public double Length { get; set; }

	public string Policy { get; set; }

	public string Mode { get; set; }

	public double Extension { get; set; }
}

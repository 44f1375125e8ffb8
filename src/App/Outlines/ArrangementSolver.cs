using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace App.Outlines
{

/// <summary>
/// Places each dimension line in rows outside the geometry. A dimension keeps its side, its first
/// row lies PointSpacing beyond the geometry in its strip, and parallel dimensions whose spans
/// overlap stay BaseSpacing apart. A dimension of another direction moves its row on while its
/// dimension-line outline meets theirs. The result maps each handle to its offset along the left normal.
/// </summary>
internal static class ArrangementSolver
{
	public static RetryPlan Solve(List<DimensionGeometry> dimensions, List<List<PlanarPoint>> pointGroups, ArrangedDimensionCalculator calculator, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		double step = calculator.BaseSpacing;
		if (!ArgumentChecks.IsFinite(step) || step <= 0.0)
		{
			throw new ArgumentOutOfRangeException(nameof(calculator));
		}
		double clear = ArgumentChecks.Clamp(calculator.PointSpacing, 0.0, Tolerances.MaxSize);
		double tolerance = calculator.Tolerance > 0.0 ? calculator.Tolerance : Tolerances.Epsilon;
		ScanMode side = calculator.Sync;
		Dictionary<string, double> weights = new Dictionary<string, double>();
		List<(PlanarPoint Out, double From, double To, double Level, Models.Rect Box)> placed = new();
		// Short spans go first so they sit nearest the geometry; the handle makes the order stable.
		var ordered = dimensions
			.Where(dimension => new[] { dimension.Start.X, dimension.Start.Y, dimension.End.X, dimension.End.Y, dimension.CrossOffset }.All(ArgumentChecks.IsFinite)
				&& VectorExtensions.Length(VectorExtensions.Subtract(dimension.End, dimension.Start)) > Tolerances.Epsilon)
			.Select(dimension => (Dimension: dimension, Frame: PathOffsetter.ComputeFrame(dimension)))
			.OrderBy(item => item.Frame.Length)
			.ThenBy(item => item.Dimension.Handle, StringComparer.Ordinal)
			.ToList();
		foreach (var (dimension, frame) in ordered)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// The sign of the old offset keeps the side; an offset on the baseline takes the calculator's side.
			double sigma = Math.Abs(dimension.CrossOffset) <= tolerance ? PathOffsetter.SideOfLine(frame, side) : Math.Sign(dimension.CrossOffset);
			PlanarPoint outward = VectorExtensions.Scale(frame.Normal, sigma);
			PlanarPoint along = VectorExtensions.Perpendicular(outward);
			double from = Math.Min(along.Dot(dimension.Start), along.Dot(dimension.End));
			double to = Math.Max(along.Dot(dimension.Start), along.Dot(dimension.End));
			double origin = outward.Dot(dimension.Start);
			double level = Math.Max(Math.Max(origin, outward.Dot(dimension.End)), MaxLevelInStrip(pointGroups, outward, along, from, to)) + clear;
			double offset;
			Models.Rect box;
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				offset = sigma * (level - origin);
				box = BoxOf(dimension, frame, offset);
				double next = double.NegativeInfinity;
				foreach (var other in placed)
				{
					// Parallel rows compare levels; other directions compare dimension-line outlines.
					// A crossing outline moves the row one step.
					bool parallel = other.Out.Dot(outward) >= 1.0 - Tolerances.Epsilon;
					if (parallel
						? Math.Min(to, other.To) - Math.Max(from, other.From) > tolerance && Math.Abs(other.Level - level) < step - tolerance
						: box.Intersects(other.Box))
					{
						next = Math.Max(next, (parallel ? other.Level : level) + step);
					}
				}
				if (double.IsNegativeInfinity(next))
				{
					break;
				}
				level = next;
			}
			// An unmoved dimension gets its old offset back exactly, so a rerun changes nothing.
			weights[dimension.Handle] = Math.Abs(offset - dimension.CrossOffset) <= Tolerances.Epsilon ? dimension.CrossOffset : offset;
			placed.Add((outward, from, to, level, box));
		}
		return new RetryPlan(weights, new ResilienceOptions(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, 0));
	}

	/// <summary>
	/// Returns the farthest outward level of the geometry within the strip [from, to], from every
	/// edge clipped to it (closing edges included; one point or two make a point or a segment).
	/// </summary>
	private static double MaxLevelInStrip(List<List<PlanarPoint>> groups, PlanarPoint outward, PlanarPoint along, double from, double to)
	{
		double best = double.NegativeInfinity;
		foreach (List<PlanarPoint> group in groups)
		{
			for (int index = 0; index < group.Count; index++)
			{
				PlanarPoint first = group[index];
				PlanarPoint second = group[(index + 1) % group.Count];
				double a = along.Dot(first);
				double b = along.Dot(second);
				double low = 0.0;
				double high = 1.0;
				if (a != b)
				{
					low = Math.Max(0.0, Math.Min((from - a) / (b - a), (to - a) / (b - a)));
					high = Math.Min(1.0, Math.Max((from - a) / (b - a), (to - a) / (b - a)));
				}
				else if (a < from || a > to)
				{
					continue;
				}
				if (low > high)
				{
					continue;
				}
				double start = outward.Dot(first);
				double end = outward.Dot(second);
				best = Math.Max(best, Math.Max(start + low * (end - start), start + high * (end - start)));
			}
		}
		return best;
	}

	/// <summary>
	/// Bounds the dimension line's outline at the given offset. The extension lines are left out:
	/// they start on the geometry, so no row could take them clear of another dimension.
	/// </summary>
	private static Models.Rect BoxOf(DimensionGeometry dimension, Frame frame, double offset)
	{
		Models.Rect box = new Models.Rect(false);
		foreach (PlanarPoint point in PathOffsetter.Inflate(dimension, frame, offset))
		{
			box.Left = Math.Min(box.Left, point.X);
			box.Top = Math.Min(box.Top, point.Y);
			box.Right = Math.Max(box.Right, point.X);
			box.Bottom = Math.Max(box.Bottom, point.Y);
		}
		return box;
	}
}
}

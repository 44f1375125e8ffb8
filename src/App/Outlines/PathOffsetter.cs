/*
 * Builds two-dimensional outline polygons around a boundary segment running from Start to End.
 * ComputeFrame turns that segment into a unit tangent, its counterclockwise perpendicular and a
 * length, and most builders either take that frame or compute it again. Inflate validates a width,
 * gets a band extent from GetEndOffsets according to boundary.Mode, and then, according to
 * boundary.Policy, builds either a parallel four-corner band or the convex hull of the shifted
 * endpoints plus an axis-aligned box. The other builders make rectangles offset along the normal,
 * quads at each end along the tangent, and quads centred on a segment. ArgumentChecks and
 * VectorExtensions supply the finiteness checks and vector arithmetic, and every vector operation
 * returns a new PlanarPoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Outlines
{

/// <summary>
/// Holds no fields, so results depend only on the arguments. Each builder returns a newly created
/// list, so callers can compute a frame once and pass it to the overloads that accept one.
/// </summary>
internal static class PathOffsetter
{
	/// <summary>
	/// 从边界创建局部坐标系。
	/// </summary>
	public static Frame ComputeFrame(OffsetBoundary boundary)
	{
		PlanarPoint direction = VectorExtensions.Subtract(boundary.End, boundary.Start);
		double length = VectorExtensions.Length(direction);
		// Segments no longer than Tolerances.Epsilon are rejected here, so the division on the
		// next step never divides by zero. For example, Start (0, 0) and End (3, 4) give length 5,
		// tangent (0.6, 0.8) and perpendicular (-0.8, 0.6).
		if (length <= Tolerances.Epsilon)
		{
			throw new ArgumentException(Messages.Messages.DQ(), Messages.Messages.Dp());
		}
		PlanarPoint xAxis = VectorExtensions.Scale(direction, 1.0 / length);
		return new Frame(xAxis, VectorExtensions.Perpendicular(xAxis), length);
	}

	public static List<PlanarPoint> Inflate(OffsetBoundary boundary, double offset, double width = 0.1)
	{
		// Recomputes the frame on every call, so it throws for the same degenerate boundaries that
		// ComputeFrame rejects.
		return Inflate(boundary, ComputeFrame(boundary), offset, width);
	}

	public static List<PlanarPoint> Inflate(OffsetBoundary boundary, Frame frame, double offset, double width = 0.1)
	{
		// The width is checked before GetEndOffsets, so NaN, infinite, zero or negative widths
		// never become band extents. For example, width 0.1 gives (0, 0.1) in Manual mode and
		// (-0.05, 0.05) in Automatic mode.
		if (!ArgumentChecks.IsFinite(width) || width <= 0.0)
		{
			throw new ArgumentOutOfRangeException(Messages.Messages.dv(), Messages.Messages.dW());
		}
		(double Start, double End) range = GetEndOffsets(boundary, width);
		return Inflate(boundary, frame, offset, range.Start, range.End);
	}

	/// <summary>
	/// This overload does not validate start and end, and uses them as given. Any Policy value
	/// other than Disabled or Enabled throws.
	/// </summary>
	public static List<PlanarPoint> Inflate(OffsetBoundary boundary, Frame frame, double offset, double start, double end)
	{
		return boundary.Policy switch
		{
			RetryPolicy.Disabled => BuildParallelBand(boundary, frame, offset, start, end),
			RetryPolicy.Enabled => BuildHullBand(boundary, frame, offset, start, end),
			_ => throw new ArgumentOutOfRangeException(Messages.Messages.Dp(), boundary.Policy, null),
		};
	}

	public static List<PlanarPoint> InflateWithOptions(OffsetBoundary boundary, RectangleOptions options)
	{
		// side is ±1 and multiplies both offsets, so the rectangle flips to the side chosen by
		// options.Sync. For example, side -1, SpanLength 2, LengthRatio 0.5 and MinimumGap 0.3 give
		// start -1.0 and end -0.3.
		double side = SideOfLine(ComputeFrame(boundary), options.Sync);
		return BuildRectangle(boundary, side * boundary.SpanLength * options.LengthRatio, side * options.MinimumGap);
	}

	/// <summary>
	/// 沿局部坐标系 Y 轴按两个偏移量生成四边形。
	/// </summary>
	public static List<PlanarPoint> BuildRectangle(OffsetBoundary boundary, double start, double end)
	{
		return BuildRectangle(boundary, ComputeFrame(boundary), start, end);
	}

	/// <summary>
	/// 沿局部坐标系 Y 轴按两个偏移量生成四边形。
	/// </summary>
	public static List<PlanarPoint> BuildRectangle(OffsetBoundary boundary, Frame frame, double start, double end)
	{
		// The corners go Start, End, End, Start, so consecutive corners share edges. If start
		// equals end, the shape collapses onto a line. For example, Start (0, 0), End (2, 0),
		// normal (0, 1), start -1 and end -0.3 give (0, -1), (2, -1), (2, -0.3), (0, -0.3).
		PlanarPoint startOffset = VectorExtensions.Scale(frame.Normal, start);
		PlanarPoint endOffset = VectorExtensions.Scale(frame.Normal, end);
		List<PlanarPoint> corners =
		[
			VectorExtensions.Add(boundary.Start, startOffset),
			VectorExtensions.Add(boundary.End, startOffset),
			VectorExtensions.Add(boundary.End, endOffset),
			VectorExtensions.Add(boundary.Start, endOffset)
		];
		return corners;
	}

	/// <summary>
	/// 按方向与局部 Y 轴的点积符号返回 -1 或 1。
	/// </summary>
	public static double SideOfLine(Frame frame, ScanMode mode)
	{
		// Only a strictly negative dot product returns -1. A zero dot product, where the normal is
		// perpendicular to the mode's axis, returns 1, and so does a NaN.
		if (!(VectorExtensions.Dot(frame.Normal, DirectionOf(mode)) < 0.0))
		{
			return 1.0;
		}
		return -1.0;
	}

	/// <summary>
	/// 返回方向与局部 Y 轴的点积。
	/// </summary>
	public static double SignedDistance(Frame frame, FilterFlags flags)
	{
		// Each DirectionOf result is a unit axis vector, so this is the component of frame.Normal
		// along that axis.
		return VectorExtensions.Dot(frame.Normal, DirectionOf(flags));
	}

	/// <summary>
	/// 在边界两端沿局部 X 轴生成两个四边形。
	/// </summary>
	public static List<List<PlanarPoint>> BuildOffsetLines(OffsetBoundary boundary, double offset, double width = 0.05)
	{
		return BuildOffsetLines(boundary, ComputeFrame(boundary), offset, width);
	}

	/// <summary>
	/// 在边界两端沿局部 X 轴生成两个四边形。
	/// </summary>
	public static List<List<PlanarPoint>> BuildOffsetLines(OffsetBoundary boundary, Frame frame, double offset, double width = 0.05)
	{
		if (!ArgumentChecks.IsFinite(width) || width <= 0.0)
		{
			throw new ArgumentOutOfRangeException(Messages.Messages.dv(), Messages.Messages.dw());
		}
		// Both endpoints move along frame.Normal by offset. Because the normal has unit length,
		// both quads fail together when |offset| is at most Tolerances.Epsilon, so the result
		// holds zero or two quads.
		PlanarPoint startEnd = VectorExtensions.Add(boundary.Start, VectorExtensions.Scale(frame.Normal, offset));
		PlanarPoint endEnd = VectorExtensions.Add(boundary.End, VectorExtensions.Scale(frame.Normal, offset));
		List<List<PlanarPoint>> quads = new List<List<PlanarPoint>>(2);
		// For example, Start (0, 0), End (2, 0), offset 1 and width 0.05 give (0, 0), (0, 1),
		// (0.05, 1), (0.05, 0) here and (2, 0), (2, 1), (1.95, 1), (1.95, 0) below, so both quads
		// extend toward the segment's interior.
		if (TryBuildQuad(boundary.Start, startEnd, VectorExtensions.Scale(frame.Tangent, width), out List<PlanarPoint> first))
		{
			quads.Add(first);
		}
		// The width is negated so the second quad extends the opposite way along frame.Tangent from
		// the first.
		if (TryBuildQuad(boundary.End, endEnd, VectorExtensions.Scale(frame.Tangent, 0.0 - width), out List<PlanarPoint> second))
		{
			quads.Add(second);
		}
		return quads;
	}

	/// <summary>
	/// 按宽度生成以线段为中线的四边形。
	/// </summary>
	public static List<PlanarPoint> BuildSegmentQuad(PlanarPoint start, PlanarPoint end, double width)
	{
		// A degenerate segment throws ArgumentException here, while a bad width throws
		// ArgumentOutOfRangeException inside TryBuildSegmentQuad.
		if (!TryBuildSegmentQuad(start, end, width, out List<PlanarPoint> quad))
		{
			throw new ArgumentException(Messages.Messages.dX());
		}
		return quad;
	}

	/// <summary>
	/// 返回朝向参考方向一侧的局部 Y 轴。
	/// </summary>
	public static PlanarPoint ComputeNormal(Frame frame)
	{
		// The reference is picked from whichever component of frame.Tangent is larger in magnitude,
		// and a tie picks (0, 1). The returned vector never has a negative dot product with the
		// reference. For example, frame.Tangent = (-1, 0) gives reference (0, 1), so a normal of
		// (0, -1) is flipped to (0, 1).
		PlanarPoint reference = Math.Abs(frame.Tangent.X) >= Math.Abs(frame.Tangent.Y) ? new PlanarPoint(0.0, 1.0) : new PlanarPoint(-1.0, 0.0);
		if (!(VectorExtensions.Dot(frame.Normal, reference) >= 0.0))
		{
			return VectorExtensions.Scale(frame.Normal, -1.0);
		}
		return frame.Normal;
	}

	/// <summary>
	/// Both modes give the same normal. The switch only makes unknown Mode values throw.
	/// </summary>
	public static PlanarPoint ComputeNormal(OffsetBoundary boundary, Frame frame)
	{
		return boundary.Mode switch
		{
			SyncMode.Manual => ComputeNormal(frame),
			SyncMode.Automatic => ComputeNormal(frame),
			_ => throw new ArgumentOutOfRangeException(Messages.Messages.Dp(), boundary.Mode, null),
		};
	}

	/// <summary>
	/// 按方向偏移类型生成局部 Y 轴偏移范围。
	/// </summary>
	public static (double Start, double End) GetEndOffsets(OffsetBoundary boundary, double width)
	{
		// Manual places the band entirely on one side, from 0 to width. Automatic centres it on
		// the offset line. The width is not validated here.
		return boundary.Mode switch
		{
			SyncMode.Manual => new ValueTuple<double, double>(0.0, width),
			SyncMode.Automatic => new ValueTuple<double, double>(0.0 - width / 2.0, width / 2.0),
			_ => throw new ArgumentOutOfRangeException(Messages.Messages.Dp(), boundary.Mode, null),
		};
	}

	/// <summary>
	/// The base line moves along frame.Normal, which follows the segment's direction, but the band
	/// extends along the possibly flipped normal from ComputeNormal. For example, Start (2, 0), End
	/// (0, 0), offset 1 and Manual width 0.1 give (2, -1), (0, -1), (0, -0.9), (2, -0.9).
	/// </summary>
	private static List<PlanarPoint> BuildParallelBand(OffsetBoundary boundary, Frame frame, double offset, double start, double end)
	{
		PlanarPoint first = VectorExtensions.Add(boundary.Start, VectorExtensions.Scale(frame.Normal, offset));
		PlanarPoint second = VectorExtensions.Add(boundary.End, VectorExtensions.Scale(frame.Normal, offset));
		PlanarPoint normal = ComputeNormal(boundary, frame);
		PlanarPoint startOffset = VectorExtensions.Scale(normal, start);
		PlanarPoint endOffset = VectorExtensions.Scale(normal, end);
		List<PlanarPoint> corners =
		[
			VectorExtensions.Add(first, startOffset),
			VectorExtensions.Add(second, startOffset),
			VectorExtensions.Add(second, endOffset),
			VectorExtensions.Add(first, endOffset)
		];
		return corners;
	}

	/// <summary>
	/// The box is centred on the midpoint of the shifted endpoints, moved along the adjusted normal
	/// to the middle of start and end. Its sides lie along the world X and Y axes, not the frame
	/// axes, and the hull always encloses both shifted endpoints.
	/// </summary>
	private static List<PlanarPoint> BuildHullBand(OffsetBoundary boundary, Frame frame, double offset, double start, double end)
	{
		PlanarPoint first = VectorExtensions.Add(boundary.Start, VectorExtensions.Scale(frame.Normal, offset));
		PlanarPoint second = VectorExtensions.Add(boundary.End, VectorExtensions.Scale(frame.Normal, offset));
		PlanarPoint normal = ComputeNormal(boundary, frame);
		double middleOffset = (start + end) / 2.0;
		PlanarPoint center = VectorExtensions.Add(VectorExtensions.Scale(VectorExtensions.Add(first, second), 0.5), VectorExtensions.Scale(normal, middleOffset));
		double halfWidth = GetWidth(boundary, frame) / 2.0;
		// Math.Abs keeps the height positive when start is greater than end.
		double halfHeight = Math.Abs(end - start) / 2.0;
		PlanarPoint horizontal = VectorExtensions.Scale(new PlanarPoint(1.0, 0.0), halfWidth);
		PlanarPoint vertical = VectorExtensions.Scale(new PlanarPoint(0.0, 1.0), halfHeight);
		return ConvexHull(new ArrayEnumerable<PlanarPoint>(new PlanarPoint[6]
		{
			first,
			second,
			VectorExtensions.Subtract(VectorExtensions.Subtract(center, horizontal), vertical),
			VectorExtensions.Subtract(VectorExtensions.Add(center, horizontal), vertical),
			VectorExtensions.Add(VectorExtensions.Add(center, horizontal), vertical),
			VectorExtensions.Add(VectorExtensions.Subtract(center, horizontal), vertical)
		}));
	}

	private static double GetWidth(OffsetBoundary boundary, Frame frame)
	{
		// Falls back to frame.Length when Extension is NaN, infinite, zero, negative or no more than
		// 1e-09.
		if (!ArgumentChecks.IsFinite(boundary.Extension) || !(boundary.Extension > Tolerances.Epsilon))
		{
			return frame.Length;
		}
		return boundary.Extension;
	}

	/// <summary>
	/// Distinct depends on PlanarPoint's equality. A single point, or none, is returned without
	/// building chains.
	/// </summary>
	private static List<PlanarPoint> ConvexHull(IEnumerable<PlanarPoint> points)
	{
		List<PlanarPoint> sorted = points.Distinct().OrderBy(point => point.X).ThenBy(point => point.Y)
			.ToList();
		if (sorted.Count <= 1)
		{
			return sorted;
		}
		List<PlanarPoint> lower = new List<PlanarPoint>();
		foreach (PlanarPoint point in sorted)
		{
			// This is a monotone chain. A point is popped unless it makes a strict left turn above
			// 1e-09, so collinear and nearly collinear points are dropped. The result runs
			// counterclockwise in the (X, Y) plane, starting at the point with the smallest X.
			while (lower.Count >= 2 && Cross(VectorExtensions.Subtract(lower[^1], lower[^2]), VectorExtensions.Subtract(point, lower[^1])) <= Tolerances.Epsilon)
			{
				lower.RemoveAt(lower.Count - 1);
			}
			lower.Add(point);
		}
		List<PlanarPoint> upper = new List<PlanarPoint>();
		// The upper chain walks the sorted points in reverse with the same turn test, so it covers
		// the opposite side of the hull.
		for (int index = sorted.Count - 1; index >= 0; index--)
		{
			PlanarPoint point = sorted[index];
			while (upper.Count >= 2 && Cross(VectorExtensions.Subtract(upper[^1], upper[^2]), VectorExtensions.Subtract(point, upper[^1])) <= Tolerances.Epsilon)
			{
				upper.RemoveAt(upper.Count - 1);
			}
			upper.Add(point);
		}
		// The last point of each chain is the first point of the other, so removing them keeps the
		// joined loop from repeating either end. For two points A and B, the result is [A, B].
		lower.RemoveAt(lower.Count - 1);
		upper.RemoveAt(upper.Count - 1);
		lower.AddRange(upper);
		return lower;
	}

	/// <summary>
	/// Gives the z component of the planar cross product. A positive value means second turns
	/// counterclockwise from first.
	/// </summary>
	private static double Cross(PlanarPoint first, PlanarPoint second)
	{
		return first.X * second.Y - first.Y * second.X;
	}

	private static bool TryBuildQuad(PlanarPoint start, PlanarPoint end, PlanarPoint extent, out List<PlanarPoint> quad)
	{
		// A failed build returns an empty list rather than null, so callers should check the
		// result.
		if (VectorExtensions.Length(VectorExtensions.Subtract(end, start)) <= Tolerances.Epsilon)
		{
			quad = new List<PlanarPoint>();
			return false;
		}
		List<PlanarPoint> corners =
		[
			start,
			end,
			VectorExtensions.Add(end, extent),
			VectorExtensions.Add(start, extent)
		];
		quad = corners;
		return true;
	}

	/// <summary>
	/// A bad width throws instead of returning false. Only a degenerate segment gives false.
	/// </summary>
	private static bool TryBuildSegmentQuad(PlanarPoint start, PlanarPoint end, double width, out List<PlanarPoint> quad)
	{
		if (!ArgumentChecks.IsFinite(width) || width <= 0.0)
		{
			throw new ArgumentOutOfRangeException(Messages.Messages.dv(), Messages.Messages.dx());
		}
		PlanarPoint direction = VectorExtensions.Subtract(end, start);
		double length = VectorExtensions.Length(direction);
		if (length <= Tolerances.Epsilon)
		{
			quad = new List<PlanarPoint>();
			return false;
		}
		// The unit perpendicular is scaled to half the width. For example, start (0, 0), end (4,
		// 0) and width 1 give (0, 0.5), (4, 0.5), (4, -0.5), (0, -0.5).
		PlanarPoint halfWidth = VectorExtensions.Scale(VectorExtensions.Perpendicular(VectorExtensions.Scale(direction, 1.0 / length)), width / 2.0);
		List<PlanarPoint> corners =
		[
			VectorExtensions.Add(start, halfWidth),
			VectorExtensions.Add(end, halfWidth),
			VectorExtensions.Subtract(end, halfWidth),
			VectorExtensions.Subtract(start, halfWidth)
		];
		quad = corners;
		return true;
	}

	/// <summary>
	/// Each mode maps to a unit vector along a world axis. Any unlisted value throws.
	/// </summary>
	private static PlanarPoint DirectionOf(ScanMode mode)
	{
		return mode switch
		{
			ScanMode.Unspecified => new PlanarPoint(0.0, 1.0),
			ScanMode.Standard => new PlanarPoint(0.0, -1.0),
			ScanMode.Extended => new PlanarPoint(-1.0, 0.0),
			ScanMode.Legacy => new PlanarPoint(1.0, 0.0),
			_ => throw new ArgumentOutOfRangeException(Messages.Messages.BV(), mode, null),
		};
	}

	/// <summary>
	/// Only these four exact values are accepted, and any other value throws.
	/// </summary>
	private static PlanarPoint DirectionOf(FilterFlags flags)
	{
		return flags switch
		{
			FilterFlags.Primary => new PlanarPoint(0.0, 1.0),
			FilterFlags.Secondary => new PlanarPoint(0.0, -1.0),
			FilterFlags.Tertiary => new PlanarPoint(-1.0, 0.0),
			FilterFlags.Quaternary => new PlanarPoint(1.0, 0.0),
			_ => throw new ArgumentOutOfRangeException(Messages.Messages.dY(), flags, null),
		};
	}
}

/// <summary>
/// These are static helpers for checking arguments.
/// </summary>
internal static class ArgumentChecks
{
	public static void ThrowIfNull<T>(T value, string paramName) where T : class
	{
		if (value == null)
		{
			throw new ArgumentNullException(paramName);
		}
	}

	/// <summary>
	/// 判断数值是否为有效实数。
	/// </summary>
	public static bool IsFinite(double value)
	{
		// Returns false for NaN and for positive or negative infinity.
		if (!double.IsNaN(value))
		{
			return !double.IsInfinity(value);
		}
		return false;
	}

	/// <summary>
	/// 将数值限制到闭区间内。
	/// </summary>
	public static double Clamp(double value, double min, double max)
	{
		// Only an inverted range throws. A NaN value fails both comparisons and comes back
		// unchanged as NaN.
		if (min > max)
		{
			throw new ArgumentException(Messages.Messages.dy(), Messages.Messages.dZ());
		}
		if (!(value < min))
		{
			if (!(value > max))
			{
				return value;
			}
			return max;
		}
		return min;
	}
}

/// <summary>
/// Provides extension methods that compute PlanarPoint values component by component. None of them
/// normalizes its input.
/// </summary>
internal static class VectorExtensions
{
	/// <summary>
	/// 计算两个二维向量之和。
	/// </summary>
	public static PlanarPoint Add(this PlanarPoint left, PlanarPoint right)
	{
		return new PlanarPoint(left.X + right.X, left.Y + right.Y);
	}

	/// <summary>
	/// 计算两个二维向量之差。
	/// </summary>
	public static PlanarPoint Subtract(this PlanarPoint left, PlanarPoint right)
	{
		return new PlanarPoint(left.X - right.X, left.Y - right.Y);
	}

	/// <summary>
	/// 将二维向量按比例缩放。
	/// </summary>
	public static PlanarPoint Scale(this PlanarPoint vector, double factor)
	{
		return new PlanarPoint(vector.X * factor, vector.Y * factor);
	}

	/// <summary>
	/// 计算二维向量点积。
	/// </summary>
	public static double Dot(this PlanarPoint left, PlanarPoint right)
	{
		return left.X * right.X + left.Y * right.Y;
	}

	/// <summary>
	/// 计算二维向量叉积的竖直分量。
	/// </summary>
	public static double Cross(this PlanarPoint left, PlanarPoint right)
	{
		return left.X * right.Y - left.Y * right.X;
	}

	/// <summary>
	/// 计算二维向量长度。
	/// </summary>
	public static double Length(this PlanarPoint vector)
	{
		// Square root of the vector's dot product with itself.
		return Math.Sqrt(vector.Dot(vector));
	}

	/// <summary>
	/// 返回二维向量旋转 90 度后的垂直向量。
	/// </summary>
	public static PlanarPoint Perpendicular(this PlanarPoint vector)
	{
		// Rotates 90 degrees counterclockwise, so (1, 0) becomes (0, 1). ComputeFrame relies on
		// this to place the normal on the left of the direction from Start to End.
		return new PlanarPoint(0.0 - vector.Y, vector.X);
	}
}
}

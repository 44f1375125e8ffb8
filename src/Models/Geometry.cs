/*
 * Two-dimensional geometry values in two precisions: IntPoint and IntRect with long coordinates,
 * Point and Rect with doubles, and list types of points and of paths. Conversions from doubles to
 * IntPoint round halves away from zero, while Point compares within whatever FloatMath.IsZero
 * allows. Both rectangle types are edge-based with Top as the smaller y, and passing false to
 * their bool constructor gives an inverted box. The list types add only text output, built from
 * the Messages.Messages texts.
 */
using System;
using System.Collections.Generic;

namespace Models
{

/// <summary>
/// A mutable value type with public fields, so a copy in a variable or list changes apart from the
/// original.
/// </summary>
internal struct IntPoint
{
	public long X;
	public long Y;

	public IntPoint(IntPoint point)
	{
		X = point.X;
		Y = point.Y;
	}

	public IntPoint(IntPoint point, double scale)
	{
		// Rounding is half away from zero. For example, (3, -5) scaled by 0.5 gives (1.5, -2.5),
		// which becomes (2, -3).
		X = (long)Math.Round(point.X * scale, MidpointRounding.AwayFromZero);
		Y = (long)Math.Round(point.Y * scale, MidpointRounding.AwayFromZero);
	}

	public IntPoint(long x, long y)
	{
		X = x;
		Y = y;
	}

	/// <summary>
	/// Same rounding as above; a double beyond the long range gives an unspecified value in an
	/// unchecked context.
	/// </summary>
	public IntPoint(double x, double y)
	{
		X = (long)Math.Round(x, MidpointRounding.AwayFromZero);
		Y = (long)Math.Round(y, MidpointRounding.AwayFromZero);
	}

	public IntPoint(Point point)
	{
		// For example (2.5, -0.5) becomes (3, -1).
		X = (long)Math.Round(point.X, MidpointRounding.AwayFromZero);
		Y = (long)Math.Round(point.Y, MidpointRounding.AwayFromZero);
	}

	public IntPoint(Point point, double scale)
	{
		X = (long)Math.Round(point.X * scale, MidpointRounding.AwayFromZero);
		Y = (long)Math.Round(point.Y * scale, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// Exact comparison on both coordinates; != is written as its negation.
	/// </summary>
	public static bool operator ==(IntPoint left, IntPoint right)
	{
		if (left.X == right.X)
		{
			return left.Y == right.Y;
		}
		return false;
	}

	public static bool operator !=(IntPoint left, IntPoint right)
	{
		if (left.X == right.X)
		{
			return left.Y != right.Y;
		}
		return true;
	}

	/// <summary>
	/// Long arithmetic is unchecked unless the project enables checking, so an overflowing sum
	/// wraps instead of throwing.
	/// </summary>
	public static IntPoint operator +(IntPoint left, IntPoint right)
	{
		return new IntPoint(left.X + right.X, left.Y + right.Y);
	}

	public static IntPoint operator -(IntPoint left, IntPoint right)
	{
		return new IntPoint(left.X - right.X, left.Y - right.Y);
	}

	public override readonly string ToString()
	{
		return string.Format(Messages.Messages.dz(), X, Y);
	}

	public override readonly bool Equals(object obj)
	{
		if (obj is IntPoint other)
		{
			return this == other;
		}
		return false;
	}

	public override readonly int GetHashCode()
	{
		// Equal points have equal X and Y, so they get the same hash, as Equals requires.
		return Hasher.Combine<long, long>(X, Y);
	}
}

internal struct Point
{
	public double X;
	public double Y;

	public Point(Point point)
	{
		X = point.X;
		Y = point.Y;
	}

	public Point(IntPoint point)
	{
		// Longs above 2 to the 53rd lose precision when stored as doubles.
		X = point.X;
		Y = point.Y;
	}

	public Point(IntPoint point, double scale)
	{
		X = point.X * scale;
		Y = point.Y * scale;
	}

	public Point(Point point, double scale)
	{
		X = point.X * scale;
		Y = point.Y * scale;
	}

	public Point(long x, long y)
	{
		X = x;
		Y = y;
	}

	public Point(double x, double y)
	{
		X = x;
		Y = y;
	}

	public readonly string Format(int precision = 2)
	{
		// precision is passed twice to the template, and the string that results then formats X
		// and Y.
		return string.Format(string.Format(Messages.Messages.EA(), precision, precision), X, Y);
	}

	public static bool operator ==(Point left, Point right)
	{
		// Each axis difference goes to FloatMath.IsZero, so its tolerance decides equality; != is
		// the exact negation of ==.
		if (FloatMath.IsZero(left.X - right.X))
		{
			return FloatMath.IsZero(left.Y - right.Y);
		}
		return false;
	}

	public static bool operator !=(Point left, Point right)
	{
		if (FloatMath.IsZero(left.X - right.X))
		{
			return !FloatMath.IsZero(left.Y - right.Y);
		}
		return true;
	}

	public override readonly bool Equals(object obj)
	{
		if (obj is Point other)
		{
			return this == other;
		}
		return false;
	}

	public void Negate()
	{
		// Mutates in place. Called on a list element through the indexer, it changes only a
		// temporary copy.
		X = 0.0 - X;
		Y = 0.0 - Y;
	}

	public override readonly int GetHashCode()
	{
		return Hasher.Combine<double, double>(X, Y);
	}
}

internal struct IntRect
{
	public long Left;
	public long Top;
	public long Right;
	public long Bottom;

	public IntRect(long left, long top, long right, long bottom)
	{
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
	}

	public IntRect(bool isEmpty)
	{
		if (isEmpty)
		{
			Left = 0L;
			Top = 0L;
			Right = 0L;
			Bottom = 0L;
		}
		else
		{
			// The rectangle is inverted, with Left above Right and Top above Bottom. IsEmpty
			// reports true, and IsValid reports false while Left stays at long.MaxValue.
			Left = long.MaxValue;
			Top = long.MaxValue;
			Right = long.MinValue;
			Bottom = long.MinValue;
		}
	}

	public IntRect(IntRect rect)
	{
		Left = rect.Left;
		Top = rect.Top;
		Right = rect.Right;
		Bottom = rect.Bottom;
	}

	public long Width
	{
		readonly get
		{
			return Right - Left;
		}
		// Left stays fixed and Right moves. A negative value leaves the rectangle empty.
		set
		{
			Right = Left + value;
		}
	}

	/// <summary>
	/// Top stays fixed and Bottom moves, as Width moves Right.
	/// </summary>
	public long Height
	{
		readonly get
		{
			return Bottom - Top;
		}
		set
		{
			Bottom = Top + value;
		}
	}

	/// <summary>
	/// A zero or negative width or height counts as empty.
	/// </summary>
	public readonly bool IsEmpty()
	{
		if (Bottom > Top)
		{
			return !(Right > Left);
		}
		return true;
	}

	public readonly bool IsValid()
	{
		// Only Left is tested, so any box whose Left is below long.MaxValue counts as valid
		// whatever its other edges.
		return Left < long.MaxValue;
	}

	public readonly IntPoint Center()
	{
		// Integer division truncates toward zero, so (0,0,5,3) has center (2,1) and (-5,-3,0,0)
		// has (-2,-1). For the inverted box each sum is -1, giving (0,0). Sums of large same-sign
		// edges can overflow.
		return new IntPoint((Left + Right) / 2, (Top + Bottom) / 2);
	}

	/// <summary>
	/// The test is strict, so points on an edge are outside.
	/// </summary>
	public readonly bool Contains(IntPoint point)
	{
		if (point.X > Left && point.X < Right && point.Y > Top)
		{
			return point.Y < Bottom;
		}
		return false;
	}

	/// <summary>
	/// The test is inclusive, so a rectangle equal to this one is contained.
	/// </summary>
	public readonly bool Contains(IntRect rect)
	{
		if (rect.Left >= Left && rect.Right <= Right && rect.Top >= Top)
		{
			return !(rect.Bottom > Bottom);
		}
		return false;
	}

	/// <summary>
	/// For (0,0,5,5) and (5,0,10,5) the x test passes as 5 &lt;= 5 and the y ranges overlap, so the
	/// result is true.
	/// </summary>
	public readonly bool Intersects(IntRect rect)
	{
		// Edges that only touch count as intersecting here, unlike in Rect.Intersects.
		if (Math.Max(Left, rect.Left) <= Math.Min(Right, rect.Right))
		{
			return !(Math.Max(Top, rect.Top) > Math.Min(Bottom, rect.Bottom));
		}
		return false;
	}

	public readonly IntPath ToPolygon()
	{
		// The corners run (Left, Top), (Right, Top), (Right, Bottom), (Left, Bottom).
		return new IntPath(4)
		{
			new IntPoint(Left, Top),
			new IntPoint(Right, Top),
			new IntPoint(Right, Bottom),
			new IntPoint(Left, Bottom)
		};
	}
}

internal struct Rect
{
	public double Left;
	public double Top;
	public double Right;
	public double Bottom;

	public Rect(double left, double top, double right, double bottom)
	{
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
	}

	public Rect(Rect rect)
	{
		Left = rect.Left;
		Top = rect.Top;
		Right = rect.Right;
		Bottom = rect.Bottom;
	}

	public Rect(bool isEmpty)
	{
		if (isEmpty)
		{
			Left = 0.0;
			Top = 0.0;
			Right = 0.0;
			Bottom = 0.0;
		}
		else
		{
			// double.MinValue is the most negative finite double, so this rectangle is inverted on
			// both axes.
			Left = double.MaxValue;
			Top = double.MaxValue;
			Right = double.MinValue;
			Bottom = double.MinValue;
		}
	}

	public double Width
	{
		readonly get
		{
			return Right - Left;
		}
		set
		{
			Right = Left + value;
		}
	}

	public double Height
	{
		readonly get
		{
			return Bottom - Top;
		}
		set
		{
			Bottom = Top + value;
		}
	}

	/// <summary>
	/// A NaN edge fails every comparison, so such a rectangle counts as empty.
	/// </summary>
	public readonly bool IsEmpty()
	{
		if (Bottom > Top)
		{
			return Right <= Left;
		}
		return true;
	}

	public readonly Point Center()
	{
		// Halves stay exact here, so (0,0,5,3) has center (2.5, 1.5), unlike IntRect.Center.
		return new Point((Left + Right) / 2.0, (Top + Bottom) / 2.0);
	}

	public readonly bool Contains(Point point)
	{
		// Strict like IntRect.Contains(IntPoint), so a point on an edge or with a NaN coordinate
		// is outside.
		if (point.X > Left && point.X < Right && point.Y > Top)
		{
			return point.Y < Bottom;
		}
		return false;
	}

	public readonly bool Contains(Rect rect)
	{
		if (rect.Left >= Left && rect.Right <= Right && rect.Top >= Top)
		{
			return rect.Bottom <= Bottom;
		}
		return false;
	}

	/// <summary>
	/// For (0,0,5,5) and (5,0,10,5) the x test fails because 5 &lt; 5 is false, so the result is
	/// false.
	/// </summary>
	public readonly bool Intersects(Rect rect)
	{
		// The test is strict, so rectangles that only share an edge do not intersect.
		if (Math.Max(Left, rect.Left) < Math.Min(Right, rect.Right))
		{
			return Math.Max(Top, rect.Top) < Math.Min(Bottom, rect.Bottom);
		}
		return false;
	}

	public readonly Polygon ToPolygon()
	{
		// The corners come in the same order as IntRect.ToPolygon.
		return new Polygon(4)
		{
			new Point(Left, Top),
			new Point(Right, Top),
			new Point(Right, Bottom),
			new Point(Left, Bottom)
		};
	}
}

internal class IntPath : List<IntPoint>
{
	public IntPath()
	{
	}

	/// <summary>
	/// A call with no argument picks the parameterless constructor, since C# prefers the overload
	/// that needs no default filled in.
	/// </summary>
	public IntPath(int capacity = 0)
		: base(capacity)
	{
	}

	public IntPath(IEnumerable<IntPoint> points)
		: base(points)
	{
	}

	public override string ToString()
	{
		// Each point's ToString is joined with the text of Messages.Messages.Ea() between them.
		return string.Join(Messages.Messages.Ea(), this);
	}
}

internal class IntPaths : List<IntPath>
{
	public IntPaths()
	{
	}

	public IntPaths(int capacity = 0)
		: base(capacity)
	{
	}

	public IntPaths(IEnumerable<IntPath> paths)
		: base(paths)
	{
	}

	public override string ToString()
	{
		// One path per line, each formatted by IntPath.ToString.
		return string.Join(Environment.NewLine, this);
	}
}

internal class Polygon : List<Point>
{
	public Polygon()
	{
	}

	public Polygon(int capacity = 0)
		: base(capacity)
	{
	}

	public Polygon(IEnumerable<Point> points)
		: base(points)
	{
	}

	public string Format(int precision = 2)
	{
		// The precision goes to every Point.Format, and ConvertAll gathers the texts in list
		// order.
		return string.Join(Messages.Messages.Ea(), ConvertAll((Point point) => point.Format(precision)));
	}
}

internal class Polygons : List<Polygon>
{
	public Polygons()
	{
	}

	public Polygons(int capacity = 0)
		: base(capacity)
	{
	}

	public Polygons(IEnumerable<Polygon> polygons)
		: base(polygons)
	{
	}

	public string Format(int precision = 2)
	{
		// One polygon per line, each at the same precision.
		return string.Join(Environment.NewLine, ConvertAll((Polygon polygon) => polygon.Format(precision)));
	}
}
}

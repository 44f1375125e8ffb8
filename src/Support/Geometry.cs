using System;
using System.Collections.Generic;
using Core;
using Localization;
namespace Support
{
    /// <summary>
    /// Extensions class that operates with the <see cref="Point2d"/> type.
    /// </summary>
    internal static class Offsetting
    {
        /// <summary>
        /// Returns the sum of <paramref name="first"/> and <paramref name="second"/>.
        /// </summary>
        public static Point2d Add(this Point2d first, Point2d second)
        {
            return new Point2d(first.X + second.X, first.Y + second.Y);
        }
        /// <summary>
        /// Returns <paramref name="first"/> minus <paramref name="second"/>.
        /// </summary>
        public static Point2d Subtract(this Point2d first, Point2d second)
        {
            return new Point2d(first.X - second.X, first.Y - second.Y);
        }
        /// <summary>
        /// Returns <paramref name="point"/> scaled by <paramref name="factor"/>.
        /// </summary>
        public static Point2d Scale(this Point2d point, double factor)
        {
            return new Point2d(point.X * factor, point.Y * factor);
        }
        /// <summary>
        /// Finds the dot product of <paramref name="first"/> and <paramref name="second"/>.
        /// </summary>
        public static double Dot(this Point2d first, Point2d second)
        {
            return first.X * second.X + first.Y * second.Y;
        }
        /// <summary>
        /// Finds the determinant (2D cross product) of <paramref name="first"/> and <paramref name="second"/>.
        /// </summary>
        public static double Cross(this Point2d first, Point2d second)
        {
            return first.X * second.Y - first.Y * second.X;
        }
        /// <summary>
        /// Calculates Euclidean length.
        /// </summary>
        public static double Length(this Point2d point)
        {
            return Math.Sqrt(Dot(point, point));
        }
        /// <summary>
        /// Returns this vector rotated by 90 degrees.
        /// </summary>
        public static Point2d Perpendicular(this Point2d point)
        {
            // The rotation is counterclockwise and keeps the length: (x, y) becomes (-y, x), so
            // (1, 0) becomes (0, 1).
            return new Point2d(0.0 - point.Y, point.X);
        }
    }
    /// <summary>
    /// Defines a representation of an integer two-dimensional point.
    /// </summary>
    internal struct Geometry2
    {
        /// <inheritdoc cref="DoublePoint.X"/>
        public long X;
        /// <inheritdoc cref="DoublePoint.Y"/>
        public long Y;
        /// <summary>
        /// Initializes a new instance of the <see cref="Geometry2"/> structure.
        /// </summary>
        /// <param name="other">The <see cref="Geometry2"/> instance.</param>
        public Geometry2(Geometry2 other)
        {
            X = other.X;
            Y = other.Y;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Geometry2"/> structure.
        /// </summary>
        /// <param name="other">The <see cref="Geometry2"/> instance.</param>
        /// <param name="scale">What to scale <paramref name="other"/> with.</param>
        public Geometry2(Geometry2 other, double scale)
        {
            // Rounding is away from zero, so halves go to the larger magnitude. Example: (3, -5)
            // scaled by 0.5 gives 1.5 and -2.5, which become (2, -3). The default banker's
            // rounding would give (2, -2).
            X = (long)Math.Round(other.X * scale, MidpointRounding.AwayFromZero);
            Y = (long)Math.Round(other.Y * scale, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Geometry2"/> structure.
        /// </summary>
        /// <param name="x">The <see cref="X"/> coordinate.</param>
        /// <param name="y">The <see cref="Y"/> coordinate.</param>
        public Geometry2(long x, long y)
        {
            X = x;
            Y = y;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Geometry2"/> structure.
        /// </summary>
        /// <param name="x">The <see cref="X"/> coordinate.</param>
        /// <param name="y">The <see cref="Y"/> coordinate.</param>
        public Geometry2(double x, double y)
        {
            // Example: (1.5, -0.5) becomes (2, -1).
            X = (long)Math.Round(x, MidpointRounding.AwayFromZero);
            Y = (long)Math.Round(y, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Geometry2"/> structure.
        /// </summary>
        /// <param name="point">The <see cref="DoublePoint"/> instance.</param>
        public Geometry2(DoublePoint point)
        {
            X = (long)Math.Round(point.X, MidpointRounding.AwayFromZero);
            Y = (long)Math.Round(point.Y, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Geometry2"/> structure.
        /// </summary>
        /// <param name="point">The <see cref="DoublePoint"/> instance.</param>
        /// <param name="scale">What to scale <paramref name="point"/> with.</param>
        public Geometry2(DoublePoint point, double scale)
        {
            // Example: (0.25, 1.0) with scale 10 becomes (3, 10), since 2.5 rounds up.
            X = (long)Math.Round(point.X * scale, MidpointRounding.AwayFromZero);
            Y = (long)Math.Round(point.Y * scale, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Determines whether two specified <see cref="Geometry2"/> objects have the same value.
        /// </summary>
        public static bool operator ==(Geometry2 first, Geometry2 second)
        {
            // The comparison is exact, unlike DoublePoint, which compares within a tolerance.
            if (first.X == second.X)
            {
                return first.Y == second.Y;
            }
            return false;
        }
        /// <summary>
        /// Determines whether two specified <see cref="Geometry2"/> objects have different values.
        /// </summary>
        public static bool operator !=(Geometry2 first, Geometry2 second)
        {
            return !(first == second);
        }
        /// <summary>
        /// Calculates the sum of the specified <see cref="Geometry2"/> objects.
        /// </summary>
        public static Geometry2 operator +(Geometry2 first, Geometry2 second)
        {
            return new Geometry2(first.X + second.X, first.Y + second.Y);
        }
        /// <summary>
        /// Calculates the difference of the specified <see cref="Geometry2"/> objects.
        /// </summary>
        public static Geometry2 operator -(Geometry2 first, Geometry2 second)
        {
            return new Geometry2(first.X - second.X, first.Y - second.Y);
        }
        /// <inheritdoc/>
        public readonly override string ToString()
        {
            return string.Format(StringTable.GetString399(), X, Y);
        }
        /// <inheritdoc/>
        /// <param name="obj">The other object.</param>
        public readonly override bool Equals(object obj)
        {
            // Only a boxed Geometry2 can be equal. A DoublePoint with the same coordinates is not.
            if (obj is Geometry2 other)
            {
                return this == other;
            }
            return false;
        }
        /// <inheritdoc/>
        public readonly override int GetHashCode()
        {
            // The hash uses the exact coordinates, which matches the exact equality above.
            return HashHelper.Combine(X, Y);
        }
    }
    /// <summary>
    /// Defines a representation of a floating-point two-dimensional point.
    /// </summary>
    internal struct DoublePoint
    {
        /// <summary>
        /// The first point coordinate.
        /// </summary>
        public double X;
        /// <summary>
        /// The second point coordinate.
        /// </summary>
        public double Y;
        /// <summary>
        /// Initializes a new instance of the <see cref="DoublePoint"/> structure.
        /// </summary>
        /// <param name="other">The <see cref="DoublePoint"/> instance.</param>
        public DoublePoint(DoublePoint other)
        {
            X = other.X;
            Y = other.Y;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DoublePoint"/> structure.
        /// </summary>
        /// <param name="point">The equivalent <see cref="Geometry2"/> point.</param>
        public DoublePoint(Geometry2 point)
        {
            // Each long converts implicitly to double. Values beyond 2^53 in magnitude can lose
            // their last digits.
            X = point.X;
            Y = point.Y;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DoublePoint"/> structure.
        /// </summary>
        /// <param name="point">The <see cref="Geometry2"/> instance.</param>
        /// <param name="scale">What to scale <paramref name="point"/> with.</param>
        public DoublePoint(Geometry2 point, double scale)
        {
            // No rounding is applied; the products are kept as they are.
            X = point.X * scale;
            Y = point.Y * scale;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DoublePoint"/> structure.
        /// </summary>
        /// <param name="other">The <see cref="DoublePoint"/> instance.</param>
        /// <param name="scale">What to scale <paramref name="other"/> with.</param>
        public DoublePoint(DoublePoint other, double scale)
        {
            X = other.X * scale;
            Y = other.Y * scale;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DoublePoint"/> structure.
        /// </summary>
        /// <param name="x">The <see cref="X"/> coordinate.</param>
        /// <param name="y">The <see cref="Y"/> coordinate.</param>
        public DoublePoint(long x, long y)
        {
            X = x;
            Y = y;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DoublePoint"/> structure.
        /// </summary>
        /// <param name="x">The <see cref="X"/> coordinate.</param>
        /// <param name="y">The <see cref="Y"/> coordinate.</param>
        public DoublePoint(double x, double y)
        {
            X = x;
            Y = y;
        }
        /// <summary>
        /// Returns the string representation.
        /// </summary>
        public readonly string Format(int precision = 2)
        {
            // The precision is inserted twice into a template from the string table to build the
            // format for X and Y. That format is then applied to the coordinates.
            return string.Format(string.Format(StringTable.GetString400(), precision, precision), X, Y);
        }
        /// <summary>
        /// Determines whether two specified <see cref="DoublePoint"/> objects have the same value.
        /// </summary>
        public static bool operator ==(DoublePoint first, DoublePoint second)
        {
            // Equality is tolerance-based on each coordinate, so it is not transitive: a == b and
            // b == c do not imply a == c.
            if (Tolerance.IsZero(first.X - second.X))
            {
                return Tolerance.IsZero(first.Y - second.Y);
            }
            return false;
        }
        /// <summary>
        /// Determines whether two specified <see cref="DoublePoint"/> objects have different values.
        /// </summary>
        public static bool operator !=(DoublePoint first, DoublePoint second)
        {
            // This returns exactly the opposite of == for every input, but it repeats the
            // tolerance checks rather than calling ==.
            if (Tolerance.IsZero(first.X - second.X))
            {
                return !Tolerance.IsZero(first.Y - second.Y);
            }
            return true;
        }
        /// <summary>
        /// Returns whether this and <paramref name="obj"/> are the same.
        /// </summary>
        /// <param name="obj">The other object.</param>
        public readonly override bool Equals(object obj)
        {
            if (obj is DoublePoint other)
            {
                return this == other;
            }
            return false;
        }
        /// <summary>
        /// Inverts both point coordinates.
        /// </summary>
        public void Negate()
        {
            // This mutates in place. Called on a copy, such as an element read from a list, it
            // leaves the stored point unchanged. For zero coordinates, -X yields negative zero
            // while 0.0 - Y yields positive zero; both compare equal to zero.
            X = -X;
            Y = 0.0 - Y;
        }
        /// <inheritdoc/>
        public readonly override int GetHashCode()
        {
            return HashHelper.Combine(X, Y);
        }
    }
    /// <summary>
    /// Defines an axis-aligned bounding rectangle with integer coordinates.
    /// </summary>
    internal struct IntRect
    {
        /// <summary>
        /// The left boundary.
        /// </summary>
        public long Left;
        /// <summary>
        /// The top boundary.
        /// </summary>
        public long Top;
        /// <summary>
        /// The right boundary.
        /// </summary>
        public long Right;
        /// <summary>
        /// The bottom boundary.
        /// </summary>
        public long Bottom;
        /// <summary>
        /// Initializes a new instance of the <see cref="IntRect"/> structure.
        /// </summary>
        /// <param name="left">The <see cref="Left"/> value.</param>
        /// <param name="top">The <see cref="Top"/> value.</param>
        /// <param name="right">The <see cref="Right"/> value.</param>
        /// <param name="bottom">The <see cref="Bottom"/> value.</param>
        public IntRect(long left, long top, long right, long bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="IntRect"/> structure.
        /// </summary>
        /// <param name="zero">Whether all bounds start at zero; otherwise the box starts inverted (empty).</param>
        public IntRect(bool zero)
        {
            if (zero)
            {
                Left = 0L;
                Top = 0L;
                Right = 0L;
                Bottom = 0L;
            }
            else
            {
                // The inverted bounds let the first point added through min/max updates set every
                // side. HasBounds detects this state by testing Left.
                Left = long.MaxValue;
                Top = long.MaxValue;
                Right = long.MinValue;
                Bottom = long.MinValue;
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="IntRect"/> structure.
        /// </summary>
        /// <param name="other">The <see cref="IntRect"/> instance.</param>
        public IntRect(IntRect other)
        {
            Left = other.Left;
            Top = other.Top;
            Right = other.Right;
            Bottom = other.Bottom;
        }
        /// <summary>
        /// The difference between <see cref="Right"/> and <see cref="Left"/>.
        /// </summary>
        public long Width
        {
            readonly get
            {
                return Right - Left;
            }
            set
            {
                // Setting Width keeps Left and moves Right.
                Right = Left + value;
            }
        }
        /// <summary>
        /// The difference between <see cref="Bottom"/> and <see cref="Top"/>.
        /// </summary>
        public long Height
        {
            readonly get
            {
                return Bottom - Top;
            }
            set
            {
                // Setting Height keeps Top and moves Bottom.
                Bottom = Top + value;
            }
        }
        /// <summary>
        /// Checks whether this box has no area.
        /// </summary>
        public readonly bool IsEmpty()
        {
            // Top holds the smaller Y and Bottom the larger one. The box is empty when its width
            // or height is zero or negative, so the inverted box counts as empty.
            if (!(Bottom <= Top))
            {
                return !(Right > Left);
            }
            return true;
        }
        /// <summary>
        /// Checks whether <see cref="Left"/> has been set to a bound.
        /// </summary>
        public readonly bool HasBounds()
        {
            // Only Left is tested. A box created with IntRect(true) counts as bounded.
            return Left < long.MaxValue;
        }
        /// <summary>
        /// Returns the center of this box.
        /// </summary>
        public readonly Geometry2 Center()
        {
            // Integer division truncates toward zero. Example: Left 1 and Right 4 give X 2, and
            // Left -4 and Right -1 give X -2.
            return new Geometry2((Left + Right) / 2L, (Top + Bottom) / 2L);
        }
        /// <summary>
        /// Returns whether <paramref name="point"/> is strictly within this box.
        /// </summary>
        public readonly bool ContainsPoint(Geometry2 point)
        {
            // The bounds are strict, so points on an edge lie outside.
            if (point.X > Left && point.X < Right && point.Y > Top)
            {
                return point.Y < Bottom;
            }
            return false;
        }
        /// <summary>
        /// Returns whether <paramref name="other"/> is within this box.
        /// </summary>
        public readonly bool ContainsRect(IntRect other)
        {
            // The bounds are inclusive, so a box contains itself.
            if (other.Left >= Left && other.Right <= Right && other.Top >= Top)
            {
                return other.Bottom <= Bottom;
            }
            return false;
        }
        /// <summary>
        /// Returns whether this box intersects <paramref name="other"/>.
        /// </summary>
        public readonly bool Intersects(IntRect other)
        {
            // IntRect uses <=, so boxes that only touch along an edge or at a corner count as
            // intersecting.
            if (Math.Max(Left, other.Left) <= Math.Min(Right, other.Right))
            {
                return Math.Max(Top, other.Top) <= Math.Min(Bottom, other.Bottom);
            }
            return false;
        }
        /// <summary>
        /// Outputs the box as a collection of four points.
        /// </summary>
        public readonly Path2 ToPolygon()
        {
            // The corner order is Left-Top, Right-Top, Right-Bottom, Left-Bottom. With Top as the
            // smaller Y, this runs counterclockwise when Y points up.
            return new Path2(4)
            {
                new Geometry2(Left, Top),
                new Geometry2(Right, Top),
                new Geometry2(Right, Bottom),
                new Geometry2(Left, Bottom)
            };
        }
    }
    /// <summary>
    /// Defines an axis-aligned bounding rectangle with floating-point coordinates.
    /// </summary>
    internal struct DoubleRect
    {
        /// <summary>
        /// The left boundary.
        /// </summary>
        public double Left;
        /// <summary>
        /// The top boundary.
        /// </summary>
        public double Top;
        /// <summary>
        /// The right boundary.
        /// </summary>
        public double Right;
        /// <summary>
        /// The bottom boundary.
        /// </summary>
        public double Bottom;
        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleRect"/> structure.
        /// </summary>
        /// <param name="left">The <see cref="Left"/> value.</param>
        /// <param name="top">The <see cref="Top"/> value.</param>
        /// <param name="right">The <see cref="Right"/> value.</param>
        /// <param name="bottom">The <see cref="Bottom"/> value.</param>
        public DoubleRect(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleRect"/> structure.
        /// </summary>
        /// <param name="other">The <see cref="DoubleRect"/> instance.</param>
        public DoubleRect(DoubleRect other)
        {
            Left = other.Left;
            Top = other.Top;
            Right = other.Right;
            Bottom = other.Bottom;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleRect"/> structure.
        /// </summary>
        /// <param name="zero">Whether all bounds start at zero; otherwise the box starts inverted (empty).</param>
        public DoubleRect(bool zero)
        {
            if (zero)
            {
                Left = 0.0;
                Top = 0.0;
                Right = 0.0;
                Bottom = 0.0;
            }
            else
            {
                // double.MinValue is the most negative finite double, not the smallest positive
                // one, so Right and Bottom start below every real coordinate.
                Left = double.MaxValue;
                Top = double.MaxValue;
                Right = double.MinValue;
                Bottom = double.MinValue;
            }
        }
        /// <summary>
        /// The difference between <see cref="Right"/> and <see cref="Left"/>.
        /// </summary>
        public double Width
        {
            readonly get
            {
                return Right - Left;
            }
            set
            {
                // Setting Width keeps Left and moves Right.
                Right = Left + value;
            }
        }
        /// <summary>
        /// The difference between <see cref="Bottom"/> and <see cref="Top"/>.
        /// </summary>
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
        /// Checks whether this box has no area.
        /// </summary>
        public readonly bool IsEmpty()
        {
            // For the inverted box both differences are negative (and may reach negative
            // infinity), so it counts as empty.
            if (!(Bottom - Top <= 0.0))
            {
                return Right - Left <= 0.0;
            }
            return true;
        }
        /// <summary>
        /// Returns the center of this box.
        /// </summary>
        public readonly DoublePoint Center()
        {
            return new DoublePoint((Left + Right) / 2.0, (Top + Bottom) / 2.0);
        }
        /// <summary>
        /// Returns whether <paramref name="point"/> is strictly within this box.
        /// </summary>
        public readonly bool ContainsPoint(DoublePoint point)
        {
            if (point.X > Left && point.X < Right && point.Y > Top)
            {
                return point.Y < Bottom;
            }
            return false;
        }
        /// <summary>
        /// Returns whether <paramref name="other"/> is within this box.
        /// </summary>
        public readonly bool ContainsRect(DoubleRect other)
        {
            if (other.Left >= Left && other.Right <= Right && other.Top >= Top)
            {
                return other.Bottom <= Bottom;
            }
            return false;
        }
        /// <summary>
        /// Returns whether this box intersects <paramref name="other"/>.
        /// </summary>
        public readonly bool Intersects(DoubleRect other)
        {
            // DoubleRect uses <, so boxes that only touch along an edge or at a corner do not
            // count as intersecting.
            if (Math.Max(Left, other.Left) < Math.Min(Right, other.Right))
            {
                return Math.Max(Top, other.Top) < Math.Min(Bottom, other.Bottom);
            }
            return false;
        }
        /// <summary>
        /// Outputs the box as a collection of four points.
        /// </summary>
        public readonly DoublePath ToPolygon()
        {
            return new DoublePath(4)
            {
                new DoublePoint(Left, Top),
                new DoublePoint(Right, Top),
                new DoublePoint(Right, Bottom),
                new DoublePoint(Left, Bottom)
            };
        }
    }
    /// <summary>
    /// Encapsulates a collection of <see cref="Geometry2"/> points.
    /// </summary>
    internal class Path2 : List<Geometry2>
    {
        /// <summary>
        /// Base constructor.
        /// </summary>
        public Path2()
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="capacity">The initial capacity of the list.</param>
        public Path2(int capacity = 0)
            : base(capacity)
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="points">The collection to wrap.</param>
        public Path2(IEnumerable<Geometry2> points)
            : base(points)
        {
        }
        /// <inheritdoc/>
        public override string ToString()
        {
            // Each point is written with Geometry2.ToString, separated by the string table's
            // separator.
            return string.Join(StringTable.GetString401(), this);
        }
    }
    /// <summary>
    /// Encapsulates a collection of <see cref="Path2"/>s.
    /// </summary>
    internal class Paths : List<Path2>
    {
        /// <summary>
        /// Base constructor.
        /// </summary>
        public Paths()
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="capacity">The initial capacity of the list.</param>
        public Paths(int capacity = 0)
            : base(capacity)
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="paths">The collection to wrap.</param>
        public Paths(IEnumerable<Path2> paths)
            : base(paths)
        {
        }
        /// <inheritdoc/>
        public override string ToString()
        {
            // Each path goes on its own line.
            return string.Join(Environment.NewLine, this);
        }
    }
    /// <summary>
    /// Encapsulates a collection of <see cref="DoublePoint"/> points.
    /// </summary>
    internal class DoublePath : List<DoublePoint>
    {
        /// <summary>
        /// Base constructor.
        /// </summary>
        public DoublePath()
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="capacity">The initial capacity of the list.</param>
        public DoublePath(int capacity = 0)
            : base(capacity)
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="points">The collection to wrap.</param>
        public DoublePath(IEnumerable<DoublePoint> points)
            : base(points)
        {
        }
        /// <summary>
        /// Returns the string representation of the collection.
        /// </summary>
        public string ToFormattedString(int precision = 2)
        {
            // Every point is formatted with the same precision before joining.
            return string.Join(StringTable.GetString401(), ConvertAll((DoublePoint x) => x.Format(precision)));
        }
    }
    /// <summary>
    /// Encapsulates a collection of <see cref="DoublePath"/>s.
    /// </summary>
    internal class DoublePaths : List<DoublePath>
    {
        /// <summary>
        /// Base constructor.
        /// </summary>
        public DoublePaths()
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="capacity">The initial capacity of the list.</param>
        public DoublePaths(int capacity = 0)
            : base(capacity)
        {
        }
        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="paths">The collection to wrap.</param>
        public DoublePaths(IEnumerable<DoublePath> paths)
            : base(paths)
        {
        }
        /// <summary>
        /// Returns the string representation of the collection.
        /// </summary>
        public string ToFormattedString(int precision = 2)
        {
            // Each path goes on its own line, and all points share one precision.
            return string.Join(Environment.NewLine, ConvertAll((DoublePath x) => x.ToFormattedString(precision)));
        }
    }
}

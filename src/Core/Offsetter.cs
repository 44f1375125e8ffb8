using Localization;
using Support;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    /// <summary>
    /// Algorithms that build offset outlines (rectangles, rounded shapes and end caps) around dimension lines.
    /// </summary>
    internal static class Offsetter
    {
        /// <summary>
        /// Creates the unit tangent, unit normal and length of <paramref name="line"/>.
        /// </summary>
        /// <param name="line">The dimension line.</param>
        /// <exception cref="ArgumentException">The line has no length.</exception>
        public static EdgeFrame CreateEdgeFrame(DimensionLine line)
        {
            Point2d delta = Offsetting.Subtract(line.End, line.Start);
            double length = Offsetting.Length(delta);
            // Dividing by a length this small would give a huge or infinite tangent. The same
            // 1E-09 threshold is used below for caps, bands and hull turns.
            if (length <= App.Outlines.Tolerances.Epsilon)
            {
                throw new ArgumentException(StringTable.GetString328(), StringTable.GetString327());
            }
            // Example: delta (3, 4) has length 5, so the tangent is (0.6, 0.8) and the
            // counterclockwise normal is (-0.8, 0.6).
            Point2d tangent = Offsetting.Scale(delta, 1 / length);
            return new EdgeFrame(tangent, Offsetting.Perpendicular(tangent), length);
        }
        /// <summary>
        /// Builds the outline of <paramref name="line"/> at the given offset, using the given width.
        /// </summary>
        /// <param name="line">The dimension line.</param>
        /// <param name="offset">The distance of the outline from the line, along its normal.</param>
        /// <param name="width">The width of the outline. Must be finite and positive.</param>
        public static List<Point2d> OffsetByDistance(DimensionLine line, double offset, double width = 0.1)
        {
            return OffsetAlongEdge(line, CreateEdgeFrame(line), offset, width);
        }
        /// <summary>
        /// Builds the outline of <paramref name="line"/> at the given offset, using the given width and an already computed <see cref="EdgeFrame"/>.
        /// </summary>
        /// <param name="line">The dimension line.</param>
        /// <param name="frame">The <see cref="EdgeFrame"/> of <paramref name="line"/>.</param>
        /// <param name="offset">The distance of the outline from the line, along its normal.</param>
        /// <param name="width">The width of the outline. Must be finite and positive.</param>
        public static List<Point2d> OffsetAlongEdge(DimensionLine line, EdgeFrame frame, double offset, double width = 0.1)
        {
            // NaN fails every comparison, so it is tested separately from width <= 0. Bad widths
            // are rejected before any corner is built.
            if (!Guard.IsFinite(width) || width <= 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString391(), StringTable.GetString392());
            }
            // A hidden line gets the range 0 to width, on one side of the line. A shown line gets
            // a centered range: width 0.1 gives -0.05 to 0.05.
            var (from, to) = GetOffsetRange(line, width);
            return BuildOffsetCorners(line, frame, offset, from, to);
        }
        /// <summary>
        /// Builds the outline of <paramref name="line"/>: a rectangle for <see cref="Direction.Up"/> lines, otherwise a rounded convex shape.
        /// </summary>
        /// <param name="line">The dimension line.</param>
        /// <param name="frame">The <see cref="EdgeFrame"/> of <paramref name="line"/>.</param>
        /// <param name="offset">The distance of the outline from the line, along its normal.</param>
        /// <param name="from">The start of the outline across the line.</param>
        /// <param name="to">The end of the outline across the line.</param>
        public static List<Point2d> BuildOffsetCorners(DimensionLine line, EdgeFrame frame, double offset, double from, double to)
        {
            List<Point2d> outline;
            // Only Up and Down are handled. Any other orientation throws instead of returning an
            // empty outline.
            switch (line.Orientation)
            {
                case Direction.Up:
                    outline = BuildRectangleOutline(line, frame, offset, from, to);
                    break;
                case Direction.Down:
                    outline = BuildRoundedOutline(line, frame, offset, from, to);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringTable.GetString327(), line.Orientation, null);
            }
            return outline;
        }
        /// <summary>
        /// Builds a single-sided outline of <paramref name="line"/> as described by <paramref name="options"/>.
        /// </summary>
        /// <param name="line">The dimension line.</param>
        /// <param name="options">The side, length ratio and offset of the outline.</param>
        public static List<Point2d> OffsetWithParams(DimensionLine line, ArrangeOptions options)
        {
            // side is +1 or -1, so both distances flip together to the requested side. Example:
            // length 10, LengthRatio 0.2, Offset 1 on the negative side gives distances -2 to -1.
            double side = GetSideOfAxis(CreateEdgeFrame(line), options.Side);
            return BuildOffsetFromDistances(line, side * line.Length * options.LengthRatio, side * options.Offset);
        }
        /// <summary>
        /// Builds the quadrilateral between the two given distances from <paramref name="line"/>.
        /// </summary>
        public static List<Point2d> BuildOffsetFromDistances(DimensionLine line, double from, double to)
        {
            return BuildFlatEndOutline(line, CreateEdgeFrame(line), from, to);
        }
        /// <summary>
        /// Builds the quadrilateral between the two given distances from <paramref name="line"/>, along the normal of <paramref name="frame"/>.
        /// </summary>
        public static List<Point2d> BuildFlatEndOutline(DimensionLine line, EdgeFrame frame, double from, double to)
        {
            // Both distances are taken along the same unit normal, so the quad is |to - from|
            // thick. When from equals to, it collapses onto a segment.
            Point2d near = Offsetting.Scale(frame.Normal, from);
            Point2d far = Offsetting.Scale(frame.Normal, to);
            // The order start-near, end-near, end-far, start-far walks around the quad without
            // crossing itself.
            return new List<Point2d>(4)
            {
                Offsetting.Add(line.Start, near),
                Offsetting.Add(line.End, near),
                Offsetting.Add(line.End, far),
                Offsetting.Add(line.Start, far)
            };
        }
        /// <summary>
        /// Returns -1 if the normal of <paramref name="frame"/> points away from the direction of <paramref name="side"/>, otherwise 1.
        /// </summary>
        public static double GetSideOfAxis(EdgeFrame frame, Size side)
        {
            // A dot product of exactly zero, where the normal is perpendicular to the direction,
            // counts as the positive side.
            return (Offsetting.Dot(frame.Normal, GetSizeDirection(side)) < 0.0) ? (-1.0) : 1.0;
        }
        /// <summary>
        /// Returns the dot product of the normal of <paramref name="frame"/> and the direction of <paramref name="permissions"/>.
        /// </summary>
        public static double GetSignedDistance(EdgeFrame frame, Permissions permissions)
        {
            // Both vectors have unit length, so the result lies in [-1, 1] and is the cosine of
            // the angle between them.
            return Offsetting.Dot(frame.Normal, GetPermissionDirection(permissions));
        }
        /// <summary>
        /// Builds the end caps at both ends of <paramref name="line"/>.
        /// </summary>
        /// <param name="line">The dimension line.</param>
        /// <param name="offset">The distance of the caps from the line, along its normal.</param>
        /// <param name="width">The width of the caps. Must be finite and positive.</param>
        public static List<List<Point2d>> OffsetBothSides(DimensionLine line, double offset, double width = 0.05)
        {
            return BuildBothSideOutlines(line, CreateEdgeFrame(line), offset, width);
        }
        /// <summary>
        /// Builds the end caps at both ends of <paramref name="line"/>, using an already computed <see cref="EdgeFrame"/>. Caps of zero length are left out.
        /// </summary>
        /// <param name="line">The dimension line.</param>
        /// <param name="frame">The <see cref="EdgeFrame"/> of <paramref name="line"/>.</param>
        /// <param name="offset">The distance of the caps from the line, along its normal.</param>
        /// <param name="width">The width of the caps. Must be finite and positive.</param>
        public static List<List<Point2d>> BuildBothSideOutlines(DimensionLine line, EdgeFrame frame, double offset, double width = 0.05)
        {
            if (!Guard.IsFinite(width) || width <= 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString391(), StringTable.GetString393());
            }
            Point2d start = Offsetting.Add(line.Start, Offsetting.Scale(frame.Normal, offset));
            Point2d end = Offsetting.Add(line.End, Offsetting.Scale(frame.Normal, offset));
            // With a unit normal, each cap spans |offset| from its endpoint. Both caps are
            // therefore kept together or skipped together when |offset| is at most 1E-09.
            List<List<Point2d>> outlines = new List<List<Point2d>>(2);
            // The start cap extends forward along the tangent and the end cap extends backward, so
            // both caps stay within the span of the line rather than beyond its ends.
            if (TryBuildQuad(line.Start, start, Offsetting.Scale(frame.Tangent, width), out List<Point2d> startOutline))
            {
                outlines.Add(startOutline);
            }
            if (TryBuildQuad(line.End, end, Offsetting.Scale(frame.Tangent, -width), out List<Point2d> endOutline))
            {
                outlines.Add(endOutline);
            }
            return outlines;
        }
        /// <summary>
        /// Builds a band of the given width around the segment between <paramref name="first"/> and <paramref name="second"/>.
        /// </summary>
        /// <exception cref="ArgumentException">The points coincide.</exception>
        public static List<Point2d> OffsetSegmentPairOrThrow(Point2d first, Point2d second, double width)
        {
            // This turns a false result into an exception. An invalid width throws inside
            // TryBuildSegmentBand before the points are compared.
            if (!TryBuildSegmentBand(first, second, width, out List<Point2d> band))
            {
                throw new ArgumentException(StringTable.GetString394());
            }
            return band;
        }
        /// <summary>
        /// Returns the unit normal of <paramref name="frame"/>, flipped if needed so that it points up for mostly horizontal lines and left for mostly vertical lines.
        /// </summary>
        public static Point2d GetOrientedNormal(EdgeFrame frame)
        {
            // Ties where |X| == |Y| (a 45 degree line) count as horizontal, so the reference
            // points up, (0, 1).
            Point2d reference = ((Math.Abs(frame.Tangent.X) >= Math.Abs(frame.Tangent.Y)) ? new Point2d(0.0, 1.0) : new Point2d(-1.0, 0.0));
            // A dot product of exactly zero keeps the normal as it is. A NaN dot product fails the
            // >= test and flips it.
            if (!(Offsetting.Dot(frame.Normal, reference) >= 0))
            {
                return Offsetting.Scale(frame.Normal, -1);
            }
            return frame.Normal;
        }
        /// <summary>
        /// Returns the normal along which the outline of <paramref name="line"/> is placed.
        /// </summary>
        public static Point2d GetJoinNormal(DimensionLine line, EdgeFrame frame)
        {
            Point2d normal;
            switch (line.Placement)
            {
                case Visibility.Hidden:
                    normal = GetOrientedNormal(frame);
                    break;
                case Visibility.Shown:
                    normal = GetOrientedNormal(frame);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringTable.GetString327(), line.Placement, null);
            }
            return normal;
        }
        /// <summary>
        /// Returns the start and end of an outline of the given width across <paramref name="line"/>: on one side, or centered on the line.
        /// </summary>
        public static (double, double) GetOffsetRange(DimensionLine line, double width)
        {
            switch (line.Placement)
            {
                case Visibility.Hidden:
                    return (0.0, width);
                case Visibility.Shown:
                    return (-width / 2.0, width / 2.0);
                default:
                    throw new ArgumentOutOfRangeException(StringTable.GetString327(), line.Placement, null);
            }
        }
        /// <summary>
        /// Points are first moved by offset along the frame normal, then spread from..to along the
        /// oriented join normal, which may point the other way.
        /// </summary>
        private static List<Point2d> BuildRectangleOutline(DimensionLine line, EdgeFrame frame, double offset, double from, double to)
        {
            Point2d start = Offsetting.Add(line.Start, Offsetting.Scale(frame.Normal, offset));
            Point2d end = Offsetting.Add(line.End, Offsetting.Scale(frame.Normal, offset));
            Point2d normal = GetJoinNormal(line, frame);
            Point2d near = Offsetting.Scale(normal, from);
            Point2d far = Offsetting.Scale(normal, to);
            return new List<Point2d>(4)
            {
                Offsetting.Add(start, near),
                Offsetting.Add(end, near),
                Offsetting.Add(end, far),
                Offsetting.Add(start, far)
            };
        }
        /// <summary>
        /// The outline is the convex hull of the two offset endpoints and a box centered between
        /// them. The box's sides follow the drawing's X and Y axes, not the line's tangent and
        /// normal.
        /// </summary>
        private static List<Point2d> BuildRoundedOutline(DimensionLine line, EdgeFrame frame, double offset, double from, double to)
        {
            Point2d start = Offsetting.Add(line.Start, Offsetting.Scale(frame.Normal, offset));
            Point2d end = Offsetting.Add(line.End, Offsetting.Scale(frame.Normal, offset));
            Point2d normal = GetJoinNormal(line, frame);
            double middle = (from + to) / 2.0;
            // Example: start (0,0), end (4,0), normal (0,1), from 0 and to 1 give a middle of 0.5
            // and a center of (2, 0.5).
            Point2d center = Offsetting.Add(Offsetting.Scale(Offsetting.Add(start, end), 0.5), Offsetting.Scale(normal, middle));
            // Example: with no override, a length of 4, from 0 and to 1, the half width is 2 and
            // the half height is 0.5. For start (0,0), end (4,0) and normal (0,1), the box corners
            // are (0,0), (4,0), (4,1) and (0,1).
            double halfWidth = GetEffectiveLength(line, frame) / 2.0;
            // Math.Abs keeps the half height positive when to is less than from.
            double halfHeight = Math.Abs(to - from) / 2.0;
            Point2d horizontal = Offsetting.Scale(new Point2d(1.0, 0.0), halfWidth);
            Point2d vertical = Offsetting.Scale(new Point2d(0.0, 1.0), halfHeight);
            // Endpoints inside the box or on its edges are dropped by the hull, so the result can
            // have fewer than six points.
            return ConvexHull(new Point2d[6]
            {
                start,
                end,
                Offsetting.Subtract(Offsetting.Subtract(center, horizontal), vertical),
                Offsetting.Subtract(Offsetting.Add(center, horizontal), vertical),
                Offsetting.Add(Offsetting.Add(center, horizontal), vertical),
                Offsetting.Add(Offsetting.Subtract(center, horizontal), vertical)
            });
        }
        private static double GetEffectiveLength(DimensionLine line, EdgeFrame frame)
        {
            // An override that is NaN, infinite, negative, zero or not above 1E-09 falls back to
            // the measured line length.
            if (!Guard.IsFinite(line.OverrideLength) || !(line.OverrideLength > App.Outlines.Tolerances.Epsilon))
            {
                return frame.Length;
            }
            return line.OverrideLength;
        }
        /// <summary>
        /// Given a set of 2D vertices, returns its convex hull.
        /// </summary>
        /// <remarks>
        /// This uses the monotone chain algorithm.
        /// </remarks>
        private static List<Point2d> ConvexHull(IEnumerable<Point2d> points)
        {
            // Duplicates are removed first, and sorting by X and then Y is required: both monotone
            // chain passes assume the points arrive in that order.
            List<Point2d> sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            // With zero or one distinct point the set is its own hull. Without this early return a
            // single point would be removed from both chains below and the result would be empty.
            if (sorted.Count <= 1)
            {
                return sorted;
            }
            List<Point2d> lower = new List<Point2d>();
            foreach (Point2d point in sorted)
            {
                // A cross product at or below 1E-09 means a clockwise or nearly straight turn, so
                // the last point is popped. Near-collinear points are therefore dropped, and the
                // hull keeps only strict left turns in counterclockwise order.
                while (lower.Count >= 2 && CrossProduct(Offsetting.Subtract(lower[lower.Count - 1], lower[lower.Count - 2]), Offsetting.Subtract(point, lower[lower.Count - 1])) <= App.Outlines.Tolerances.Epsilon)
                {
                    lower.RemoveAt(lower.Count - 1);
                }
                lower.Add(point);
            }
            List<Point2d> upper = new List<Point2d>();
            for (int index = sorted.Count - 1; index >= 0; index--)
            {
                Point2d point = sorted[index];
                while (upper.Count >= 2 && CrossProduct(Offsetting.Subtract(upper[upper.Count - 1], upper[upper.Count - 2]), Offsetting.Subtract(point, upper[upper.Count - 1])) <= App.Outlines.Tolerances.Epsilon)
                {
                    upper.RemoveAt(upper.Count - 1);
                }
                upper.Add(point);
            }
            // The last point of each chain is the first point of the other, so both are dropped
            // before joining. The result is not closed: the first point is not repeated at the
            // end. For collinear input only the two extreme points remain.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }
        private static double CrossProduct(Point2d first, Point2d second)
        {
            return first.X * second.Y - first.Y * second.X;
        }
        private static bool TryBuildQuad(Point2d start, Point2d end, Point2d offset, out List<Point2d> outline)
        {
            // The out list is empty rather than null when the cap is skipped.
            if (Offsetting.Length(Offsetting.Subtract(end, start)) <= App.Outlines.Tolerances.Epsilon)
            {
                outline = new List<Point2d>();
                return false;
            }
            outline = new List<Point2d>(4) { start, end, Offsetting.Add(end, offset), Offsetting.Add(start, offset) };
            return true;
        }
        /// <summary>
        /// Builds a band of the given width centered on the segment between <paramref name="first"/> and <paramref name="second"/>.
        /// </summary>
        /// <param name="first">The first point.</param>
        /// <param name="second">The second point.</param>
        /// <param name="width">The width of the band. Must be finite and positive.</param>
        /// <param name="band">The four corners of the band, or an empty list if the points coincide.</param>
        private static bool TryBuildSegmentBand(Point2d first, Point2d second, double width, out List<Point2d> band)
        {
            // The width is checked before coincidence, so a bad width throws even when the points
            // coincide.
            if (!Guard.IsFinite(width) || width <= 0.0)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString391(), StringTable.GetString395());
            }
            Point2d delta = Offsetting.Subtract(second, first);
            double length = Offsetting.Length(delta);
            if (length <= App.Outlines.Tolerances.Epsilon)
            {
                band = new List<Point2d>();
                return false;
            }
            // Example: first (0,0), second (2,0) and width 1 give the offset (0, 0.5). The corners
            // are (0,0.5), (2,0.5), (2,-0.5) and (0,-0.5).
            Point2d offset = Offsetting.Scale(Offsetting.Perpendicular(Offsetting.Scale(delta, 1 / length)), width / 2.0);
            band = new List<Point2d>(4)
            {
                Offsetting.Add(first, offset),
                Offsetting.Add(second, offset),
                Offsetting.Subtract(second, offset),
                Offsetting.Subtract(first, offset)
            };
            return true;
        }
        private static Point2d GetSizeDirection(Size side)
        {
            Point2d direction;
            switch (side)
            {
                // The directions follow the same order as GetPermissionDirection: up, down, left,
                // right.
                case Size.Small:
                    direction = new Point2d(0.0, 1.0);
                    break;
                case Size.Medium:
                    direction = new Point2d(0.0, -1.0);
                    break;
                case Size.Large:
                    direction = new Point2d(-1.0, 0.0);
                    break;
                case Size.Huge:
                    direction = new Point2d(1.0, 0.0);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringTable.GetString132(), side, null);
            }
            return direction;
        }
        private static Point2d GetPermissionDirection(Permissions permissions)
        {
            Point2d direction;
            switch (permissions)
            {
                case Permissions.Read:
                    direction = new Point2d(0.0, 1.0);
                    break;
                case Permissions.Write:
                    direction = new Point2d(0.0, -1.0);
                    break;
                case Permissions.Execute:
                    direction = new Point2d(-1.0, 0.0);
                    break;
                case Permissions.Delete:
                    direction = new Point2d(1.0, 0.0);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringTable.GetString396(), permissions, null);
            }
            return direction;
        }
    }
}
namespace Core
{
    internal static class Guard
    {
        /// <summary>
        /// Performs a null validation of an argument.
        /// </summary>
        /// <typeparam name="TValue">The type of the member.</typeparam>
        /// <param name="value">The member</param>
        /// <param name="name">The name of the member</param>
        public static void ValidateNotNull<TValue>(TValue value, string name) where TValue : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
        /// <summary>
        /// Checks whether <paramref name="value"/> is neither infinity nor not-a-number.
        /// </summary>
        public static bool IsFinite(double value)
        {
            if (!double.IsNaN(value))
            {
                return !double.IsInfinity(value);
            }
            return false;
        }
        /// <summary>
        /// Clamps <paramref name="value"/> to [<paramref name="min"/>, <paramref name="max"/>].
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            // An inverted range throws instead of quietly returning min.
            if (min > max)
            {
                throw new ArgumentException(StringTable.GetString397(), StringTable.GetString398());
            }
            if (value < min)
            {
                return min;
            }
            // A NaN value fails both comparisons and is returned unchanged.
            if (!(value > max))
            {
                return value;
            }
            return max;
        }
    }
}

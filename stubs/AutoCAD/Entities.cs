// Stand-in for the AutoCAD .NET API: Autodesk.AutoCAD.DatabaseServices entities (real geometry and extents).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
	public abstract class Entity : DBObject
	{
		public string Linetype { get; set; } = "ByLayer";
		public ObjectId LayerId { get; set; }

		/// <summary>The axis-aligned box around the entity; throws when it has no valid extents.</summary>
		public Extents3d GeometricExtents
		{
			get
			{
				List<Point3d> points = ExtentPoints().ToList();
				if (points.Count == 0 || points.Any(p => !Finite(p)))
					throw new AcException("eInvalidExtents");
				var extents = new Extents3d(points[0], points[0]);
				foreach (Point3d p in points)
					extents.AddPoint(p);
				return extents;
			}
		}

		/// <summary>Points whose box is the entity's extents.</summary>
		internal abstract IEnumerable<Point3d> ExtentPoints();

		/// <summary>Takes the current layer and ByLayer (dimensions also take the current dimension style).</summary>
		public virtual void SetDatabaseDefaults(Database db)
		{
			// Only the layer comes from the database in this stub, and the linetype is always set
			// to ByLayer. AutoCAD's SetDatabaseDefaults takes the current linetype from the
			// database, along with colour, linetype scale, lineweight, plot style and visibility.
			LayerId = db.Clayer;
			Linetype = "ByLayer";
		}

		/// <summary>
		/// Empty in this stub, so nothing is recorded; in AutoCAD this call marks the entity's
		/// graphics as modified so that they are redrawn.
		/// </summary>
		public void RecordGraphicsModified(bool setModified) { }

		private static bool Finite(Point3d p) => !double.IsNaN(p.X + p.Y + p.Z) && !double.IsInfinity(p.X + p.Y + p.Z);

		/// <summary>Points bounding a counter-clockwise arc: its ends and the quadrant points it passes.</summary>
		internal static IEnumerable<Point3d> ArcPoints(double cx, double cy, double z, double radius, double startAngle, double sweep)
		{
			yield return new Point3d(cx + radius * Math.Cos(startAngle), cy + radius * Math.Sin(startAngle), z);
			yield return new Point3d(cx + radius * Math.Cos(startAngle + sweep), cy + radius * Math.Sin(startAngle + sweep), z);
			for (int k = -8; k <= 8; k++)
			{
				double a = k * Math.PI / 2;
				if (a > startAngle && a < startAngle + sweep)
					yield return new Point3d(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a), z);
			}
		}

		/// <summary>Points bounding the segment from a to b with the given bulge (tan of a quarter of the included angle, + counter-clockwise).</summary>
		internal static IEnumerable<Point3d> BulgePoints(Point2d a, Point2d b, double bulge, double z)
		{
			if (Math.Abs(bulge) < 1e-12)
				return new[] { new Point3d(a.X, a.Y, z), new Point3d(b.X, b.Y, z) };
			double dx = b.X - a.X, dy = b.Y - a.Y, chord = Math.Sqrt(dx * dx + dy * dy);
			double included = 4 * Math.Atan(bulge);
			double radius = chord / (2 * Math.Sin(Math.Abs(included) / 2));
			double sagittaToCenter = radius * Math.Cos(included / 2) * Math.Sign(bulge);
			double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
			double cx = mx - dy / chord * sagittaToCenter, cy = my + dx / chord * sagittaToCenter;
			double start = Math.Atan2((bulge > 0 ? a.Y : b.Y) - cy, (bulge > 0 ? a.X : b.X) - cx);
			return ArcPoints(cx, cy, z, Math.Abs(radius), start, Math.Abs(included));
		}

		internal static IEnumerable<Point3d> Box(Point3d origin, double rotation, double minU, double minV, double maxU, double maxV)
		{
			double c = Math.Cos(rotation), s = Math.Sin(rotation);
			foreach (var (u, v) in new[] { (minU, minV), (maxU, minV), (maxU, maxV), (minU, maxV) })
				yield return new Point3d(origin.X + u * c - v * s, origin.Y + u * s + v * c, origin.Z);
		}
	}

	public sealed class Line : Entity
	{
		public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
		public Point3d StartPoint { get; set; }
		public Point3d EndPoint { get; set; }
		internal override IEnumerable<Point3d> ExtentPoints() => new[] { StartPoint, EndPoint };
	}

	public sealed class Circle : Entity
	{
		public Point3d Center { get; set; }
		public double Radius { get; set; }
		internal override IEnumerable<Point3d> ExtentPoints() => Entity.ArcPoints(Center.X, Center.Y, Center.Z, Radius, 0, 2 * Math.PI);
	}

	/// <summary>An arc counter-clockwise from StartAngle to EndAngle (radians from +X).</summary>
	public sealed class Arc : Entity
	{
		public Point3d Center { get; set; }
		public double Radius { get; set; }
		public double StartAngle { get; set; }
		public double EndAngle { get; set; }
		public Point3d StartPoint => At(StartAngle);
		public Point3d EndPoint => At(EndAngle);

		private Point3d At(double angle) => new Point3d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);

		internal override IEnumerable<Point3d> ExtentPoints()
		{
			double sweep = EndAngle - StartAngle;
			while (sweep <= 0)
				sweep += 2 * Math.PI;
			return Entity.ArcPoints(Center.X, Center.Y, Center.Z, Radius, StartAngle, sweep);
		}
	}

	/// <summary>A lightweight polyline: 2D vertices with bulges at one elevation.</summary>
	public sealed class Polyline : Entity
	{
		private List<Point2d> vertices = new List<Point2d>();
		private List<double> bulges = new List<double>();

		public bool Closed { get; set; }
		public double Elevation { get; set; }
		public int NumberOfVertices => vertices.Count;

		public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
		{
			// This stub ignores startWidth and endWidth, so every segment has zero width; AutoCAD
			// stores them as the widths of that vertex's segment.
			vertices.Insert(index, pt);
			bulges.Insert(index, bulge);
		}

		public Point2d GetPoint2dAt(int index) => vertices[Index(index)];
		public Point3d GetPoint3dAt(int index) => new Point3d(vertices[Index(index)].X, vertices[Index(index)].Y, Elevation);
		public double GetBulgeAt(int index) => bulges[Index(index)];

		private int Index(int index) => index >= 0 && index < vertices.Count ? index : throw new AcException("eInvalidIndex");

		internal override IEnumerable<Point3d> ExtentPoints()
		{
			int segments = Closed ? vertices.Count : vertices.Count - 1;
			if (vertices.Count == 1)
				return new[] { GetPoint3dAt(0) };
			return Enumerable.Range(0, Math.Max(0, segments))
				.SelectMany(i => Entity.BulgePoints(vertices[i], vertices[(i + 1) % vertices.Count], bulges[i], Elevation));
		}
	}

	public sealed class Vertex2d : Entity
	{
		public Vertex2d() { }
		public Point3d Position { get; set; }
		public double Bulge { get; set; }
		internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
	}

	public sealed class PolylineVertex3d : Entity
	{
		public PolylineVertex3d() { }
		public Point3d Position { get; set; }
		internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
	}

	/// <summary>A polyline whose vertices are objects of their own; enumerates their ids.</summary>
	public abstract class VertexPolyline<TVertex> : Entity, IEnumerable where TVertex : Entity
	{
		private List<TVertex> vertices = new List<TVertex>();

		public bool Closed { get; set; }

		public ObjectId AppendVertex(TVertex vertex)
		{
			vertices.Add(vertex);
			return Database == null ? ObjectId.Null : Database.Register(vertex, 0);
		}

		internal IReadOnlyList<TVertex> Vertices => vertices;

		public IEnumerator GetEnumerator() => vertices.Select(v => v.ObjectId).ToList().GetEnumerator();
	}

	public sealed class Polyline2d : VertexPolyline<Vertex2d>
	{
		internal override IEnumerable<Point3d> ExtentPoints()
		{
			var v = Vertices;
			if (v.Count == 1)
				return new[] { v[0].Position };
			int segments = Closed ? v.Count : v.Count - 1;
			return Enumerable.Range(0, Math.Max(0, segments)).SelectMany(i => Entity.BulgePoints(
				new Point2d(v[i].Position.X, v[i].Position.Y), new Point2d(v[(i + 1) % v.Count].Position.X, v[(i + 1) % v.Count].Position.Y),
				v[i].Bulge, v[i].Position.Z));
		}
	}

	public sealed class Polyline3d : VertexPolyline<PolylineVertex3d>
	{
		internal override IEnumerable<Point3d> ExtentPoints() => Vertices.Select(v => v.Position);
	}

	[Flags]
	public enum HatchLoopTypes
	{
		Polyline = 2,
		NotClosed = 32,
		SelfIntersecting = 64,
	}

	public struct BulgeVertex
	{
		public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
		public Point2d Vertex { get; }
		public double Bulge { get; }
	}

	public sealed class BulgeVertexCollection : IEnumerable<BulgeVertex>
	{
		private readonly List<BulgeVertex> items = new List<BulgeVertex>();
		public int Count => items.Count;
		public BulgeVertex this[int index] => items[index];
		public void Add(BulgeVertex value) => items.Add(value);
		public IEnumerator<BulgeVertex> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>One hatch boundary: a polyline (vertices with bulges, closing segment implied) or a list of 2D edges.</summary>
	public sealed class HatchLoop
	{
		public HatchLoop(HatchLoopTypes loopType) { LoopType = loopType; }
		public HatchLoopTypes LoopType { get; }
		public bool IsPolyline => LoopType.HasFlag(HatchLoopTypes.Polyline);
		public BulgeVertexCollection Polyline { get; } = new BulgeVertexCollection();
		public Curve2dCollection Curves { get; } = new Curve2dCollection();
	}

	public sealed class Hatch : Entity
	{
		private List<HatchLoop> loops = new List<HatchLoop>();

		public int NumberOfLoops => loops.Count;
		public double Elevation { get; set; }
		public bool IsSolidFill { get; internal set; }
		public bool IsGradient { get; internal set; }
		/// <summary>The pattern name (SOLID makes a solid fill).</summary>
		public string PatternName { get; internal set; } = "ANSI31";

		public void AppendLoop(HatchLoop loop) => loops.Add(loop);
		public HatchLoop GetLoopAt(int loopIndex) => loopIndex >= 0 && loopIndex < loops.Count ? loops[loopIndex] : throw new AcException("eInvalidIndex");

		internal void SetPattern(string name, bool gradient)
		{
			PatternName = name;
			IsSolidFill = string.Equals(name, "SOLID", StringComparison.OrdinalIgnoreCase);
			IsGradient = gradient;
		}

		internal IReadOnlyList<HatchLoop> Loops => loops;

		internal override IEnumerable<Point3d> ExtentPoints()
		{
			foreach (HatchLoop loop in loops)
			{
				if (loop.IsPolyline)
				{
					for (int i = 0; i < loop.Polyline.Count; i++)
						foreach (Point3d p in Entity.BulgePoints(loop.Polyline[i].Vertex, loop.Polyline[(i + 1) % loop.Polyline.Count].Vertex, loop.Polyline[i].Bulge, Elevation))
							yield return p;
				}
				else
				{
					foreach (Curve2d curve in loop.Curves)
					{
						IEnumerable<Point2d> points = curve is CircularArc2d arc
							? Entity.ArcPoints(arc.Center.X, arc.Center.Y, 0, arc.Radius, Math.Min(arc.StartAngle, arc.EndAngle), Math.Abs(arc.EndAngle - arc.StartAngle)).Select(p => new Point2d(p.X, p.Y))
							: curve.GetSamplePoints(16);
						foreach (Point2d p in points)
							yield return new Point3d(p.X, p.Y, Elevation);
					}
				}
			}
		}
	}

	/// <summary>A four-corner entity (Solid, Trace, Face): corners 0..3 as stored.</summary>
	public abstract class Quad : Entity
	{
		private Point3d p0, p1, p2, p3;

		internal Point3d Corner(short index)
		{
			switch (index)
			{
				case 0: return p0;
				case 1: return p1;
				case 2: return p2;
				case 3: return p3;
				default: throw new AcException("eInvalidIndex");
			}
		}

		internal void SetCorner(short index, Point3d value)
		{
			switch (index)
			{
				case 0: p0 = value; break;
				case 1: p1 = value; break;
				case 2: p2 = value; break;
				case 3: p3 = value; break;
				default: throw new AcException("eInvalidIndex");
			}
		}

		internal override IEnumerable<Point3d> ExtentPoints() => new[] { p0, p1, p2, p3 };
	}

	public sealed class Solid : Quad
	{
		public Solid() { }
		public Point3d GetPointAt(short index) => Corner(index);
		public void SetPointAt(short index, Point3d value) => SetCorner(index, value);
	}

	public sealed class Trace : Quad
	{
		public Point3d GetPointAt(short index) => Corner(index);
		public void SetPointAt(short index, Point3d value) => SetCorner(index, value);
	}

	public sealed class Face : Quad
	{
		public Point3d GetVertexAt(short index) => Corner(index);
		public void SetVertexAt(short index, Point3d value) => SetCorner(index, value);
	}

	/// <summary>An entity known by its outline only (images, wipeouts, regions).</summary>
	public abstract class OutlinedEntity : Entity
	{
		private List<Point3d> outline = new List<Point3d>();
		internal List<Point3d> Outline { get => outline; set => outline = value; }
		internal override IEnumerable<Point3d> ExtentPoints() => outline;
	}

	public class RasterImage : OutlinedEntity { }
	public sealed class Wipeout : RasterImage { }
	public sealed class Region : OutlinedEntity { }

	/// <summary>Single-line text: a box from the insertion point, height x characters x width factor, rotated.</summary>
	public sealed class DBText : Entity
	{
		public Point3d Position { get; set; }
		public double Height { get; set; } = 0.2;
		public double Rotation { get; set; }
		public double WidthFactor { get; set; } = 1.0;
		public string TextString { get; set; } = "";
		/// <summary>
		/// This stub estimates the box from the character count alone; AutoCAD's extents follow the
		/// actual glyphs of the text style's font.
		/// </summary>
		internal override IEnumerable<Point3d> ExtentPoints() =>
			string.IsNullOrEmpty(TextString) ? Enumerable.Empty<Point3d>() : Entity.Box(Position, Rotation, 0, 0, TextString.Length * Height * WidthFactor, Height);
	}

	/// <summary>Paragraph text attached at its top-left corner; lines split at \P or new lines.</summary>
	public sealed class MText : Entity
	{
		public Point3d Location { get; set; }
		public double TextHeight { get; set; } = 0.2;
		public double Rotation { get; set; }
		public double Width { get; set; }
		public string Contents { get; set; } = "";

		internal override IEnumerable<Point3d> ExtentPoints()
		{
			if (string.IsNullOrEmpty(Contents))
				return Enumerable.Empty<Point3d>();
			// This stub's line breaks and the 5/3 line spacing below only estimate the box;
			// AutoCAD measures the formatted text with its fonts and inline codes.
			string[] lines = Contents.Replace("\\P", "\n").Split('\n');
			double width = Math.Max(Width, lines.Max(l => l.Length) * TextHeight);
			double height = TextHeight + (lines.Length - 1) * TextHeight * 5.0 / 3.0;
			return Entity.Box(Location, Rotation, 0, -height, width, 0);
		}
	}

	/// <summary>
	/// A dimension. Its dimension variables are those of its style unless overridden on the dimension.
	/// Geometry: extension lines from the measured points to the dimension line, the dimension line
	/// with arrows of size DIMASZ, and the measurement text (DIMTXT high) at the text position.
	/// </summary>
	public abstract class Dimension : Entity
	{
		private double? dimgap, dimasz, dimlfac, dimtxt, dimexe, dimexo;
		private bool? dimtih, dimtoh;
		private int? dimtad;
		private Point3d textPosition;

		public ObjectId DimensionStyle { get; set; }
		public string DimensionStyleName => Style?.Name ?? "Standard";
		public string DimensionText { get; set; } = "";
		public bool UsingDefaultTextPosition { get; set; } = true;

		public double Dimgap { get => dimgap ?? Style?.Dimgap ?? 0.09; set => dimgap = value; }
		public double Dimasz { get => dimasz ?? Style?.Dimasz ?? 0.18; set => dimasz = value; }
		public double Dimlfac { get => dimlfac ?? Style?.Dimlfac ?? 1.0; set => dimlfac = value; }
		public double Dimtxt { get => dimtxt ?? Style?.Dimtxt ?? 0.18; set => dimtxt = value; }
		public double Dimexe { get => dimexe ?? Style?.Dimexe ?? 0.18; set => dimexe = value; }
		public double Dimexo { get => dimexo ?? Style?.Dimexo ?? 0.0625; set => dimexo = value; }
		public bool Dimtih { get => dimtih ?? Style?.Dimtih ?? true; set => dimtih = value; }
		public bool Dimtoh { get => dimtoh ?? Style?.Dimtoh ?? true; set => dimtoh = value; }
		public int Dimtad { get => dimtad ?? Style?.Dimtad ?? 0; set => dimtad = value; }

		/// <summary>Where the text is: its default place (middle of the dimension line, above it when DIMTAD is on) or the one set.</summary>
		public Point3d TextPosition
		{
			get => UsingDefaultTextPosition ? DefaultTextPosition() : textPosition;
			set { textPosition = value; UsingDefaultTextPosition = false; }
		}

		/// <summary>The measured distance (times DIMLFAC).</summary>
		public double Measurement
		{
			get
			{
				var (a, b) = DimensionLine();
				return Math.Sqrt(Sq(b.X - a.X) + Sq(b.Y - a.Y)) * Dimlfac;
			}
		}

		public override void SetDatabaseDefaults(Database db)
		{
			base.SetDatabaseDefaults(db);
			DimensionStyle = db.Dimstyle;
		}

		/// <summary>The dimension's block is drawn from its data on demand, so there is nothing to rebuild.</summary>
		public void RecomputeDimensionBlock(bool forceUpdate) { }

		internal DimStyleTableRecord Style => DimensionStyle.Database?.Find(DimensionStyle) as DimStyleTableRecord;
		/// <summary>The dimension variables set on this dimension itself (name, value).</summary>
		internal IEnumerable<(string Name, object Value)> Overrides()
		{
			var all = new (string, object)[] { ("dimgap", dimgap), ("dimasz", dimasz), ("dimlfac", dimlfac), ("dimtxt", dimtxt), ("dimexe", dimexe), ("dimexo", dimexo), ("dimtih", dimtih), ("dimtoh", dimtoh), ("dimtad", dimtad) };
			return all.Where(o => o.Item2 != null);
		}

		internal abstract Point3d XLine1 { get; }
		internal abstract Point3d XLine2 { get; }

		/// <summary>Unit direction of the dimension line.</summary>
		internal abstract (double X, double Y) Direction { get; }

		internal abstract Point3d LinePoint { get; }

		/// <summary>The two ends of the dimension line: the measured points projected onto it.</summary>
		internal (Point3d Start, Point3d End) DimensionLine()
		{
			var d = Direction;
			Point3d p = LinePoint;
			Point3d Project(Point3d q)
			{
				double t = (q.X - p.X) * d.X + (q.Y - p.Y) * d.Y;
				return new Point3d(p.X + d.X * t, p.Y + d.Y * t, p.Z);
			}
			return (Project(XLine1), Project(XLine2));
		}

		internal string MeasurementText()
		{
			if (!string.IsNullOrEmpty(DimensionText) && DimensionText != "<>")
				return DimensionText;
			int decimals = Style?.Dimdec ?? 4;
			return Measurement.ToString("F" + decimals, CultureInfo.InvariantCulture);
		}

		private Point3d DefaultTextPosition()
		{
			var (a, b) = DimensionLine();
			var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, a.Z);
			if (Dimtad == 0)
				return mid;
			var d = Direction;
			double nx = -d.Y, ny = d.X;
			if (ny < 0 || (ny == 0 && nx < 0)) { nx = -nx; ny = -ny; }
			double offset = Dimgap + Dimtxt / 2;
			return new Point3d(mid.X + nx * offset, mid.Y + ny * offset, mid.Z);
		}

		internal override IEnumerable<Point3d> ExtentPoints()
		{
			var (a, b) = DimensionLine();
			var d = Direction;
			var points = new List<Point3d>();
			foreach (var (measured, onLine) in new[] { (XLine1, a), (XLine2, b) })
			{
				double ex = onLine.X - measured.X, ey = onLine.Y - measured.Y, length = Math.Sqrt(ex * ex + ey * ey);
				if (length > Dimexo)
				{
					points.Add(new Point3d(measured.X + ex / length * Dimexo, measured.Y + ey / length * Dimexo, onLine.Z));
					points.Add(new Point3d(onLine.X + ex / length * Dimexe, onLine.Y + ey / length * Dimexe, onLine.Z));
				}
				points.Add(onLine);
			}
			double half = Dimasz / 6;
			foreach (Point3d end in new[] { a, b })
			{
				points.Add(new Point3d(end.X - d.Y * half, end.Y + d.X * half, end.Z));
				points.Add(new Point3d(end.X + d.Y * half, end.Y - d.X * half, end.Z));
			}
			string text = MeasurementText();
			double w = text.Length * Dimtxt / 2 + Dimgap, h = Dimtxt / 2 + Dimgap;
			double rotation = Dimtih ? 0 : Math.Atan2(d.Y, d.X);
			Point3d t = TextPosition;
			points.AddRange(Entity.Box(t, rotation, -w, -h, w, h));
			return points;
		}

		private static double Sq(double v) => v * v;
	}

	/// <summary>A dimension parallel to its two measured points.</summary>
	public sealed class AlignedDimension : Dimension
	{
		public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
		{
			XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimensionText ?? ""; DimensionStyle = dimensionStyle;
		}
		public Point3d XLine1Point { get; set; }
		public Point3d XLine2Point { get; set; }
		public Point3d DimLinePoint { get; set; }

		internal override Point3d XLine1 => XLine1Point;
		internal override Point3d XLine2 => XLine2Point;
		internal override Point3d LinePoint => DimLinePoint;
		internal override (double X, double Y) Direction
		{
			get
			{
				double dx = XLine2Point.X - XLine1Point.X, dy = XLine2Point.Y - XLine1Point.Y, l = Math.Sqrt(dx * dx + dy * dy);
				return l < 1e-12 ? (1.0, 0.0) : (dx / l, dy / l);
			}
		}
	}

	/// <summary>A dimension measured along the direction Rotation (radians from +X).</summary>
	public sealed class RotatedDimension : Dimension
	{
		public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
		{
			Rotation = rotation; XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimensionLinePoint; DimensionText = dimensionText ?? ""; DimensionStyle = dimensionStyle;
		}
		public double Rotation { get; set; }
		public Point3d XLine1Point { get; set; }
		public Point3d XLine2Point { get; set; }
		public Point3d DimLinePoint { get; set; }

		internal override Point3d XLine1 => XLine1Point;
		internal override Point3d XLine2 => XLine2Point;
		internal override Point3d LinePoint => DimLinePoint;
		internal override (double X, double Y) Direction => (Math.Cos(Rotation), Math.Sin(Rotation));
	}

	/// <summary>An insert of a block definition: BlockTransform = T(Position) R(Rotation) S(scale) T(-Origin).</summary>
	public sealed class BlockReference : Entity
	{
		public BlockReference() { }

		public Point3d Position { get; set; }
		public double Rotation { get; set; }
		public ObjectId BlockTableRecord { get; set; }
		internal double ScaleX { get; set; } = 1;
		internal double ScaleY { get; set; } = 1;
		internal double ScaleZ { get; set; } = 1;

		public Matrix3d BlockTransform
		{
			get
			{
				Point3d origin = (Database?.Find(BlockTableRecord) as BlockTableRecord)?.Origin ?? Point3d.Origin;
				return Matrix3d.Displacement(Position.X, Position.Y, Position.Z)
					* Matrix3d.RotationZ(Rotation)
					* Matrix3d.Scaling(ScaleX, ScaleY, ScaleZ)
					* Matrix3d.Displacement(-origin.X, -origin.Y, -origin.Z);
			}
		}

		internal override IEnumerable<Point3d> ExtentPoints() => Points(BlockTransform, 0);

		private IEnumerable<Point3d> Points(Matrix3d transform, int depth)
		{
			if (depth > 32 || !(Database?.Find(BlockTableRecord) is BlockTableRecord definition))
				yield break;
			foreach (ObjectId id in definition)
			{
				if (!(Database.Find(id) is Entity child))
					continue;
				IEnumerable<Point3d> points = child is BlockReference nested
					? nested.Points(transform * nested.BlockTransform, depth + 1)
					: child.ExtentPoints().Select(p => p.TransformBy(transform));
				foreach (Point3d p in points)
					yield return p;
			}
		}
	}
}

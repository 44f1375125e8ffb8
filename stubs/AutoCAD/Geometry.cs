// Stand-in for the AutoCAD .NET API: Autodesk.AutoCAD.Geometry (points, matrices, 2D curves).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
	public struct Point3d
	{
		public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
		public double X { get; }
		public double Y { get; }
		public double Z { get; }
		public static Point3d Origin => new Point3d(0, 0, 0);

		public Point3d TransformBy(Matrix3d m) => m.Apply(this);
	}

	public struct Point2d
	{
		public Point2d(double x, double y) { X = x; Y = y; }
		public double X { get; }
		public double Y { get; }
	}

	/// <summary>A 4 x 4 transform acting on column vectors (p' = M p).</summary>
	public struct Matrix3d
	{
		private readonly double[] m; // row-major 16 entries; null means identity

		private Matrix3d(double[] entries) { m = entries; }

		public static Matrix3d Identity => new Matrix3d(null);

		public double this[int row, int column] => m == null ? (row == column ? 1.0 : 0.0) : m[row * 4 + column];

		/// <summary>leftSide x this.</summary>
		public Matrix3d PreMultiplyBy(Matrix3d leftSide) => Multiply(leftSide, this);

		public static Matrix3d operator *(Matrix3d a, Matrix3d b) => Multiply(a, b);

		internal static Matrix3d Displacement(double dx, double dy, double dz) =>
			new Matrix3d(new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 });

		/// <summary>Rotation about the Z axis through the origin.</summary>
		internal static Matrix3d RotationZ(double angle)
		{
			double c = Math.Cos(angle), s = Math.Sin(angle);
			return new Matrix3d(new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
		}

		internal static Matrix3d Scaling(double sx, double sy, double sz) =>
			new Matrix3d(new double[] { sx, 0, 0, 0, 0, sy, 0, 0, 0, 0, sz, 0, 0, 0, 0, 1 });

		private static Matrix3d Multiply(Matrix3d a, Matrix3d b)
		{
			var r = new double[16];
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
				{
					double sum = 0;
					for (int k = 0; k < 4; k++)
						sum += a[i, k] * b[k, j];
					r[i * 4 + j] = sum;
				}
			return new Matrix3d(r);
		}

		internal Point3d Apply(Point3d p)
		{
			if (m == null)
				return p;
			double w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
			if (w == 0)
				w = 1;
			return new Point3d(
				(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3]) / w,
				(m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7]) / w,
				(m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]) / w);
		}
	}

	public abstract class Curve2d
	{
		public abstract Point2d StartPoint { get; }
		public abstract Point2d EndPoint { get; }

		/// <summary>Points evenly spaced by parameter, both ends included.</summary>
		public Point2d[] GetSamplePoints(int numSample)
		{
			int n = Math.Max(2, numSample);
			var points = new Point2d[n];
			for (int i = 0; i < n; i++)
				points[i] = Evaluate(i / (double)(n - 1));
			return points;
		}

		/// <summary>The point at normalised parameter t in [0, 1].</summary>
		internal abstract Point2d Evaluate(double t);
	}

	public class LineSegment2d : Curve2d
	{
		private readonly Point2d start, end;
		public LineSegment2d(Point2d startPoint, Point2d endPoint) { start = startPoint; end = endPoint; }
		public override Point2d StartPoint => start;
		public override Point2d EndPoint => end;
		internal override Point2d Evaluate(double t) => new Point2d(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t);
	}

	/// <summary>A circular arc from StartAngle to EndAngle (radians, counter-clockwise from +X unless clockwise).</summary>
	public class CircularArc2d : Curve2d
	{
		/// <summary>
		/// The angles here are measured from +X. AutoCAD's own constructor also takes a reference
		/// vector, and its angles are measured from that vector.
		/// </summary>
		public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, bool isClockWise)
		{
			Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; IsClockWise = isClockWise;
		}
		public Point2d Center { get; }
		public double Radius { get; }
		public double StartAngle { get; }
		public double EndAngle { get; }
		public bool IsClockWise { get; }
		public override Point2d StartPoint => Evaluate(0);
		public override Point2d EndPoint => Evaluate(1);

		internal override Point2d Evaluate(double t)
		{
			double sweep = EndAngle - StartAngle;
			if (IsClockWise)
			{
				while (sweep >= 0) sweep -= 2 * Math.PI;
			}
			else
			{
				while (sweep <= 0) sweep += 2 * Math.PI;
			}
			double a = StartAngle + sweep * t;
			return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
		}
	}

	public class Curve2dCollection : IEnumerable<Curve2d>
	{
		private readonly List<Curve2d> items = new List<Curve2d>();
		public void Add(Curve2d curve) => items.Add(curve);
		public IEnumerator<Curve2d> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

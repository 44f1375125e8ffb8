namespace App.Outlines;

/// <summary>
/// Outlines the arranging keeps clear of: a band of the given thickness centred on a line or an
/// open polyline, and a closed shape grown outward by the given thickness.
/// </summary>
internal static class OutlineBuilder
{
	public static List<PlanarPoint> DefaultThicknessLine(PlanarPoint start, PlanarPoint end, double thickness)
	{
		return PathOffsetter.BuildSegmentQuad(start, end, thickness);
	}

	/// <summary>
	/// Repeated points are dropped first. A closed shape with no area comes back as it is.
	/// </summary>
	public static List<PlanarPoint> Expand(IReadOnlyList<PlanarPoint> vertices, bool closed, double thickness)
	{
		List<PlanarPoint> points = new List<PlanarPoint>(vertices.Count);
		foreach (PlanarPoint vertex in vertices)
		{
			if (points.Count == 0 || vertex.Subtract(points[^1]).Length() > Tolerances.Epsilon)
			{
				points.Add(vertex);
			}
		}
		if (closed && points.Count > 1 && points[0].Subtract(points[^1]).Length() <= Tolerances.Epsilon)
		{
			points.RemoveAt(points.Count - 1);
		}
		if (points.Count < 2)
		{
			return points;
		}
		if (closed)
		{
			double area = 0.0;
			for (int index = 0; index < points.Count; index++)
			{
				area += points[index].Cross(points[(index + 1) % points.Count]);
			}
			// The left normal points outward when the shape runs clockwise (negative area).
			return Math.Abs(area) <= Tolerances.Epsilon ? points : Offset(points, true, area < 0.0 ? thickness : -thickness);
		}
		List<PlanarPoint> band = Offset(points, false, thickness / 2.0);
		List<PlanarPoint> back = Offset(points, false, -thickness / 2.0);
		back.Reverse();
		band.AddRange(back);
		return band;
	}

	/// <summary>
	/// A closed polyline grows by closedThickness, an open one becomes a band defaultThickness wide.
	/// </summary>
	public static IEnumerable<List<PlanarPoint>> ExpandPolyline(List<PlanarPoint> vertices, bool closed, double defaultThickness, double closedThickness)
	{
		yield return Expand(vertices, closed, closed ? closedThickness : defaultThickness);
	}

	/// <summary>
	/// Moves each point distance along the left normals of its edges. Where two edges meet, their
	/// offset lines' crossing is used while it lies within twice the distance; a sharper corner
	/// gets both edges' moved ends instead. An open end follows its one edge.
	/// </summary>
	private static List<PlanarPoint> Offset(List<PlanarPoint> points, bool closed, double distance)
	{
		int count = points.Count;
		List<PlanarPoint> moved = new List<PlanarPoint>(count);
		for (int index = 0; index < count; index++)
		{
			PlanarPoint point = points[index];
			bool hasBefore = closed || index > 0;
			bool hasAfter = closed || index < count - 1;
			PlanarPoint before = hasBefore ? Normal(points[(index + count - 1) % count], point) : default;
			PlanarPoint after = hasAfter ? Normal(point, points[(index + 1) % count]) : default;
			if (!hasBefore || !hasAfter)
			{
				moved.Add(point.Add((hasBefore ? before : after).Scale(distance)));
				continue;
			}
			double cosine = before.Dot(after);
			if (1.0 + cosine >= 0.5)
			{
				moved.Add(point.Add(before.Add(after).Scale(distance / (1.0 + cosine))));
			}
			else
			{
				moved.Add(point.Add(before.Scale(distance)));
				moved.Add(point.Add(after.Scale(distance)));
			}
		}
		return moved;
	}

	private static PlanarPoint Normal(PlanarPoint from, PlanarPoint to)
	{
		PlanarPoint direction = to.Subtract(from);
		return direction.Scale(1.0 / direction.Length()).Perpendicular();
	}
}

using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace App.Outlines;

/// <summary>
/// The dimension line as PathOffsetter reads it; SpanLength is the distance from Start to End.
/// </summary>
internal interface OffsetBoundary
{
	PlanarPoint Start { get; }

	PlanarPoint End { get; }

	RetryPolicy Policy { get; }

	double SpanLength { get; }

	SyncMode Mode { get; }

	double Extension { get; }
}

/// <summary>
/// A dimension line from Start to End; CrossOffset is the signed distance of the dimension line
/// along the left normal of Start to End, Length the thickness used for its band.
/// </summary>
internal sealed record DimensionGeometry(
	string Handle,
	PlanarPoint Start,
	PlanarPoint End,
	double CrossOffset,
	double Length,
	RetryPolicy Policy,
	SyncMode Mode,
	double Extension) : OffsetBoundary
{
	double OffsetBoundary.SpanLength => End.Subtract(Start).Length();
}

internal sealed record DimensionOutline(string Handle, string ObjectIdText, DimensionGeometry Geometry);

internal sealed record OutlineEntry(ObjectId ObjectId, DimensionOutline Record);

/// <summary>
/// An object left out of a scan: its handle, its type name and why.
/// </summary>
internal readonly record struct SkipRecord(string ObjectIdText, string Reason, string Detail);

internal sealed class ArrayEnumerable<T> : IEnumerable<T>
{
	private readonly T[] items;

	public ArrayEnumerable(T[] items)
	{
		this.items = items;
	}

	public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

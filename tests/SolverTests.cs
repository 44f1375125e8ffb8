using App.Outlines;
using Xunit;
using PlanarPoint = Core.Point2d;

namespace Tests;

// The rules of ArrangementSolver, on the rectangle (0,0)-(100,50).
public class SolverTests
{
	private static readonly List<List<PlanarPoint>> Rectangle =
		[[new PlanarPoint(0, 0), new PlanarPoint(100, 0), new PlanarPoint(100, 50), new PlanarPoint(0, 50)]];

	private static ArrangedDimensionCalculator Calculator(double baseSpacing = 10) =>
		new() { BaseSpacing = baseSpacing, PointSpacing = 10 };

	private static DimensionGeometry Dimension(string handle, double x0, double y0, double x1, double y1, double offset, RetryPolicy policy = RetryPolicy.Disabled) =>
		new(handle, new PlanarPoint(x0, y0), new PlanarPoint(x1, y1), offset, 0.1, policy, SyncMode.Manual, 0.0);

	private static Dictionary<string, double> Solve(List<DimensionGeometry> dimensions, CancellationToken token = default) =>
		ArrangementSolver.Solve(dimensions, Rectangle, Calculator(), token).Weights;

	// Spans below the rectangle (x pairs, offset -3): overlapping spans stack one BaseSpacing
	// apart, touching spans share a row; a rerun from the result moves nothing.
	[Theory]
	[InlineData(new[] { 0.0, 100, 0, 40 }, new[] { -20.0, -10 })]
	[InlineData(new[] { 0.0, 40, 40, 100, 0, 100 }, new[] { -10.0, -10, -20 })]
	public void StacksOverlappingSpansAndRerunIsIdempotent(double[] spans, double[] expected)
	{
		List<DimensionGeometry> dimensions = Enumerable.Range(0, expected.Length)
			.Select(i => Dimension("D" + (i + 1), spans[2 * i], 0, spans[2 * i + 1], 0, -3)).ToList();
		Dictionary<string, double> first = Solve(dimensions);
		Assert.Equal(expected, dimensions.Select(d => Math.Round(first[d.Handle], 9)));

		// The rerun starts 1e-12 off the result: an unmoved dimension gets its old offset back exactly.
		List<DimensionGeometry> placed = dimensions.Select(d => d with { CrossOffset = first[d.Handle] + 1e-12 }).ToList();
		Assert.Equal(placed.ToDictionary(d => d.Handle, d => d.CrossOffset), Solve(placed));
	}

	// A positive offset stays on the left of Start->End: above the top edge, below the reversed bottom edge.
	[Theory]
	[InlineData(0, 50, 100, 50)]
	[InlineData(100, 0, 0, 0)]
	public void KeepsTheSideOfAPositiveOffset(double x0, double y0, double x1, double y1)
	{
		Assert.Equal(10, Solve([Dimension("D", x0, y0, x1, y1, 3)])["D"], 9);
	}

	// Other directions compare dimension-line outlines alone: a row that shares an end point with a
	// slanted dimension (horizontal text, so its outline reaches back over that point) is still placed.
	[Fact]
	public void PlacesARowThatSharesAnEndPointWithASlantedDimension()
	{
		Dictionary<string, double> offsets = Solve([Dimension("T", 0, 50, 100, 50, 1), Dimension("S", 100, 50, 160, 0, 5, RetryPolicy.Enabled)]);
		Assert.Equal(10, offsets["T"], 9);
		Assert.True(offsets.ContainsKey("S"));
	}

	[Fact]
	public void ThrowsWhenCancelled()
	{
		Assert.Throws<OperationCanceledException>(() => Solve([Dimension("D", 0, 0, 100, 0, -3)], new CancellationToken(true)));
	}

	[Theory]
	[InlineData(0.0)]
	[InlineData(-10.0)]
	public void RejectsANonPositiveBaseSpacing(double baseSpacing)
	{
		Assert.Throws<ArgumentOutOfRangeException>(() =>
			ArrangementSolver.Solve([Dimension("D", 0, 0, 100, 0, -3)], Rectangle, Calculator(baseSpacing), CancellationToken.None));
	}
}

using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

public class PartDimensionTests
{
	private const string MidLine = "LINE handle=25 layer=0 start=40,0,0 end=40,50,0\n";

	// The created dimensions of the saved drawing: rotation, the X of both extension points and the dimension line point.
	private static (string Rotation, double X1, double X2, double LineX, double LineY)[] Created(string path) =>
		File.ReadAllLines(path)
			.Select(line => Regex.Match(line, @"^ROTDIM .*rotation=(\S+) xline1=([^,]+),\S+ xline2=([^,]+),\S+ dimline=([^,]+),([^,]+),"))
			.Where(match => match.Success)
			.Select(match => (match.Groups[1].Value, Number(match, 2), Number(match, 3), Number(match, 4), Number(match, 5)))
			.ToArray();

	private static double Number(Match match, int group) => double.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);

	[Fact]
	public void FanOnBothSidesOfARectangleCreatesOneArrangedDimensionPerAxis()
	{
		string path = CommandRun.Drawing(CommandRun.Rectangle);

		string output = CommandRun.Run(path, "PARTDIMENSION", "all\nFan\nBoth\nContinue\n");

		Assert.Contains("created 2, changed 2, skipped 0, needing attention 0.", output);
		var created = Created(path);
		Assert.Equal(2, created.Length);
		// Horizontal over the bottom edge below it, vertical over the left edge left of it, both moved from the
		// initial gap (4 with DIMSCALE 1) to the first arranged row.
		Assert.Equal(("0", 0.0, 100.0), (created[0].Rotation, created[0].X1, created[0].X2));
		Assert.InRange(created[0].LineY, -3.9, -0.01);
		Assert.Equal(("1.5707963267948966", 0.0, 0.0), (created[1].Rotation, created[1].X1, created[1].X2));
		Assert.Equal(created[0].LineY, created[1].LineX, 6);
	}

	// Spans over the alignment lines grouped by X: fan (the default) from the first line, chain steps plus the overall span,
	// a repeated span dropped; a block reference gives its points through its transform.
	[Theory]
	[InlineData(CommandRun.Rectangle + MidLine, "Chain", "0-40 40-100 0-100")]
	[InlineData(CommandRun.Rectangle + MidLine, "", "0-40 0-100")]
	[InlineData(CommandRun.Rectangle, "Chain", "0-100")]
	[InlineData("INSERT handle=40 layer=0 linetype=ByLayer block=P position=200,0,0 rotation=0 scale=2,2,1\nENDBLOCK\n" +
		"BLOCK handle=30 name=P origin=0,0,0\nLINE handle=31 layer=0 linetype=ByLayer start=0,0,0 end=10,0,0\n", "Chain", "200-220")]
	public void SpansFollowTheMethod(string entities, string method, string spans)
	{
		string path = CommandRun.Drawing(entities);

		CommandRun.Run(path, "PARTDIMENSION", "all\n" + method + "\nFirst\n\n");

		Assert.Equal(spans, string.Join(" ", Created(path).Select(d => d.X1 + "-" + d.X2)));
	}

	// Nothing created: points within 1e-6 share one alignment line (by X, by Y), a linetype other than the
	// fallback gives no points, and Esc at the method prompt cancels.
	[Theory]
	[InlineData("LINE handle=21 layer=0 start=0,0,0 end=0.0000005,50,0\n", "all\n\nFirst\n\n", "X lines 1, Y lines 2.")]
	[InlineData("LINE handle=21 layer=0 start=0,0,0 end=100,0.0000005,0\n", "all\n\nSecond\n\n", "X lines 2, Y lines 1.")]
	[InlineData("LWPOLYLINE handle=21 layer=0 linetype=HIDDEN closed=true elevation=0 vertices=0,0,0;100,0,0;100,50,0\n", "all\n\n\n\n", "X lines 0, Y lines 0.")]
	[InlineData(CommandRun.Rectangle, "all\n*Cancel*\n", "Part dimensioning cancelled.")]
	public void NothingToDimensionIsReported(string entities, string answers, string message)
	{
		string path = CommandRun.Drawing(entities);

		Assert.Contains(message, CommandRun.Run(path, "PARTDIMENSION", answers));
		Assert.Empty(Created(path));
	}

	// ByLayer reads the layer (layer 0 too, outside a block), an off layer hides any linetype, and a dashed block
	// reference still gives the members of their own Continuous linetype, not those that are ByBlock.
	[Theory]
	[InlineData("Continuous", "LINE handle=25 layer=H linetype=ByLayer start=40,0,0 end=40,50,0\n", "0-100")]
	[InlineData("HIDDEN", "", "")]
	[InlineData("Continuous", "LINE handle=25 layer=OFF linetype=Continuous start=40,0,0 end=40,50,0\n", "0-100")]
	[InlineData("Continuous", "INSERT handle=40 layer=0 linetype=HIDDEN block=P position=200,0,0 rotation=0 scale=1,1,1\nENDBLOCK\n" +
		"BLOCK handle=30 name=P origin=0,0,0\nLINE handle=31 layer=0 linetype=Continuous start=0,0,0 end=10,0,0\n" +
		"LINE handle=32 layer=0 linetype=ByBlock start=5,0,0 end=5,10,0\n", "0-100 100-200 200-210 0-210")]
	public void PointsFollowTheEffectiveLinetype(string layerZeroLinetype, string entities, string spans)
	{
		string path = CommandRun.Drawing("LINETYPE handle=15 name=HIDDEN\nLAYER handle=16 name=H linetype=HIDDEN off=false frozen=false\n" +
			"LAYER handle=17 name=OFF linetype=Continuous off=true frozen=false\n" + CommandRun.Rectangle + entities);
		File.WriteAllText(path, File.ReadAllText(path).Replace("name=0 linetype=Continuous", "name=0 linetype=" + layerZeroLinetype));

		CommandRun.Run(path, "PARTDIMENSION", "all\nChain\nFirst\n\n");

		Assert.Equal(spans, string.Join(" ", Created(path).Select(d => d.X1 + "-" + d.X2)));
	}

	// The side each axis goes to follows the stored settings: the first side (horizontal) goes up only for
	// Primary without Secondary, the second (vertical) right only for Quaternary without Tertiary, never flip-only.
	[Theory]
	[InlineData(0, 1, true, false)]
	[InlineData(0, 8, false, true)]
	[InlineData(0, 15, false, false)]
	[InlineData(1, 9, false, false)]
	public void SidesFollowTheSettings(int flipOnly, int flags, bool above, bool right)
	{
		string path = CommandRun.Drawing(CommandRun.Rectangle +
			$"XRECORD handle=30 key=DIMARRANGE_SETTINGS data=90:int:0|90:int:{flipOnly}|90:int:{flags}|90:int:1|90:int:0\n");

		CommandRun.Run(path, "PARTDIMENSION", "all\nFan\nBoth\n\n");

		var created = Created(path);
		Assert.Equal(above, created[0].LineY > 50);
		Assert.Equal(right, created[1].LineX > 100);
	}
}

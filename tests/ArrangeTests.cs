/*
 * Each test writes a small text drawing with CommandRun.Drawing and runs DIMARRANGE on it through
 * CommandRun.Run, passing the typed answers as one string. It then reads the dimension-line Y
 * values back out of the same file to see where each row ended up. The summary line checks the
 * changed, skipped and needing-attention counts. The progress and licence tests reach into the
 * running code, through a timer on the Windows Forms message loop and through a private static
 * field, and put it back afterwards.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using DimensionArranger.AutoCAD;
using Xunit;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Tests;
using Messages = DimensionArranger.AutoCAD.Messages;

// DIMARRANGE through the command, its progress window and the licence check in front of it.
public class ArrangeTests
{
	/// <summary>
	/// The handle is written in hex and the extension lines lie on y = 0, so only the last argument
	/// sets the dimension line; Dimension(0x25, 0, 100, -3) gives "handle=25 … xline1=0,0,0
	/// xline2=100,0,0 dimline=0,-3,0".
	/// </summary>
	private static string Dimension(int handle, double x1, double x2, double y) =>
		$"ROTDIM handle={handle:X} layer=0 rotation=0 xline1={x1},0,0 xline2={x2},0,0 dimline={x1},{y},0\n";

	/// <summary>
	/// The group captures the text between the first and second comma after dimline=, which is the
	/// Y, and the rows come back in file order.
	/// </summary>
	private static string[] DimensionLineYs(string path) =>
		Regex.Matches(File.ReadAllText(path), @"ROTDIM .*dimline=[^,]*,([^,]*),").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

	[Fact]
	public void ArrangesBelowTheRectangleAndARerunSkipsAll()
	{
		// There are three dimensions: 0–100 at -3, 0–40 at -7 and 40–100 at -12, so the two short
		// ones meet at x = 40.
		string path = CommandRun.Drawing(CommandRun.Rectangle + Dimension(0x25, 0, 100, -3) + Dimension(0x26, 0, 40, -7) + Dimension(0x27, 40, 100, -12));

		Assert.Contains("changed 3, skipped 0, needing attention 0.", CommandRun.Run(path, "DIMARRANGE", "all\n\n"));
		// The rows come back in file order, so rows[0] is the overall 0–100 span, handle 25.
		double[] rows = DimensionLineYs(path).Select(double.Parse).ToArray();
		// The two touching spans share the row nearest the part; the overall span is one base spacing further out.
		Assert.True(rows.All(y => y < 0));
		Assert.Equal(rows[1], rows[2], 9);
		// The overall row must lie 0.54 (6 × 0.09) below the shared row.
		Assert.Equal(rows[1] - 6 * 0.09, rows[0], 9);

		// Running the command again on the arranged file changes nothing and counts every
		// dimension as skipped.
		Assert.Contains("changed 0, skipped 3, needing attention 0.", CommandRun.Run(path, "DIMARRANGE", "all\n\n"));
	}

	// A solid's corners run 0, 1, 3, 2 around it, and an arc is a stroke: the row under the solid keeps clear of
	// its grown outline, the one under the arc's chord stays next to its baseline.
	[Theory]
	[InlineData("SOLID handle=21 layer=0 p0=0,0,0 p1=100,0,0 p2=0,50,0 p3=100,50,0\n", -0.9)]
	[InlineData("ARC handle=21 layer=0 center=50,0,0 radius=50 start=0 end=3.141592653589793\n", -0.36)]
	public void ObstaclesKeepTheirShape(string entity, double row)
	{
		// The 20–80 dimension lies inside the obstacle's 0–100 extent, so its new row depends only
		// on the obstacle's outline.
		string path = CommandRun.Drawing(entity + Dimension(0x25, 20, 80, -3));

		Assert.Contains("changed 1, skipped 0, needing attention 0.", CommandRun.Run(path, "DIMARRANGE", "all\n\n"));
		Assert.Equal(row, double.Parse(DimensionLineYs(path).Single()), 9);
	}

	[Theory]
	[InlineData("21 22\n\n", Messages.NoCompatibleDimensions)]
	[InlineData("all\n*Cancel*\n", Messages.ArrangementCancelled)]
	[InlineData("*Cancel*\n", Messages.ArrangementCancelled)]
	public void NothingToArrangeOrCancelledChangesNothing(string answers, string message)
	{
		string path = CommandRun.Drawing(CommandRun.Rectangle + Dimension(0x25, 0, 100, -3));

		// "21 22" selects by handle and must give no compatible dimensions, while *Cancel* at
		// either prompt ends the command.
		Assert.EndsWith(message, CommandRun.Run(path, "DIMARRANGE", answers).TrimEnd());
		// The Y is compared as the text "-3", exactly as written, which proves the file was left
		// untouched.
		Assert.Equal(new[] { "-3" }, DimensionLineYs(path));
	}

	[Fact]
	public void ProgressWindowCancelStopsTheCalculation()
	{
		// There are 1500 dimensions whose widths cycle through 100 to 106.
		string path = CommandRun.Drawing(string.Concat(Enumerable.Range(0, 1500).Select(i => Dimension(0x100 + i, 0, 100 + i % 7, -3))));
		bool shown = false;
		using Timer clicker = new() { Interval = 100 };
		// A Windows Forms timer ticks only while a message loop runs, so it can click the button
		// while the progress window is open.
		clicker.Tick += delegate
		{
			Form? progress = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is App.Outlines.ProgressForm);
			// This path through the control tree follows the ProgressForm layout exactly, so
			// changing that layout breaks the lookup.
			Button? cancel = progress?.Controls[0].Controls[2].Controls.OfType<Button>().Single();
			// The shown flag limits the test to one click even if the window stays open for later
			// ticks.
			if (cancel != null && !shown)
			{
				shown = true;
				cancel.PerformClick();
			}
		};
		clicker.Start();

		string output = CommandRun.Run(path, "DIMARRANGE", "all\n\n");

		Assert.True(shown);
		Assert.EndsWith(Messages.ArrangementCalculationCancelled, output.TrimEnd());
		Assert.All(DimensionLineYs(path), y => Assert.Equal("-3", y));
	}

	[Theory]
	[InlineData(-1, Messages.LicenseExpiredMiddle, false)]
	[InlineData(10, Messages.LicenseExpiringMiddle, true)]
	public void LicenceRefusesAfterExpiryAndWarnsInTheLastMonth(int daysFromToday, string message, bool runs)
	{
		// The field is found by name, so renaming LicenseExpiryDate makes this line throw.
		FieldInfo expiry = typeof(AutoCadCommands).GetField("LicenseExpiryDate", BindingFlags.NonPublic | BindingFlags.Static)!;
		object original = expiry.GetValue(null);
		string path = CommandRun.Drawing(CommandRun.Rectangle + Dimension(0x25, 0, 100, -3));
		try
		{
			// With -1 the expiry is yesterday, which refuses the command, and with 10 it is inside
			// the last month, which only warns.
			expiry.SetValue(null, DateTime.Today.AddDays(daysFromToday));
			string output = CommandRun.Run(path, "DIMARRANGE", "all\n\n");

			Assert.Contains(message, output);
			// The selection prompt appears only when the licence check lets the command go on.
			Assert.Equal(runs, output.Contains(Messages.SelectDimensionsToArrange));
		}
		finally
		{
			// The field is static and shared by every test in the process, so it is restored even
			// when an assertion fails.
			expiry.SetValue(null, original);
		}
	}
}

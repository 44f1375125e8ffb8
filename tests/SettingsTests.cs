using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Outlines;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Tests;
using Messages = DimensionArranger.AutoCAD.Messages;

// The Settings keyword: OptionsForm on the settings stored in the drawing, saved as an Xrecord on OK.
public class SettingsTests
{
	private const string Defaults = "90:int:0|90:int:1|90:int:15|90:int:1|90:int:0";

	private static string Record(string data) => $"XRECORD handle=30 key=DIMARRANGE_SETTINGS data={data}\n";

	private static string StoredData(string path) =>
		Regex.Match(File.ReadAllText(path), @"key=DIMARRANGE_SETTINGS data=(\S*)").Groups[1].Value;

	private static string Warning(OptionsForm form) =>
		((TableLayoutPanel)((TableLayoutPanel)form.Controls[0]).GetControlFromPosition(0, 1)).GetControlFromPosition(1, 2).Text;

	[Fact]
	public void OkSavesTheDialogsChoicesAndALaterRunOpensWithThem()
	{
		string path = CommandRun.Drawing(CommandRun.Rectangle);
		Assert.EndsWith(Messages.NoCompatibleDimensions, CommandRun.Run(path, "DIMARRANGE", "all\nSettings\nOK\n").TrimEnd());
		Assert.Equal(Defaults, StoredData(path));

		// Append, top and left only, Verbose, Strict: the dialog opens with them and OK writes them back.
		const string chosen = "90:int:1|90:int:0|90:int:5|90:int:3|90:int:1";
		File.WriteAllText(path, File.ReadAllText(path).Replace(Defaults, chosen));
		CommandRun.Run(path, "DIMARRANGE", "all\nSettings\nOK\n");
		Assert.Equal(chosen, StoredData(path));
	}

	// Cancel, and OK with no side chosen (refused, the dialog stays open until the input ends), save nothing.
	[Theory]
	[InlineData("DIMARRANGE", "all\nSettings\nCancel\n", "", Messages.ArrangementCancelled)]
	[InlineData("PARTDIMENSION", "all\n\n\nSettings\nCancel\n", "", Messages.PartDimensionCancelled)]
	[InlineData("DIMARRANGE", "all\nSettings\nOK\nOK\n", "90:int:0|90:int:0|90:int:0|90:int:1|90:int:0", Messages.ArrangementCancelled)]
	public void CancelOrOkWithNoSideSavesNothing(string command, string answers, string stored, string message)
	{
		string path = CommandRun.Drawing(CommandRun.Rectangle + (stored == "" ? "" : Record(stored)));
		Assert.EndsWith(message, CommandRun.Run(path, command, answers).TrimEnd());
		Assert.Equal(stored, StoredData(path));
	}

	// The all-sides flag checks every side whatever the flag set; it is written back from the sides.
	[Theory]
	// Flags: top 1, bottom 2, left 4, right 8; the hidden warning texts read as their names, k and L.
	[InlineData(true, 1, 15, "k")]
	[InlineData(false, 15, 15, "k")]
	[InlineData(false, 5, 5, "")]
	[InlineData(false, 0, 0, "L")]
	public void AllSidesFlagAndTheSideWarning(bool allSides, int stored, int written, string warning)
	{
		ArrangementSettings settings = new() { IsFlipOnly = allSides, Flags = (FilterFlags)stored };
		using OptionsForm form = new(settings);
		form.WriteSettings(settings);

		Assert.Equal((FilterFlags)written, settings.Flags);
		Assert.Equal(written == 15, settings.IsFlipOnly);
		Assert.Equal(warning, Warning(form));
		// The size limits are the outer size, so a framed dialog keeps the client area its rows are laid out in.
		Assert.Equal(form.Size, form.MaximumSize);
	}

	[Fact]
	public void UnknownStoredValuesFallBack()
	{
		Document document = Application.DocumentManager.Open(
			CommandRun.Drawing(CommandRun.Rectangle + Record("90:int:7|90:int:0|90:int:-1|90:int:9|90:int:4")));
		using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
		{
			ArrangementSettings loaded = ArrangementSettings.Load(document.Database, transaction);
			Assert.Equal((WriteMode.Overwrite, FilterFlags.All, ExportKind.Standard, ValidationMode.Skip),
				(loaded.WriteMode, loaded.Flags, loaded.Kind, loaded.ValidationMode));
		}

		ArrangementSettings settings = new() { WriteMode = (WriteMode)7, Kind = (ExportKind)9, ValidationMode = (ValidationMode)4 };
		using OptionsForm form = new(settings);
		form.WriteSettings(settings);
		Assert.Equal((WriteMode.Overwrite, ExportKind.Standard, ValidationMode.Skip), (settings.WriteMode, settings.Kind, settings.ValidationMode));
	}
}

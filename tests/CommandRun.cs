using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using DimensionArranger.AutoCAD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Runs one command of the plug-in as the host does: the drawing opened from a file, the prompts
// answered from the given lines, the command line captured, the drawing saved back.
internal static class CommandRun
{
	static CommandRun() =>
		Environment.SetEnvironmentVariable("DIMARRANGE_USAGE_MONITOR_URL", "http://127.0.0.1:9/");

	public const string Header =
		"DATABASE blocktable=1 layertable=2 linetypetable=3 dimstyletable=4 namedobjects=5\n" +
		"LINETYPE handle=10 name=Continuous\nLINETYPE handle=11 name=ByLayer\nLINETYPE handle=12 name=ByBlock\n" +
		"LAYER handle=13 name=0 linetype=Continuous off=false frozen=false current=true\n" +
		"DIMSTYLE handle=14 name=Standard dimgap=0.09 dimasz=0.18 dimlfac=1 dimtxt=0.18 dimexe=0.18 dimexo=0.0625 dimscale=1 dimtih=true dimtoh=true dimtad=0 dimdec=4 current=true\n" +
		"BLOCK handle=20 name=*Model_Space origin=0,0,0\n";

	// A 100 x 50 rectangle of lines (handles 21-24).
	public const string Rectangle =
		"LINE handle=21 layer=0 start=0,0,0 end=100,0,0\nLINE handle=22 layer=0 start=100,0,0 end=100,50,0\n" +
		"LINE handle=23 layer=0 start=100,50,0 end=0,50,0\nLINE handle=24 layer=0 start=0,50,0 end=0,0,0\n";

	/// <summary>Writes a drawing file holding the given model-space entity lines.</summary>
	public static string Drawing(string entities)
	{
		string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dwg.txt");
		File.WriteAllText(path, Header + entities + "ENDBLOCK\n");
		return path;
	}

	/// <summary>Runs the command named <paramref name="command"/> on the drawing file and returns the command line.</summary>
	public static string Run(string drawingPath, string command, string answers = "")
	{
		Document document = Application.DocumentManager.Open(drawingPath);
		Application.Input = new StringReader(answers);
		StringWriter output = new();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		try
		{
			typeof(AutoCadCommands).GetMethods()
				.Single(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == command)
				.Invoke(new AutoCadCommands(), null);
		}
		finally
		{
			Console.SetOut(console);
		}
		document.Save();
		return output.ToString();
	}
}

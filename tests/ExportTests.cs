using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DimensionArranger.AutoCAD;
using Xunit;

namespace Tests;
using Messages = DimensionArranger.AutoCAD.Messages;

// DIMARRANGEEXPORT through the command and the rules of its JSON writer.
public class ExportTests
{
	private const string EmptyInsert =
		"INSERT handle=30 layer=0 block=B position=0,0,0 rotation=0 scale=1,1,1\nENDBLOCK\nBLOCK handle=40 name=B origin=0,0,0\n";

	private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

	// The file starts with a byte order mark, which the framework's JSON reader refuses, so it reads
	// from after it; the reader lets a trailing comma pass: that is checked apart.
	private static XElement Parse(string path)
	{
		byte[] bytes = File.ReadAllBytes(path);
		Assert.Equal(Encoding.UTF8.GetPreamble(), bytes.Take(3));
		Assert.DoesNotMatch(@",\s*[\]}]", File.ReadAllText(path));
		return XElement.Load(JsonReaderWriterFactory.CreateJsonReader(bytes, 3, bytes.Length - 3, XmlDictionaryReaderQuotas.Max));
	}

	// Two dimensions over the rectangle (four lines, four point groups); a selection holding nothing to export
	// (an insert of an empty block) still writes every array. The default extension is added only when the name has none.
	[Theory]
	[InlineData(CommandRun.Rectangle + "ROTDIM handle=25 layer=0 rotation=0 xline1=0,0,0 xline2=100,0,0 dimline=50,-3,0\n" +
		"ROTDIM handle=26 layer=0 rotation=0 xline1=0,0,0 xline2=40,0,0 dimline=20,-7,0\n", "snapshot", "snapshot.json", "25 26", 4)]
	[InlineData(EmptyInsert, "empty.txt", "empty.txt", "", 0)]
	public void WritesTheSnapshot(string entities, string name, string written, string handles, int groups)
	{
		string folder = Folder();
		string output = CommandRun.Run(CommandRun.Drawing(entities), "DIMARRANGEEXPORT", $"all\n\n{Path.Combine(folder, name)}\n");

		Assert.EndsWith(Messages.ExportComplete + Path.Combine(folder, written), output.TrimEnd());
		XElement json = Parse(Path.Combine(folder, written));
		Assert.Equal("1", json.Element("formatVersion").Value);
		Assert.Equal(handles, string.Join(" ", json.Element("dimensions").Elements().Select(d => d.Element("handle").Value)));
		Assert.Equal(groups, json.Element("pointGroups").Elements().Count());
		Assert.Empty(json.Element("failures").Elements());
	}

	// A folder that does not exist reports the reason; Esc at the file prompt cancels. No file is written.
	[Theory]
	[InlineData("missing/snapshot", Messages.ExportFailed + "Could not find a part of the path")]
	[InlineData("*Cancel*", Messages.ExportCancelled)]
	public void WriteErrorOrEscWritesNoFile(string name, string message)
	{
		string folder = Folder();
		string answer = name.StartsWith("*") ? name : Path.Combine(folder, name);

		Assert.Contains(message, CommandRun.Run(CommandRun.Drawing(CommandRun.Rectangle), "DIMARRANGEEXPORT", $"all\n\n{answer}\n"));
		Assert.Empty(Directory.GetFileSystemEntries(folder));
	}

	// Quote and backslash are escaped, \r \n \t get their short escapes, other control characters \u and four hex digits.
	[Theory]
	[InlineData("a\"b\\c/é", "\"a\\\"b\\\\c/é\"")]
	[InlineData("\r\n\t\u0001\u001f ", "\"\\r\\n\\t\\u0001\\u001f \"")]
	public void EscapesTextAsJson(string text, string expected)
	{
		StringBuilder builder = new();
		typeof(AutoCadCommands).GetMethod("WriteText", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [builder, text]);
		Assert.Equal(expected, builder.ToString());
	}
}

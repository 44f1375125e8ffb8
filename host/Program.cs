// Example host for the AutoCAD stand-in: Host.exe <drawing file> <COMMAND>
// Opens the drawing, runs the command of the class the plug-in registers with [assembly: CommandClass],
// answers prompts and dialogs from standard input, prints the command line and saves the drawing back.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

internal static class Program
{
	[STAThread]
	private static int Main(string[] args)
	{
		if (args.Length != 2)
		{
			Console.Error.WriteLine("usage: Host.exe <drawing file> <COMMAND>");
			return 2;
		}
		Document document = Application.DocumentManager.Open(args[0]);
		Assembly plugin = Assembly.Load("DimensionArranger");
		Type commandClass = plugin.GetCustomAttributes<CommandClassAttribute>().Single().Type;
		MethodInfo command = commandClass.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
			m.GetCustomAttributes<CommandMethodAttribute>().Any(a => string.Equals(a.GlobalName, args[1], StringComparison.OrdinalIgnoreCase)));
		if (command == null)
		{
			Console.Error.WriteLine("Unknown command: " + args[1]);
			return 2;
		}
		Console.Out.Write("Command: " + args[1].ToUpperInvariant());
		try
		{
			command.Invoke(Activator.CreateInstance(commandClass), null);
		}
		catch (TargetInvocationException e)
		{
			Console.Out.WriteLine();
			Console.Error.WriteLine(e.InnerException);
			return 1;
		}
		Console.Out.WriteLine();
		document.Save();
		return 0;
	}
}

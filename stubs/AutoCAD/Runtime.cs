// Stand-in for the AutoCAD .NET API: Autodesk.AutoCAD.Runtime (command attributes and the API's exception).
namespace Autodesk.AutoCAD.Runtime
{
	/// <summary>Marks a public instance method as a command; the host finds it by its global name.</summary>
	[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true)]
	public sealed class CommandMethodAttribute : System.Attribute
	{
		public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
		public string GlobalName { get; }
	}

	/// <summary>Names the class whose commands an assembly offers.</summary>
	[System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class CommandClassAttribute : System.Attribute
	{
		public CommandClassAttribute(System.Type type) { Type = type; }
		public System.Type Type { get; }
	}

	/// <summary>The error the API throws; the message is the error status name (e.g. eNullObjectId).</summary>
	public class Exception : System.Exception
	{
		public Exception(string message) : base(message) { }
	}
}

// Stand-in for the AutoCAD .NET API: Autodesk.AutoCAD.EditorInput (the command line: messages and prompts answered from the program's input).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
	public enum PromptStatus
	{
		None = 5000,
		OK = 5100,
		Cancel = -5002,
		Error = -5001,
	}

	/// <summary>
	/// The command line of a document. Messages go to standard output as they are; each prompt shows its
	/// message and reads one answer line from Application.Input: an empty line is Enter, "*Cancel*" or the
	/// end of the input is Esc.
	/// </summary>
	public sealed class Editor
	{
		internal Editor(Document document) { Document = document; }

		public Document Document { get; }

		public void WriteMessage(string message) => Console.Out.Write(message);

		/// <summary>Answer "all" selects every entity of the current space; otherwise a space-separated list of handles.</summary>
		public PromptSelectionResult GetSelection(PromptSelectionOptions options)
		{
			Database db = Document.Database;
			while (true)
			{
				string answer = CommandLine.Ask(string.IsNullOrEmpty(options?.MessageForAdding) ? "\nSelect objects: " : options.MessageForAdding);
				if (answer == null)
					return new PromptSelectionResult(PromptStatus.Cancel, null);
				var ids = new List<ObjectId>();
				bool valid = true;
				foreach (string token in answer.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				{
					if (string.Equals(token, "all", StringComparison.OrdinalIgnoreCase))
						ids.AddRange((BlockTableRecord)db.Find(db.CurrentSpaceId));
					else if (long.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle) && db.Find(handle) is Entity entity)
						ids.Add(entity.ObjectId);
					else
						valid = false;
				}
				if (!valid)
				{
					WriteMessage("\n*Invalid selection*");
					continue;
				}
				ids = ids.Distinct().ToList();
				if (ids.Count == 0)
					return new PromptSelectionResult(PromptStatus.Error, null);
				WriteMessage("\n" + ids.Count + " found");
				return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
			}
		}

		/// <summary>Matches the answer against the keywords, case-insensitively, whole or by a unique prefix.</summary>
		public PromptResult GetKeywords(PromptKeywordOptions options)
		{
			while (true)
			{
				string answer = CommandLine.Ask(options.Message);
				if (answer == null)
					return new PromptResult(PromptStatus.Cancel, "");
				answer = answer.Trim();
				if (answer.Length == 0)
				{
					if (options.AllowNone)
						return new PromptResult(PromptStatus.None, "");
					continue;
				}
				string keyword = options.Keywords.Match(answer);
				if (keyword != null)
					return new PromptResult(PromptStatus.OK, keyword);
				WriteMessage("\nInvalid option keyword.");
			}
		}

		public PromptDoubleResult GetDouble(PromptDoubleOptions options)
		{
			while (true)
			{
				string answer = CommandLine.Ask(options.Message);
				if (answer == null)
					return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
				answer = answer.Trim();
				if (answer.Length == 0)
				{
					if (options.UseDefaultValue)
						return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
					continue;
				}
				if (!double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
					WriteMessage("\nRequires numeric value.");
				else if (value < 0 && !options.AllowNegative)
					WriteMessage("\nValue must be positive.");
				else if (value == 0 && !options.AllowZero)
					WriteMessage("\nValue must be nonzero.");
				else
					return new PromptDoubleResult(PromptStatus.OK, "", value);
			}
		}

		/// <summary>The file name is taken as typed; an empty answer is None.</summary>
		public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
		{
			string answer = CommandLine.Ask(options.Message);
			if (answer == null)
				return new PromptFileNameResult(PromptStatus.Cancel, "");
			answer = answer.Trim();
			return answer.Length == 0 ? new PromptFileNameResult(PromptStatus.None, "") : new PromptFileNameResult(PromptStatus.OK, answer);
		}
	}

	/// <summary>Reads prompt answers from Application.Input and shows them after the prompt (the next message starts its own line).</summary>
	internal static class CommandLine
	{
		public const string CancelAnswer = "*Cancel*";

		/// <summary>The answer line, or null when cancelled (the cancel answer or the end of the input).</summary>
		public static string Ask(string message)
		{
			message = message ?? "";
			string trimmed = message.TrimEnd();
			Console.Out.Write((message.StartsWith("\n", StringComparison.Ordinal) ? "" : "\n") + (trimmed.EndsWith(":", StringComparison.Ordinal) ? message : trimmed + ": "));
			string answer = Application.Input.ReadLine();
			if (Application.Input != Console.In || Console.IsInputRedirected)
				Console.Out.Write(answer ?? CancelAnswer);
			return answer == null || answer.Trim() == CancelAnswer ? null : answer;
		}
	}

	public abstract class PromptOptions
	{
		protected PromptOptions(string message) { Message = message; }
		public string Message { get; set; }
		public KeywordCollection Keywords { get; } = new KeywordCollection();
	}

	public sealed class PromptSelectionOptions
	{
		public string MessageForAdding { get; set; }
	}

	public sealed class PromptKeywordOptions : PromptOptions
	{
		public PromptKeywordOptions(string messageAndKeywords) : base(messageAndKeywords) { }
		public bool AllowNone { get; set; }
	}

	public sealed class PromptDoubleOptions : PromptOptions
	{
		public PromptDoubleOptions(string message) : base(message) { }
		public bool AllowNegative { get; set; } = true;
		public bool AllowZero { get; set; } = true;
		public bool UseDefaultValue { get; set; }
		public double DefaultValue { get; set; }
	}

	public sealed class PromptSaveFileOptions : PromptOptions
	{
		public PromptSaveFileOptions(string message) : base(message) { }
		public string Filter { get; set; }
	}

	public sealed class KeywordCollection
	{
		private readonly List<string> keywords = new List<string>();

		public void Add(string globalName) => keywords.Add(globalName);

		/// <summary>The keyword the answer names: equal, else the one it is a unique prefix of.</summary>
		internal string Match(string answer)
		{
			string exact = keywords.FirstOrDefault(k => string.Equals(k, answer, StringComparison.OrdinalIgnoreCase));
			if (exact != null)
				return exact;
			List<string> prefixed = keywords.Where(k => k.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToList();
			return prefixed.Count == 1 ? prefixed[0] : null;
		}
	}

	public class PromptResult
	{
		internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult ?? ""; }
		public PromptStatus Status { get; }
		public string StringResult { get; }
	}

	public sealed class PromptDoubleResult : PromptResult
	{
		internal PromptDoubleResult(PromptStatus status, string stringResult, double value) : base(status, stringResult) { Value = value; }
		public double Value { get; }
	}

	public sealed class PromptFileNameResult : PromptResult
	{
		internal PromptFileNameResult(PromptStatus status, string fileName) : base(status, fileName) { }
	}

	public sealed class PromptSelectionResult
	{
		internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
		public PromptStatus Status { get; }
		public SelectionSet Value { get; }
	}

	public sealed class SelectionSet
	{
		private readonly ObjectId[] ids;
		internal SelectionSet(IEnumerable<ObjectId> ids) { this.ids = ids.ToArray(); }
		public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
	}
}

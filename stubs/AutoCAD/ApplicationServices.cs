// Stand-in for the AutoCAD .NET API: Autodesk.AutoCAD.ApplicationServices (documents, dialogs, system variables).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
	public static class Application
	{
		private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
		{
			["DIMSCALE"] = 1.0,
			["DIMLFAC"] = 1.0,
			["_PKSER"] = "000-00000000",
			["LOGINNAME"] = Environment.UserName,
		};

		public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

		/// <summary>Where prompts and dialogs read their answers (one line each); standard input unless the host sets another.</summary>
		public static TextReader Input { get; set; } = Console.In;

		public static object GetSystemVariable(string name)
		{
			Database db = DocumentManager.MdiActiveDocument?.Database;
			if (name != null && db != null && db.SystemVariables.TryGetValue(name, out object drawingValue))
				return drawingValue;
			if (db?.Find(db.Dimstyle) is DimStyleTableRecord style && name?.ToUpperInvariant() is "DIMSCALE" or "DIMLFAC")
				return name.ToUpperInvariant() == "DIMSCALE" ? style.Dimscale : style.Dimlfac;
			if (name != null && systemVariables.TryGetValue(name, out object value))
				return value;
			throw new AcException("eInvalidInput");
		}

		/// <summary>Writes the alert's text to the command line.</summary>
		public static void ShowAlertDialog(string message) => Console.Out.Write("\n" + message);

		public static void ShowModelessDialog(Form formToShow) => formToShow.Show();

		/// <summary>
		/// Shows the form for real, then answers it from Application.Input, one line at a time: "OK" clicks the
		/// form's accept button (its own handler decides; the form may stay open), "Cancel" or the end of the
		/// input closes it with Cancel. While another dialog of the form (a message box) is open, the line answers
		/// that one: OK, Cancel, Yes, No. When DIMARRANGE_SCREENSHOT names a file, the shown form is saved there as PNG.
		/// </summary>
		public static DialogResult ShowModalDialog(Form formToShow)
		{
			var answerer = new DialogAnswerer(formToShow);
			formToShow.Shown += answerer.Start;
			try
			{
				return formToShow.ShowDialog();
			}
			finally
			{
				formToShow.Shown -= answerer.Start;
				answerer.Stop();
			}
		}

		private sealed class DialogAnswerer
		{
			private readonly Form form;
			private readonly Timer timer = new Timer { Interval = 50 };
			private bool busy;
			private bool ended;
			private int closingTicks;
			private int ticks;

			public DialogAnswerer(Form form)
			{
				this.form = form;
				timer.Tick += Tick;
			}

			public void Start(object sender, EventArgs e) => timer.Start();

			public void Stop()
			{
				timer.Stop();
				timer.Dispose();
			}

			// A timer does not tick again while its handler runs, so the click is posted: the form's own
			// handler may then open a message box, whose loop keeps this timer ticking to answer it.
			private void Tick(object sender, EventArgs e)
			{
				// With a screenshot asked for, the form first gets half a second to paint itself.
				if (!form.Visible || (++ticks < 10 && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DIMARRANGE_SCREENSHOT"))))
					return;
				Form nested = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible && f.Modal);
				// A result set on a form still shown is normally closing it; after a second it is taken as refused.
				closingTicks = form.DialogResult == DialogResult.None ? 0 : closingTicks + 1;
				if (nested == null && (busy || (closingTicks > 0 && closingTicks < 20)))
					return;
				SaveScreenshot(nested ?? form);
				string line = ended ? null : Input.ReadLine()?.Trim();
				ended = line == null;
				if (nested != null)
				{
					string text = nested.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(nested) as string;
					Console.Out.Write("\n" + nested.Text + (text == null ? "" : ": " + text));
					nested.DialogResult = Answer(line, DialogResult.Cancel);
					return;
				}
				DialogResult result = Answer(line, DialogResult.None);
				if (result == DialogResult.OK && form.AcceptButton != null)
				{
					busy = true;
					form.BeginInvoke((Action)(() =>
					{
						try
						{
							form.AcceptButton.PerformClick();
						}
						finally
						{
							busy = false;
						}
					}));
				}
				else if (result != DialogResult.None)
					form.DialogResult = result;
			}

			private static DialogResult Answer(string line, DialogResult unknown)
			{
				if (line == null || line == CommandLine.CancelAnswer)
					return DialogResult.Cancel;
				foreach (DialogResult result in new[] { DialogResult.OK, DialogResult.Cancel, DialogResult.Yes, DialogResult.No })
					if (string.Equals(line, result.ToString(), StringComparison.OrdinalIgnoreCase))
						return result;
				return unknown;
			}

			private static void SaveScreenshot(Form shown)
			{
				string path = Environment.GetEnvironmentVariable("DIMARRANGE_SCREENSHOT");
				if (string.IsNullOrEmpty(path))
					return;
				try
				{
					using (var bitmap = new Bitmap(Math.Max(1, shown.ClientSize.Width), Math.Max(1, shown.ClientSize.Height)))
					{
						// Mono's DrawToBitmap paints only the form's background, so the screen itself is copied.
						shown.Refresh();
						System.Windows.Forms.Application.DoEvents();
						using (Graphics graphics = Graphics.FromImage(bitmap))
							graphics.CopyFromScreen(shown.PointToScreen(Point.Empty), Point.Empty, bitmap.Size);
						bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
					}
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("Screenshot not saved: " + ex.Message);
				}
			}
		}
	}

	public sealed class DocumentCollection
	{
		public Document MdiActiveDocument { get; set; }

		/// <summary>Reads a drawing file and makes it the active document (named by the path).</summary>
		public Document Open(string fileName) => Add(DrawingFile.Read(fileName), fileName);

		/// <summary>Makes a database built in memory a document and the active one.</summary>
		public Document Add(Database database, string name)
		{
			var document = new Document(database, name);
			MdiActiveDocument = document;
			return document;
		}
	}

	public sealed class Document
	{
		internal Document(Database database, string name)
		{
			Database = database;
			Name = name;
			Editor = new Editor(this);
		}

		public Database Database { get; }
		public Editor Editor { get; }
		public string Name { get; }

		/// <summary>Writes the drawing back to its file.</summary>
		public void Save() => DrawingFile.Write(Database, Name);
	}
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
	public static class Application
	{
		public static void ShowAlertDialog(string message) => ApplicationServices.Application.ShowAlertDialog(message);
		public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
	}
}

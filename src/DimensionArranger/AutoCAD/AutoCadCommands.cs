/*
 * Adds AutoCAD commands that move the dimension lines of selected dimensions, create new rotated
 * dimensions between aligned points of selected geometry, export scanned dimension data as a
 * hand-built JSON text file, and open help and an about dialog. The arranging and part commands
 * take the same path: check the license date, report usage in the background, prompt for a
 * selection and optionally the settings dialog, scan the selection in two read transactions, solve
 * on a worker task while the UI thread pumps messages, and then write the returned offsets back in
 * one write transaction. Settings are loaded from the drawing database and saved back to it. The
 * block scale comes from the shortest scanned dimension and feeds every spacing value. Progress
 * dialogs appear only after a shared delay, and cancelling one surfaces as
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ApiClient;
using App.Outlines;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace DimensionArranger.AutoCAD;

public sealed partial class AutoCadCommands
{
	/// <summary>
	/// Fixed cut-off read by IsProductLicenseValid: after this day the licensed commands are
	/// refused, and during the month before it they print a warning.
	/// </summary>
	private static readonly DateTime LicenseExpiryDate = new(2027, 3, 31);

	/// <summary>
	/// Delay before a progress dialog is shown, shared by TryCalculateArrangedDimensions and
	/// ProgressMonitor, so short operations never open a window.
	/// </summary>
	private const int DialogDelayMilliseconds = 2000;

	#region Dimension arranging commands =============================================

	/// <summary>
	/// Moves the dimension line of each selected dimension to the offset the solver chooses; the
	/// extension line points of existing dimensions are not touched.
	/// </summary>
	[CommandMethod("DIMARRANGE")]
	public void Arrange()
	{
		Document? document = Application.DocumentManager.MdiActiveDocument;

		// With no active drawing there is no editor to report to, so the command ends silently.
		if (document == null)
			return;

		Editor editor = document.Editor;

		// An expired license stops the command before any prompt; the check has already printed a
		// message and shown an alert.
		if (!IsProductLicenseValid(editor, Messages.ArrangeCommandName))
			return;

		// Runs on a worker task and swallows its own errors, so it neither delays nor fails the
		// command.
		ReportUsage(Messages.ArrangeCommandName);

		PromptSelectionOptions selectionOptions = new PromptSelectionOptions
		{
			MessageForAdding = Messages.SelectDimensionsToArrange
		};

		PromptSelectionResult selected =
			editor.GetSelection(
				selectionOptions);

		// Escape or an empty pick ends the command with a message and no database changes.
		if (selected.Status != PromptStatus.OK)
		{
			editor.WriteMessage(
				Messages.ArrangementCancelled);

			return;
		}

		ArrangementSettings settings;

		// Settings are stored in the drawing database, so reading them needs its own short
		// transaction, committed before the next prompt.
		using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
		{
			settings = ArrangementSettings.Load(
				document.Database,
				transaction);

			transaction.Commit();
		}

		// The default keyword is Continue, so pressing Enter keeps the loaded settings.
		if (!PromptString(
				editor,
				Messages.ArrangementStartPrompt,
				new[] { Messages.ContinueKeyword, Messages.SettingsKeyword },
				Messages.ContinueKeyword,
				out string selectedMode))
		{
			editor.WriteMessage(Messages.ArrangementCancelled);

			return;
		}

		if (string.Equals(selectedMode, Messages.SettingsKeyword, StringComparison.OrdinalIgnoreCase))
		{
			// A cancelled dialog cancels the whole command rather than going on with the old
			// settings.
			if (!ShowOptionsDialog(editor, settings))
			{
				editor.WriteMessage(Messages.ArrangementCancelled);

				return;
			}

			// The edited settings are saved to the drawing before scanning, so later runs start
			// from them.
			using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
			{
				settings.Save(document.Database, transaction);
				transaction.Commit();
			}
		}

		// The scan returns the block scale it derived from the shortest dimension; both spacing
		// values below depend on it, so they can only be computed after the scan.
		PointSourceSet scanned =
			ScanSelectedDimensions(
				document.Database,
				selected.Value,
				settings,
				out double selectedBlockScale,
				out PhaseTimings _);

		double baseSpacing =
			settings.GetSpacingValue(
				selectedBlockScale);

		double arrangementPointSpacing =
			settings.GetPointSpacingValue(
				selectedBlockScale);

		ArrangedDimensionCalculator calculator =
			settings.CreateCalculator(
				baseSpacing,
				arrangementPointSpacing);

		// With no usable dimensions nothing is solved or written; the calculator built above is
		// simply dropped.
		if (scanned.Sources.Count == 0)
		{
			editor.WriteMessage(Messages.NoCompatibleDimensions);

			return;
		}

		Dictionary<string, double> arrangedOffsetsByHandle;

		try
		{
			// The solver is given geometry values and point lists, not database objects, so no
			// transaction is open while it runs on the worker task.
			List<DimensionGeometry> calculationDimensions =
				scanned.Sources
				.Select(
					source =>
						source.Record.Geometry
				)
				.ToList();

			// ToList gives the solver a new list for every group.
			List<List<PlanarPoint>> calculationGroups =
				scanned.PointGroups
				.Select(
					group =>
						group.ToList()
				)
				.ToList();

			// Returns false after a cancel, with the message already written, so the command ends
			// without changes.
			if (!TryCalculateArrangedDimensions(
					editor,
					calculationDimensions,
					calculationGroups,
					calculator,
					out RetryPlan? decision,
					out TimeSpan _,
					null,
					Messages.ArrangingProgressMessage
				)
			)
			{
				return;
			}

			// Weights maps each dimension handle to the offset chosen for its dimension line;
			// dimensions whose handle is absent are left alone below.
			arrangedOffsetsByHandle = decision!.Weights;

			_ = decision.Options;
		}
		catch (Exception ex)
		{
			// Any solver exception ends the command before the write transaction opens, so the
			// drawing is not modified.
			editor.WriteMessage(
				Messages.CalculationFailed +
				ex.Message);

			return;
		}

		// changed counts dimensions whose offset moved by more than Tolerances.Epsilon; skipped
		// counts those rewritten at the same offset.
		int changed = 0;
		int skipped = 0;

		using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
		{
			foreach (OutlineEntry source in scanned.Sources)
			{
				DimensionGeometry geometry =
					source.Record.Geometry;

				// A dimension the solver returned no offset for is counted in neither total.
				if (!arrangedOffsetsByHandle.TryGetValue(
					geometry.Handle,
					out double arrangedOffset)
				)
				{
					continue;
				}

				// Objects that turn out not to be Dimension entities are passed over without being
				// counted.
				if (transaction.GetObject(
						source.ObjectId,
						OpenMode.ForWrite,
						false
					) is not Dimension autoCadDimension
				)
				{
					continue;
				}

				// The new dimension line point lies on the perpendicular through the geometry
				// start at the arranged offset; the current Z is kept so a dimension off the XY
				// plane stays at its elevation.
				Point3d desiredPoint =
					CalculateDesiredPoint(
						geometry,
						arrangedOffset,
						GetDimensionZ(autoCadDimension)
					);

				// Only aligned and rotated dimensions expose DimLinePoint; any other dimension
				// type falls to continue and is not counted.
				if (autoCadDimension is AlignedDimension aligned)
				{
					aligned.DimLinePoint = desiredPoint;
				}
				else if (autoCadDimension is RotatedDimension linear)
				{
					linear.DimLinePoint = desiredPoint;
				}
				else
				{
					continue;
				}

				// Resetting to the default text position makes the text follow the moved dimension
				// line.
				autoCadDimension.UsingDefaultTextPosition = true;

				// Regenerates the dimension's block so its graphics match the new point before
				// commit.
				autoCadDimension.RecomputeDimensionBlock(true);

				autoCadDimension.RecordGraphicsModified(true);

				// Both cases are rewritten; only the counts differ. Example: stored offset 5.0 and
				// arranged offset 5.0 counts as skipped, 5.0 against 7.5 as changed.
				if (Math.Abs(arrangedOffset - geometry.CrossOffset) <= Tolerances.Epsilon)
				{
					skipped++;
				}
				else
				{
					changed++;
				}
			}

			transaction.Commit();
		}

		// The attention count is the number of failures the scan reported for the selection.
		editor.WriteMessage(
			Messages.CompletedPrefix +
			Messages.ProductName +
			Messages.ChangedLabel +
			changed +
			Messages.SkippedLabel +
			skipped +
			Messages.AttentionLabel +
			scanned.Failures.Count +
			Messages.MessageSuffix
		);
	}

	/// <summary>
	/// Creates rotated dimensions between alignment lines found in the points of the selected
	/// entities, then arranges the new dimensions with the original selection as the source of
	/// point groups.
	/// </summary>
	[CommandMethod("PARTDIMENSION")]
	public void PartDimension()
	{
		Document? document = Application.DocumentManager.MdiActiveDocument;

		if (document == null)
		{
			return;
		}

		Editor editor = document.Editor;

		if (!IsProductLicenseValid(editor, Messages.PartDimensionCommandName))
		{
			return;
		}

		ReportUsage(Messages.PartDimensionCommandName);

		PromptSelectionOptions selectionOptions = new PromptSelectionOptions
		{
			MessageForAdding = Messages.SelectLinearDimensionToPart,
		};

		PromptSelectionResult selected = editor.GetSelection(selectionOptions);

		if (selected.Status != PromptStatus.OK)
		{
			editor.WriteMessage(Messages.PartDimensionCancelled);
			return;
		}

		// The answer is later mapped by ParseLinkPattern, which looks only at its prefix.
		if (!PromptString(
				editor,
				Messages.PartMethodPrompt,
				new[] { Messages.PartMethodFirstKeyword, Messages.PartMethodSecondKeyword },
				Messages.PartMethodSecondKeyword,
				out string partMethodText))
		{
			editor.WriteMessage(Messages.PartDimensionCancelled);
			return;
		}

		// The side answer defaults to both sides and is mapped by prefix in ParseSideChoice.
		if (!PromptString(
				editor,
				Messages.PartSidePrompt,
				new[] { Messages.PartSideFirstKeyword, Messages.PartSideSecondKeyword, Messages.PartSideBothKeyword },
				Messages.PartSideBothKeyword,
				out string partSideText))
		{
			editor.WriteMessage(Messages.PartDimensionCancelled);
			return;
		}

		LinkPattern linkPattern = ParseLinkPattern(partMethodText);
		SideChoice sideChoice = ParseSideChoice(partSideText);

		ArrangementSettings settings;

		using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
		{
			settings = ArrangementSettings.Load(document.Database, transaction);

			transaction.Commit();
		}

		if (!PromptString(
				editor,
				Messages.PartStartPrompt,
				new[] { Messages.ContinueKeyword, Messages.SettingsKeyword },
				Messages.ContinueKeyword,
				out string selectedMode))
		{
			editor.WriteMessage(Messages.PartDimensionCancelled);
			return;
		}

		if (string.Equals(selectedMode, Messages.SettingsKeyword, StringComparison.OrdinalIgnoreCase))
		{
			if (!ShowOptionsDialog(editor, settings))
			{
				editor.WriteMessage(Messages.PartDimensionCancelled);
				return;
			}

			using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
			{
				settings.Save(document.Database, transaction);
				transaction.Commit();
			}
		}

		// Ids of the created dimensions and the plan behind each, so arranging can rebuild
		// extension points from the plan rather than from scanned geometry.
		List<ObjectId> createdDimensionIds = new List<ObjectId>();
		Dictionary<ObjectId, DimensionCandidate> createdDimensionPlansById = new();

		ExtractionResult extraction;
		List<DimensionCandidate> plans;
		int firstLineCount;
		int secondLineCount;

		// Collection, planning and creation all run inside the monitor, whose Tick throws
		// OperationCanceledException once the user has cancelled its dialog.
		try
		{
			using (ProgressMonitor progress =
				new ProgressMonitor(
					Messages.ProductName,
					Messages.CheckingSelection))
			{
				using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
				{
					progress.Tick();

					// Tick is handed to the collector as its progress callback, so the same
					// monitor covers collection.
					extraction =
						new EntityPointCollector().Collect(
							selected.Value.GetObjectIds(),
							transaction,
							progress.Tick
						);

					progress.Tick();

					transaction.Commit();
				}

				progress.Tick();

				// Planning needs no transaction; it works only on the extracted points and the
				// part scale read from system variables.
				plans =
					PlanGeneratedDimensions(
						extraction.Points,
						linkPattern,
						sideChoice,
						settings,
						ReadPartScale(),
						out firstLineCount,
						out secondLineCount
					);

				progress.Tick();

				// With no plans the write transaction is skipped, and the alignment line counts
				// are reported below instead.
				if (plans.Count > 0)
				{
					createdDimensionIds =
						new List<ObjectId>(
							plans.Count
						);

					using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
					{
						// New dimensions go into whichever space is current, model or paper.
						BlockTableRecord currentSpace =
							(BlockTableRecord)transaction.GetObject(
								document.Database.CurrentSpaceId,
								OpenMode.ForWrite
							);

						foreach (DimensionCandidate plan in plans)
						{
							progress.Tick();

							RotatedDimension generatedDimension =
								CreateRotatedDimension(
									document.Database,
									plan
								);

							// The entity must be appended and registered with the transaction
							// before its block is recomputed and before its ObjectId is stored in
							// the lists below.
							currentSpace.AppendEntity(generatedDimension);
							transaction.AddNewlyCreatedDBObject(
								generatedDimension,
								true
							);
							generatedDimension.RecomputeDimensionBlock(true);

							createdDimensionIds.Add(generatedDimension.ObjectId);
							createdDimensionPlansById.Add(
								generatedDimension.ObjectId,
								plan
							);
						}

						progress.Tick();

						transaction.Commit();
					}
				}
			}
		}
		catch (OperationCanceledException)
		{
			// A transaction left uncommitted by the exception is aborted when its using block
			// disposes it, so a cancel during creation leaves no partial set of new dimensions.
			editor.WriteMessage(
				Messages.PartDimensionInterrupted
			);

			return;
		}

		// Example: a single point gives one line in each direction, no spans and therefore no
		// plans, and the message reports 1 and 1.
		if (plans.Count == 0)
		{
			editor.WriteMessage(
				Messages.NoPartDimensions +
				firstLineCount +
				Messages.NoPartDimensionsInfix +
				secondLineCount +
				Messages.MessageSuffix
			);

			return;
		}

		// Arranging re-reads the new dimensions from the database and collects point groups from
		// the original selection.
		if (!TryArrangeNewlyCreatedDimensions(
				document,
				selected.Value.GetObjectIds(),
				createdDimensionIds,
				createdDimensionPlansById,
				settings,
				out int changed,
				out int skipped,
				out int recalculatedProblemCount))
		{
			// The created dimensions stay in the drawing even when arranging fails, because they
			// were committed above; the message reports how many were made.
			editor.WriteMessage(
				Messages.CompletedPrefix +
				Messages.ProductName +
				Messages.PartDimensionFailed +
				createdDimensionIds.Count +
				Messages.PartDimensionFailedSuffix
			);

			return;
		}

		// Extraction failures are added so the total covers both collection and arranging.
		recalculatedProblemCount +=
			extraction.Failures.Count;

		editor.WriteMessage(
			Messages.CompletedPrefix +
			Messages.ProductName +
			Messages.CreatedLabel +
			createdDimensionIds.Count +
			Messages.PartChangedLabel +
			changed +
			Messages.SkippedLabel +
			skipped +
			Messages.AttentionLabel +
			recalculatedProblemCount +
			Messages.MessageSuffix
		);
	}

	/// <summary>
	/// Writes the scan of the selected dimensions and the effective calculator settings to a JSON
	/// text file; nothing is solved and the drawing is not changed.
	/// </summary>
	[CommandMethod("DIMARRANGEEXPORT")]
	public void Export()
	{
		Document? document = Application.DocumentManager.MdiActiveDocument;

		if (document == null)
		{
			return;
		}

		Editor editor = document.Editor;

		PromptSelectionOptions selectionOptions = new PromptSelectionOptions
		{
			MessageForAdding = Messages.SelectDimensionsToExport,
		};

		PromptSelectionResult selected =
			editor.GetSelection(selectionOptions);

		if (selected.Status != PromptStatus.OK)
		{
			editor.WriteMessage(Messages.ExportCancelled);
			return;
		}

		ArrangementSettings settings;

		using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
		{
			settings = ArrangementSettings.Load(document.Database, transaction);
			transaction.Commit();
		}

		if (!PromptString(
				editor,
				Messages.ArrangementStartPrompt,
				new[] { Messages.ContinueKeyword, Messages.SettingsKeyword },
				Messages.ContinueKeyword,
				out string selectedMode))
		{
			editor.WriteMessage(Messages.ExportCancelled);
			return;
		}

		if (string.Equals(selectedMode, Messages.SettingsKeyword, StringComparison.OrdinalIgnoreCase))
		{
			if (!ShowOptionsDialog(editor, settings))
			{
				editor.WriteMessage(Messages.ExportCancelled);
				return;
			}

			using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
			{
				settings.Save(document.Database, transaction);
				transaction.Commit();
			}
		}

		PointSourceSet scanned =
			ScanSelectedDimensions(
				document.Database,
				selected.Value,
				settings,
				out double selectedBlockScale,
				out PhaseTimings _);

		// The save dialog comes after the scan, so the scan has already run if the user then
		// cancels it.
		PromptSaveFileOptions saveOptions = new PromptSaveFileOptions(Messages.ExportDialogTitle)
		{
			Filter = Messages.ExportDialogFilter,
		};

		PromptFileNameResult saveResult = editor.GetFileNameForSave(saveOptions);

		if (saveResult.Status != PromptStatus.OK)
		{
			editor.WriteMessage(Messages.ExportCancelled);
			return;
		}

		// Appends the export extension only when the chosen name has none.
		string fileName = EnsureExtension(saveResult.StringResult);

		ExportResult exportResult = CreateExportResult(
			document.Name,
			settings,
			scanned,
			selectedBlockScale);

		// Only the write is guarded; an I/O error becomes a command-line message.
		try
		{
			// Encoding.UTF8 makes File.WriteAllText write a byte order mark before the text.
			File.WriteAllText(
				fileName,
				CreateExportText(exportResult),
				Encoding.UTF8);
		}
		catch (Exception ex)
		{
			editor.WriteMessage(
				Messages.ExportFailed +
				ex.Message);

			return;
		}

		editor.WriteMessage(
			Messages.ExportComplete +
			fileName);
	}

	/// <summary>
	/// Opens the help file that sits next to the add-in assembly, using the program registered for
	/// its type.
	/// </summary>
	[CommandMethod("DIMARRANGEHELP")]
	public void Help()
	{
		// Help and About work without an open drawing; with no editor their messages are simply
		// dropped.
		Editor? editor = Application.DocumentManager.MdiActiveDocument?.Editor;

		string helpPath = Path.Combine(
			GetProductDirectory(), Messages.HelpFileName);

		if (!File.Exists(helpPath))
		{
			editor?.WriteMessage(
				Messages.HelpNotFound +
				helpPath);

			return;
		}

		OpenProductResource(
			helpPath,
			editor,
			Messages.HelpResourceName);
	}

	[CommandMethod("DIMARRANGEABOUT")]
	public void About()
	{
		Editor? editor = Application.DocumentManager.MdiActiveDocument?.Editor;

		editor?.WriteMessage(Messages.AboutHeader);

		// The form is disposed after the modal dialog returns; its FormClosed handler has already
		// released the logo image.
		using (Form form = CreateUtilityForm(editor))
		{
			Application.ShowModalDialog(form);
		}
	}

	/// <summary>
	/// Folder of the add-in assembly, falling back to the application base directory when no
	/// directory can be taken from the assembly location.
	/// </summary>
	private static string GetProductDirectory()
	{
		return
			Path.GetDirectoryName(
				Assembly.GetExecutingAssembly().Location
			) ?? AppContext.BaseDirectory;
	}

	/// <summary>
	/// UseShellExecute lets a file path, web address or mail link open in its registered program;
	/// failures are written to the editor instead of being thrown.
	/// </summary>
	private static void OpenProductResource(
		string resourcePath,
		Editor? editor,
		string resourceName)
	{
		try
		{
			Process.Start(
				new ProcessStartInfo
				{
					FileName = resourcePath,
					UseShellExecute = true
				}
			);
		}
		catch (Exception ex)
		{
			editor?.WriteMessage(
				Messages.CouldNotOpen +
				resourceName +
				Messages.ColonSeparator +
				ex.Message
			);
		}
	}

	/// <summary>
	/// Compares today's local date with the expiry date: after it the command is refused with a
	/// message and an alert, and from one month before it a warning is printed but the command
	/// still runs.
	/// </summary>
	private static bool IsProductLicenseValid(Editor editor, string commandName)
	{
		DateTime today = DateTime.Today;
		string expiryText = LicenseExpiryDate.ToString(
			Messages.ShortDateFormat,
			CultureInfo.InvariantCulture
		);

		// Strictly greater, so the expiry day itself still works.
		if (today > LicenseExpiryDate)
		{
			string message =
				Messages.ProductName +
				Messages.Space +
				commandName +
				Messages.LicenseExpiredMiddle +
				expiryText +
				Messages.LicenseContactInfix +
				Messages.SupportText +
				Messages.LicenseRenewalSuffix;

			editor.WriteMessage(Messages.PrefixProduct + message);

			Application.ShowAlertDialog(
				message
			);

			return false;
		}

		// AddMonths(-1) gives the same day one month earlier, so the warning window runs from
		// there up to and including the expiry day.
		if (today >= LicenseExpiryDate.AddMonths(-1))
		{
			editor.WriteMessage(
				Messages.LicenseExpiringPrefix +
				Messages.ProductName +
				Messages.Space +
				commandName +
				Messages.LicenseExpiringMiddle +
				expiryText +
				Messages.LicenseContactInfix +
				Messages.SupportText +
				Messages.LicenseRenewalSuffix
			);
		}

		return true;
	}

	/// <summary>
	/// Conditional on DEBUG: in builds without that symbol, calls to this method and the evaluation
	/// of their arguments are left out.
	/// </summary>
	[Conditional("DEBUG")]
	private static void Debug(Editor editor, string message)
	{
		editor.WriteMessage(message);
	}

	/// <summary>
	/// Builds the About dialog as a two-column table: the logo on the left spans the first five
	/// rows, the right column holds the product name, license text and four links, and an OK footer
	/// spans both columns in the last row.
	/// </summary>
	private static Form CreateUtilityForm(Editor? editor)
	{
		const int OuterPadding = 18;
		const int LogoColumnWidth = 92;
		const int UtilityFormWidth = 470;
		const int UtilityFormHeight = 405;
		const int ButtonWidth = 88;
		const int ButtonHeight = 30;
		const int RowHeight = 30;
		const int TopRowHeight = 42;
		const int CardTextHeight = 92;
		// Seven rows: header, license text, four link rows and the footer; the seven RowStyles
		// added below must stay in step with this count.
		const int TotalRowCount = 7;
		const int LabelTop = 0;
		const int TextFontSize = 9;
		const int HeaderFontSize = 16;
		const int ProductInfoRowSpan = 5;
		const int ProductInfoRowStart = 0;

		Color surface = Color.White;
		Color text = Color.FromArgb(37, 49, 63);
		Color mutedText = Color.FromArgb(68, 80, 95);

		Form form = new Form
		{
			Text = Messages.AboutTitle,
			Width = UtilityFormWidth,
			Height = UtilityFormHeight,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			StartPosition = FormStartPosition.CenterScreen,
			ShowIcon = false,
			ShowInTaskbar = false,
			Font = new Font(Messages.FontName, TextFontSize),
		};

		TableLayoutPanel layout = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = TotalRowCount,
			Padding = new Padding(OuterPadding),
			BackColor = surface,
		};

		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LogoColumnWidth));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TopRowHeight));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, CardTextHeight));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

		PictureBox logoBox = CreateLogoBox();

		// A row span of 5 keeps the logo beside the header, the license text and the first three
		// links.
		layout.Controls.Add(logoBox, 0, ProductInfoRowStart);
		layout.SetRowSpan(logoBox, ProductInfoRowSpan);

		Label productLabel = new Label
		{
			Text = Messages.ProductName,
			Dock = DockStyle.Fill,
			Font = new Font(Messages.FontName, HeaderFontSize, FontStyle.Bold),
			ForeColor = text,
			TextAlign = ContentAlignment.MiddleLeft,
		};

		layout.Controls.Add(productLabel, 1, LabelTop);

		Label licenseInfoLabel = new Label
		{
			Text = Messages.LicensedTo,
			Dock = DockStyle.Fill,
			ForeColor = mutedText,
			AutoEllipsis = false,
		};

		layout.Controls.Add(licenseInfoLabel, 1, 1);

		LinkLabel websiteLink = CreateLinkLabel(
			Messages.WebsiteText,
			Messages.WebsiteUrl,
			editor,
			Messages.CouldNotOpenWebsiteAt);

		layout.Controls.Add(websiteLink, 1, 2);

		LinkLabel supportLink = CreateLinkLabel(
			Messages.SupportLinkText,
			Messages.SupportMailto,
			editor,
			Messages.CouldNotOpenEmailClientFor);

		layout.Controls.Add(supportLink, 1, 3);

		LinkLabel privacyLink = CreateLinkLabel(
			Messages.PrivacyPolicy,
			Path.Combine(GetProductDirectory(), Messages.PrivacyPolicyFileName),
			editor,
			Messages.CouldNotOpenPrivacyPolicyAt);

		layout.Controls.Add(privacyLink, 1, 4);

		LinkLabel noticesLink = CreateLinkLabel(
			Messages.ThirdPartyNotices,
			Path.Combine(GetProductDirectory(), Messages.ThirdPartyNoticesFileName),
			editor,
			Messages.CouldNotOpenThirdPartyNoticesAt);

		layout.Controls.Add(noticesLink, 1, 5);

		FlowLayoutPanel footer = new FlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.RightToLeft,
		};

		Button okButton = new Button
		{
			Text = Messages.Ok,
			DialogResult = DialogResult.OK,
			Width = ButtonWidth,
			Height = ButtonHeight,
		};

		footer.Controls.Add(okButton);

		// The footer sits in the last, percent-sized row, so it takes the remaining height.
		layout.Controls.Add(footer, 0, 6);
		layout.SetColumnSpan(footer, 2);

		form.Controls.Add(layout);
		// AcceptButton together with DialogResult.OK lets Enter or a click close the modal dialog
		// with OK.
		form.AcceptButton = okButton;
		// Image.FromFile keeps the file open until the image is disposed, so the logo is released
		// when the form closes.
		form.FormClosed += delegate
		{
			logoBox.Image?.Dispose();
		};

		return form;
	}

	/// <summary>
	/// The logo is optional: with no file beside the assembly the picture box stays empty.
	/// </summary>
	private static PictureBox CreateLogoBox()
	{
		const int LogoSize = 72;
		const int LogoMarginTop = 6;
		const int LogoMarginRight = 20;

		string logoPath = Path.Combine(
			GetProductDirectory(),
			Messages.LogoFileName
		);

		PictureBox logoBox = new PictureBox
		{
			Width = LogoSize,
			Height = LogoSize,
			Margin = new Padding(
				0,
				LogoMarginTop,
				LogoMarginRight,
				0
			),
			SizeMode = PictureBoxSizeMode.Zoom,
		};

		if (File.Exists(logoPath))
		{
			logoBox.Image = System.Drawing.Image.FromFile(logoPath);
		}

		return logoBox;
	}

	/// <summary>
	/// The whole text is one link carrying its target in LinkData; a click opens the target through
	/// OpenProductResource, which reports any failure with the given message.
	/// </summary>
	private static LinkLabel CreateLinkLabel(
		string text,
		string target,
		Editor? editor,
		string cannotOpenMessage)
	{
		LinkLabel label = new LinkLabel
		{
			Text = text,
			Dock = DockStyle.Fill,
			LinkColor = Color.FromArgb(8, 145, 178),
			ActiveLinkColor = Color.FromArgb(69, 111, 165),
			VisitedLinkColor = Color.FromArgb(69, 111, 165),
			TextAlign = ContentAlignment.MiddleLeft,
		};

		label.Links.Add(0, text.Length, target);
		label.LinkClicked += delegate (object? sender, LinkLabelLinkClickedEventArgs e)
		{
			if (e.Link?.LinkData is string linkText)
			{
				OpenProductResource(linkText, editor, cannotOpenMessage);
			}
		};

		return label;
	}

	/// <summary>
	/// WriteSettings is called only after OK, so cancelling returns false without copying the
	/// dialog values into the settings object.
	/// </summary>
	private static bool ShowOptionsDialog(
		Editor editor,
		ArrangementSettings settings)
	{
		using (OptionsForm form = new OptionsForm(settings))
		{
			if (Application.ShowModalDialog(form) != DialogResult.OK)
			{
				return false;
			}

			form.WriteSettings(settings);

			return true;
		}
	}

	/// <summary>
	/// Asks for an arrangement mode keyword with the current mode as default. Enter keeps the
	/// current mode, and cancel returns false with mode still equal to current.
	/// </summary>
	private static bool PromptArrangementMode(
		Editor editor,
		ExportKind current,
		out ExportKind mode)
	{
		mode = current;
		string currentText = ToPromptText(current);

		PromptKeywordOptions options = new PromptKeywordOptions(
			Messages.ArrangementModePromptPrefix + currentText + Messages.RightBracketPeriod)
		{
			AllowNone = true,
		};

		foreach (string keyword in new[]
		{
			Messages.Both,
			Messages.Outside,
			Messages.Inside,
			Messages.SetFlipOnly,
		})
		{
			options.Keywords.Add(keyword);
		}

		PromptResult result = editor.GetKeywords(options);

		if (result.Status == PromptStatus.Cancel)
		{
			return false;
		}

		// An empty answer falls back to the current mode's keyword, which ParseArrangementMode
		// maps back to a kind.
		string text = string.IsNullOrWhiteSpace(result.StringResult)
			? currentText
			: result.StringResult;

		mode = ParseArrangementMode(text);

		// Any other status returns false, although mode has already been assigned from the text.
		return
			result.Status == PromptStatus.OK ||
			result.Status == PromptStatus.None;
	}

	/// <summary>
	/// Only the append keyword, in any letter case, selects Append; every other text, empty
	/// included, means Overwrite.
	/// </summary>
	private static WriteMode ParseWriteMode(string text)
	{
		if (!string.Equals(
			text,
			Messages.AppendKeyword,
			StringComparison.OrdinalIgnoreCase))
		{
			return WriteMode.Overwrite;
		}

		return WriteMode.Append;
	}

	/// <summary>
	/// Asks four yes/no questions in order, each defaulting to whether that flag is set in current;
	/// cancelling any question abandons the rest and returns false with flags left at None.
	/// </summary>
	private static bool PromptFilterFlags(
		Editor editor,
		FilterFlags current,
		out FilterFlags flags)
	{
		flags = FilterFlags.None;

		if (!PromptBoolean(
			editor,
			Messages.FlipOutsideLinesPrompt,
			current.HasFlag(FilterFlags.Primary),
			out bool primary))
		{
			return false;
		}

		if (!PromptBoolean(
			editor,
			Messages.FlipInsideLinesPrompt,
			current.HasFlag(FilterFlags.Secondary),
			out bool secondary))
		{
			return false;
		}

		if (!PromptBoolean(
			editor,
			Messages.FlipPointsPrompt,
			current.HasFlag(FilterFlags.Tertiary),
			out bool tertiary))
		{
			return false;
		}

		if (!PromptBoolean(
			editor,
			Messages.FlipArrowsPrompt,
			current.HasFlag(FilterFlags.Quaternary),
			out bool quaternary))
		{
			return false;
		}

		// The flags are combined only after all four answers, so a cancel midway never yields a
		// partial set.
		if (primary)
		{
			flags = flags | FilterFlags.Primary;
		}

		if (secondary)
		{
			flags = flags | FilterFlags.Secondary;
		}

		if (tertiary)
		{
			flags = flags | FilterFlags.Tertiary;
		}

		if (quaternary)
		{
			flags = flags | FilterFlags.Quaternary;
		}

		// At least one flag must be chosen; answering no to all four counts as a failed prompt.
		if (flags == FilterFlags.None)
		{
			editor.WriteMessage(Messages.NoFlipSelected);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Yes/no prompt built on PromptString; any answer other than the yes keyword counts as no.
	/// </summary>
	private static bool PromptBoolean(
		Editor editor,
		string message,
		bool current,
		out bool value)
	{
		value = current;

		if (!PromptString(
			editor,
			message,
			new[]
			{
				Messages.No,
				Messages.Yes
			},
			current ? Messages.Yes : Messages.No,
			out string text))
		{
			return false;
		}

		value = string.Equals(
			text,
			Messages.Yes,
			StringComparison.OrdinalIgnoreCase);

		return true;
	}

	/// <summary>
	/// Keyword prompt whose text lists the keywords joined by the slash separator and then the
	/// default in brackets; AllowNone lets Enter return None, which keeps current.
	/// </summary>
	private static bool PromptString(
		Editor editor,
		string message,
		string[] keywords,
		string current,
		out string value)
	{
		value = current;

		PromptKeywordOptions options =
			new PromptKeywordOptions(
				message + Messages.BracketSp + string.Join(Messages.SlashSp, keywords) + Messages.RBracketSpDef + current +
				Messages.RightBracketPeriod
			)
			{
				AllowNone = true
			};

		foreach (string keyword in keywords)
		{
			options.Keywords.Add(keyword);
		}

		PromptResult result =
			editor.GetKeywords(
				options
			);

		// Cancel returns false while value still holds current.
		if (result.Status == PromptStatus.Cancel)
		{
			return false;
		}

		// A blank result, as after Enter, keeps the default instead of an empty string.
		value = string.IsNullOrWhiteSpace(
			result.StringResult
		)
			? current
			: result.StringResult;

		return
			result.Status == PromptStatus.OK ||
			result.Status == PromptStatus.None;
	}

	/// <summary>
	/// Positive-number prompt: the editor rejects zero and negatives, and Enter accepts current as
	/// the default.
	/// </summary>
	private static bool PromptDouble(
		Editor editor,
		string message,
		double current,
		out double value)
	{
		value = current;

		PromptDoubleOptions options = new PromptDoubleOptions(
			message +
			Messages.RBracketColon +
			current.ToString(CultureInfo.CurrentCulture) + Messages.RightBracketPeriod)
		{
			AllowNegative = false,
			AllowZero = false,
			DefaultValue = current,
			UseDefaultValue = true,
		};

		PromptDoubleResult result = editor.GetDouble(options);

		if (result.Status == PromptStatus.Cancel)
		{
			return false;
		}

		// Value is read only for OK; for None the current value is kept explicitly.
		value = result.Status == PromptStatus.OK
			? result.Value
			: current;

		return
			result.Status == PromptStatus.OK ||
			result.Status == PromptStatus.None;
	}

	/// <summary>
	/// Formats the settings summary with the invariant culture; the argument order must match the
	/// placeholders in SettingsSummaryFormat.
	/// </summary>
	private static string SettingsText(ArrangementSettings settings)
	{
		string flipText = settings.IsFlipOnly
			? Messages.FlipOnlySummary
			: ArrangementSettings.ToText(settings.Flags);

		// Zero or fewer precision digits is shown as the automatic text.
		string precisionText = settings.PrecisionDigits > 0
			? settings.PrecisionDigits.ToString(CultureInfo.InvariantCulture)
			: Messages.AutomaticPrecision;

		return string.Format(
			CultureInfo.InvariantCulture,
			Messages.SettingsSummaryFormat,
			ArrangementSettings.ToText(settings.Orientation),
			ModeText(settings.Kind),
			settings.TextHeight,
			settings.ExtensionOffset,
			settings.Spacing,
			settings.PointSpacing,
			settings.TextGap,
			flipText,
			ArrangementSettings.ToText(settings.TextHeightMode),
			settings.TextScale,
			precisionText,
			settings.Tolerance,
			settings.PointLimit,
			settings.GroupLimit
		);
	}

	/// <summary>
	/// Total milliseconds in the message format and invariant culture, followed by the suffix.
	/// </summary>
	private static string FormatMilliseconds(TimeSpan value)
	{
		return
			value.TotalMilliseconds.ToString(
				Messages.MillisecondsFormat,
				CultureInfo.InvariantCulture) +
			Messages.MillisecondsSuffix;
	}

	/// <summary>
	/// Joins the delays, retry count, jitter, stage timings, deadline and cooldown into one
	/// labelled line.
	/// </summary>
	private static string FormatResilienceOptions(ResilienceOptions options)
	{
		return
			Messages.InitialDelayLabel +
			FormatMilliseconds(options.InitialDelay) +
			Messages.MaxDelayLabel +
			FormatMilliseconds(options.MaxDelay) +
			Messages.BackoffStepLabel +
			FormatMilliseconds(options.BackoffStep) +
			Messages.MaxRetriesLabel +
			options.MaxRetries +
			Messages.JitterLabel +
			FormatMilliseconds(options.Jitter) +
			Messages.BracketSp +
			FormatStageTimings(options.Timeouts) +
			Messages.DeadlineLabel +
			FormatMilliseconds(options.Deadline) +
			Messages.CooldownLabel +
			FormatMilliseconds(options.Cooldown);
	}

	/// <summary>
	/// Lists each stage time and the total in a fixed order, each with its label.
	/// </summary>
	private static string FormatStageTimings(StageTimings timings)
	{
		return
			Messages.CollectionTimeLabel +
			FormatMilliseconds(timings.Collection) +
			Messages.GroupingTimeLabel +
			FormatMilliseconds(timings.Grouping) +
			Messages.PlanningTimeLabel +
			FormatMilliseconds(timings.Planning) +
			Messages.SolvingTimeLabel +
			FormatMilliseconds(timings.Solving) +
			Messages.ApplyingTimeLabel +
			FormatMilliseconds(timings.Applying) +
			Messages.WritingTimeLabel +
			FormatMilliseconds(timings.Writing) +
			Messages.TotalTimeLabel +
			FormatMilliseconds(timings.Total);
	}

	/// <summary>
	/// Only text starting with the chain prefix selects Chain; any other answer means Fan.
	/// </summary>
	private static LinkPattern ParseLinkPattern(string value)
	{
		if (!value.StartsWith(
			Messages.ChainPrefix,
			StringComparison.OrdinalIgnoreCase
		))
		{
			return LinkPattern.Fan;
		}

		return LinkPattern.Chain;
	}

	/// <summary>
	/// The first-side prefix is checked before the second; text matching neither falls back to
	/// Both.
	/// </summary>
	private static SideChoice ParseSideChoice(
		string value)
	{
		if (value.StartsWith(
			Messages.FirstSidePrefix,
			StringComparison.OrdinalIgnoreCase
		))
		{
			return SideChoice.First;
		}

		if (value.StartsWith(
			Messages.SecondSidePrefix,
			StringComparison.OrdinalIgnoreCase
		))
		{
			return SideChoice.Second;
		}

		return SideChoice.Both;
	}

	/// <summary>
	/// Groups points into lines of equal X for the first side and of equal Y for the second, links
	/// the lines of each side into spans, and makes one candidate per span; every candidate shares
	/// one gap.
	/// </summary>
	private static List<DimensionCandidate> PlanGeneratedDimensions(
		IReadOnlyList<PlanarPoint> points,
		LinkPattern linkPattern,
		SideChoice sideChoice,
		ArrangementSettings settings,
		double scale,
		out int firstLineCount,
		out int secondLineCount)
	{
		List<DimensionCandidate> plans =
			new List<DimensionCandidate>();

		// Both counts are output even when no plans follow, so the caller can explain an empty
		// result.
		List<AlignmentLine> firstLines = BuildAlignmentLines(points, true);
		List<AlignmentLine> secondLines = BuildAlignmentLines(points, false);

		firstLineCount = firstLines.Count;
		secondLineCount = secondLines.Count;

		// Checked after counting, so an empty point list still reports zero lines.
		if (points.Count == 0)
		{
			return plans;
		}

		// Lines are sorted by position, so the first and last entries are the extremes; a side
		// without lines contributes zero.
		double firstStart = firstLines.Count == 0 ? 0.0 : firstLines[0].Position;
		double secondStart = secondLines.Count == 0 ? 0.0 : secondLines[0].Position;
		double firstEnd = firstLines.Count == 0 ? 0.0 : firstLines[firstLines.Count - 1].Position;
		double secondEnd = secondLines.Count == 0 ? 0.0 : secondLines[secondLines.Count - 1].Position;

		// The gap depends on the extent of all points, not on each span.
		double gap =
			CalculateGap(
				firstStart,
				secondStart,
				firstEnd,
				secondEnd,
				scale);

		if (sideChoice == SideChoice.First || sideChoice == SideChoice.Both)
		{
			AddCandidates(
				plans,
				firstLines,
				linkPattern,
				true,
				FirstSideDirection(settings),
				gap,
				scale);
		}

		if (sideChoice == SideChoice.Second || sideChoice == SideChoice.Both)
		{
			AddCandidates(
				plans,
				secondLines,
				linkPattern,
				false,
				SecondSideDirection(settings),
				gap,
				scale);
		}

		return plans;
	}

	/// <summary>
	/// Names are numbered by the running count of the whole candidate list, so second-side numbers
	/// continue after the first side's; with three first-side candidates the first second-side name
	/// ends in 3.
	/// </summary>
	private static void AddCandidates(
		ICollection<DimensionCandidate> candidates,
		IReadOnlyList<AlignmentLine> lines,
		LinkPattern linkPattern,
		bool isFirst,
		double direction,
		double gap,
		double scale)
	{
		foreach (DimensionSpan span in BuildSpans(lines, linkPattern))
		{
			string name =
				Messages.GeneratedNamePrefix +
				(isFirst ? Messages.FirstSidePrefix : Messages.SecondSidePrefix) +
				Messages.GeneratedNameInfix +
				candidates.Count.ToString(CultureInfo.InvariantCulture);

			// The min points of both lines become the start and end points and their max points
			// the line points; the sign of the gap later picks between them through StartAnchor
			// and EndAnchor.
			candidates.Add(
				new DimensionCandidate(
					name,
					isFirst,
					span.First.MinPoint,
					span.Second.MinPoint,
					span.First.MaxPoint,
					span.Second.MaxPoint,
					direction * gap,
					scale));
		}
	}

	/// <summary>
	/// Fan links the first line to every other line; Chain links each line to the next and adds the
	/// overall span. Example with positions 0, 10 and 25: Fan gives 0–10 and 0–25, Chain gives
	/// 0–10, 10–25 and 0–25.
	/// </summary>
	private static List<DimensionSpan> BuildSpans(
		IReadOnlyList<AlignmentLine> lines,
		LinkPattern linkPattern)
	{
		List<DimensionSpan> spans = new List<DimensionSpan>();

		// Fewer than two lines cannot span anything.
		if (lines.Count < 2)
		{
			return spans;
		}

		if (linkPattern == LinkPattern.Fan)
		{
			AlignmentLine origin = lines[0];

			for (int index = 1; index < lines.Count; index++)
			{
				AddSpan(spans, origin, lines[index]);
			}

			return spans;
		}

		for (int index = 0; index < lines.Count - 1; index++)
		{
			AddSpan(spans, lines[index], lines[index + 1]);
		}

		// With exactly two lines this overall span repeats the only neighbour span and is dropped
		// by AddSpan.
		AddSpan(spans, lines[0], lines[lines.Count - 1]);

		return spans;
	}

	/// <summary>
	/// Skips spans whose ends lie within 1e-6 of each other and spans already present with the same
	/// start and end positions.
	/// </summary>
	private static void AddSpan(
		ICollection<DimensionSpan> spans,
		AlignmentLine start,
		AlignmentLine end)
	{
		if (Math.Abs(end.Position - start.Position) <= 0.000001)
		{
			return;
		}

		if (spans.Any(
			span =>
				Math.Abs(span.First.Position - start.Position) <= 0.000001 &&
				Math.Abs(span.Second.Position - end.Position) <= 0.000001))
		{
			return;
		}

		spans.Add(new DimensionSpan(start, end));
	}

	/// <summary>
	/// Sorts the finite points by X or by Y and sweeps them into groups whose coordinate is within
	/// 1e-6 of the group's first point.
	/// </summary>
	private static List<AlignmentLine> BuildAlignmentLines(
		IReadOnlyList<PlanarPoint> points,
		bool groupByX)
	{
		// NaN and infinite coordinates are dropped before sorting, so they can neither form lines
		// nor disturb the ordering.
		List<PlanarPoint> ordered =
			points
				.Where(
					point =>
						!double.IsNaN(point.X) &&
						!double.IsInfinity(point.X) &&
						!double.IsNaN(point.Y) &&
						!double.IsInfinity(point.Y))
				.OrderBy(point => groupByX ? point.X : point.Y)
				.ToList();

		List<AlignmentLine> lines = new List<AlignmentLine>();

		int index = 0;

		while (index < ordered.Count)
		{
			List<PlanarPoint> group = new List<PlanarPoint> { ordered[index] };

			double position = groupByX ? ordered[index].X : ordered[index].Y;

			index++;

			for (; index < ordered.Count; index++)
			{
				// The comparison is with the group's first coordinate, not with the previous
				// point: 0, 0.0000008 and 0.0000016 split into two groups because the third is
				// 1.6e-6 from the first.
				if (Math.Abs((groupByX ? ordered[index].X : ordered[index].Y) - position) > 0.000001)
				{
					break;
				}

				group.Add(ordered[index]);
			}

			// The line's position is the smallest coordinate in its group.
			lines.Add(CreateAlignmentLine(group, position, groupByX));
		}

		return lines;
	}

	/// <summary>
	/// For an X line the min point is the lowest point and the max point the highest, ties broken
	/// by X; for a Y line the min point is the rightmost and the max point the leftmost, ties
	/// broken by Y.
	/// </summary>
	private static AlignmentLine CreateAlignmentLine(
		IReadOnlyList<PlanarPoint> points,
		double position,
		bool groupByX)
	{
		// Positions within Tolerances.Epsilon of zero are snapped to exactly 0.0.
		double normalizedPosition = Math.Abs(position) <= Tolerances.Epsilon ? 0.0 : position;

		if (groupByX)
		{
			return new AlignmentLine(
				normalizedPosition,
				points.OrderBy(point => point.Y).ThenBy(point => point.X).First(),
				points.OrderByDescending(point => point.Y).ThenBy(point => point.X).First());
		}

		return new AlignmentLine(
			normalizedPosition,
			points.OrderByDescending(point => point.X).ThenBy(point => point.Y).First(),
			points.OrderBy(point => point.X).ThenBy(point => point.Y).First());
	}

	/// <summary>
	/// First-side dimensions go in the positive direction only when flip-only is off and the
	/// primary flag is set without the secondary; otherwise the direction is negative.
	/// </summary>
	private static double FirstSideDirection(ArrangementSettings settings)
	{
		if (!settings.IsFlipOnly &&
			settings.Flags.HasFlag(FilterFlags.Primary) &&
			!settings.Flags.HasFlag(FilterFlags.Secondary))
		{
			return 1.0;
		}

		return -1.0;
	}

	/// <summary>
	/// Second-side rule: negative only when flip-only is off and the quaternary flag is set without
	/// the tertiary; otherwise positive.
	/// </summary>
	private static double SecondSideDirection(ArrangementSettings settings)
	{
		if (!settings.IsFlipOnly &&
			settings.Flags.HasFlag(FilterFlags.Quaternary) &&
			!settings.Flags.HasFlag(FilterFlags.Tertiary))
		{
			return -1.0;
		}

		return 1.0;
	}

	/// <summary>
	/// The gap is the larger of four times the scale and 3% of the diagonal of the line extents.
	/// Example: width 300 and height 400 give a diagonal of 500 and 15; with scale 2 the floor is
	/// 8, so the gap is 15.
	/// </summary>
	private static double CalculateGap(
		double firstStart,
		double secondStart,
		double firstEnd,
		double secondEnd,
		double scale)
	{
		double width = Math.Abs(firstEnd - firstStart);
		double height = Math.Abs(secondEnd - secondStart);
		double diagonal = Math.Sqrt(width * width + height * height);

		return Math.Max(scale * 4.0, diagonal * 0.03);
	}

	/// <summary>
	/// Multiplies two system variables read by name; a missing, unparsable or non-positive value
	/// falls back to 0.1 for the scale and 1.0 for the units, so an unset scale with units 2 gives
	/// 0.2.
	/// </summary>
	private static double ReadPartScale()
	{
		double scale =
			TryReadSystemDouble(Messages.PartScaleVariable, out double scaleValue) && scaleValue > 0.0
				? scaleValue
				: 0.1;

		double units =
			TryReadSystemDouble(Messages.PartUnitsVariable, out double unitsValue) && unitsValue > 0.0
				? unitsValue
				: 1.0;

		return scale * units;
	}

	/// <summary>
	/// Tries the invariant culture first and then the current culture; the empty text
	/// GetSystemValue returns on failure fails both parses and yields false.
	/// </summary>
	private static bool TryReadSystemDouble(string name, out double value)
	{
		value = 0.0;

		string text = GetSystemValue(name);

		return
			double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
			double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
	}

	/// <summary>
	/// The extension line origins and the dimension line point all come from the plan at its own
	/// gap: a negative gap anchors on the min points, zero or positive on the max points.
	/// </summary>
	private static RotatedDimension CreateRotatedDimension(
		Database database,
		DimensionCandidate plan)
	{
		DimensionGeometry segment =
			plan.ToSegment(plan.Gap);

		Point3d xLine1 =
			ToPoint3d(
				plan.StartAnchor(plan.Gap));

		Point3d xLine2 =
			ToPoint3d(plan.EndAnchor(plan.Gap));

		// Z is 0.0 because generated dimensions are planned on the XY plane.
		Point3d dimensionLine =
			CalculateDesiredPoint(
				segment,
				plan.Gap,
				0.0);

		// The empty text argument lets the dimension display its measured value.
		RotatedDimension dimension =
			new RotatedDimension(
				plan.Angle,
				xLine1,
				xLine2,
				dimensionLine,
				string.Empty,
				database.Dimstyle);

		// SetDatabaseDefaults applies the database's current defaults for properties such as layer
		// and color; the dimension style is then set to the current one again.
		dimension.SetDatabaseDefaults(database);

		dimension.DimensionStyle =
			database.Dimstyle;

		dimension.UsingDefaultTextPosition =
			true;

		return dimension;
	}

	private static Point3d ToPoint3d(PlanarPoint value)
	{
		return new Point3d(
			value.X,
			value.Y,
			0.0);
	}

	/// <summary>
	/// Reads the created dimensions back, derives block scale and spacing from the shortest of
	/// them, collects point groups from the original selection with those values, solves, and then
	/// moves each created dimension. Returns false if nothing could be read back, on cancel and on
	/// a solver error.
	/// </summary>
	private static bool TryArrangeNewlyCreatedDimensions(
		Document document,
		IEnumerable<ObjectId> originalIds,
		IReadOnlyList<ObjectId> newIds,
		IReadOnlyDictionary<ObjectId, DimensionCandidate> plansById,
		ArrangementSettings settings,
		out int changed,
		out int skipped,
		out int recalculatedProblemCount
	)
	{
		changed = 0;
		skipped = 0;
		recalculatedProblemCount = 0;

		Editor editor = document.Editor;

		EntityOutliner outliner = new EntityOutliner();

		PointSourceSet created;
		PointSourceSet context;
		double blockScale;
		double baseSpacing;
		double arrangementPointSpacing;

		// try/finally instead of using lets the early return commit first while the transaction is
		// still disposed on every path.
		Transaction readTransaction =
			document.Database.TransactionManager.StartTransaction();

		try
		{
			created =
				outliner.CollectObjects(
					newIds,
					readTransaction);

			// If none of the new ids became sources, the problem count is the scan failures and
			// the caller reports failure.
			if (created.Sources.Count == 0)
			{
				readTransaction.Commit();

				recalculatedProblemCount =
					created.Failures.Count;

				return false;
			}

			// The scale comes from the new dimensions, while the point groups come from the
			// original selection.
			double minimumSpanLength =
				GetMinimumSpanLength(
					created.Sources
				);

			blockScale =
				settings.ResolveBlockScale(
					minimumSpanLength);

			baseSpacing =
				settings.GetSpacingValue(
					blockScale);

			arrangementPointSpacing =
				settings.GetPointSpacingValue(
					blockScale);

			context =
				outliner.CollectObjectsWithOptions(
					originalIds,
					readTransaction,
					blockScale,
					baseSpacing,
					settings.PointLimit,
					settings.GroupLimit);

			readTransaction.Commit();
		}
		finally
		{
			readTransaction.Dispose();
		}

		// Failures from both reads are counted; the caller adds the extraction failures
		// afterwards.
		recalculatedProblemCount =
			created.Failures.Count +
			context.Failures.Count;

		List<DimensionGeometry> calculationDimensions =
			created.Sources
				.Select(
					item => item.Record.Geometry
				)
				.ToList();

		List<List<PlanarPoint>> calculationGroups =
			context.PointGroups
				.Select(
					group => group.ToList()
				)
				.ToList();

		ArrangedDimensionCalculator calculator =
			settings.CreateCalculator(
				baseSpacing,
				arrangementPointSpacing);

		Dictionary<string, double> arrangedOffsetsByHandle;

		try
		{
			// A cancel prints the part-specific message passed here instead of the default one.
			if (!TryCalculateArrangedDimensions(
					editor,
					calculationDimensions,
					calculationGroups,
					calculator,
					out RetryPlan? decision,
					out TimeSpan _,
					Messages.PartArrangementCancelled,
					Messages.PartArrangingMessage
				)
			)
			{
				return false;
			}

			arrangedOffsetsByHandle = decision!.Weights;
		}
		catch (Exception ex)
		{
			editor.WriteMessage(
				Messages.PartCalculationFailed +
				ex.Message);

			return false;
		}

		using (Transaction writeTransaction =
			document.Database.TransactionManager.StartTransaction())
		{
			foreach (OutlineEntry source in created.Sources)
			{
				DimensionGeometry geometry =
					source.Record.Geometry;

				if (!arrangedOffsetsByHandle.TryGetValue(
					geometry.Handle,
					out double arrangedOffset)
				)
				{
					continue;
				}

				if (writeTransaction.GetObject(
						source.ObjectId,
						OpenMode.ForWrite,
						false
					) is not Dimension autoCadDimension
				)
				{
					continue;
				}

				// For generated dimensions the plan is re-evaluated at the arranged offset, so a
				// change of sign moves the anchors to the other end of the lines; an offset of -15
				// uses the min points and +15 the max points.
				DimensionCandidate plan;
				DimensionGeometry target = geometry;

				// Dimensions with no plan keep their scanned geometry.
				if (plansById.TryGetValue(source.ObjectId, out plan))
				{
					target = plan.ToSegment(arrangedOffset);
				}

				Point3d desiredPoint =
					CalculateDesiredPoint(
						target,
						arrangedOffset,
						GetDimensionZ(autoCadDimension)
					);

				if (autoCadDimension is AlignedDimension aligned)
				{
					aligned.DimLinePoint = desiredPoint;
				}
				else if (autoCadDimension is RotatedDimension linear)
				{
					// The extension points move as well, so a generated dimension that changes
					// side measures from the points on that side.
					if (plansById.TryGetValue(
							source.ObjectId,
							out plan
						)
					)
					{
						linear.XLine1Point =
							ToPoint3d(plan.StartAnchor(arrangedOffset));

						linear.XLine2Point =
							ToPoint3d(plan.EndAnchor(arrangedOffset));
					}

					linear.DimLinePoint = desiredPoint;
				}
				else
				{
					continue;
				}

				autoCadDimension.UsingDefaultTextPosition = true;

				autoCadDimension.RecomputeDimensionBlock(true);

				autoCadDimension.RecordGraphicsModified(true);

				// Same counting rule as in Arrange: every dimension reaching this point is
				// rewritten, and only the counter differs.
				if (Math.Abs(arrangedOffset - geometry.CrossOffset) <= Tolerances.Epsilon)
				{
					skipped++;
				}
				else
				{
					changed++;
				}
			}

			writeTransaction.Commit();
		}

		return true;
	}

	/// <summary>
	/// Runs ArrangementSolver.Solve on a thread-pool task while the calling UI thread polls every
	/// 100 ms and pumps Windows messages, so AutoCAD stays responsive and the progress dialog can
	/// raise its Cancelled event.
	/// </summary>
	private static bool TryCalculateArrangedDimensions(
		Editor editor,
		List<DimensionGeometry> calculationDimensions,
		List<List<PlanarPoint>> calculationGroups,
		ArrangedDimensionCalculator calculator,
		out RetryPlan? decision,
		out TimeSpan calculationElapsed,
		string? cancellationMessage = null,
		string progressMessage = "Arranging dimensions...")
	{
		decision = null;
		calculationElapsed = TimeSpan.Zero;

		CancellationTokenSource cancellation = new CancellationTokenSource();

		try
		{
			ProgressForm? progress = null;

			Stopwatch progressStopwatch = Stopwatch.StartNew();

			// The token goes both to Task.Run and to the solver; if it is cancelled before the
			// task starts, the task itself is cancelled.
			Task<RetryPlan> calculationTask =
				Task.Run(
					() => ArrangementSolver.Solve(
						calculationDimensions,
						calculationGroups,
						calculator,
						cancellation.Token),
					cancellation.Token
				);

			try
			{
				while (!calculationTask.IsCompleted)
				{
					// Sleep plus DoEvents keeps every AutoCAD and form call on this thread; only
					// the solver runs on the worker.
					Thread.Sleep(100);

					// The dialog is created at most once, and only after DialogDelayMilliseconds,
					// so faster solves never show it.
					if (progress == null &&
						progressStopwatch.ElapsedMilliseconds >= DialogDelayMilliseconds)
					{
						progress = new ProgressForm(
							Messages.ProductName,
							progressMessage
						);

						progress.Cancelled +=
							delegate (object? sender, EventArgs e)
							{
								cancellation.Cancel();
							};

						Application.ShowModelessDialog(progress);
					}

					progress?.UpdateElapsed(
						progressStopwatch.Elapsed
					);

					System.Windows.Forms.Application.DoEvents();
				}

				// GetResult rethrows the solver's own exception rather than an AggregateException,
				// so OperationCanceledException is caught below and other errors reach the
				// caller's catch.
				decision = calculationTask.GetAwaiter().GetResult();
				return true;
			}
			catch (OperationCanceledException)
			{
				editor.WriteMessage(cancellationMessage ?? Messages.ArrangementCalculationCancelled);

				return false;
			}
			finally
			{
				// The elapsed time is recorded on every exit path, cancellation and failure
				// included.
				progressStopwatch.Stop();

				calculationElapsed =
					progressStopwatch.Elapsed;

				// DoEvents after closing lets the window close before the caller goes on to write
				// to the drawing.
				if (progress != null)
				{
					progress.Close();
					progress.Dispose();

					System.Windows.Forms
						.Application
						.DoEvents();
				}
			}
		}
		finally
		{
			// The token source is disposed on every exit from the method.
			cancellation.Dispose();
		}
	}

	/// <summary>
	/// Makes two read passes: the first collects the selection plainly to find the shortest
	/// dimension and from it the block scale; the second collects again with that scale, the base
	/// spacing and the point and group limits. The timings record each pass and the whole method.
	/// </summary>
	private static PointSourceSet ScanSelectedDimensions(
		Database database,
		SelectionSet selection,
		ArrangementSettings settings,
		out double selectedBlockScale,
		out PhaseTimings timings)
	{
		Stopwatch methodTimer =
			Stopwatch.StartNew();

		EntityOutliner outliner =
			new EntityOutliner();

		PointSourceSet initialScan;

		Stopwatch firstTransactionTimer =
			Stopwatch.StartNew();

		using (Transaction transaction = database.TransactionManager.StartTransaction())
		{
			initialScan =
				outliner.CollectSelection(
					selection,
					transaction
				);

			transaction.Commit();
		}

		firstTransactionTimer.Stop();

		double minimumSpanLength =
			GetMinimumSpanLength(
				initialScan.Sources);

		selectedBlockScale =
			settings.ResolveBlockScale(
				minimumSpanLength);

		double baseSpacing =
			settings.GetSpacingValue(
				selectedBlockScale);

		Stopwatch secondTransactionTimer =
			Stopwatch.StartNew();

		using (Transaction transaction = database.TransactionManager.StartTransaction())
		{
			PointSourceSet result = outliner.CollectSelectionWithOptions(
				selection,
				transaction,
				selectedBlockScale,
				baseSpacing,
				settings.PointLimit,
				settings.GroupLimit
			);

			transaction.Commit();

			secondTransactionTimer.Stop();

			methodTimer.Stop();

			timings = new PhaseTimings(
				firstTransactionTimer.Elapsed,
				secondTransactionTimer.Elapsed,
				methodTimer.Elapsed);

			return result;
		}
	}

	/// <summary>
	/// Shortest positive geometry length; zero and negative lengths are ignored, and if none remain
	/// the result is 0.1. Example: lengths 0, 12.5 and 4 give 4.
	/// </summary>
	private static double GetMinimumSpanLength(
		IEnumerable<OutlineEntry> sources)
	{
		return sources
			.Select(
				item =>
					item
						.Record
						.Geometry
						.Length
			)
			.Where(value => value > 0.0)
			.DefaultIfEmpty(0.1)
			.Min();
	}

	/// <summary>
	/// Keyword shown as the prompt default for a kind; Compact and Verbose use fixed keywords and
	/// every other kind uses ArrangementSettings.ToText.
	/// </summary>
	private static string ToPromptText(ExportKind mode)
	{
		switch (mode)
		{
			case ExportKind.Compact:
				return Messages.Inside;

			case ExportKind.Verbose:
				return Messages.SetFlipOnly;

			default:
				return
					ArrangementSettings.ToText(mode);
		}
	}

	/// <summary>
	/// Removes every space and then compares without letter case: the inside keyword gives Compact,
	/// the flip-only keyword Verbose and the both keyword Unset; any other text, the outside
	/// keyword included, gives Standard.
	/// </summary>
	private static ExportKind ParseArrangementMode(
		string value)
	{
		string trimmed =
			value.Replace(
				Messages.Space,
				string.Empty);

		if (string.Equals(
				trimmed,
				Messages.Inside,
				StringComparison.OrdinalIgnoreCase
			)
		)
		{
			return ExportKind.Compact;
		}

		if (string.Equals(
				trimmed,
				Messages.SetFlipOnly,
				StringComparison.OrdinalIgnoreCase
			)
		)
		{
			return ExportKind.Verbose;
		}

		if (string.Equals(
				trimmed,
				Messages.Both,
				StringComparison.OrdinalIgnoreCase
			)
		)
		{
			return ExportKind.Unset;
		}

		return ExportKind.Standard;
	}

	/// <summary>
	/// Summary label for each kind; Standard and any other value print as the outside text.
	/// </summary>
	private static string ModeText(ExportKind mode)
	{
		switch (mode)
		{
			case ExportKind.Unset:
				return
					Messages.Both;

			case ExportKind.Compact:
				return
					Messages.Inside;

			case ExportKind.Verbose:
				return
					Messages.FlipOnlyLabel;

			default:
				return
					Messages.Outside;
		}
	}

	/// <summary>
	/// Builds a calculator with the same spacing derivation as Arrange, so the exported settings
	/// are those a run at this block scale would use; nothing is solved here.
	/// </summary>
	private static ExportResult CreateExportResult(
		string drawingName,
		ArrangementSettings settings,
		PointSourceSet scanned,
		double blockScale)
	{
		ArrangedDimensionCalculator calculator =
			settings.CreateCalculator(
				settings.GetSpacingValue(blockScale),
				settings.GetPointSpacingValue(blockScale));

		ExportResult result = new ExportResult();
		result.DrawingName = drawingName;
		// UTC and the invariant culture keep the timestamp independent of the machine's time zone
		// and locale.
		result.CreatedUtc = DateTime.UtcNow.ToString(Messages.ExportTimestampFormat, CultureInfo.InvariantCulture);

		ExportSettings exportSettings = new ExportSettings();
		exportSettings.Strategy = ArrangementSettings.ToText(calculator.Strategy);
		exportSettings.Policy = ArrangementSettings.FormatValue(calculator.Policy);
		exportSettings.Kind = ArrangementSettings.ToText(settings.Kind);
		exportSettings.BaseSpacing = calculator.BaseSpacing;
		exportSettings.PointSpacing = calculator.PointSpacing;
		exportSettings.Tolerance = calculator.Tolerance;
		exportSettings.BlockScale = blockScale;
		exportSettings.MinimumGap = calculator.MinimumGap;
		exportSettings.MaximumGap = calculator.MaximumGap;
		exportSettings.StepCount = calculator.StepCount;
		exportSettings.IterationLimit = calculator.IterationLimit;
		exportSettings.TextClearance = calculator.TextClearance;
		exportSettings.ArrowClearance = calculator.ArrowClearance;
		exportSettings.Weight = calculator.Weight;
		exportSettings.LayoutTolerance = settings.Tolerance;
		exportSettings.PointLimit = settings.PointLimit;
		exportSettings.GroupLimit = settings.GroupLimit;
		exportSettings.Ordering = ArrangementSettings.ToText(calculator.Ordering);
		exportSettings.TimeLimit = calculator.TimeLimit;
		exportSettings.TextHeightMode = ArrangementSettings.ToText(settings.TextHeightMode);
		exportSettings.Sync = ArrangementSettings.FormatValue(calculator.Sync);
		result.Settings = exportSettings;

		// Each dimension is exported twice: once as a summary with policy and mode formatted as
		// text, and once as its full geometry.
		result.Dimensions =
			scanned.Sources
				.Select(
					source => new ExportedDimension
					{
						Handle = source.Record.Handle,
						ObjectIdText = source.Record.ObjectIdText,
						Summary = CreateExportGeometry(source.Record.Geometry),
						Geometry = source.Record.Geometry,
					})
				.ToList();

		result.PointGroups =
			scanned.PointGroups
				.Select(group => group.ToList())
				.ToList();

		// Failures are exported alongside the dimensions, so the file also lists selected objects
		// the scan could not use.
		result.Failures = scanned.Failures.ToList();

		return result;
	}

	/// <summary>
	/// Copies the geometry fields and formats Policy and Mode as text through
	/// ArrangementSettings.FormatValue.
	/// </summary>
	private static ExportedGeometry CreateExportGeometry(DimensionGeometry geometry)
	{
		ExportedGeometry exported = new ExportedGeometry();
		exported.Start = geometry.Start;
		exported.End = geometry.End;
		exported.CrossOffset = geometry.CrossOffset;
		exported.Length = geometry.Length;
		exported.Policy = ArrangementSettings.FormatValue(geometry.Policy);
		exported.Mode = ArrangementSettings.FormatValue(geometry.Mode);
		exported.Extension = geometry.Extension;
		return exported;
	}

	/// <summary>
	/// Path.GetExtension returns an empty string for a name without an extension, so only then is
	/// the export extension appended; a name that already has one keeps it.
	/// </summary>
	private static string EnsureExtension(string fileName)
	{
		if (!string.IsNullOrWhiteSpace(Path.GetExtension(fileName)))
		{
			return fileName;
		}

		return fileName + Messages.ExportExtension;
	}

	/// <summary>
	/// Hand-written JSON: every property writer takes a comma flag, and the last entry of each
	/// object passes false; array loops end every element with a comma except the last.
	/// </summary>
	private static string CreateExportText(ExportResult result)
	{
		StringBuilder builder = new StringBuilder();

		builder.AppendLine(Messages.OpenBrace);

		WriteProperty(builder, Messages.JsonDrawing, result.DrawingName, 2, true);
		WriteProperty(builder, Messages.JsonCreated, result.CreatedUtc, 2, true);
		WriteProperty(builder, Messages.JsonVersion, result.FormatVersion, 2, true);

		Indent(builder, 2).AppendLine(Messages.JsonSettingsOpen);
		WriteProperty(builder, Messages.JsonSettingStrategy, result.Settings.Strategy, 4, true);
		WriteProperty(builder, Messages.JsonSettingPolicy, result.Settings.Policy, 4, true);
		WriteProperty(builder, Messages.JsonSettingKind, result.Settings.Kind, 4, true);
		WriteProperty(builder, Messages.JsonSettingBaseSpacing, result.Settings.BaseSpacing, 4, true);
		WriteProperty(builder, Messages.JsonSettingPointSpacing, result.Settings.PointSpacing, 4, true);
		WriteProperty(builder, Messages.JsonSettingTolerance, result.Settings.Tolerance, 4, true);
		WriteProperty(builder, Messages.JsonSettingBlockScale, result.Settings.BlockScale, 4, true);
		WriteProperty(builder, Messages.JsonSettingMinimumGap, result.Settings.MinimumGap, 4, true);
		WriteProperty(builder, Messages.JsonSettingMaximumGap, result.Settings.MaximumGap, 4, true);
		WriteProperty(builder, Messages.JsonSettingStepCount, result.Settings.StepCount, 4, true);
		WriteProperty(builder, Messages.JsonSettingIterationLimit, result.Settings.IterationLimit, 4, true);
		WriteProperty(builder, Messages.JsonSettingTextClearance, result.Settings.TextClearance, 4, true);
		WriteProperty(builder, Messages.JsonSettingArrowClearance, result.Settings.ArrowClearance, 4, true);
		WriteProperty(builder, Messages.JsonSettingWeight, result.Settings.Weight, 4, true);
		WriteProperty(builder, Messages.JsonSettingLayoutTolerance, result.Settings.LayoutTolerance, 4, true);
		WriteProperty(builder, Messages.JsonSettingPointLimit, result.Settings.PointLimit, 4, true);
		WriteProperty(builder, Messages.JsonSettingGroupLimit, result.Settings.GroupLimit, 4, true);
		WriteProperty(builder, Messages.JsonSettingOrdering, result.Settings.Ordering, 4, true);
		WriteProperty(builder, Messages.JsonSettingTimeLimit, result.Settings.TimeLimit, 4, true);
		WriteProperty(builder, Messages.JsonSettingTextHeightMode, result.Settings.TextHeightMode, 4, true);
		// Last settings property, so no comma follows.
		WriteProperty(builder, Messages.JsonSettingSync, result.Settings.Sync, 4, false);
		Indent(builder, 2).AppendLine(Messages.CloseBraceComma);

		Indent(builder, 2).AppendLine(Messages.JsonDimensionsOpen);

		for (int index = 0; index < result.Dimensions.Count; index++)
		{
			WriteDimension(builder, result.Dimensions[index], 4);
			// At the last index an empty string ends the line without a comma; with no dimensions
			// the loop writes nothing and the array stays empty.
			builder.AppendLine(index == result.Dimensions.Count - 1 ? string.Empty : Messages.Comma);
		}

		Indent(builder, 2).AppendLine(Messages.CloseBracketComma);

		Indent(builder, 2).AppendLine(Messages.JsonGroupsOpen);

		for (int index = 0; index < result.PointGroups.Count; index++)
		{
			WritePointArray(builder, result.PointGroups[index], 4);
			builder.AppendLine(index == result.PointGroups.Count - 1 ? string.Empty : Messages.Comma);
		}

		Indent(builder, 2).AppendLine(Messages.CloseBracketComma);

		Indent(builder, 2).AppendLine(Messages.JsonFailuresOpen);

		for (int index = 0; index < result.Failures.Count; index++)
		{
			WriteFailure(builder, result.Failures[index], 4);
			builder.AppendLine(index == result.Failures.Count - 1 ? string.Empty : Messages.Comma);
		}

		// Failures is the last property of the root object, so its closing bracket takes no comma.
		Indent(builder, 2).AppendLine(Messages.CloseBracket);

		builder.AppendLine(Messages.CloseBrace);

		return builder.ToString();
	}

	/// <summary>
	/// Gathers identity and version data on the calling thread, where system variables can be read,
	/// then sends one usage record from a worker task; every failure there is swallowed, so the
	/// command never waits for the network or sees its errors.
	/// </summary>
	private static void ReportUsage(string commandName)
	{
		string productKey =
			GetSystemValue(Messages.UsageProductKeyVariable);

		string serial =
			GetSystemValue(Messages.UsageSerialVariable);

		// The owner is the first non-blank of the values named by the product key, serial and
		// login variables, with the Windows user name last.
		string userIdentity = GetFirstNonEmpty(
			productKey,
			serial,
			GetSystemValue(Messages.UsageLoginVariable),
			Environment.UserName);

		// A missing environment variable gives an empty key instead of null.
		string apiKey =
			Environment.GetEnvironmentVariable(Messages.UsageApiKeyVariable) ??
			string.Empty;

		// The version is formatted with three parts, major.minor.build; with no version the
		// default text is used.
		string addinVersion =
			Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ??
			Messages.UsageDefaultVersion;

		string acadVersion = GetUsageMarketName();

		_ = Task.Run(
			async () =>
			{
				try
				{
					// An environment variable can replace the built-in monitor address.
					using (UsageClient client = new UsageClient(Environment.GetEnvironmentVariable(Messages.UsageMonitorUrlVariable) ?? Messages.UsageMonitorUrl, apiKey))
					{
						UsageRequest usage = new UsageRequest
						{
							Id = Messages.ProductName,
							Kind = acadVersion,
							Key = addinVersion,
						};

						usage.SetTag(commandName);
						usage.SetOwner(userIdentity);
						usage.SetSource(productKey);
						usage.SetChannel(Environment.MachineName);

						await client.SendAsync(
							usage,
							CancellationToken.None
						).ConfigureAwait(false);
					}
				}
				catch
				{
				}
			}
		);
	}

	/// <summary>
	/// Reads the host's release market text and makes sure it begins with the default market text;
	/// a blank value or any failure returns the default itself.
	/// </summary>
	private static string GetUsageMarketName()
	{
		try
		{
			string? market =
				HostApplicationServices.Current?.releaseMarketVersion;

			if (!string.IsNullOrWhiteSpace(market))
			{
				string trimmed = market.Trim();

				// Text that already begins with the default market text is used trimmed; otherwise
				// the AutoCadSpace text is put before it.
				return
					trimmed.StartsWith(
						Messages.UsageDefaultMarket,
						StringComparison.OrdinalIgnoreCase
					)
						? trimmed
						: Messages.AutoCadSpace + trimmed;
			}
		}
		catch
		{
		}

		return Messages.UsageDefaultMarket;
	}

	/// <summary>
	/// Any failure or null value becomes an empty string, so callers only need to test for blank
	/// text.
	/// </summary>
	private static string GetSystemValue(string name)
	{
		try
		{
			return
				Application.GetSystemVariable(name)?.ToString() ??
				string.Empty;
		}
		catch
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Blank includes whitespace-only values; if every value is blank the result is empty.
	/// </summary>
	private static string GetFirstNonEmpty(
		params string[] values)
	{
		foreach (string value in values)
		{
			if (!string.IsNullOrWhiteSpace(value))
			{
				return value;
			}
		}

		return string.Empty;
	}

	/// <summary>
	/// Writes the handle, object id, a summary object and then a geometry object; the summary
	/// writer leaves its last line open, so the comma after it is appended here.
	/// </summary>
	private static void WriteDimension(StringBuilder builder, ExportedDimension dimension, int indent)
	{
		Indent(builder, indent).AppendLine(Messages.OpenBrace);

		WriteProperty(builder, Messages.JsonHandle, dimension.Handle, indent + 2, true);
		WriteProperty(builder, Messages.JsonObjectId, dimension.ObjectIdText, indent + 2, true);

		WriteGeometrySummary(
			builder,
			dimension.Summary,
			indent + 2);

		builder.AppendLine(Messages.Comma);

		Indent(builder, indent + 2).AppendLine(Messages.JsonGeometryOpen);
		WriteProperty(builder, Messages.JsonHandle, dimension.Geometry.Handle, indent + 4, true);
		Indent(builder, indent + 4).Append(Messages.JsonStartOpen);
		WritePoint(builder, dimension.Geometry.Start);
		builder.AppendLine(Messages.Comma);
		Indent(builder, indent + 4).Append(Messages.JsonEndOpen);
		WritePoint(builder, dimension.Geometry.End);
		builder.AppendLine(Messages.Comma);
		WriteProperty(builder, Messages.JsonOffset, dimension.Geometry.CrossOffset, indent + 4, true);
		WriteProperty(builder, Messages.JsonLength, dimension.Geometry.Length, indent + 4, true);
		WriteProperty(builder, Messages.JsonPolicy, ArrangementSettings.FormatValue(dimension.Geometry.Policy), indent + 4, true);
		WriteProperty(builder, Messages.JsonMode, ArrangementSettings.FormatValue(dimension.Geometry.Mode), indent + 4, true);
		WriteProperty(builder, Messages.JsonExtension, dimension.Geometry.Extension, indent + 4, false);

		Indent(builder, indent + 2).AppendLine(Messages.CloseBrace);
		// No line break after the closing brace; the caller appends a comma or just ends the line.
		Indent(builder, indent).Append(Messages.CloseBrace);
	}

	/// <summary>
	/// Writes the summary object; like WriteDimension it ends on the closing brace without a line
	/// break.
	/// </summary>
	private static void WriteGeometrySummary(StringBuilder builder, ExportedGeometry summary, int indent)
	{
		Indent(builder, indent).AppendLine(Messages.JsonSummaryOpen);

		Indent(builder, indent + 2).Append(Messages.JsonStartOpen);
		WritePoint(builder, summary.Start);
		builder.AppendLine(Messages.Comma);

		Indent(builder, indent + 2).Append(Messages.JsonEndOpen);
		WritePoint(builder, summary.End);
		builder.AppendLine(Messages.Comma);

		WriteProperty(builder, Messages.JsonOffset, summary.CrossOffset, indent + 2, true);
		WriteProperty(builder, Messages.JsonLength, summary.Length, indent + 2, true);
		WriteProperty(builder, Messages.JsonPolicy, summary.Policy, indent + 2, true);
		WriteProperty(builder, Messages.JsonMode, summary.Mode, indent + 2, true);
		WriteProperty(builder, Messages.JsonExtension, summary.Extension, indent + 2, false);

		Indent(builder, indent).Append(Messages.CloseBrace);
	}

	/// <summary>
	/// Writes one group as an array of inline points, one per line, with commas between them.
	/// </summary>
	private static void WritePointArray(
		StringBuilder builder,
		IReadOnlyList<PlanarPoint> points,
		int indent)
	{
		Indent(builder, indent).AppendLine(Messages.OpenBracket);

		for (
			int index = 0;
			index < points.Count;
			index++
		)
		{
			Indent(builder, indent + 2);

			WritePoint(
				builder,
				points[index]);

			builder.AppendLine(
				index == points.Count - 1
					? string.Empty
					: Messages.Comma);
		}

		Indent(builder, indent).Append(Messages.CloseBracket);
	}

	/// <summary>
	/// Writes one failure as an object with its object id, reason and detail, all as strings.
	/// </summary>
	private static void WriteFailure(StringBuilder builder, ScanFailure failure, int indent)
	{
		Indent(builder, indent).AppendLine(Messages.OpenBrace);

		WriteProperty(builder, Messages.JsonObjectId, failure.ObjectIdText, indent + 2, true);
		WriteProperty(builder, Messages.JsonReason, failure.Reason, indent + 2, true);
		WriteProperty(builder, Messages.JsonDetail, failure.Detail, indent + 2, false);

		Indent(builder, indent).Append(Messages.CloseBrace);
	}

	/// <summary>
	/// Writes a point inline with its coordinates formatted by FormatNumber and no line break, so
	/// the caller decides what follows.
	/// </summary>
	private static void WritePoint(StringBuilder builder, PlanarPoint value)
	{
		builder
			.Append(Messages.PointOpen)
			.Append(FormatNumber(value.X))
			.Append(Messages.PointSeparator)
			.Append(FormatNumber(value.Y))
			.Append(Messages.PointClose);
	}

	/// <summary>
	/// String property: WriteText escapes both the name and the value.
	/// </summary>
	private static void WriteProperty(StringBuilder builder, string name, string value, int indent, bool comma)
	{
		Indent(builder, indent);
		WriteText(builder, name);
		builder.Append(Messages.ColonSeparator);
		WriteText(builder, value);
		builder.AppendLine(comma ? Messages.Comma : string.Empty);
	}

	/// <summary>
	/// Numeric property formatted through FormatNumber, so every double in the file uses one format
	/// and the invariant culture.
	/// </summary>
	private static void WriteProperty(StringBuilder builder, string name, double value, int indent, bool comma)
	{
		Indent(builder, indent);
		WriteText(builder, name);
		builder.Append(Messages.ColonSeparator).Append(FormatNumber(value));
		builder.AppendLine(comma ? Messages.Comma : string.Empty);
	}

	/// <summary>
	/// Integer property written with the invariant culture.
	/// </summary>
	private static void WriteProperty(StringBuilder builder, string name, int value, int indent, bool comma)
	{
		Indent(builder, indent);
		WriteText(builder, name);
		builder.Append(Messages.ColonSeparator).Append(value.ToString(CultureInfo.InvariantCulture));
		builder.AppendLine(comma ? Messages.Comma : string.Empty);
	}

	/// <summary>
	/// Boolean property written as the bare true or false text from Messages.
	/// </summary>
	private static void WriteProperty(StringBuilder builder, string name, bool value, int indent, bool comma)
	{
		Indent(builder, indent);
		WriteText(builder, name);
		builder.Append(Messages.ColonSeparator).Append(value ? Messages.True : Messages.False);
		builder.AppendLine(comma ? Messages.Comma : string.Empty);
	}

	/// <summary>
	/// Indentation is plain spaces; the callers pass two more for each nesting level.
	/// </summary>
	private static StringBuilder Indent(StringBuilder builder, int count)
	{
		return builder.Append(' ', count);
	}

	private static string FormatNumber(double value)
	{
		return value.ToString(Messages.NumberFormat, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Escapes quote, backslash, CR, LF and tab with short escapes, writes any other character
	/// below a space as a Unicode escape in the hex format, and copies everything else unchanged.
	/// </summary>
	private static void WriteText(StringBuilder builder, string value)
	{
		builder.Append('"');

		foreach (char character in value)
		{
			switch (character)
			{
				case '"':
					builder.Append(Messages.EscapedQuote);
					break;

				case '\r':
					builder.Append(Messages.EscapedCarriageReturn);
					break;

				case '\n':
					builder.Append(Messages.EscapedNewLine);
					break;

				case '\t':
					builder.Append(Messages.EscapedTab);
					break;

				case '\\':
					builder.Append(Messages.EscapedBackslash);
					break;

				default:

					// Only control characters below U+0020 are escaped; all other characters,
					// non-ASCII ones included, are written as they are, since the file is UTF-8.
					if (
						character
						<
						' '
					)
					{
						int code = character;

						builder.Append(
							Messages.UnicodeEscapePrefix +
							code.ToString(
								Messages.HexFormat,
								CultureInfo.InvariantCulture
							)
						);
					}
					else
					{
						builder.Append(
							character
						);
					}

					break;
			}
		}

		builder.Append('"');
	}

	/// <summary>
	/// Moves from Start along the left-hand unit normal of the Start-to-End direction by
	/// desiredOffset. Example: Start (0,0) and End (10,0) give the normal (0,1), so offset 5 yields
	/// (0,5) and offset -5 yields (0,-5).
	/// </summary>
	private static Point3d CalculateDesiredPoint(
		DimensionGeometry dimension,
		double desiredOffset,
		double z)
	{
		double deltaX = dimension.End.X - dimension.Start.X;
		double deltaY = dimension.End.Y - dimension.Start.Y;
		double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

		// A degenerate dimension has no direction, so the start point itself is returned.
		if (length <= Tolerances.Epsilon)
		{
			return new Point3d(dimension.Start.X, dimension.Start.Y, z);
		}

		double offsetX = -deltaY / length;
		double offsetY = deltaX / length;

		return new Point3d(
			dimension.Start.X + (offsetX * desiredOffset),
			dimension.Start.Y + (offsetY * desiredOffset),
			z
		);
	}

	/// <summary>
	/// Elevation of the dimension's current dimension line point; any other dimension type gives 0.
	/// </summary>
	private static double GetDimensionZ(Dimension dimension)
	{
		return dimension switch
		{
			AlignedDimension aligned => aligned.DimLinePoint.Z,
			RotatedDimension linear => linear.DimLinePoint.Z,
			_ => 0.0,
		};
	}
	#endregion

	/// <summary>
	/// Pair of alignment lines one generated dimension measures between; BuildSpans always passes
	/// the lower position as First.
	/// </summary>
	private readonly struct DimensionSpan
	{
		public DimensionSpan(AlignmentLine first, AlignmentLine second)
		{
			First = first;
			Second = second;
		}

		public AlignmentLine First
		{
			get;
		}

		public AlignmentLine Second
		{
			get;
		}
	}

	/// <summary>
	/// Group of points sharing one X or Y position, with the two extreme points chosen by
	/// CreateAlignmentLine.
	/// </summary>
	private readonly struct AlignmentLine
	{
		public AlignmentLine(double position, PlanarPoint minPoint, PlanarPoint maxPoint)
		{
			Position = position;
			MinPoint = minPoint;
			MaxPoint = maxPoint;
		}

		public double Position
		{
			get;
		}

		public PlanarPoint MinPoint
		{
			get;
		}

		public PlanarPoint MaxPoint
		{
			get;
		}
	}

	/// <summary>
	/// Plan for one generated rotated dimension. The gap is signed and its sign picks which pair of
	/// points the extension lines start from; Extent receives the scale passed in by AddCandidates.
	/// </summary>
	private readonly struct DimensionCandidate
	{
		public DimensionCandidate(
			string name,
			bool isFirst,
			PlanarPoint startPoint,
			PlanarPoint endPoint,
			PlanarPoint linePointA,
			PlanarPoint linePointB,
			double gap,
			double extent)
		{
			Name = name;
			IsFirst = isFirst;
			StartPoint = startPoint;
			EndPoint = endPoint;
			LinePointA = linePointA;
			LinePointB = linePointB;
			Gap = gap;
			Extent = extent;
		}

		public string Name
		{
			get;
		}

		public bool IsFirst
		{
			get;
		}

		public PlanarPoint StartPoint
		{
			get;
		}

		public PlanarPoint EndPoint
		{
			get;
		}

		public PlanarPoint LinePointA
		{
			get;
		}

		public PlanarPoint LinePointB
		{
			get;
		}

		public double Gap
		{
			get;
		}

		public double Extent
		{
			get;
		}

		/// <summary>
		/// First-side candidates measure along X with angle 0, second-side ones along Y with angle
		/// π/2.
		/// </summary>
		public double Angle
		{
			get
			{
				if (!IsFirst)
				{
					return Math.PI / 2.0;
				}

				return 0.0;
			}
		}

		public PlanarPoint StartAnchor(double offset)
		{
			// !(offset < 0.0) also treats NaN as non-negative, so NaN selects the line points.
			if (!(offset < 0.0))
			{
				return LinePointA;
			}

			return StartPoint;
		}

		public PlanarPoint EndAnchor(double offset)
		{
			if (!(offset < 0.0))
			{
				return LinePointB;
			}

			return EndPoint;
		}

		/// <summary>
		/// Builds a segment from the start anchor to a corner that shares the start's Y on the
		/// first side or its X on the second, so its length is the measured distance. Example,
		/// first side: start (0,5) and end (10,8) give the corner (10,5) and a segment 10 long
		/// along X.
		/// </summary>
		public DimensionGeometry ToSegment(double offset)
		{
			PlanarPoint start = StartAnchor(offset);
			PlanarPoint end = EndAnchor(offset);

			PlanarPoint corner = IsFirst
				? new PlanarPoint(end.X, start.Y)
				: new PlanarPoint(start.X, end.Y);

			return new DimensionGeometry(
				Name,
				start,
				corner,
				offset,
				Extent,
				RetryPolicy.Disabled,
				SyncMode.Manual,
				0.0);
		}
	}

	/// <summary>
	/// Progress dialog driven by explicit Tick calls on the UI thread; it appears after the shared
	/// delay and turns a Cancel click into OperationCanceledException at the next Tick.
	/// </summary>
	private sealed class ProgressMonitor : IDisposable
	{
		private readonly string title;
		private readonly string message;
		private readonly Stopwatch stopwatch = Stopwatch.StartNew();
		private ProgressForm? form;
		private bool cancelled;

		public ProgressMonitor(string title, string message)
		{
			this.title = title;
			this.message = message;
		}

		public void Tick()
		{
			// Checked before and after pumping messages: the click is processed only during
			// DoEvents, so the second check catches it within the same Tick.
			if (cancelled)
			{
				throw new OperationCanceledException();
			}

			if (form == null && stopwatch.ElapsedMilliseconds >= DialogDelayMilliseconds)
			{
				form = new ProgressForm(title, message);
				form.Cancelled += OnCancelRequested;
				Application.ShowModelessDialog(form);
			}

			if (form != null)
			{
				form.UpdateElapsed(stopwatch.Elapsed);
				System.Windows.Forms.Application.DoEvents();
			}

			if (cancelled)
			{
				throw new OperationCanceledException();
			}
		}

		/// <summary>
		/// Closing and disposing here keeps the dialog from outliving the operation, also when Tick
		/// has thrown.
		/// </summary>
		public void Dispose()
		{
			stopwatch.Stop();

			if (form != null)
			{
				form.Close();
				form.Dispose();
				System.Windows.Forms.Application.DoEvents();
			}
		}

		private void OnCancelRequested(object? sender, EventArgs e)
		{
			cancelled = true;
		}
	}

	/// <summary>
	/// Durations of the scan's first pass, its second pass and the whole scan method.
	/// </summary>
	private readonly struct PhaseTimings
	{
		public PhaseTimings(TimeSpan setupTime, TimeSpan collectTime, TimeSpan totalTime)
		{
			SetupTime = setupTime;
			CollectTime = collectTime;
			TotalTime = totalTime;
		}

		public TimeSpan SetupTime
		{
			get;
		}

		public TimeSpan CollectTime
		{
			get;
		}

		public TimeSpan TotalTime
		{
			get;
		}
	}

	/// <summary>
	/// Fan measures every line from the first one; Chain measures neighbouring lines and adds the
	/// overall span.
	/// </summary>
	private enum LinkPattern
	{
		Fan = 0,
		Chain = 1,
	}

	/// <summary>
	/// First creates dimensions between lines of equal X, Second between lines of equal Y, and Both
	/// creates both sets.
	/// </summary>
	private enum SideChoice
	{
		First = 0,
		Second = 1,
		Both = 2,
	}
}

/*
 * Builds and arranges baseline dimensions for AutoCAD and handles the command's dialogs, prompts
 * and export. Selected points are grouped by X and by Y into DimensionGroup values, paired into
 * DimensionSegment values and turned into DimensionSpec records that can create RotatedDimension
 * entities. Once those entities are in the drawing, their ids are collected again inside a
 * transaction. ArrangeEngine then runs on a worker task outside any transaction, and the layout it
 * returns, keyed by line label, is written back in a second transaction. Around this sit an expiry
 * check, an about dialog, keyword and settings prompts, a two-pass selection reader, a hand-built
 * text export and a fire-and-forget usage report.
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
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Core;
using Localization;
using ApiClient;
using Direction = Core.Direction;
using Point2d = Core.Point2d;
using Visibility = Core.Visibility;

[assembly: CommandClass(typeof(DimensionArranger.AutoCAD.AutoCadCommands))]

namespace DimensionArranger.AutoCAD
{
    /// <summary>
    /// Provides the AutoCAD DIMARRANGE command.
    /// </summary>
    public sealed partial class AutoCadCommands
    {
        private const string Product = "ELNEVEL DimTools";
        private const string ElneVelUrl = "https://www.vendor.example/";
        private const string ElneVelLinkText = "www.vendor.example";
        private const string SupportEmail = "support@vendor.example";
        private const string SupportEmailDisplay = "Support@vendor.example";
        private const string HelpHtmlFileName = "ElneVelDimToolsHelp.html";
        private const string LogoFileName = "ElneVelLogo.jpeg";
        private const string PrivacyPolicyFileName = "PrivacyPolicy.html";
        private const string ThirdPartyNoticesFileName = "ThirdPartyNotices.txt";
        private const string AimUrl = "https://usage.vendor.example/";
        private const string AimApiKeyEnvironmentVariable = "DIMARRANGE_USAGE_MONITOR_API_KEY";
        /// <summary>
        /// Shared by TryArrange and ProgressTracker: work that finishes in under 2000 ms never
        /// opens a progress window, which avoids flicker on quick runs.
        /// </summary>
        private const int ProgressDelayMilliseconds = 2000;
        /// <summary>
        /// Compared against DateTime.Today in CheckApplicationExpiration, which also starts warning
        /// one calendar month before this day.
        /// </summary>
        private static readonly DateTime ApplicationExpirationDate = new(2027, 3, 31);

        /// <summary>
        /// Resolves the folder holding the executing assembly so that the logo, privacy and notices
        /// files are found beside the plug-in; the application base directory is used when
        /// GetDirectoryName returns null.
        /// </summary>
        private static string GetApplicationDirectory() =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;

        /// <summary>
        /// Hands the path or URL to the operating system shell, so the registered handler (browser,
        /// mail client or viewer) opens it; any launch exception is reported on the command line
        /// and not rethrown, and is dropped quietly when no editor was given.
        /// </summary>
        private static void OpenApplicationFile(string filePath, Editor? editor, string displayName)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                editor?.WriteMessage(StringTable.GetString60() + displayName + StringTable.GetString61() + ex.Message);
            }
        }

        /// <summary>
        /// Returns false once today is strictly after the expiry date, after writing the message
        /// and showing an alert; on the expiry day itself and in the month before it, it only
        /// writes a warning and returns true. DateTime.Today has no time part, so the result
        /// depends only on the date.
        /// </summary>
        private static bool CheckApplicationExpiration(Editor editor, string product)
        {
            DateTime today = DateTime.Today;
            // Formatting with the invariant culture keeps month names and digits the same whatever
            // the user's locale.
            string expirationDate = ApplicationExpirationDate.ToString(StringTable.GetString62(), CultureInfo.InvariantCulture);
            if (today > ApplicationExpirationDate)
            {
                string expirationMessage = StringTable.GetString63() + product + StringTable.GetString64() + expirationDate + StringTable.GetString65();
                editor.WriteMessage(StringTable.GetString66() + expirationMessage);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(expirationMessage);
                return false;
            }

            // AddMonths clamps to the end of a shorter month, so for an expiry on the 31st the
            // warning window opens on the last day of the previous month.
            if (today >= ApplicationExpirationDate.AddMonths(-1))
            {
                editor.WriteMessage(StringTable.GetString67() + product + StringTable.GetString68() + expirationDate + StringTable.GetString65());
            }
            return true;
        }

        /// <summary>
        /// Builds the about dialog without showing it; the caller shows and disposes it. The table
        /// has two columns and seven rows: the logo spans rows 0 to 4 of column 0, the title,
        /// version and four links fill rows 0 to 5 of column 1, and the OK button row spans both
        /// columns.
        /// </summary>
        private static Form CreateAboutForm(Editor? editor)
        {
            Form dialog = new()
            {
                Text = StringTable.GetString69(),
                Width = 470,
                Height = 405,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ShowIcon = false,
                ShowInTaskbar = false,
                Font = new Font(StringTable.GetString1(), 9)
            };
            TableLayoutPanel layout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 7,
                Padding = new Padding(18),
                BackColor = Color.White
            };
            // The 92-pixel first column fits the 72-pixel logo plus its 20-pixel right margin (72
            // + 20 = 92).
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The fixed rows add up to 42 + 92 + 4 × 30 = 254 pixels; the last row takes the rest
            // of the 405-pixel form, less padding and the title bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            PictureBox logo = CreateLogo();
            layout.Controls.Add(logo, 0, 0);
            // Spanning five rows keeps the logo beside the title, version and the first links
            // without pushing those rows taller.
            layout.SetRowSpan(logo, 5);

            Label title = new()
            {
                Text = StringTable.GetString33(),
                Dock = DockStyle.Fill,
                Font = new Font(StringTable.GetString1(), 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(37, 49, 63),
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(title, 1, 0);

            Label version = new()
            {
                Text = StringTable.GetString70(),
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(68, 80, 95),
                AutoEllipsis = false
            };
            layout.Controls.Add(version, 1, 1);

            LinkLabel website = CreateLink(StringTable.GetString71(), StringTable.GetString72(), editor, StringTable.GetString73());
            layout.Controls.Add(website, 1, 2);

            LinkLabel email = CreateLink(StringTable.GetString74(), StringTable.GetString75(), editor, StringTable.GetString76());
            layout.Controls.Add(email, 1, 3);

            // Both local documents are resolved next to the assembly and opened through the shell
            // when clicked; a missing file shows up only as a launch error on the command line.
            LinkLabel privacyPolicy = CreateLink(StringTable.GetString77(), Path.Combine(GetApplicationDirectory(), StringTable.GetString78()), editor, StringTable.GetString79());
            layout.Controls.Add(privacyPolicy, 1, 4);

            LinkLabel thirdPartyNotices = CreateLink(StringTable.GetString80(), Path.Combine(GetApplicationDirectory(), StringTable.GetString81()), editor, StringTable.GetString82());
            layout.Controls.Add(thirdPartyNotices, 1, 5);

            FlowLayoutPanel actions = new()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button ok = new()
            {
                Text = StringTable.GetString83(),
                DialogResult = DialogResult.OK,
                Width = 88,
                Height = 30
            };
            actions.Controls.Add(ok);
            // The button panel is placed in column 0 and then spanned over both columns, so the
            // right-to-left flow puts OK at the right edge of the whole dialog.
            layout.Controls.Add(actions, 0, 6);
            layout.SetColumnSpan(actions, 2);

            dialog.Controls.Add(layout);
            // Setting AcceptButton lets Enter close the dialog with DialogResult.OK.
            dialog.AcceptButton = ok;
            // Image.FromFile keeps the image file open until the image is disposed, so the logo is
            // released when the dialog closes.
            dialog.FormClosed += (_, _) => logo.Image?.Dispose();
            return dialog;
        }

        /// <summary>
        /// Creates a fixed 72 × 72 zoomed picture box; the image is loaded only if the logo file
        /// exists, so the dialog still builds, with an empty box, when the file is absent.
        /// </summary>
        private static PictureBox CreateLogo()
        {
            string logoPath = Path.Combine(GetApplicationDirectory(), StringTable.GetString84());
            PictureBox picture = new()
            {
                Width = 72,
                Height = 72,
                Margin = new Padding(0, 6, 20, 0),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            if (File.Exists(logoPath))
            {
                picture.Image = System.Drawing.Image.FromFile(logoPath);
            }
            return picture;
        }

        /// <summary>
        /// The target is stored as LinkData on a link covering the whole text (from 0 for
        /// text.Length characters). The click handler reads it back and opens it through
        /// OpenApplicationFile, using failureText as the name in any error message.
        /// </summary>
        private static LinkLabel CreateLink(string text, string target, Editor? editor, string failureText)
        {
            LinkLabel link = new()
            {
                Text = text,
                Dock = DockStyle.Fill,
                LinkColor = Color.FromArgb(8, 145, 178),
                ActiveLinkColor = Color.FromArgb(69, 111, 165),
                VisitedLinkColor = Color.FromArgb(69, 111, 165),
                TextAlign = ContentAlignment.MiddleLeft
            };
            link.Links.Add(0, text.Length, target);
            link.LinkClicked += (_, e) =>
            {
                // The pattern test skips the click when LinkData is null or not a string.
                if (e.Link?.LinkData is string url)
                {
                    OpenApplicationFile(url, editor, failureText);
                }
            };
            return link;
        }

        /// <summary>
        /// Shows SettingsForm through AutoCAD's modal dialog call, so AutoCAD's main window is its
        /// owner. Only on OK does SaveTo write the edited values into currentOptions; on cancel the
        /// options object is left as it was. The using declaration disposes the form once the
        /// method returns.
        /// </summary>
        private static bool PromptSettings(
            Editor editor,
            DimensionSettings currentOptions)
        {
            using SettingsForm dialog = new(currentOptions);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK)
            {
                return false;
            }

            dialog.SaveTo(currentOptions);
            return true;
        }

        /// <summary>
        /// Builds the prompt text from the message, the keyword list and the default, registers
        /// every keyword, and sets AllowNone so that a bare Enter returns PromptStatus.None instead
        /// of an error.
        /// </summary>
        private static bool PromptKeyword(
            Editor editor,
            string message,
            string[] keywords,
            string defaultKeyword,
            out string selectedKeyword)
        {
            // Set before prompting so that the out value holds the default even on the cancel
            // path.
            selectedKeyword = defaultKeyword;
            PromptKeywordOptions options = new(message + StringTable.GetString95() + string.Join(StringTable.GetString96(), keywords) + StringTable.GetString97() + defaultKeyword + StringTable.GetString86())
            {
                AllowNone = true
            };
            foreach (string keyword in keywords)
            {
                options.Keywords.Add(keyword);
            }

            PromptResult result = editor.GetKeywords(options);
            // On Escape the method returns false, and selectedKeyword is left at the default.
            if (result.Status == PromptStatus.Cancel)
            {
                return false;
            }

            // A blank answer falls back to the default: with default "A", pressing Enter gives
            // status None and an empty string, so selectedKeyword becomes "A" and the method
            // returns true. Any status other than OK or None returns false.
            selectedKeyword = string.IsNullOrWhiteSpace(result.StringResult) ? defaultKeyword : result.StringResult;
            return result.Status == PromptStatus.OK || result.Status == PromptStatus.None;
        }

        /// <summary>
        /// A case-insensitive prefix match, so the full keyword or any input that starts with that
        /// prefix selects Loop; every other input selects Fan.
        /// </summary>
        private static SegmentMode ParseSegmentMode(string keyword) =>
            keyword.StartsWith(StringTable.GetString112(), StringComparison.OrdinalIgnoreCase)
                ? SegmentMode.Loop
                : SegmentMode.Fan;

        /// <summary>
        /// Checks the top prefix before the bottom prefix, case-insensitively; input that matches
        /// neither gives Both.
        /// </summary>
        private static DimensionSide ParseDimensionSide(string keyword)
        {
            if (keyword.StartsWith(StringTable.GetString113(), StringComparison.OrdinalIgnoreCase))
            {
                return DimensionSide.Top;
            }

            if (keyword.StartsWith(StringTable.GetString114(), StringComparison.OrdinalIgnoreCase))
            {
                return DimensionSide.Bottom;
            }

            return DimensionSide.Both;
        }

        /// <summary>
        /// Groups the points by X and by Y. Top dimensions are built from the X groups (horizontal
        /// dimensions) and bottom dimensions from the Y groups (vertical dimensions), and both
        /// lists go into one spec list. The group counts are returned even when no specs come out.
        /// </summary>
        private static List<DimensionSpec> BuildDimensionSpecs(
            IReadOnlyList<Point2d> points,
            SegmentMode mode,
            DimensionSide side,
            DimensionSettings options,
            double spacing,
            out int xGroupCount,
            out int yGroupCount)
        {
            List<DimensionSpec> specs = new();
            List<DimensionGroup> xGroups = GroupPoints(points, true);
            List<DimensionGroup> yGroups = GroupPoints(points, false);
            xGroupCount = xGroups.Count;
            yGroupCount = yGroups.Count;
            // The counts are set before this early return, so empty input reports zero groups on
            // both axes.
            if (points.Count == 0)
            {
                return specs;
            }

            // GroupPoints drops NaN and infinite points, so a group list can be empty while points
            // is not; the extents then fall back to 0, and CreateSegments yields nothing for that
            // axis.
            double firstX = xGroups.Count == 0 ? 0d : xGroups[0].Coordinate;
            double firstY = yGroups.Count == 0 ? 0d : yGroups[0].Coordinate;
            double lastX = xGroups.Count == 0 ? 0d : xGroups[xGroups.Count - 1].Coordinate;
            double lastY = yGroups.Count == 0 ? 0d : yGroups[yGroups.Count - 1].Coordinate;
            // Example: X groups from 0 to 30 and Y groups from 0 to 40 give a diagonal of 50 and
            // 50 × 0.03 = 1.5; with a spacing of 0.1 the floor is 0.4, so the offset is 1.5.
            double offsetDistance = GetOffsetDistance(firstX, firstY, lastX, lastY, spacing);

            if (side == DimensionSide.Top || side == DimensionSide.Both)
            {
                // The sign decides which side of the measured points the dimension line sits on,
                // and through DimensionSpec it also decides which extension points are used. With
                // Both, horizontal specs are added first and vertical specs follow in the same
                // list.
                AddSpecs(specs, xGroups, mode, true, GetTopSign(options), offsetDistance, spacing);
            }

            if (side == DimensionSide.Bottom || side == DimensionSide.Both)
            {
                AddSpecs(specs, yGroups, mode, false, GetBottomSign(options), offsetDistance, spacing);
            }

            return specs;
        }

        /// <summary>
        /// Adds one spec per segment. The label ends with specs.Count at the moment of adding, so
        /// labels are unique within one list and keep counting up across the two sides, for example
        /// 0 and 1 for top and 2 for bottom. A group's First points become the negative-side
        /// extension points and its Last points the positive-side ones.
        /// </summary>
        private static void AddSpecs(
            ICollection<DimensionSpec> specs,
            IReadOnlyList<DimensionGroup> groups,
            SegmentMode mode,
            bool isHorizontal,
            double sign,
            double offsetDistance,
            double spacing)
        {
            foreach (DimensionSegment segment in CreateSegments(groups, mode))
            {
                string label = StringTable.GetString115() + (isHorizontal ? StringTable.GetString113() : StringTable.GetString114()) + StringTable.GetString116() + specs.Count.ToString(CultureInfo.InvariantCulture);
                specs.Add(new DimensionSpec(label, isHorizontal, segment.Start.First, segment.End.First, segment.Start.Last, segment.End.Last, sign * offsetDistance, spacing));
            }
        }

        /// <summary>
        /// Fewer than two groups give no segments. Fan measures from the first group to every other
        /// group; Loop chains neighbouring groups and then adds an overall segment from the first
        /// group to the last.
        /// </summary>
        private static List<DimensionSegment> CreateSegments(IReadOnlyList<DimensionGroup> groups, SegmentMode mode)
        {
            List<DimensionSegment> segments = new();
            if (groups.Count < 2)
            {
                return segments;
            }

            // Example with group coordinates 0, 5 and 9: Fan gives 0–5 and 0–9; Loop gives 0–5,
            // 5–9 and then 0–9.
            if (mode == SegmentMode.Fan)
            {
                DimensionGroup origin = groups[0];
                for (int index = 1; index < groups.Count; index++)
                {
                    AddSegment(segments, origin, groups[index]);
                }
                return segments;
            }

            for (int index = 0; index < groups.Count - 1; index++)
            {
                AddSegment(segments, groups[index], groups[index + 1]);
            }
            // With exactly two groups this closing segment repeats the only chained one, and
            // AddSegment drops it.
            AddSegment(segments, groups[0], groups[groups.Count - 1]);
            return segments;
        }

        /// <summary>
        /// Rejects segments of length 1e-6 or less and any segment whose start and end coordinates
        /// both match an existing one within 1e-6. The check is directional, but the callers always
        /// pass a lower-indexed, ascending group as start, so reversed duplicates do not arise
        /// here. Any() scans the whole list, so cost grows quadratically with the number of
        /// segments.
        /// </summary>
        private static void AddSegment(ICollection<DimensionSegment> segments, DimensionGroup start, DimensionGroup end)
        {
            if (Math.Abs(end.Coordinate - start.Coordinate) <= 0.000001)
            {
                return;
            }

            if (segments.Any(segment =>
                Math.Abs(segment.Start.Coordinate - start.Coordinate) <= 0.000001 &&
                Math.Abs(segment.End.Coordinate - end.Coordinate) <= 0.000001))
            {
                return;
            }

            segments.Add(new DimensionSegment(start, end));
        }

        /// <summary>
        /// Filters out non-finite points, sorts them on the chosen axis, then sweeps the sorted
        /// list, starting a new group whenever a value differs by more than 1e-6 from the first
        /// value of the current group.
        /// </summary>
        private static List<DimensionGroup> GroupPoints(IReadOnlyList<Point2d> points, bool useXAxis)
        {
            List<Point2d> ordered = points
                .Where(point => !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y))
                .OrderBy(point => useXAxis ? point.X : point.Y)
                .ToList();
            List<DimensionGroup> groups = new();
            int index = 0;
            while (index < ordered.Count)
            {
                List<Point2d> group = new() { ordered[index] };
                // The group keeps the coordinate of its first (lowest) point, so tolerance is
                // measured from that value and not chained: X values 1.0, 1.0000005 and 1.0000012
                // form groups {1.0, 1.0000005} and {1.0000012}, even though the last two differ by
                // only 7e-7.
                double coordinate = useXAxis ? ordered[index].X : ordered[index].Y;
                index++;
                for (; index < ordered.Count; index++)
                {
                    if (Math.Abs((useXAxis ? ordered[index].X : ordered[index].Y) - coordinate) > 0.000001)
                    {
                        break;
                    }
                    group.Add(ordered[index]);
                }
                groups.Add(CreateGroup(group, coordinate, useXAxis));
            }
            return groups;
        }

        /// <summary>
        /// Every group passed in has at least one point, which First() needs. For X groups, First
        /// is the lowest-Y point and Last the highest-Y point, with ties broken by lower X. For Y
        /// groups, First is the highest-X point and Last the lowest-X point, with ties broken by
        /// lower Y.
        /// </summary>
        private static DimensionGroup CreateGroup(IReadOnlyList<Point2d> points, double coordinate, bool useXAxis)
        {
            // A coordinate within Epsilon of zero is stored as exactly 0, so values such as -1e-12
            // do not carry into later comparisons or output.
            double normalized = Math.Abs(coordinate) <= App.Outlines.Tolerances.Epsilon ? 0d : coordinate;
            if (useXAxis)
            {
                return new DimensionGroup(
                    normalized,
                    points.OrderBy(point => point.Y).ThenBy(point => point.X).First(),
                    points.OrderByDescending(point => point.Y).ThenBy(point => point.X).First());
            }

            return new DimensionGroup(
                normalized,
                points.OrderByDescending(point => point.X).ThenBy(point => point.Y).First(),
                points.OrderBy(point => point.X).ThenBy(point => point.Y).First());
        }

        /// <summary>
        /// Gives +1 only for manual settings whose permissions include Read and exclude Write;
        /// every other combination, including automatic mode, gives -1.
        /// </summary>
        private static double GetTopSign(DimensionSettings options) =>
            !options.IsAutomatic && options.Permissions.HasFlag(Permissions.Read) && !options.Permissions.HasFlag(Permissions.Write)
                ? 1d
                : -1d;

        /// <summary>
        /// The mirror rule for the bottom side: -1 only for manual settings that include Delete and
        /// exclude Execute, otherwise +1.
        /// </summary>
        private static double GetBottomSign(DimensionSettings options) =>
            !options.IsAutomatic && options.Permissions.HasFlag(Permissions.Delete) && !options.Permissions.HasFlag(Permissions.Execute)
                ? -1d
                : 1d;

        /// <summary>
        /// Takes the larger of four dimension spacings and 3 percent of the extent diagonal, so
        /// small layouts still get a readable offset and large ones scale with their size.
        /// </summary>
        private static double GetOffsetDistance(double firstX, double firstY, double lastX, double lastY, double spacing)
        {
            double width = Math.Abs(lastX - firstX);
            double height = Math.Abs(lastY - firstY);
            double diagonal = Math.Sqrt(width * width + height * height);
            return Math.Max(spacing * 4d, diagonal * 0.03);
        }

        /// <summary>
        /// Multiplies two system-variable values; each falls back when it cannot be read or is not
        /// positive (base 0.1, scale 1). Example: base 0.18 and scale 2 give 0.36; an unreadable
        /// base with scale 2 gives 0.2.
        /// </summary>
        private static double GetDimensionSpacing()
        {
            double baseValue = TryGetSystemVariableDouble(StringTable.GetString117(), out double baseVariable) && baseVariable > 0d ? baseVariable : 0.1;
            double scale = TryGetSystemVariableDouble(StringTable.GetString118(), out double scaleVariable) && scaleVariable > 0d ? scaleVariable : 1d;
            return baseValue * scale;
        }

        /// <summary>
        /// Tries the invariant culture first and then the current one, so "0.5" parses everywhere
        /// and "0,5" parses in comma-decimal locales. An empty string from a failed read fails both
        /// parses, and value ends up 0.
        /// </summary>
        private static bool TryGetSystemVariableDouble(string name, out double value)
        {
            value = 0d;
            string text = GetSystemVariableText(name);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Creates, but does not add to the database, a rotated dimension for the spec at its
        /// initial offset. The extension points come from the side picked by the offset's sign, the
        /// angle is 0 for horizontal and π/2 for vertical, and the dimension line point is placed
        /// at elevation 0. The style is set again after SetDatabaseDefaults so that the current
        /// dimension style wins.
        /// </summary>
        private static RotatedDimension CreatePartitionDimension(Database database, DimensionSpec partition)
        {
            DimensionLine line = partition.ToDimension(partition.Offset);
            Point3d start = ToPoint3d(partition.StartPointFor(partition.Offset));
            Point3d end = ToPoint3d(partition.EndPointFor(partition.Offset));
            Point3d dimensionLinePoint = GetDimensionLinePoint(line, partition.Offset, 0d);
            RotatedDimension dimension = new(partition.Angle, start, end, dimensionLinePoint, string.Empty, database.Dimstyle);
            dimension.SetDatabaseDefaults(database);
            dimension.DimensionStyle = database.Dimstyle;
            dimension.UsingDefaultTextPosition = true;
            return dimension;
        }

        /// <summary>
        /// Works in three phases: a first transaction reads the new dimensions and the source
        /// geometry, the engine runs with no transaction open, and a second transaction writes the
        /// results. It returns false when no dimension could be read, when the run is cancelled or
        /// when the engine throws; in those cases adjusted and unchanged stay 0.
        /// </summary>
        private static bool TryArrangeBaselinePartitionSet(
            Document document,
            IEnumerable<ObjectId> sourceIds,
            IReadOnlyList<ObjectId> newDimensionIds,
            IReadOnlyDictionary<ObjectId, DimensionSpec> specsById,
            DimensionSettings options,
            out int adjustedCount,
            out int unchangedCount,
            out int skippedCount)
        {
            adjustedCount = 0;
            unchangedCount = 0;
            skippedCount = 0;
            Editor editor = document.Editor;
            DimensionCollector collector = new();
            ExtractionBatch dimensions;
            ExtractionBatch geometry;
            double maximumGap;
            double sectionTolerance;
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                dimensions = collector.Collect(newDimensionIds, transaction);
                // When nothing usable was read, only dimension failures are counted as skipped,
                // because geometry has not been collected yet.
                if (dimensions.Entities.Count == 0)
                {
                    transaction.Commit();
                    skippedCount = dimensions.Failures.Count;
                    return false;
                }

                // The gap chain is the smallest positive spacing among the new dimensions (0.1 if
                // none), resolved through the settings, then turned into the maximum-gap and
                // section-tolerance thresholds used for both collection and arrangement.
                double estimatedGap = EstimateDefaultGap(dimensions.Entities);
                double defaultGap = options.ResolveGap(estimatedGap);
                maximumGap = options.GetMaximumGapThreshold(defaultGap);
                sectionTolerance = options.GetSectionTolerance(defaultGap);
                // Geometry comes from the source objects, not from the new dimensions, and uses
                // the gap and search settings derived above.
                geometry = collector.Collect(sourceIds, transaction, defaultGap, maximumGap, options.SearchMode, options.SearchDepth);
                transaction.Commit();
            }

            skippedCount = dimensions.Failures.Count + geometry.Failures.Count;
            // Only plain line and path data leave the transaction, so the engine works on copies
            // and holds no database objects while it runs.
            List<DimensionLine> lines = dimensions.Entities.Select(dimension => dimension.Info.Line).ToList();
            List<List<Point2d>> paths = geometry.Paths.Select(path => path.ToList()).ToList();
            ArrangeOptions arrangeOptions = options.CreateArrangeOptions(maximumGap, sectionTolerance);

            IReadOnlyDictionary<string, double> arrangedDimensionLines;
            try
            {
                // TryArrange reports a cancel itself and returns false; the catch below handles
                // any other exception the engine throws, so nothing is written in either case.
                if (!TryArrange(editor, lines, paths, arrangeOptions, out RunResult arrangement, out _, StringTable.GetString119(), StringTable.GetString120()))
                {
                    return false;
                }
                arrangedDimensionLines = arrangement.Layout;
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage(StringTable.GetString121() + ex.Message);
                return false;
            }

            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedDimension dimensionInfo in dimensions.Entities)
                {
                    DimensionLine line = dimensionInfo.Info.Line;
                    // The layout is keyed by line label; a dimension whose label the engine did
                    // not return is left untouched and not counted.
                    if (!arrangedDimensionLines.TryGetValue(line.Label, out double dimensionLine))
                    {
                        continue;
                    }

                    // Erased objects are not opened, and objects that are not dimensions are
                    // skipped without being counted.
                    if (transaction.GetObject(dimensionInfo.ObjectId, OpenMode.ForWrite, false) is not Autodesk.AutoCAD.DatabaseServices.Dimension dimension)
                    {
                        continue;
                    }

                    DimensionLine placedLine = line;
                    // For dimensions created from a spec, the line is rebuilt at the new offset,
                    // so a change of sign also swaps to the other pair of extension points; other
                    // dimensions keep the line that was collected.
                    if (specsById.TryGetValue(dimensionInfo.ObjectId, out DimensionSpec spec))
                    {
                        placedLine = spec.ToDimension(dimensionLine);
                    }

                    // The existing Z of the dimension line point is kept, so the move stays in the
                    // dimension's own elevation.
                    Point3d dimensionLinePoint = GetDimensionLinePoint(placedLine, dimensionLine, GetElevation(dimension));
                    if (dimension is AlignedDimension alignedDimension)
                    {
                        alignedDimension.DimLinePoint = dimensionLinePoint;
                    }
                    else if (dimension is RotatedDimension rotatedDimension)
                    {
                        // Rotated dimensions from a spec also get their extension line origins
                        // moved to the side matching the new offset; aligned dimensions only get a
                        // new dimension line point.
                        if (specsById.TryGetValue(dimensionInfo.ObjectId, out spec))
                        {
                            rotatedDimension.XLine1Point = ToPoint3d(spec.StartPointFor(dimensionLine));
                            rotatedDimension.XLine2Point = ToPoint3d(spec.EndPointFor(dimensionLine));
                        }

                        rotatedDimension.DimLinePoint = dimensionLinePoint;
                    }
                    else
                    {
                        // Other dimension kinds are not changed and are not counted as adjusted or
                        // unchanged.
                        continue;
                    }

                    // Resetting the text position and recomputing the block makes the displayed
                    // graphics follow the new geometry within this transaction.
                    dimension.UsingDefaultTextPosition = true;
                    dimension.RecomputeDimensionBlock(true);
                    dimension.RecordGraphicsModified(true);

                    // Every matched dimension is rewritten; this comparison with the offset it had
                    // before only decides which counter it goes to.
                    if (Math.Abs(dimensionLine - line.Offset) <= App.Outlines.Tolerances.Epsilon)
                    {
                        unchangedCount++;
                    }
                    else
                    {
                        adjustedCount++;
                    }
                }

                transaction.Commit();
            }

            return true;
        }

        /// <summary>
        /// Runs the arrangement on a worker task and shows a cancellable progress window
        /// once it takes longer than <see cref="ProgressDelayMilliseconds"/>.
        /// </summary>
        private static bool TryArrange(
            Editor editor,
            List<DimensionLine> dimensions,
            List<List<Point2d>> paths,
            ArrangeOptions options,
            out RunResult arrangement,
            out TimeSpan arrangeTime,
            string? cancellationMessage = null,
            string progressMessage = "Arranging dimensions...")
        {
            // Both out values are set before any path can return or throw.
            arrangement = null!;
            arrangeTime = TimeSpan.Zero;
            using CancellationTokenSource cancellationTokenSource = new();

            ProgressDialog? progressForm = null;
            Stopwatch computationStopwatch = Stopwatch.StartNew();
            // The token goes to both Task.Run and the engine, so a cancel is seen whether or not
            // the work has already started.
            Task<RunResult> arrangeTask = Task.Run(
                () => ArrangeEngine.Arrange(dimensions, paths, options, cancellationTokenSource.Token),
                cancellationTokenSource.Token);

            try
            {
                // Polls every 100 ms on the calling thread; DoEvents keeps AutoCAD and the
                // progress window painting and lets the Cancel click run while the worker
                // computes.
                while (!arrangeTask.IsCompleted)
                {
                    Thread.Sleep(100);
                    if (progressForm is null && computationStopwatch.ElapsedMilliseconds >= ProgressDelayMilliseconds)
                    {
                        progressForm = new ProgressDialog(StringTable.GetString33(), progressMessage);
                        // Cancel only signals the token; the loop ends when the engine notices it
                        // and the task completes as cancelled or faulted.
                        progressForm.Cancelled += (_, _) => cancellationTokenSource.Cancel();
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(progressForm);
                    }
                    progressForm?.ShowElapsed(computationStopwatch.Elapsed);
                    System.Windows.Forms.Application.DoEvents();
                }

                // GetResult rethrows the task's own exception instead of an AggregateException, so
                // a cancel lands in the catch below and any other error propagates to the caller.
                arrangement = arrangeTask.GetAwaiter().GetResult();
                return true;
            }
            catch (OperationCanceledException)
            {
                editor.WriteMessage(cancellationMessage ?? StringTable.GetString122());
                return false;
            }
            finally
            {
                // Filled in finally so that arrangeTime holds the elapsed time on success, cancel
                // and failure alike.
                computationStopwatch.Stop();
                arrangeTime = computationStopwatch.Elapsed;

                if (progressForm is not null)
                {
                    // The window is closed and disposed, then messages are pumped once more so
                    // that it disappears before control returns to the command.
                    progressForm.Close();
                    progressForm.Dispose();
                    System.Windows.Forms.Application.DoEvents();
                }
            }
        }

        /// <summary>
        /// Reads the same selection twice: the first pass collects dimensions only to estimate the
        /// default gap, and the second pass collects again using the gap thresholds and search
        /// settings. Only the second batch is returned. The timings record the first pass, the
        /// second pass and the total.
        /// </summary>
        private static ExtractionBatch ReadDimensions(
            Database database,
            SelectionSet selectionSet,
            DimensionSettings options,
            out double defaultGap,
            out PhaseTimings timings)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            DimensionCollector collector = new();
            ExtractionBatch selection;
            Stopwatch enumerateStopwatch = Stopwatch.StartNew();
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                selection = collector.Collect(selectionSet, transaction);
                transaction.Commit();
            }
            enumerateStopwatch.Stop();

            double estimatedGap = EstimateDefaultGap(selection.Entities);
            defaultGap = options.ResolveGap(estimatedGap);
            double maximumGap = options.GetMaximumGapThreshold(defaultGap);
            Stopwatch visibleGeometryStopwatch = Stopwatch.StartNew();
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                ExtractionBatch result = collector.Collect(selectionSet, transaction, defaultGap, maximumGap, options.SearchMode, options.SearchDepth);
                transaction.Commit();
                visibleGeometryStopwatch.Stop();
                stopwatch.Stop();
                timings = new PhaseTimings(enumerateStopwatch.Elapsed, visibleGeometryStopwatch.Elapsed, stopwatch.Elapsed);
                return result;
            }
        }

        /// <summary>
        /// Ignores zero and negative spacings and returns the smallest remaining one, or 0.1 when
        /// none remain; spacings 0, 0.25 and 0.18 give 0.18.
        /// </summary>
        private static double EstimateDefaultGap(IEnumerable<SelectedDimension> selectedDimensions)
        {
            IEnumerable<double> gaps = selectedDimensions
                .Select(dimension => dimension.Info.Line.Spacing)
                .Where(gap => gap > 0);
            return gaps.DefaultIfEmpty(0.1).Min();
        }

        /// <summary>
        /// Derives the arrange options from defaultGap the same way as the arrange path, so the
        /// exported settings match those a run would use. The timestamp is taken in UTC and
        /// formatted with the invariant culture. Each entry carries both a converted copy of the
        /// line, with enums written as names, and the raw line.
        /// </summary>
        private static ExportDocument BuildExportDocument(string drawingName, DimensionSettings options, ExtractionBatch batch, double defaultGap)
        {
            ArrangeOptions arrangeOptions = options.CreateArrangeOptions(options.GetMaximumGapThreshold(defaultGap), options.GetSectionTolerance(defaultGap));
            ExportDocument document = new()
            {
                DrawingName = drawingName,
                ExportedAt = DateTime.UtcNow.ToString(StringTable.GetString124(), CultureInfo.InvariantCulture)
            };
            ExportProperties properties = new()
            {
                Mode = DimensionSettings.ToKeyword(arrangeOptions.Mode),
                Axis = DimensionSettings.ToName(arrangeOptions.Axis),
                TextColor = DimensionSettings.ToKeyword(options.TextColor),
                GapThreshold = arrangeOptions.GapThreshold,
                SectionTolerance = arrangeOptions.SectionTolerance,
                MinimumSpacing = arrangeOptions.MinimumSpacing,
                DefaultGap = defaultGap,
                Offset = arrangeOptions.Offset,
                Spacing = arrangeOptions.Spacing,
                Tolerance = arrangeOptions.Tolerance,
                IterationLimit = arrangeOptions.IterationLimit,
                TimeLimit = arrangeOptions.TimeLimit,
                PreserveOrder = arrangeOptions.PreserveOrder,
                AllowOverlap = arrangeOptions.AllowOverlap,
                Margin = options.Margin,
                SearchMode = options.SearchMode,
                SearchDepth = options.SearchDepth,
                TextPlacement = DimensionSettings.ToKeyword(arrangeOptions.TextPlacement),
                StepCount = arrangeOptions.StepCount,
                Placement = DimensionSettings.ToKeyword(options.Placement),
                Side = DimensionSettings.ToName(arrangeOptions.Side)
            };
            document.Properties = properties;
            document.Entries = batch.Entities.Select(dimension => new ExportEntry
            {
                Handle = dimension.Info.Handle,
                Kind = dimension.Info.Kind,
                Dimension = ToExportDimension(dimension.Info.Line),
                Line = dimension.Info.Line
            }).ToList();
            document.Paths = batch.Paths.Select(path => path.ToList()).ToList();
            document.Failures = batch.Failures.ToList();
            return document;
        }

        private static ExportDimension ToExportDimension(DimensionLine line) =>
            new()
            {
                Start = line.Start,
                End = line.End,
                Offset = line.Offset,
                Spacing = line.Spacing,
                Direction = DimensionSettings.ToName(line.Direction),
                Visibility = DimensionSettings.ToName(line.Visibility),
                Rotation = line.Rotation
            };

        /// <summary>
        /// Leaves a path that already has an extension unchanged and appends the default one
        /// otherwise.
        /// </summary>
        private static string AppendDefaultJsonExtension(string path) =>
            !string.IsNullOrWhiteSpace(Path.GetExtension(path))
                ? path
                : path + StringTable.GetString125();

        /// <summary>
        /// Writes the export as indented text by hand: top-level fields at indent 2, settings at
        /// indent 4 inside their own block, then arrays of entries, paths and failures. The last
        /// argument of each property write and the separator rule in each loop keep a separator off
        /// the final item of every block.
        /// </summary>
        private static string ToJson(ExportDocument document)
        {
            StringBuilder builder = new();
            builder.AppendLine(StringTable.GetString126());
            WriteProperty(builder, StringTable.GetString127(), document.DrawingName, 2, true);
            WriteProperty(builder, StringTable.GetString128(), document.ExportedAt, 2, true);
            WriteProperty(builder, StringTable.GetString129(), document.Version, 2, true);
            Indent(builder, 2).AppendLine(StringTable.GetString130());
            ExportProperties properties = document.Properties;
            WriteProperty(builder, StringTable.GetString131(), properties.Mode, 4, true);
            WriteProperty(builder, StringTable.GetString132(), properties.Axis, 4, true);
            WriteProperty(builder, StringTable.GetString133(), properties.TextColor, 4, true);
            WriteProperty(builder, StringTable.GetString134(), properties.GapThreshold, 4, true);
            WriteProperty(builder, StringTable.GetString135(), properties.SectionTolerance, 4, true);
            WriteProperty(builder, StringTable.GetString136(), properties.MinimumSpacing, 4, true);
            WriteProperty(builder, StringTable.GetString137(), properties.DefaultGap, 4, true);
            WriteProperty(builder, StringTable.GetString138(), properties.Offset, 4, true);
            WriteProperty(builder, StringTable.GetString139(), properties.Spacing, 4, true);
            WriteProperty(builder, StringTable.GetString140(), properties.Tolerance, 4, true);
            WriteProperty(builder, StringTable.GetString141(), properties.IterationLimit, 4, true);
            WriteProperty(builder, StringTable.GetString142(), properties.TimeLimit, 4, true);
            WriteProperty(builder, StringTable.GetString143(), properties.PreserveOrder, 4, true);
            WriteProperty(builder, StringTable.GetString144(), properties.AllowOverlap, 4, true);
            WriteProperty(builder, StringTable.GetString145(), properties.Margin, 4, true);
            WriteProperty(builder, StringTable.GetString146(), properties.SearchMode, 4, true);
            WriteProperty(builder, StringTable.GetString147(), properties.SearchDepth, 4, true);
            WriteProperty(builder, StringTable.GetString148(), properties.TextPlacement, 4, true);
            WriteProperty(builder, StringTable.GetString149(), properties.StepCount, 4, true);
            WriteProperty(builder, StringTable.GetString150(), properties.Placement, 4, true);
            WriteProperty(builder, StringTable.GetString151(), properties.Side, 4, false);
            Indent(builder, 2).AppendLine(StringTable.GetString152());

            Indent(builder, 2).AppendLine(StringTable.GetString153());
            for (int index = 0; index < document.Entries.Count; index++)
            {
                WriteEntry(builder, document.Entries[index], 4);
                // Item writers end without a line break, so this call adds the separator after
                // every item but the last, which just gets the line end.
                builder.AppendLine(index == document.Entries.Count - 1 ? string.Empty : StringTable.GetString154());
            }
            Indent(builder, 2).AppendLine(StringTable.GetString155());

            Indent(builder, 2).AppendLine(StringTable.GetString156());
            for (int index = 0; index < document.Paths.Count; index++)
            {
                WritePath(builder, document.Paths[index], 4);
                builder.AppendLine(index == document.Paths.Count - 1 ? string.Empty : StringTable.GetString154());
            }
            Indent(builder, 2).AppendLine(StringTable.GetString155());

            Indent(builder, 2).AppendLine(StringTable.GetString157());
            for (int index = 0; index < document.Failures.Count; index++)
            {
                WriteReportItem(builder, document.Failures[index], 4);
                builder.AppendLine(index == document.Failures.Count - 1 ? string.Empty : StringTable.GetString154());
            }
            Indent(builder, 2).AppendLine(StringTable.GetString158());
            builder.AppendLine(StringTable.GetString159());
            return builder.ToString();
        }

        /// <summary>
        /// Gathers identity and version values on the calling thread, where AutoCAD system
        /// variables can be read, then sends them from a thread-pool task without waiting. The
        /// identity falls back through two system variables, a third one and finally the Windows
        /// user name. A missing key becomes an empty string. Every exception inside the task is
        /// swallowed, so reporting never affects the command.
        /// </summary>
        private static void SendUsageReport(string product)
        {
            string machineCode = GetSystemVariableText(StringTable.GetString160());
            string alternateIdentity = GetSystemVariableText(StringTable.GetString161());
            string userIdentity = FirstNonEmpty(machineCode, alternateIdentity, GetSystemVariableText(StringTable.GetString162()), Environment.UserName);
            string apiKey = Environment.GetEnvironmentVariable(StringTable.GetString163()) ?? string.Empty;
            string assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? StringTable.GetString164();
            string hostVersion = GetHostVersion();
            Task.Run(async () =>
            {
                try
                {
                    using UsageClient client = new(StringTable.GetString471(), apiKey);
                    UsageRequest request = new()
                    {
                        Id = StringTable.GetString33(),
                        Kind = hostVersion,
                        Key = assemblyVersion
                    };
                    request.SetTag(product);
                    request.SetOwner(userIdentity);
                    request.SetSource(machineCode);
                    request.SetChannel(Environment.MachineName);
                    await client.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Returns the host's release version, trimmed, with a prefix added unless the version
        /// already starts with it; an empty version or any exception yields the bare prefix string.
        /// </summary>
        private static string GetHostVersion()
        {
            try
            {
                string? version = HostApplicationServices.Current?.releaseMarketVersion;
                if (!string.IsNullOrWhiteSpace(version))
                {
                    string trimmed = version!.Trim();
                    return trimmed.StartsWith(StringTable.GetString165(), StringComparison.OrdinalIgnoreCase)
                        ? trimmed
                        : StringTable.GetString166() + trimmed;
                }
            }
            catch
            {
            }
            return StringTable.GetString165();
        }

        /// <summary>
        /// Turns both a null value and any exception, such as an unknown variable name, into an
        /// empty string, so callers only need to test for blank text.
        /// </summary>
        private static string GetSystemVariableText(string name)
        {
            try
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name)?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, or an empty string if
        /// there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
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
        /// Writes one entry object: handle, kind, the converted dimension block, then a nested line
        /// block with the raw line fields and enums written as names. It ends without a line break
        /// so that the caller can add the separator.
        /// </summary>
        private static void WriteEntry(StringBuilder builder, ExportEntry entry, int indent)
        {
            Indent(builder, indent).AppendLine(StringTable.GetString126());
            WriteProperty(builder, StringTable.GetString167(), entry.Handle, indent + 2, true);
            WriteProperty(builder, StringTable.GetString168(), entry.Kind, indent + 2, true);
            WriteDimension(builder, entry.Dimension, indent + 2);
            builder.AppendLine(StringTable.GetString154());
            Indent(builder, indent + 2).AppendLine(StringTable.GetString169());
            WriteProperty(builder, StringTable.GetString167(), entry.Line.Label, indent + 4, true);
            Indent(builder, indent + 4).Append(StringTable.GetString170());
            WritePoint(builder, entry.Line.Start);
            builder.AppendLine(StringTable.GetString154());
            Indent(builder, indent + 4).Append(StringTable.GetString171());
            WritePoint(builder, entry.Line.End);
            builder.AppendLine(StringTable.GetString154());
            WriteProperty(builder, StringTable.GetString172(), entry.Line.Offset, indent + 4, true);
            WriteProperty(builder, StringTable.GetString173(), entry.Line.Spacing, indent + 4, true);
            WriteProperty(builder, StringTable.GetString174(), DimensionSettings.ToName(entry.Line.Direction), indent + 4, true);
            WriteProperty(builder, StringTable.GetString175(), DimensionSettings.ToName(entry.Line.Visibility), indent + 4, true);
            WriteProperty(builder, StringTable.GetString176(), entry.Line.Rotation, indent + 4, false);
            Indent(builder, indent + 2).AppendLine(StringTable.GetString159());
            Indent(builder, indent).Append(StringTable.GetString159());
        }

        /// <summary>
        /// Writes the converted dimension block with start and end points followed by scalar
        /// fields; the last field is written without a separator and the closing brace without a
        /// line break.
        /// </summary>
        private static void WriteDimension(StringBuilder builder, ExportDimension dimension, int indent)
        {
            Indent(builder, indent).AppendLine(StringTable.GetString177());
            Indent(builder, indent + 2).Append(StringTable.GetString170());
            WritePoint(builder, dimension.Start);
            builder.AppendLine(StringTable.GetString154());
            Indent(builder, indent + 2).Append(StringTable.GetString171());
            WritePoint(builder, dimension.End);
            builder.AppendLine(StringTable.GetString154());
            WriteProperty(builder, StringTable.GetString172(), dimension.Offset, indent + 2, true);
            WriteProperty(builder, StringTable.GetString173(), dimension.Spacing, indent + 2, true);
            WriteProperty(builder, StringTable.GetString174(), dimension.Direction, indent + 2, true);
            WriteProperty(builder, StringTable.GetString175(), dimension.Visibility, indent + 2, true);
            WriteProperty(builder, StringTable.GetString176(), dimension.Rotation, indent + 2, false);
            Indent(builder, indent).Append(StringTable.GetString159());
        }

        /// <summary>
        /// Writes one path as an array with one point per line, a separator after every point but
        /// the last, and no line break after the closing bracket.
        /// </summary>
        private static void WritePath(StringBuilder builder, IReadOnlyList<Point2d> path, int indent)
        {
            Indent(builder, indent).AppendLine(StringTable.GetString178());
            for (int index = 0; index < path.Count; index++)
            {
                Indent(builder, indent + 2);
                WritePoint(builder, path[index]);
                builder.AppendLine(index == path.Count - 1 ? string.Empty : StringTable.GetString154());
            }
            Indent(builder, indent).Append(StringTable.GetString158());
        }

        /// <summary>
        /// Writes one failure record with its kind, handle and reason.
        /// </summary>
        private static void WriteReportItem(StringBuilder builder, ReportItem item, int indent)
        {
            Indent(builder, indent).AppendLine(StringTable.GetString126());
            WriteProperty(builder, StringTable.GetString168(), item.Kind, indent + 2, true);
            WriteProperty(builder, StringTable.GetString179(), item.Handle, indent + 2, true);
            WriteProperty(builder, StringTable.GetString180(), item.Reason, indent + 2, false);
            Indent(builder, indent).Append(StringTable.GetString159());
        }

        /// <summary>
        /// Quotes the value and escapes quotes, backslashes, CR, LF and tab using replacement
        /// strings from StringTable. Any other character below a space is written as a prefix plus
        /// its code in a StringTable format. Everything else, including non-ASCII text, is copied
        /// as it is.
        /// </summary>
        private static void WriteString(StringBuilder builder, string value)
        {
            builder.Append('"');
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"':
                        builder.Append(StringTable.GetString188());
                        // Each continue skips the generic control-character branch, so an escaped
                        // character is written once.
                        continue;
                    case '\\':
                        builder.Append(StringTable.GetString187());
                        continue;
                    case '\r':
                        builder.Append(StringTable.GetString189());
                        continue;
                    case '\n':
                        builder.Append(StringTable.GetString190());
                        continue;
                    case '\t':
                        builder.Append(StringTable.GetString191());
                        continue;
                }

                if (character < ' ')
                {
                    builder.Append(StringTable.GetString192()).Append(((int)character).ToString(StringTable.GetString193(), CultureInfo.InvariantCulture));
                }
                else
                {
                    builder.Append(character);
                }
            }
            builder.Append('"');
        }

        /// <summary>
        /// Converts a measured dimension-line offset to the editable dimension-line point.
        /// </summary>
        internal static Point3d GetDimensionLinePoint(DimensionLine line, double dimensionLine, double elevation)
        {
            // Moves from the line's start along its left-hand unit normal, which is the direction
            // rotated 90° counter-clockwise, by the signed offset. Example: start (0,0) and end
            // (10,0) give the normal (0,1), so an offset of 2.5 yields (0, 2.5) and -2.5 yields
            // (0, -2.5).
            double deltaX = line.End.X - line.Start.X;
            double deltaY = line.End.Y - line.Start.Y;
            double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // A line of near-zero length has no direction, so the start point itself is used.
            if (length <= App.Outlines.Tolerances.Epsilon)
            {
                return new Point3d(line.Start.X, line.Start.Y, elevation);
            }

            double normalX = -deltaY / length;
            double normalY = deltaX / length;
            return new Point3d(line.Start.X + normalX * dimensionLine, line.Start.Y + normalY * dimensionLine, elevation);
        }

        /// <summary>
        /// Keeps the Z of the current dimension line point for the two editable kinds and uses 0
        /// for any other.
        /// </summary>
        private static double GetElevation(Autodesk.AutoCAD.DatabaseServices.Dimension dimension)
        {
            if (dimension is AlignedDimension alignedDimension)
            {
                return alignedDimension.DimLinePoint.Z;
            }

            if (dimension is RotatedDimension rotatedDimension)
            {
                return rotatedDimension.DimLinePoint.Z;
            }

            return 0d;
        }

        /// <summary>
        /// A pair of groups to measure between; CreateSegments always passes the lower group first.
        /// </summary>
        private readonly struct DimensionSegment
        {
            public DimensionSegment(DimensionGroup start, DimensionGroup end)
            {
                Start = start;
                End = end;
            }

            public DimensionGroup Start { get; }

            public DimensionGroup End { get; }
        }

        /// <summary>
        /// One cluster of points sharing an axis value. First and Last are the extreme points along
        /// the other axis, as chosen in CreateGroup, and later serve as extension line origins.
        /// </summary>
        private readonly struct DimensionGroup
        {
            public DimensionGroup(double coordinate, Point2d first, Point2d last)
            {
                Coordinate = coordinate;
                First = first;
                Last = last;
            }

            public double Coordinate { get; }

            public Point2d First { get; }

            public Point2d Last { get; }
        }

        /// <summary>
        /// Holds two candidate extension point pairs, one for negative offsets and one for positive
        /// offsets, so moving a dimension across its base line also moves its extension points to
        /// that side.
        /// </summary>
        private readonly struct DimensionSpec
        {
            public DimensionSpec(string label, bool isHorizontal, Point2d negativeStart, Point2d negativeEnd, Point2d positiveStart, Point2d positiveEnd, double offset, double spacing)
            {
                Label = label;
                IsHorizontal = isHorizontal;
                NegativeStart = negativeStart;
                NegativeEnd = negativeEnd;
                PositiveStart = positiveStart;
                PositiveEnd = positiveEnd;
                Offset = offset;
                Spacing = spacing;
            }

            public string Label { get; }

            public bool IsHorizontal { get; }

            public Point2d NegativeStart { get; }

            public Point2d NegativeEnd { get; }

            public Point2d PositiveStart { get; }

            public Point2d PositiveEnd { get; }

            public double Offset { get; }

            public double Spacing { get; }

            /// <summary>
            /// Radians for RotatedDimension: 0 for horizontal and π/2 for vertical.
            /// </summary>
            public double Angle => IsHorizontal ? 0d : Math.PI / 2;

            /// <summary>
            /// An offset of exactly zero counts as positive.
            /// </summary>
            public Point2d StartPointFor(double offset) =>
                offset < 0d ? NegativeStart : PositiveStart;

            public Point2d EndPointFor(double offset) =>
                offset < 0d ? NegativeEnd : PositiveEnd;

            /// <summary>
            /// Projects the end point onto the start's axis so the line is axis-parallel: a
            /// horizontal spec with start (0,2) and end (5,7) gives a line from (0,2) to (5,2).
            /// Direction, visibility and rotation are fixed values.
            /// </summary>
            public DimensionLine ToDimension(double offset)
            {
                Point2d start = StartPointFor(offset);
                Point2d end = EndPointFor(offset);
                Point2d lineEnd = IsHorizontal ? new Point2d(end.X, start.Y) : new Point2d(start.X, end.Y);
                return new DimensionLine(Label, start, lineEnd, offset, Spacing, Direction.Up, Visibility.Hidden, 0d);
            }
        }

        /// <summary>
        /// Progress and cancel helper for work that runs on the calling thread and calls Tick
        /// periodically: the window appears after the shared delay, and a cancel becomes an
        /// OperationCanceledException at the next Tick. Dispose must be called to close the window.
        /// </summary>
        private sealed class ProgressTracker : IDisposable
        {
            private readonly string title;
            private readonly string message;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private ProgressDialog? dialog;
            private bool cancelled;

            public ProgressTracker(string title, string message)
            {
                this.title = title;
                this.message = message;
            }

            /// <summary>
            /// Checks for a cancel both before and after pumping messages, because a Cancel click
            /// is only handled while DoEvents runs inside this call.
            /// </summary>
            public void Tick()
            {
                if (cancelled)
                {
                    throw new OperationCanceledException();
                }

                if (dialog is null && stopwatch.ElapsedMilliseconds >= ProgressDelayMilliseconds)
                {
                    dialog = new ProgressDialog(title, message);
                    dialog.Cancelled += OnCancelled;
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(dialog);
                }

                if (dialog is not null)
                {
                    dialog.ShowElapsed(stopwatch.Elapsed);
                    System.Windows.Forms.Application.DoEvents();
                }

                if (cancelled)
                {
                    throw new OperationCanceledException();
                }
            }

            /// <summary>
            /// Closes and disposes the window if it was ever shown, then pumps messages so it
            /// disappears at once.
            /// </summary>
            public void Dispose()
            {
                stopwatch.Stop();
                if (dialog is not null)
                {
                    dialog.Close();
                    dialog.Dispose();
                    System.Windows.Forms.Application.DoEvents();
                }
            }

            private void OnCancelled(object? sender, EventArgs e)
            {
                cancelled = true;
            }
        }

        /// <summary>
        /// Chooses how CreateSegments pairs groups: Fan measures every group from the first one,
        /// Loop chains neighbouring groups and adds an overall segment.
        /// </summary>
        private enum SegmentMode
        {
            Fan = 0,
            Loop = 1,
        }

        /// <summary>
        /// Chooses which axes BuildDimensionSpecs fills: Top adds horizontal dimensions, Bottom
        /// adds vertical ones and Both adds the two.
        /// </summary>
        private enum DimensionSide
        {
            Top = 0,
            Bottom = 1,
            Both = 2,
        }
    }
}

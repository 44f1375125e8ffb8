/*
 * Thin adapters between the Core code and the settings, calculator, outliner and solver types.
 * DimensionSettings and ArrangeOptions keep no values of their own: each property reads or writes
 * the wrapped object on every access, converting enums by their numbers. CreateArrangeOptions
 * builds the calculator that ArrangeEngine.Arrange takes from its options and passes to
 * ArrangementSolver. DimensionCollector runs the outliner and reshapes its result into Core
 * records, and CadConstants exposes plug-in texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Outlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Support;

namespace Core
{
    using Messages = DimensionArranger.AutoCAD.Messages;

    /// <summary>
    /// The settings as the Core code names them; every member reads or writes the wrapped
    /// <see cref="ArrangementSettings"/>.
    /// </summary>
    internal sealed class DimensionSettings(ArrangementSettings settings)
    {
        /// <summary>
        /// The casts go by underlying number, not by member name. Priority.Low is 0 and High is 1,
        /// so they map to whatever WriteMode members hold 0 and 1, and reordering either enum
        /// changes the mapping.
        /// </summary>
        public Priority Priority { get => (Priority)settings.WriteMode; set => settings.WriteMode = (WriteMode)value; }

        public bool AllPermissions { get => settings.IsFlipOnly; set => settings.IsFlipOnly = value; }

        /// <summary>
        /// Permissions is a flags enum, so a combined value such as Read | Write, which is 3,
        /// reaches FilterFlags as the number 3.
        /// </summary>
        public Permissions Permissions { get => (Permissions)settings.Flags; set => settings.Flags = (FilterFlags)value; }

        public Color2 Color { get => (Color2)settings.Kind; set => settings.Kind = (ExportKind)value; }

        public Status Status { get => (Status)settings.ValidationMode; set => settings.ValidationMode = (ValidationMode)value; }

        public bool IsAutomatic => AllPermissions;

        public Color2 TextColor => Color;

        public double Margin => settings.Tolerance;

        public int SearchMode => settings.PointLimit;

        public int SearchDepth => settings.GroupLimit;

        public SyncMode Placement => settings.TextHeightMode;

        /// <summary>
        /// These three pass their argument to ArrangementSettings and return its result unchanged;
        /// no defaulting happens here.
        /// </summary>
        public double ResolveGap(double estimatedGap) => settings.ResolveBlockScale(estimatedGap);

        public double GetMaximumGapThreshold(double defaultGap) => settings.GetSpacingValue(defaultGap);

        public double GetSectionTolerance(double defaultGap) => settings.GetPointSpacingValue(defaultGap);

        public ArrangeOptions CreateArrangeOptions(double maximumGap, double sectionTolerance) =>
            new(settings.CreateCalculator(maximumGap, sectionTolerance));

        public static string ToKeyword(Enum value) => ArrangementSettings.ToText(value);

        public static string ToName(Enum value) => ArrangementSettings.FormatValue(value);
    }

    /// <summary>
    /// The parameters of an <see cref="ArrangedDimensionCalculator"/> as the Core code names them.
    /// </summary>
    internal sealed class ArrangeOptions(ArrangedDimensionCalculator calculator)
    {
        public ArrangedDimensionCalculator Calculator => calculator;

        /// <summary>
        /// Names here often differ from the member they read: Tolerance is the int StepCount,
        /// StepCount is the double TimeLimit and Offset is MinimumGap, so go by the expression, not
        /// the name.
        /// </summary>
        public ExportKind Mode => calculator.Strategy;

        public RetryPolicy Axis => calculator.Policy;

        public double GapThreshold => calculator.BaseSpacing;

        public double SectionTolerance => calculator.PointSpacing;

        public double MinimumSpacing => calculator.Tolerance;

        public double Offset => calculator.MinimumGap;

        public double Spacing => calculator.MaximumGap;

        public int Tolerance => calculator.StepCount;

        public int IterationLimit => calculator.IterationLimit;

        public double TimeLimit => calculator.TextClearance;

        public double PreserveOrder => calculator.ArrowClearance;

        public double AllowOverlap => calculator.Weight;

        public WriteMode TextPlacement => calculator.Ordering;

        public double StepCount => calculator.TimeLimit;

        public Size Side => (Size)calculator.Sync;

        public double LengthRatio => calculator.LengthRatio;
    }

    /// <summary>
    /// Collects through <see cref="EntityOutliner"/> and converts its result.
    /// </summary>
    internal sealed class DimensionCollector
    {
        private readonly EntityOutliner outliner = new();

        /// <summary>
        /// The overloads differ only in their source, object ids or a selection set, and in whether
        /// the gap and search values reach the outliner; all four end in ToBatch.
        /// </summary>
        public ExtractionBatch Collect(IEnumerable<ObjectId> objectIds, Transaction transaction) =>
            ToBatch(outliner.CollectObjects(objectIds, transaction));

        public ExtractionBatch Collect(IEnumerable<ObjectId> objectIds, Transaction transaction, double defaultGap, double maximumGap, int searchMode, int searchDepth) =>
            ToBatch(outliner.CollectObjectsWithOptions(objectIds, transaction, defaultGap, maximumGap, searchMode, searchDepth));

        public ExtractionBatch Collect(SelectionSet selectionSet, Transaction transaction) =>
            ToBatch(outliner.CollectSelection(selectionSet, transaction));

        public ExtractionBatch Collect(SelectionSet selectionSet, Transaction transaction, double defaultGap, double maximumGap, int searchMode, int searchDepth) =>
            ToBatch(outliner.CollectSelectionWithOptions(selectionSet, transaction, defaultGap, maximumGap, searchMode, searchDepth));

        /// <summary>
        /// Both list conversions run at once through ToList, and the point groups pass through as
        /// the same reference. Each failure's ObjectIdText, Reason and Detail land in the
        /// SkippedEntity fields named Handle, Kind and Reason.
        /// </summary>
        private static ExtractionBatch ToBatch(PointSourceSet set) =>
            new(
                set.Sources.Select(entry => new EntityInfo(entry.ObjectId, new DimensionInfo(entry.Record.Handle, entry.Record.ObjectIdText, (DimensionLine)entry.Record.Geometry))).ToList(),
                set.PointGroups,
                set.Failures.Select(failure => new SkippedEntity(failure.ObjectIdText, failure.Reason, failure.Detail)).ToList());
    }

    /// <summary>
    /// Arranges through <see cref="ArrangementSolver"/>.
    /// </summary>
    internal static class ArrangeEngine
    {
        /// <summary>
        /// Each line is cast member by member to DimensionGeometry, the solver runs with the
        /// calculator and the token, and only Weights is kept in the RunResult.
        /// </summary>
        public static RunResult Arrange(List<DimensionLine> dimensions, List<List<Point2d>> paths, ArrangeOptions options, CancellationToken cancellationToken) =>
            new(ArrangementSolver.Solve(dimensions.Select(line => (DimensionGeometry)line).ToList(), paths, options.Calculator, cancellationToken).Weights);
    }

    /// <summary>
    /// The zero layer name and the progress dialog texts, read from <see cref="Messages"/>.
    /// </summary>
    internal static class CadConstants
    {
        public static string ZeroLayerName => Messages.SameSnapLayerName;

        public static string DefaultFontName => Messages.FontFamily;

        public static string ProgressInitialText => Messages.ElapsedTimeEllipsis;

        public static string ProgressCancelText => Messages.Cancel;

        public static string ProgressCancellingText => Messages.Cancelling;

        /// <summary>
        /// With the shown texts this is Elapsed: {0:0} s, where the custom format 0 rounds, so 12.6
        /// seconds shows as Elapsed: 13 s.
        /// </summary>
        public static string ProgressElapsedFormat => Messages.ElapsedPrefix + "{0:" + Messages.ElapsedSecondsFormat + "}" + Messages.ElapsedSuffix;
    }
}

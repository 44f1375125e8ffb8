/*
 * Record and data types for the Core code, plus two global aliases that let every file in the
 * project write ReportItem and SelectedDimension for SkippedEntity and EntityInfo. DimensionLine
 * is the one type with conversions. EntityInfo pairs an ObjectId with a DimensionInfo, and
 * ExportDocument with its parts holds an export under Core names. The small enums at the end are
 * cast by number to other enums in DimensionServices.cs.
 */
global using ReportItem = Core.SkippedEntity;
global using SelectedDimension = Core.EntityInfo;
using System;
using System.Collections.Generic;
using App.Outlines;
using Autodesk.AutoCAD.DatabaseServices;
using Support;

namespace Core
{
    /// <summary>
    /// A dimension record as the Core code names it; it converts to and from
    /// <see cref="DimensionGeometry"/> member by member.
    /// </summary>
    internal sealed record DimensionLine(string Label, Point2d Start, Point2d End, double Offset, double Spacing, Direction Direction, Visibility Visibility, double Rotation)
    {
        /// <summary>
        /// Orientation, Placement and OverrideLength are second names for Direction, Visibility and
        /// Rotation and store nothing.
        /// </summary>
        public Direction Orientation => Direction;

        public Visibility Placement => Visibility;

        public double OverrideLength => Rotation;

        /// <summary>
        /// Computed on each read from End minus Start through Offsetting, so it can differ from the
        /// stored Spacing.
        /// </summary>
        public double Length => Offsetting.Length(Offsetting.Subtract(End, Start));

        /// <summary>
        /// Members map by position: Label becomes Handle, Offset becomes CrossOffset, Spacing
        /// becomes Length and Rotation becomes Extension. The enums go by number, so Direction.Up,
        /// which is 0, becomes whichever RetryPolicy member is 0.
        /// </summary>
        public static explicit operator DimensionGeometry(DimensionLine line) =>
            new(line.Label, line.Start, line.End, line.Offset, line.Spacing, (RetryPolicy)line.Direction, (SyncMode)line.Visibility, line.Rotation);

        /// <summary>
        /// The reverse maps the same pairs back, so a round trip keeps every field, enum numbers
        /// included.
        /// </summary>
        public static explicit operator DimensionLine(DimensionGeometry geometry) =>
            new(geometry.Handle, geometry.Start, geometry.End, geometry.CrossOffset, geometry.Length, (Direction)geometry.Policy, (Visibility)geometry.Mode, geometry.Extension);
    }

    /// <summary>
    /// As a readonly record struct it compares by value, so two entries with equal texts are equal.
    /// </summary>
    internal readonly record struct SkippedEntity(string Handle, string Kind, string Reason);

    internal sealed record EntityInfo(ObjectId ObjectId, DimensionInfo Info);

    internal sealed record DimensionInfo(string Handle, string Kind, DimensionLine Line);

    internal sealed record RunResult(IReadOnlyDictionary<string, double> Layout);

    internal sealed class ExportDocument
    {
        public string DrawingName { get; set; }

        public string ExportedAt { get; set; }

        /// <summary>
        /// Built from a fresh ExportResult on every read, so both types report the same format
        /// number.
        /// </summary>
        public int Version => new ExportResult().FormatVersion;

        public ExportProperties Properties { get; set; }

        public List<ExportEntry> Entries { get; set; }

        public List<List<Point2d>> Paths { get; set; }

        public List<SkippedEntity> Failures { get; set; }
    }

    internal sealed class ExportProperties
    {
        public string Mode { get; set; }

        public string Axis { get; set; }

        public string TextColor { get; set; }

        public double GapThreshold { get; set; }

        public double SectionTolerance { get; set; }

        public double MinimumSpacing { get; set; }

        public double DefaultGap { get; set; }

        public double Offset { get; set; }

        public double Spacing { get; set; }

        public int Tolerance { get; set; }

        public int IterationLimit { get; set; }

        public double TimeLimit { get; set; }

        public double PreserveOrder { get; set; }

        public double AllowOverlap { get; set; }

        public double Margin { get; set; }

        public int SearchMode { get; set; }

        public int SearchDepth { get; set; }

        public string TextPlacement { get; set; }

        public double StepCount { get; set; }

        public string Placement { get; set; }

        public string Side { get; set; }
    }

    internal sealed class ExportEntry
    {
        public string Handle { get; set; }

        public string Kind { get; set; }

        public ExportDimension Dimension { get; set; }

        public DimensionLine Line { get; set; }
    }

    internal sealed class ExportDimension
    {
        public Point2d Start { get; set; }

        public Point2d End { get; set; }

        public double Offset { get; set; }

        public double Spacing { get; set; }

        public string Direction { get; set; }

        public string Visibility { get; set; }

        public double Rotation { get; set; }
    }

    internal enum Direction { Up, Down }

    internal enum Visibility { Hidden, Shown }

    /// <summary>
    /// Each flag is a power of two so they combine; All is 15, the OR of 1, 2, 4 and 8.
    /// </summary>
    [Flags]
    internal enum Permissions { None = 0, Read = 1, Write = 2, Execute = 4, Delete = 8, All = Read | Write | Execute | Delete }

    internal enum Priority { Low, High }

    internal enum Color2 { Red, Green, Blue, Black }

    internal enum Status { Idle, Busy }
}

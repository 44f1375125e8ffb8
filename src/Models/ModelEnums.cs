/*
 * Declares option enums and two flags enums for export, sorting, access, layers and display in
 * Models; declarations only.
 */
using System;

namespace Models
{
    internal enum ExportFormat { None, Csv, Json, Xml, Yaml }
    internal enum SortOrder { Unsorted, Ascending, Descending, Shuffled }

    /// <summary>
    /// Distinct bits let rights combine, e.g. Read|Write = 3; NoAccess is the zero value with no
    /// bit set.
    /// </summary>
    [Flags] internal enum AccessFlags { NoAccess = 0, Read = 1, Write = 2, Execute = 4, Admin = 8 }

    internal enum Priority { Lowest, Low, High }
    internal enum ThemeKind { Default, Light, Dark, Sepia }
    internal enum ViewMode { Compact, Detailed, Tree }
    internal enum ZoomLevel { Fit, Actual, Double }

    internal enum ErrorKind { Unknown, Known }

    /// <summary>
    /// Base|Overlay = 3 sets both layer bits.
    /// </summary>
    [Flags] internal enum LayerFlags { Empty = 0, Base = 1, Overlay = 2 }

    internal enum BufferMode { Unbuffered, Buffered, Streamed }
    internal enum ImageQuality { Draft, Low, Medium, High, Best }
    internal enum RoundingMode { Floor, Ceiling, Nearest, Truncate }
    internal enum DisplayState { Hidden, Visible, Minimized }
}

/*
 * Declares option enums, two of them flags enums, and a static class of double constants for
 * App.Outlines; it holds only declarations, no behaviour.
 */
using System;

namespace App.Outlines
{
    /// <summary>
    /// Members without explicit values number from 0, so a default ScanMode is Unspecified.
    /// </summary>
    internal enum ScanMode { Unspecified, Standard, Extended, Legacy }
    internal enum RetryPolicy { Disabled, Enabled }
    internal enum CacheState { Cold, Warm }
    internal enum CounterKind
    {
        Zero, One, Two, Three, Four, Five, Six, Seven, Eight, Nine, Ten, Eleven, Twelve, Thirteen
    }
    internal enum ExportKind { Unset, Standard, Compact, Verbose }
    internal enum ValidationMode { Skip, Strict }

    /// <summary>
    /// Each member is a single bit, so values combine with |; All is 1|2|4|8 = 15.
    /// </summary>
    [Flags] internal enum FilterFlags { None = 0, Primary = 1, Secondary = 2, Tertiary = 4, Quaternary = 8, All = Primary | Secondary | Tertiary | Quaternary }

    internal enum SyncMode { Manual, Automatic }
    internal enum WriteMode { Overwrite, Append }

    internal static class Tolerances
    {
        /// <summary>
        /// Being const, these values are copied into referencing code when it compiles.
        /// </summary>
        public const double MaxSize = 1e6;
        public const double DefaultRate = 0.1;
        public const double LowRate = 0.05;
        public const double LowThreshold = 0.01;
        public const double HighRate = 0.05;
        public const double NegativeOffset = -0.01;
        public const double Epsilon = 1e-9;
    }
}

/*
 * Collects profiling data per thread. BeginSession installs a fresh ProfileSession in a
 * thread-static slot, and callers take a start value from GetTimestamp. The Record methods then
 * turn the time since that start into TimeSpan ticks and add it, with caller-supplied metrics, to
 * one of six TimingStats accumulators or to running totals. BeginContext sets a thread-static
 * CounterKind, so RecordCall and RecordTiming also credit their data to a per-kind SiteStats.
 * GetSnapshot copies everything into a Schedule. Both scopes restore the previous thread-static
 * value on dispose, so sessions and contexts nest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace App.Outlines
{
    /// <summary>
    /// 程序性能统计：记录函数调用次数、耗时与指标累计。
    /// </summary>
    internal static class Profiler
    {
        /// <summary>
        /// Sentinel start value returned by GetTimestamp when no session is active. Every Record
        /// method returns without recording when given it, so a start taken outside a session is
        /// never measured, even if a session begins before the matching record call.
        /// </summary>
        private const Int64 NotMeasuring = Int64.MinValue;

        /// <summary>
        /// Thread-static, so each thread sees only the session it began itself; recording on a
        /// thread with no session of its own does nothing.
        /// </summary>
        [System.ThreadStatic]
        private static ProfileSession current;

        /// <summary>
        /// Thread-static attribution key read by RecordCall and RecordTiming. It is independent of
        /// the session, so it stays in force across sessions begun on the same thread.
        /// </summary>
        [System.ThreadStatic]
        private static CounterKind context;

        public static Boolean IsActive
        {
            get { return current != null; }
        }

        /// <summary>
        /// The new session starts empty and neither inherits nor merges the one it replaces.
        /// Disposing the returned scope reinstates the previous session (possibly null) and drops
        /// this one's data, so call GetSnapshot first. Each scope restores the value it captured,
        /// whatever is current, so dispose scopes innermost first.
        /// </summary>
        public static IDisposable BeginSession()
        {
            ProfileSession previous = current;
            current = new ProfileSession();
            return new SessionScope(previous);
        }

        public static Schedule GetSnapshot()
        {
            // With no active session the result is Schedule.Default rather than null.
            return current?.BuildSnapshot() ?? Schedule.Default;
        }

        public static Int64 GetTimestamp()
        {
            // Returning the sentinel instead of a clock reading when no session exists lets every
            // Record method recognise starts taken while profiling was off.
            return current == null ? NotMeasuring : Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Nested contexts restore correctly only if their scopes are disposed innermost first.
        /// </summary>
        public static IDisposable BeginContext(CounterKind kind)
        {
            CounterKind previous = context;
            context = kind;
            return new ContextScope(previous);
        }

        /// <summary>
        /// The call count in TotalStats rises on every recorded call, even when countCall is false.
        /// CallCount, ExceptionCount and AwaitCount move only with their flags.
        /// </summary>
        public static void RecordCall(Int64 start, Int64 elapsed, Int64 suspended, Int64 allocated, Int64 bytes, Int64 samples, Int64 waits, Boolean countCall, Boolean countException, Boolean countAwait)
        {
            if (current == null || start == NotMeasuring)
            {
                return;
            }

            // The duration ends here at the record call, so start should be taken just before the
            // measured work.
            Int64 elapsedTicks = Elapsed(start);
            current.TotalStats.Add(elapsedTicks, elapsed + suspended, 0L);
            // ProfileSession.RecordCall skips site attribution when the context is
            // CounterKind.Zero, but the session-wide totals below are still updated.
            current.RecordCall(context, elapsedTicks, elapsed, suspended, allocated, bytes, samples, waits, countCall, countException, countAwait);

            current.TotalElapsed += elapsed;
            current.TotalSuspended += suspended;
            current.TotalAllocated += allocated;
            current.TotalBytes += bytes;
            current.TotalSamples += samples;
            current.TotalWaits += waits;

            if (countCall) { current.CallCount++; }
            if (countException) { current.ExceptionCount++; }
            if (countAwait) { current.AwaitCount++; }
        }

        /// <summary>
        /// Feeds the same sample to both halves of SelfStats, so its Add and AddSecond counts stay
        /// equal. It then does the same for the current context's SelfTotals, which is what sites
        /// are later sorted by.
        /// </summary>
        public static void RecordTiming(Int64 start, Int64 metric1, Int64 metric2)
        {
            TimingStats stats = current?.SelfStats;
            if (stats == null || start == NotMeasuring)
            {
                return;
            }

            Int64 elapsedTicks = Elapsed(start);
            stats.Add(elapsedTicks, metric1, metric2);
            stats.AddSecond(elapsedTicks, metric1, metric2);
            current?.RecordCompletion(context, elapsedTicks, metric1, metric2);
        }

        /// <summary>
        /// RecordMethodTiming and RecordMethodSelfTiming share ExternalStats, writing its first and
        /// second halves respectively. The External and Sync pairs below follow the same pattern
        /// with ExternalSelfStats and SyncStats.
        /// </summary>
        public static void RecordMethodTiming(Int64 start, Int64 metric1, Int64 metric2)
        {
            Measure(current?.ExternalStats, start, metric1, metric2);
        }

        public static void RecordMethodSelfTiming(Int64 start, Int64 metric1, Int64 metric2)
        {
            MeasureSecond(current?.ExternalStats, start, metric1, metric2);
        }

        public static void RecordExternalTiming(Int64 start, Int64 metric1, Int64 metric2)
        {
            Measure(current?.ExternalSelfStats, start, metric1, metric2);
        }

        public static void RecordExternalSelfTiming(Int64 start, Int64 metric1, Int64 metric2)
        {
            MeasureSecond(current?.ExternalSelfStats, start, metric1, metric2);
        }

        public static void RecordSyncTiming(Int64 start, Int64 metric1, Int64 metric2)
        {
            Measure(current?.SyncStats, start, metric1, metric2);
        }

        public static void RecordSyncSelfTiming(Int64 start, Int64 metric1, Int64 metric2)
        {
            MeasureSecond(current?.SyncStats, start, metric1, metric2);
        }

        /// <summary>
        /// Writes only the first half of SyncSelfStats, with metric1 fixed at zero, and records
        /// nothing per site.
        /// </summary>
        public static void RecordCompletion(Int64 start, Int64 metric2)
        {
            Measure(current?.SyncSelfStats, start, 0L, metric2);
        }

        /// <summary>
        /// Shared guard for the single-accumulator methods: a null accumulator means this thread
        /// has no session.
        /// </summary>
        private static void Measure(TimingStats accumulator, Int64 start, Int64 metric1, Int64 metric2)
        {
            if (accumulator == null || start == NotMeasuring)
            {
                return;
            }

            accumulator.Add(Elapsed(start), metric1, metric2);
        }

        /// <summary>
        /// Same as Measure, but writes the second set of TimingStats counters, which Add never
        /// touches.
        /// </summary>
        private static void MeasureSecond(TimingStats accumulator, Int64 start, Int64 metric1, Int64 metric2)
        {
            if (accumulator == null || start == NotMeasuring)
            {
                return;
            }

            accumulator.AddSecond(Elapsed(start), metric1, metric2);
        }

        /// <summary>
        /// Converts stopwatch ticks to TimeSpan ticks (100 ns), so results do not depend on the
        /// clock frequency. Example: a difference of 150 at a frequency of 1,000,000,000 gives 150
        /// × 10,000,000 / 1e9 = 1.5, which rounds away from zero to 2. At a frequency of 10,000,000
        /// the value passes through unchanged.
        /// </summary>
        private static Int64 Elapsed(Int64 start)
        {
            Int64 m_ticks = (Stopwatch.GetTimestamp() - start) * TimeSpan.TicksPerSecond;
            return (Int64)Math.Round(m_ticks / (Double)Stopwatch.Frequency, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 统计作用域：退出后恢复上一个统计上下文。
        /// </summary>
        private sealed class SessionScope : IDisposable
        {
            private readonly ProfileSession previous;
            private Boolean disposed;

            public SessionScope(ProfileSession previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                // A second Dispose would set current back to previous again and undo any session
                // begun since the first dispose; the flag makes it a no-op.
                if (disposed) { return; }
                current = previous;
                disposed = true;
            }
        }

        /// <summary>
        /// 运行状态作用域：退出后恢复上一个状态。
        /// </summary>
        private sealed class ContextScope : IDisposable
        {
            private readonly CounterKind previous;
            private Boolean disposed;

            public ContextScope(CounterKind previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                // Same guard as SessionScope: repeated disposal leaves later context changes
                // intact.
                if (disposed) { return; }
                context = previous;
                disposed = true;
            }
        }

        /// <summary>
        /// Holds all mutable state of one session: six TimingStats, nine running sums and counters,
        /// and the lazily created per-CounterKind site map.
        /// </summary>
        private sealed class ProfileSession
        {
            private readonly TimingStats totalStats = new TimingStats();
            private readonly TimingStats selfStats = new TimingStats();
            private readonly TimingStats externalStats = new TimingStats();
            private readonly TimingStats externalSelfStats = new TimingStats();
            private readonly TimingStats syncStats = new TimingStats();
            private readonly TimingStats syncSelfStats = new TimingStats();
            /// <summary>
            /// Null until the first attributed record, so a session that never enters a non-Zero
            /// context allocates no dictionary.
            /// </summary>
            private Dictionary<CounterKind, SiteStats> sites;
            private Int64 totalElapsed;
            private Int64 totalSuspended;
            private Int64 totalAllocated;
            private Int64 totalBytes;
            private Int64 totalSamples;
            private Int64 totalWaits;
            private Int64 callCount;
            private Int64 exceptionCount;
            private Int64 awaitCount;

            public TimingStats TotalStats
            {
                get { return totalStats; }
            }

            public TimingStats SelfStats
            {
                get { return selfStats; }
            }

            public TimingStats ExternalStats
            {
                get { return externalStats; }
            }

            public TimingStats ExternalSelfStats
            {
                get { return externalSelfStats; }
            }

            public TimingStats SyncStats
            {
                get { return syncStats; }
            }

            public TimingStats SyncSelfStats
            {
                get { return syncSelfStats; }
            }

            public Int64 TotalElapsed
            {
                get { return totalElapsed; }
                set { totalElapsed = value; }
            }

            public Int64 TotalSuspended
            {
                get { return totalSuspended; }
                set { totalSuspended = value; }
            }

            public Int64 TotalAllocated
            {
                get { return totalAllocated; }
                set { totalAllocated = value; }
            }

            public Int64 TotalBytes
            {
                get { return totalBytes; }
                set { totalBytes = value; }
            }

            public Int64 TotalSamples
            {
                get { return totalSamples; }
                set { totalSamples = value; }
            }

            public Int64 TotalWaits
            {
                get { return totalWaits; }
                set { totalWaits = value; }
            }

            public Int64 CallCount
            {
                get { return callCount; }
                set { callCount = value; }
            }

            public Int64 ExceptionCount
            {
                get { return exceptionCount; }
                set { exceptionCount = value; }
            }

            public Int64 AwaitCount
            {
                get { return awaitCount; }
                set { awaitCount = value; }
            }

            /// <summary>
            /// The six amounts land, in argument order, in Count, Ticks, ExternalCount,
            /// ExternalTicks, ExceptionCount and SyncCount. The three flags increment SyncTicks,
            /// AwaitCount and AwaitTicks. ToSiteRecord passes these to Stage in the same order, so
            /// changing one side means changing the other.
            /// </summary>
            public void RecordCall(CounterKind kind, Int64 elapsedTicks, Int64 elapsed, Int64 suspended, Int64 allocated, Int64 bytes, Int64 samples, Int64 waits, Boolean countCall, Boolean countException, Boolean countAwait)
            {
                if (kind == CounterKind.Zero)
                {
                    return;
                }

                SiteStats m_site = GetSite(kind);

                // Site-level mirror of the TotalStats update in Profiler.RecordCall: metric1 is
                // elapsed plus suspended, and metric2 is zero.
                m_site.Totals.Add(elapsedTicks, elapsed + suspended, 0L);

                m_site.Count += elapsed;
                m_site.Ticks += suspended;
                m_site.ExternalCount += allocated;
                m_site.ExternalTicks += bytes;
                m_site.ExceptionCount += samples;
                m_site.SyncCount += waits;

                if (countCall) { m_site.SyncTicks++; }
                if (countException) { m_site.AwaitCount++; }
                if (countAwait) { m_site.AwaitTicks++; }
            }

            public void RecordCompletion(CounterKind kind, Int64 elapsedTicks, Int64 metric1, Int64 metric2)
            {
                if (kind == CounterKind.Zero)
                {
                    return;
                }

                SiteStats m_site = GetSite(kind);
                m_site.SelfTotals.Add(elapsedTicks, metric1, metric2);
                m_site.SelfTotals.AddSecond(elapsedTicks, metric1, metric2);
            }

            /// <summary>
            /// The Int64 sums are copied by value and each TimingStats becomes a new Timing, so
            /// later recording does not change values already placed in the returned Schedule.
            /// </summary>
            public Schedule BuildSnapshot()
            {
                return new Schedule(
                    totalStats.ToStats(),
                    selfStats.ToStats(),
                    externalStats.ToStats(),
                    externalSelfStats.ToStats(),
                    syncStats.ToStats(),
                    syncSelfStats.ToStats(),
                    totalElapsed,
                    totalSuspended,
                    totalAllocated,
                    totalBytes,
                    totalSamples,
                    totalWaits,
                    callCount,
                    exceptionCount,
                    awaitCount,
                    ToSiteRecords()
                );
            }

            /// <summary>
            /// Creates a site on first use and stores each kind once, so repeated records for a
            /// kind accumulate in the same SiteStats.
            /// </summary>
            private SiteStats GetSite(CounterKind kind)
            {
                if (sites == null)
                {
                    sites = new Dictionary<CounterKind, SiteStats>();
                }

                if (sites.TryGetValue(kind, out SiteStats site))
                {
                    return site;
                }

                site = new SiteStats(kind);
                sites.Add(kind, site);
                return site;
            }

            /// <summary>
            /// Orders sites by self time, largest first, breaking ties by the kind's ToString text.
            /// A site fed only by RecordCall has zero self time and sorts by name among the other
            /// zero-time sites. With no sites the result is an empty array, not null.
            /// </summary>
            private IReadOnlyList<Stage> ToSiteRecords()
            {
                if (sites == null || sites.Count == 0)
                {
                    return Array.Empty<Stage>();
                }

                return sites.Values
                    .OrderByDescending(x => x.SelfTotals.ElapsedTicks)
                    .ThenBy(x => x.Site.ToString())
                    .Select(x => x.ToSiteRecord())
                    .ToList();
            }
        }

        /// <summary>
        /// 指标计数器：记录调用次数与累计单位数值。
        /// </summary>
        private sealed class TimingStats
        {
            /// <summary>
            /// Two independent accumulators: the first four fields belong to Add and the last four
            /// to AddSecond, and the caller chooses which half a sample goes to.
            /// </summary>
            private Int64 callCount;
            private Int64 elapsedTicks;
            private Int64 rawMetric1;
            private Int64 rawMetric2;
            private Int64 secondCount;
            private Int64 secondTicks;
            private Int64 secondMetric1;
            private Int64 secondMetric2;

            public Int64 ElapsedTicks
            {
                get { return elapsedTicks; }
            }

            /// <summary>
            /// Each call counts as one sample whatever its values, so zero-length or zero-metric
            /// samples still raise callCount.
            /// </summary>
            public void Add(Int64 elapsedTicks, Int64 metric1, Int64 metric2)
            {
                callCount++;
                this.elapsedTicks += elapsedTicks;
                rawMetric1 += metric1;
                rawMetric2 += metric2;
            }

            public void AddSecond(Int64 elapsedTicks, Int64 metric1, Int64 metric2)
            {
                secondCount++;
                secondTicks += elapsedTicks;
                secondMetric1 += metric1;
                secondMetric2 += metric2;
            }

            /// <summary>
            /// Ticks here are TimeSpan ticks produced by Profiler.Elapsed, so FromTicks yields real
            /// durations.
            /// </summary>
            public Timing ToStats()
            {
                return new Timing(callCount, TimeSpan.FromTicks(elapsedTicks), rawMetric1, rawMetric2, secondCount, TimeSpan.FromTicks(secondTicks), secondMetric1, secondMetric2);
            }
        }

        /// <summary>
        /// Aggregate for one CounterKind. Totals takes RecordCall data, SelfTotals takes
        /// RecordTiming data, and the nine Int64 properties hold RecordCall's sums and flag counts.
        /// </summary>
        private sealed class SiteStats
        {
            private readonly CounterKind site;
            private readonly TimingStats totals = new TimingStats();
            private readonly TimingStats selfTotals = new TimingStats();

            public SiteStats(CounterKind site)
            {
                this.site = site;
            }

            public CounterKind Site
            {
                get { return site; }
            }

            public TimingStats Totals
            {
                get { return totals; }
            }

            public TimingStats SelfTotals
            {
                get { return selfTotals; }
            }

            public Int64 Count { get; set; }

            public Int64 Ticks { get; set; }

            public Int64 ExternalCount { get; set; }

            public Int64 ExternalTicks { get; set; }

            public Int64 ExceptionCount { get; set; }

            public Int64 SyncCount { get; set; }

            public Int64 SyncTicks { get; set; }

            public Int64 AwaitCount { get; set; }

            public Int64 AwaitTicks { get; set; }

            /// <summary>
            /// The site name comes from the kind's ToString, the same text ToSiteRecords uses to
            /// break ties when sorting.
            /// </summary>
            public Stage ToSiteRecord()
            {
                return new Stage(
                    Site.ToString(),
                    totals.ToStats(),
                    selfTotals.ToStats(),
                    Count,
                    Ticks,
                    ExternalCount,
                    ExternalTicks,
                    ExceptionCount,
                    SyncCount,
                    SyncTicks,
                    AwaitCount,
                    AwaitTicks
                );
            }
        }
    }
}

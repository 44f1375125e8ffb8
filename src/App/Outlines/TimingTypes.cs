namespace App.Outlines;

/// <summary>
/// Time spent in each stage of a run; ResilienceOptions carries one as Timeouts.
/// </summary>
internal sealed record StageTimings(
	TimeSpan Collection,
	TimeSpan Grouping,
	TimeSpan Planning,
	TimeSpan Solving,
	TimeSpan Applying,
	TimeSpan Writing,
	TimeSpan Total);

/// <summary>
/// A Profiler snapshot: the six totals, the session counters and one Stage per counter kind.
/// </summary>
internal sealed record Schedule(
	Timing Total,
	Timing Self,
	Timing External,
	Timing ExternalSelf,
	Timing Sync,
	Timing SyncSelf,
	long Elapsed,
	long Suspended,
	long Allocated,
	long Bytes,
	long Samples,
	long Waits,
	long Calls,
	long Exceptions,
	long Awaits,
	IReadOnlyList<Stage> Stages)
{
	public static Schedule Default { get; } = new Schedule(default, default, default, default, default, default, 0, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<Stage>());
}

internal sealed record Stage(
	string Name,
	Timing Totals,
	Timing SelfTotals,
	long Elapsed,
	long Suspended,
	long Allocated,
	long Bytes,
	long Samples,
	long Waits,
	long Calls,
	long Exceptions,
	long Awaits);

internal readonly record struct Timing(
	long Count,
	TimeSpan Elapsed,
	long Metric1,
	long Metric2,
	long SecondCount,
	TimeSpan SecondElapsed,
	long SecondMetric1,
	long SecondMetric2);

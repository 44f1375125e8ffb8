/*
 * Holds outline entries, groups of planar points and skip records as read-only lists; the
 * constructor stores the given references as they are, with no copying or checks.
 */
namespace App.Outlines;

internal sealed class PointSourceSet
{
    public PointSourceSet(IReadOnlyList<OutlineEntry> sources, IReadOnlyList<List<PlanarPoint>> pointGroups, IReadOnlyList<SkipRecord> failures)
    {
        Sources = sources;
        PointGroups = pointGroups;
        Failures = failures;
    }

    public IReadOnlyList<OutlineEntry> Sources { get; }

    public IReadOnlyList<List<PlanarPoint>> PointGroups { get; }

    public IReadOnlyList<SkipRecord> Failures { get; }
}

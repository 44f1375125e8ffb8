/*
 * Read-only holder for entity info, per-entity point paths and failure records; lists are stored
 * as given, and each path is a mutable List whose points callers can still change.
 */
using System.Collections.Generic;

namespace Core
{
    internal sealed class ExtractionBatch
    {
        public ExtractionBatch(
            IReadOnlyList<EntityInfo> entities,
            IReadOnlyList<List<PlanarPoint>> paths,
            IReadOnlyList<SkippedEntity> failures)
        {
            Entities = entities;
            Paths = paths;
            Failures = failures;
        }

        public IReadOnlyList<EntityInfo> Entities { get; }

        public IReadOnlyList<List<PlanarPoint>> Paths { get; }

        public IReadOnlyList<SkippedEntity> Failures { get; }
    }
}

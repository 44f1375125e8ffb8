/*
 * Gathers 2D points from drawing geometry whose effective linetype resolves to Continuous, reading
 * every object through the caller's open transaction, which must stay open for the whole call.
 * Extract opens each model-space id and passes it to CollectEntity. CollectEntity resolves the
 * linetype through TryResolveEffectiveLinetype and TryGetLayerLinetype, then either adds
 * transformed vertices through AddPoint or hands a block reference to CollectBlockReference.
 * CollectBlockReference composes transforms and recurses back into CollectEntity one level deeper.
 * One point list and one skip list are shared across the whole recursion and returned together.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;

namespace Core
{
    internal sealed class PointExtractor
    {
        /// <summary>
        /// Top-level entities are depth 0 and block members start at 1, so members down to depth 12
        /// are collected, and a reference met at depth 12 is logged instead of expanded.
        /// </summary>
        private const int MaxBlockNestingDepth = 12;
        /// <summary>
        /// Coordinates this close to zero are snapped to exactly 0.0, e.g. -3e-12 becomes 0.0.
        /// </summary>
        private const double CoordinateRoundingTolerance = 1e-9;
        private const string ContinuousLinetypeName = "Continuous";
        private const string ByLayerLinetypeName = "ByLayer";
        private const string ByBlockLinetypeName = "ByBlock";

        /// <summary>
        /// Points come back in encounter order with duplicates kept; an empty id sequence yields
        /// two empty lists. progressTick fires once per input id and again for every entity
        /// visited, so one id can produce many ticks.
        /// </summary>
        public ExtractionResult Extract(
            IEnumerable<ObjectId> modelSpaceIds,
            Transaction transaction,
            Action? progressTick = null)
        {
            if (modelSpaceIds == null)
            {
                throw new ArgumentNullException(nameof(modelSpaceIds));
            }

            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            var visiblePoints = new List<PlanarPoint>();
            var diagnostics = new List<SkippedEntity>();

            foreach (var objectId in modelSpaceIds)
            {
                // Ticks before the null check, so skipped ids still advance progress.
                progressTick?.Invoke();

                if (objectId.IsNull)
                {
                    continue;
                }

                // A non-entity object yields null here and is logged with the placeholder type
                // name.
                var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                if (entity == null)
                {
                    diagnostics.Add(new SkippedEntity(
                        objectId.Handle.ToString(),
                        "<unknown>",
                        StringTable.GetString236()));
                    continue;
                }

                // Top-level entities start with the identity transform and nothing inherited, so
                // ByBlock at model-space level resolves as Continuous and layer 0 keeps its own
                // linetype.
                CollectEntity(
                    entity,
                    transaction,
                    Matrix3d.Identity,
                    string.Empty,
                    visiblePoints,
                    diagnostics,
                    0,
                    progressTick);
            }

            return new ExtractionResult(visiblePoints, diagnostics);
        }

        /// <summary>
        /// Linetype is resolved before geometry is read. Entity types absent from the switch
        /// contribute no points and no diagnostic.
        /// </summary>
        private static void CollectEntity(
            Entity entity,
            Transaction transaction,
            Matrix3d transform,
            string inheritedLinetype,
            ICollection<PlanarPoint> visiblePoints,
            ICollection<SkippedEntity> diagnostics,
            int blockDepth,
            Action? progressTick)
        {
            progressTick?.Invoke();

            // On failure the resolver supplies the diagnostic, which is recorded before the entity
            // is dropped.
            if (!TryResolveEffectiveLinetype(
                entity,
                transaction,
                inheritedLinetype,
                out var effectiveLinetype,
                out var linetypeDiagnostic))
            {
                if (linetypeDiagnostic.HasValue)
                {
                    diagnostics.Add(linetypeDiagnostic.Value);
                }

                return;
            }

            // Any other linetype, including the empty string returned for an off or frozen layer,
            // drops the entity silently with no diagnostic; a shown block reference is still
            // expanded, since its members may have a linetype of their own.
            if (!IsContinuousEffectiveLinetype(effectiveLinetype) &&
                (entity is not BlockReference || string.IsNullOrEmpty(effectiveLinetype)))
            {
                return;
            }

            switch (entity)
            {
                case Line line:
                    // Every point passes through the accumulated transform, so block members land
                    // in world coordinates.
                    AddPoint(visiblePoints, line.StartPoint.TransformBy(transform));
                    AddPoint(visiblePoints, line.EndPoint.TransformBy(transform));
                    break;
                case Polyline polyline:
                    // Only vertex positions are taken, so a bulged arc segment contributes just
                    // its endpoints.
                    for (var index = 0; index < polyline.NumberOfVertices; index++)
                    {
                        AddPoint(visiblePoints, polyline.GetPoint3dAt(index).TransformBy(transform));
                    }

                    break;
                case Polyline2d polyline2d:
                    // Vertices are separate objects opened through the transaction; ids that are
                    // not Vertex2d are skipped.
                    foreach (ObjectId vertexId in polyline2d)
                    {
                        if (transaction.GetObject(vertexId, OpenMode.ForRead, false) is Vertex2d vertex)
                        {
                            AddPoint(visiblePoints, vertex.Position.TransformBy(transform));
                        }
                    }

                    break;
                case Polyline3d polyline3d:
                    foreach (ObjectId vertexId in polyline3d)
                    {
                        if (transaction.GetObject(vertexId, OpenMode.ForRead, false) is PolylineVertex3d vertex)
                        {
                            AddPoint(visiblePoints, vertex.Position.TransformBy(transform));
                        }
                    }

                    break;
                // An arc gives its start, end and center; a circle gives only its center.
                case Arc arc:
                    AddPoint(visiblePoints, arc.StartPoint.TransformBy(transform));
                    AddPoint(visiblePoints, arc.EndPoint.TransformBy(transform));
                    AddPoint(visiblePoints, arc.Center.TransformBy(transform));
                    break;
                case Circle circle:
                    AddPoint(visiblePoints, circle.Center.TransformBy(transform));
                    break;
                // The resolved linetype becomes the members' inherited one: under a Dashed
                // reference, ByBlock members resolve to Dashed and are dropped, while members set
                // explicitly to Continuous are still collected.
                case BlockReference blockReference:
                    CollectBlockReference(
                        blockReference,
                        transaction,
                        transform,
                        effectiveLinetype,
                        visiblePoints,
                        diagnostics,
                        blockDepth,
                        progressTick);
                    break;
            }
        }

        private static void CollectBlockReference(
            BlockReference blockReference,
            Transaction transaction,
            Matrix3d parentTransform,
            string inheritedLinetype,
            ICollection<PlanarPoint> visiblePoints,
            ICollection<SkippedEntity> diagnostics,
            int blockDepth,
            Action? progressTick)
        {
            // Depth is checked before the definition is opened, so a too-deep reference costs one
            // diagnostic and no further reads.
            if (blockDepth >= MaxBlockNestingDepth)
            {
                diagnostics.Add(new SkippedEntity(
                    blockReference.Handle.ToString(),
                    GetTypeName(blockReference),
                    StringTable.GetString237()));
                return;
            }

            var blockDefinition = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
            if (blockDefinition == null)
            {
                diagnostics.Add(new SkippedEntity(
                    blockReference.Handle.ToString(),
                    GetTypeName(blockReference),
                    StringTable.GetString238()));
                return;
            }

            // PreMultiplyBy yields parent × block, so a definition point is placed by this
            // reference first, then by enclosing ones: member (1,0) in a reference scaled by 2,
            // nested in one shifted by (10,0), ends at (12,0).
            var transform = blockReference.BlockTransform.PreMultiplyBy(parentTransform);
            foreach (ObjectId objectId in blockDefinition)
            {
                progressTick?.Invoke();

                // Non-entity records in the definition are skipped without a diagnostic.
                if (transaction.GetObject(objectId, OpenMode.ForRead, false) is Entity nestedEntity)
                {
                    CollectEntity(
                        nestedEntity,
                        transaction,
                        transform,
                        inheritedLinetype,
                        visiblePoints,
                        diagnostics,
                        blockDepth + 1,
                        progressTick);
                }
            }
        }

        /// <summary>
        /// Rules in order: an empty or ByLayer linetype goes to the layer lookup; otherwise an off
        /// or frozen layer gives the empty string; ByBlock takes the inherited linetype; any other
        /// name is kept as set. False is returned only when a ByLayer lookup fails.
        /// </summary>
        private static bool TryResolveEffectiveLinetype(
            Entity entity,
            Transaction transaction,
            string inheritedLinetype,
            out string effectiveLinetype,
            out SkippedEntity? diagnostic)
        {
            diagnostic = null;
            effectiveLinetype = entity.Linetype;
            // Comparison ignores case, so "BYLAYER" is treated like ByLayer.
            if (string.IsNullOrWhiteSpace(effectiveLinetype) ||
                string.Equals(effectiveLinetype, ByLayerLinetypeName, StringComparison.OrdinalIgnoreCase))
            {
                if (TryGetLayerLinetype(entity, transaction, inheritedLinetype, out effectiveLinetype))
                {
                    return true;
                }

                diagnostic = new SkippedEntity(
                    entity.Handle.ToString(),
                    GetTypeName(entity),
                    StringTable.GetString240());
                return false;
            }

            // An off or frozen layer hides the entity whatever its own linetype.
            if (!entity.LayerId.IsNull &&
                transaction.GetObject(entity.LayerId, OpenMode.ForRead, false) is LayerTableRecord layer &&
                (layer.IsOff || layer.IsFrozen))
            {
                effectiveLinetype = string.Empty;
                return true;
            }

            if (string.Equals(effectiveLinetype, ByBlockLinetypeName, StringComparison.OrdinalIgnoreCase))
            {
                // At model-space level the inherited value is empty, so ByBlock becomes
                // Continuous.
                effectiveLinetype = string.IsNullOrWhiteSpace(inheritedLinetype)
                    ? ContinuousLinetypeName
                    : inheritedLinetype;
            }

            return true;
        }

        /// <summary>
        /// Returns false when the layer or its linetype record cannot be opened; the off or frozen
        /// result is still true, with an empty name.
        /// </summary>
        private static bool TryGetLayerLinetype(
            Entity entity,
            Transaction transaction,
            string inheritedLinetype,
            out string effectiveLinetype)
        {
            effectiveLinetype = string.Empty;
            if (entity.LayerId.IsNull ||
                transaction.GetObject(entity.LayerId, OpenMode.ForRead, false) is not LayerTableRecord layer)
            {
                return false;
            }

            // Visibility is checked before the layer-0 rule, so a hidden layer 0 hides members
            // even when a linetype is inherited.
            if (layer.IsOff || layer.IsFrozen)
            {
                effectiveLinetype = string.Empty;
                return true;
            }

            // On layer 0 a non-blank inherited linetype overrides the layer's own; with nothing
            // inherited, layer 0 falls through to its own linetype.
            if (string.Equals(layer.Name, CadConstants.ZeroLayerName, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(inheritedLinetype))
                {
                    effectiveLinetype = inheritedLinetype;
                    return true;
                }
            }

            if (layer.LinetypeObjectId.IsNull ||
                transaction.GetObject(layer.LinetypeObjectId, OpenMode.ForRead, false) is not LinetypeTableRecord linetype)
            {
                return false;
            }

            effectiveLinetype = linetype.Name;
            return true;
        }

        /// <summary>
        /// Case-insensitive, so "CONTINUOUS" also passes.
        /// </summary>
        private static bool IsContinuousEffectiveLinetype(string effectiveLinetype)
        {
            return string.Equals(effectiveLinetype, ContinuousLinetypeName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Z is discarded. A point with a NaN or infinite X or Y is dropped silently, without a
        /// diagnostic.
        /// </summary>
        private static void AddPoint(ICollection<PlanarPoint> visiblePoints, Point3d point)
        {
            if (!IsFiniteCoordinate(point.X) || !IsFiniteCoordinate(point.Y))
            {
                return;
            }

            visiblePoints.Add(new PlanarPoint(
                Math.Abs(point.X) <= CoordinateRoundingTolerance ? 0.0 : point.X,
                Math.Abs(point.Y) <= CoordinateRoundingTolerance ? 0.0 : point.Y));
        }

        private static bool IsFiniteCoordinate(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static string GetTypeName(Entity entity)
        {
            return entity.GetType().Name;
        }
    }

    /// <summary>
    /// Stores the lists built by Extract as given, without copying them.
    /// </summary>
    internal sealed class ExtractionResult
    {
        public ExtractionResult(
            IReadOnlyList<PlanarPoint> visiblePoints,
            IReadOnlyList<SkippedEntity> diagnostics)
        {
            Points = visiblePoints;
            Skipped = diagnostics;
        }

        public IReadOnlyList<PlanarPoint> Points { get; }

        public IReadOnlyList<SkippedEntity> Skipped { get; }
    }
}

/*
 * Walks selected entities in a read transaction and gathers the XY coordinates of line and arc
 * endpoints, polyline vertices and arc and circle centers whose effective linetype resolves to the
 * fallback name. Block references are expanded recursively into their definitions. Each level
 * composes the block transform and passes the reference's resolved linetype down as the inherited
 * name for ByBlock members and the same-snap layer. The linetype comes from the entity itself,
 * from its layer for ByLayer or empty values, or from the inherited name for ByBlock. Unreadable
 * objects, layer linetypes that cannot be resolved, unresolved definitions and nesting that is too
 * deep become skip records; other rejected entities are dropped silently. Points and records come
 * back together in an ExtractionResult.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace App.Outlines;
using Messages = DimensionArranger.AutoCAD.Messages;

/// <summary>
/// Holds only constants, so each Collect call starts from fresh lists, and repeated calls do not
/// affect each other.
/// </summary>
internal sealed class EntityPointCollector
{
    /// <summary>
    /// Top-level entities sit at depth 0. A block reference reached at depth 12 is recorded and not
    /// opened, so at most 12 levels of definitions are walked, which also bounds the recursion.
    /// </summary>
    private const int MaxBlockNestingDepth = 12;
    /// <summary>
    /// Coordinates within 1e-9 of zero become exactly 0, so transform noise such as -2e-12 does not
    /// yield tiny or negative-zero values.
    /// </summary>
    private const double CoordinateTolerance = 0.000000001;
    private const string ContinuousLinetypeName = "Continuous";
    private const string ByLayerLinetypeName = "ByLayer";
    private const string ByBlockLinetypeName = "ByBlock";

    /// <summary>
    /// Collects guide vertices of the selected entities and records selected objects that cannot be used as a guide.
    /// </summary>
    /// <param name="objectIds">Selected current-space object ids.</param>
    /// <param name="transaction">Active read transaction.</param>
    /// <param name="progressTick">Optional callback for busy indicator heartbeats.</param>
    /// <returns>Collected guide vertices and unsupported/unreadable objects.</returns>
    public ExtractionResult Collect(IEnumerable<ObjectId> objectIds, Transaction transaction, Action? progressTick = null)
    {
        if (objectIds is null)
        {
            throw new ArgumentNullException(nameof(objectIds));
        }

        if (transaction is null)
        {
            throw new ArgumentNullException(nameof(transaction));
        }

        // Both lists are shared by the whole recursion. Points are appended in visit order and
        // never de-duplicated, so two lines meeting at a corner add that point twice.
        var vertices = new List<PlanarPoint>();
        var differences = new List<SkipRecord>();

        foreach (ObjectId objectId in objectIds)
        {
            // The callback fires here and again for every entity visited below, so it runs several
            // times per selected object and should be cheap.
            progressTick?.Invoke();
            // Null ids are skipped without a record.
            if (objectId.IsNull)
            {
                continue;
            }

            // Any object that is not an entity is recorded with the type name Unknown, since it
            // has no entity type to report.
            if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity entity)
            {
                differences.Add(new SkipRecord(objectId.Handle.ToString(), "Unknown", Messages.UnsupportedOrUnreadableGuideDifferenceCategory));
                continue;
            }

            // Nothing is inherited at the top level: ByBlock falls back to the fallback name and
            // layer 0 keeps its own linetype.
            AppendSupportedEntityGuideVertices(entity, transaction, Matrix3d.Identity, string.Empty, vertices, differences, 0, progressTick);
        }

        return new ExtractionResult(vertices, differences);
    }

    private static void AppendSupportedEntityGuideVertices(
        Entity entity,
        Transaction transaction,
        Matrix3d worldTransform,
        string inheritedSnapLinetypeName,
        ICollection<PlanarPoint> vertices,
        ICollection<SkipRecord> differences,
        int blockDepth,
        Action? progressTick)
    {
        progressTick?.Invoke();
        // Despite its name, this is the bool result. It is false only when an empty or ByLayer
        // linetype cannot be resolved through the layer, and in that case a skip record comes with
        // it.
        var effectiveSnapLinetypeName = TryGetSnapGuideLinetypeName(
            entity,
            transaction,
            inheritedSnapLinetypeName,
            out var resolvedLinetypeName,
            out var filteredDifference);

        if (!effectiveSnapLinetypeName)
        {
            if (filteredDifference.HasValue)
            {
                differences.Add(filteredDifference.GetValueOrDefault());
            }
            return;
        }

        // Only entities whose resolved linetype equals the fallback name contribute points,
        // compared case-insensitively; any other resolved linetype is dropped silently, with no
        // skip record. A shown block reference of another linetype is still expanded, since its
        // members may have a linetype of their own.
        if (!IsFallbackLinetypeName(resolvedLinetypeName) && (entity is not BlockReference || string.IsNullOrEmpty(resolvedLinetypeName)))
        {
            return;
        }

        // Entity types with no case here contribute nothing and leave no record.
        switch (entity)
        {
            case Line line:
                AddPointIfFinite(vertices, line.StartPoint.TransformBy(worldTransform));
                AddPointIfFinite(vertices, line.EndPoint.TransformBy(worldTransform));
                break;
            case Polyline polyline:
                // Only vertex positions are taken; bulged segments add no midpoint or center.
                for (var vertexIndex = 0; vertexIndex < polyline.NumberOfVertices; vertexIndex++)
                {
                    AddPointIfFinite(vertices, polyline.GetPoint3dAt(vertexIndex).TransformBy(worldTransform));
                }
                break;
            case Polyline2d polyline2d:
                // Vertex ids that do not open as Vertex2d are passed over.
                foreach (ObjectId vertexId in polyline2d)
                {
                    if (transaction.GetObject(vertexId, OpenMode.ForRead, false) is Vertex2d vertex)
                    {
                        AddPointIfFinite(vertices, vertex.Position.TransformBy(worldTransform));
                    }
                }
                break;
            case Polyline3d polyline3d:
                foreach (ObjectId vertexId in polyline3d)
                {
                    if (transaction.GetObject(vertexId, OpenMode.ForRead, false) is PolylineVertex3d vertex)
                    {
                        AddPointIfFinite(vertices, vertex.Position.TransformBy(worldTransform));
                    }
                }
                break;
            case Arc arc:
                // An arc gives three points, its two ends and its center, while a circle gives
                // only its center.
                AddPointIfFinite(vertices, arc.StartPoint.TransformBy(worldTransform));
                AddPointIfFinite(vertices, arc.EndPoint.TransformBy(worldTransform));
                AddPointIfFinite(vertices, arc.Center.TransformBy(worldTransform));
                break;
            case Circle circle:
                AddPointIfFinite(vertices, circle.Center.TransformBy(worldTransform));
                break;
            case BlockReference blockReference:
                // The reference's resolved name becomes the inherited name, so ByBlock members
                // take the reference's linetype.
                AppendBlockReferenceGuideVertices(blockReference, transaction, worldTransform, resolvedLinetypeName, vertices, differences, blockDepth, progressTick);
                break;
        }
    }

    private static void AppendBlockReferenceGuideVertices(
        BlockReference blockReference,
        Transaction transaction,
        Matrix3d worldTransform,
        string inheritedSnapLinetypeName,
        ICollection<PlanarPoint> vertices,
        ICollection<SkipRecord> differences,
        int blockDepth,
        Action? progressTick)
    {
        // The check runs before the definition is opened, so a too-deep reference costs one record
        // and no further reads.
        if (blockDepth >= MaxBlockNestingDepth)
        {
            differences.Add(new SkipRecord(blockReference.Handle.ToString(), GetEntityTypeName(blockReference), Messages.BlockNestingDepthGuideDifferenceCategory));
            return;
        }

        // A definition that cannot be read as a block table record is recorded against the
        // reference's handle.
        if (transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) is not BlockTableRecord blockTableRecord)
        {
            differences.Add(new SkipRecord(blockReference.Handle.ToString(), GetEntityTypeName(blockReference), Messages.UnresolvedOrUnreadableBlockDifferenceCategory));
            return;
        }

        // Member points are mapped through the block transform first and then the outer transform.
        // A point (1,1) in a block placed at (10,0) inside one placed at (100,0), with no rotation
        // or scale, lands at (111,1).
        var nestedWorldTransform = blockReference.BlockTransform.PreMultiplyBy(worldTransform);
        foreach (ObjectId objectId in blockTableRecord)
        {
            progressTick?.Invoke();
            // Non-entity objects in a definition are skipped without a record.
            if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity nestedEntity)
            {
                continue;
            }

            AppendSupportedEntityGuideVertices(nestedEntity, transaction, nestedWorldTransform, inheritedSnapLinetypeName, vertices, differences, blockDepth + 1, progressTick);
        }
    }

    private static bool TryGetSnapGuideLinetypeName(
        Entity entity,
        Transaction transaction,
        string inheritedSnapLinetypeName,
        out string resolvedLinetypeName,
        out SkipRecord? filteredDifference)
    {
        filteredDifference = null;
        // The entity's own linetype is the starting value and is replaced only in the ByLayer,
        // empty, off-or-frozen and ByBlock cases below.
        resolvedLinetypeName = entity.Linetype;

        if (string.IsNullOrWhiteSpace(resolvedLinetypeName) || string.Equals(resolvedLinetypeName, ByLayerLinetypeName, StringComparison.OrdinalIgnoreCase))
        {
            // An empty or ByLayer linetype is settled through the layer instead. A false result
            // here is the only path that records a skip for linetype reasons.
            var hasResolvedLinetype = TryGetEffectiveLayerLinetypeName(entity, transaction, inheritedSnapLinetypeName, out resolvedLinetypeName);
            if (hasResolvedLinetype)
            {
                return true;
            }

            filteredDifference = new SkipRecord(entity.Handle.ToString(), GetEntityTypeName(entity), Messages.LinetypeNotProvenGuideDifferenceCategory);
            return false;
        }

        // A layer that is off or frozen hides the entity whatever its own linetype.
        if (!entity.LayerId.IsNull && transaction.GetObject(entity.LayerId, OpenMode.ForRead, false) is LayerTableRecord layerRecord && (layerRecord.IsOff || layerRecord.IsFrozen))
        {
            // An empty name fails the caller's fallback comparison and keeps a block reference
            // from being expanded, unless it matches the fallback name.
            resolvedLinetypeName = string.Empty;
            return true;
        }

        if (string.Equals(resolvedLinetypeName, ByBlockLinetypeName, StringComparison.OrdinalIgnoreCase))
        {
            // ByBlock takes the inherited name, or the fallback name when that is blank, as it is
            // outside any block.
            resolvedLinetypeName = string.IsNullOrWhiteSpace(inheritedSnapLinetypeName) ? Messages.FallbackLinetypeName : inheritedSnapLinetypeName;
            return true;
        }

        // Any other explicit linetype name is returned unchanged for the caller to compare with
        // the fallback name.
        return true;
    }

    private static bool TryGetEffectiveLayerLinetypeName(
        Entity entity,
        Transaction transaction,
        string inheritedSnapLinetypeName,
        out string resolvedLinetypeName)
    {
        resolvedLinetypeName = string.Empty;
        // A missing or unreadable layer makes the caller record a linetype-not-proven skip.
        if (entity.LayerId.IsNull || transaction.GetObject(entity.LayerId, OpenMode.ForRead, false) is not LayerTableRecord layerRecord)
        {
            return false;
        }

        if (layerRecord.IsOff || layerRecord.IsFrozen)
        {
            resolvedLinetypeName = string.Empty;
            return true;
        }

        // At the top level the inherited name is empty, so this branch is passed over and the
        // layer's own linetype applies.
        if (string.Equals(layerRecord.Name, Messages.SameSnapLayerName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(inheritedSnapLinetypeName))
        {
            resolvedLinetypeName = inheritedSnapLinetypeName;
            return true;
        }

        // A layer whose linetype record cannot be read also leads to a linetype-not-proven skip.
        if (layerRecord.LinetypeObjectId.IsNull || transaction.GetObject(layerRecord.LinetypeObjectId, OpenMode.ForRead, false) is not LinetypeTableRecord linetypeRecord)
        {
            return false;
        }

        resolvedLinetypeName = linetypeRecord.Name;
        return true;
    }

    private static bool IsFallbackLinetypeName(string linetypeName)
        => string.Equals(linetypeName, Messages.FallbackLinetypeName, StringComparison.OrdinalIgnoreCase);

    private static void AddPointIfFinite(ICollection<PlanarPoint> vertices, Point3d point)
    {
        // Points with a NaN or infinite X or Y are dropped silently. Z is never checked, because
        // only X and Y are kept.
        if (!IsFinite(point.X) || !IsFinite(point.Y))
        {
            return;
        }

        vertices.Add(new PlanarPoint(Math.Abs(point.X) <= CoordinateTolerance ? 0 : point.X, Math.Abs(point.Y) <= CoordinateTolerance ? 0 : point.Y));
    }

    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Gives the runtime class name, such as Line or BlockReference, for skip records.
    /// </summary>
    private static string GetEntityTypeName(Entity entity)
        => entity.GetType().Name;
}

/// <summary>
/// Wraps the lists built by Collect as they are. Points and Failures return the same list objects
/// the collector filled.
/// </summary>
internal sealed class ExtractionResult
{
    public ExtractionResult(IReadOnlyList<PlanarPoint> vertices, IReadOnlyList<SkipRecord> differences)
    {
        Points = vertices;
        Failures = differences;
    }

    public IReadOnlyList<PlanarPoint> Points { get; }

    public IReadOnlyList<SkipRecord> Failures { get; }
}

/*
 * Converts selected AutoCAD entities into flat 2D outlines on the drawing plane. Each entity gets
 * one of three results: a dimension constraint, one or more closed point polygons, or a skip
 * record that explains why it was left out. The public entry points open each ObjectId inside the
 * caller's transaction. `ExtractEntity` then routes the entity through dimension extraction and
 * then through the type switch in `TryExtractSupportedEntityCore`, recursing into block
 * definitions with an accumulated transform. Every geometric helper appends to shared output
 * collections, so one failing entity adds a record and never stops the rest of the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace App.Outlines
{
    /// <summary>
    /// Приводит графические примитивы AutoCAD в 2D-представление плоскости чертежа.
    /// Все неподдерживаемые геометрические элементы перечислены в пропусках.
    /// </summary>
    internal sealed class EntityOutliner
    {
        /// <summary>
        /// Sample count for circles and arcs, used only by `CollectSelectionWithTolerance`. At 72
        /// segments a circle is sampled every 5 degrees.
        /// </summary>
        private const int DefaultCurveSegments = 72;
        /// <summary>
        /// Per-curve sample count for hatch boundaries, used only by
        /// `CollectSelectionWithTolerance`.
        /// </summary>
        private const int DefaultHatchSegments = 32;
        /// <summary>
        /// Nesting limit for block references: the top-level entity is at depth 0, and a reference
        /// reached at depth 12 is reported and not opened.
        /// </summary>
        private const int MaxBlockReferenceDepth = 12;
        /// <summary>
        /// Shared epsilon for point distances, baseline lengths, bulges and polygon areas; anything
        /// at or below it counts as zero.
        /// </summary>
        private const double Tolerance = 1e-9;

        /// <summary>Считывает размеры выбранных сущностей AutoCAD.</summary>
        public PointSourceSet CollectSelection(SelectionSet selectionSet, Transaction transaction)
        {
            // Delegates to `CollectObjects`, so a selection yields dimension outlines only and
            // never any point polygons.
            if (selectionSet == null) throw new ArgumentNullException(nameof(selectionSet));
            return CollectObjects(selectionSet.GetObjectIds(), transaction);
        }

        /// <summary>Выполняет извлечение размеров для выбранных идентификаторов AutoCAD.</summary>
        public PointSourceSet CollectObjects(IEnumerable<ObjectId> objectIds, Transaction transaction)
        {
            // Produces only aligned and rotated dimension outlines. Other dimension types become
            // skip records, and non-dimension entities are dropped silently with no record. The
            // point list is always empty.
            if (objectIds == null) throw new ArgumentNullException(nameof(objectIds));
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));

            var outlines = new List<OutlineEntry>();
            var issues = new List<SkipRecord>();

            foreach (var objectId in objectIds)
            {
                // Null ids are skipped without a record. An id that opens to something other than
                // an `Entity` is reported by its handle.
                if (objectId.IsNull) continue;
                var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                if (entity == null)
                {
                    issues.Add(new SkipRecord(objectId.Handle.ToString(), "Неизвестный объект AutoCAD", "Не удалось открыть графический примитив."));
                    continue;
                }

                // The identity transform is used because top-level entities are already in drawing
                // coordinates.
                if (TryExtractAlignedDimension(entity, Matrix3d.Identity, out var outline, out var dimensionIssue))
                {
                    outlines.Add(new OutlineEntry(entity.ObjectId, outline));
                }
                else if (dimensionIssue.HasValue)
                {
                    issues.Add(dimensionIssue.Value);
                }
            }

            return new PointSourceSet(outlines, Array.Empty<List<PlanarPoint>>(), issues);
        }

        /// <summary>Выполняет извлечение для текущего выбора редактора AutoCAD с заданной толщиной.</summary>
        public PointSourceSet CollectSelectionWithTolerance(SelectionSet selectionSet, Transaction transaction, double defaultThickness)
        {
            // Uses a closed thickness of 0 together with the default segment counts; dimensions
            // are included because this delegates to the selection path.
            return CollectSelectionWithOptions(selectionSet, transaction, defaultThickness, 0d,
                DefaultCurveSegments, DefaultHatchSegments);
        }

        /// <summary>Выполняет извлечение для выбранных идентификаторов AutoCAD.</summary>
        public PointSourceSet CollectObjectsWithOptions(IEnumerable<ObjectId> objectIds, Transaction transaction, double defaultThickness,
            double closedThickness, int curveSegments, int hatchSegments)
        {
            // Passes false for `includeDimensions`. Dimensions given by id therefore reach the
            // type switch and are outlined by their extents, and no constraints are built.
            return Collect(objectIds, transaction, defaultThickness, closedThickness,
                curveSegments, hatchSegments, false);
        }

        /// <summary>Выполняет извлечение для текущего выбора редактора AutoCAD.</summary>
        public PointSourceSet CollectSelectionWithOptions(SelectionSet selectionSet, Transaction transaction,
            double defaultThickness, double closedThickness, int curveSegments, int hatchSegments)
        {
            if (selectionSet == null) throw new ArgumentNullException(nameof(selectionSet));
            // Passes true for `includeDimensions`, so aligned and rotated dimensions become
            // constraints instead of extent boxes.
            return Collect(selectionSet.GetObjectIds(), transaction, defaultThickness,
                closedThickness, curveSegments, hatchSegments, true);
        }

        /// <summary>
        /// Shared loop behind both option-based entry points. All three output lists are filled in
        /// place by `ExtractEntity` and then wrapped in one `PointSourceSet`.
        /// </summary>
        private static PointSourceSet Collect(IEnumerable<ObjectId> objectIds, Transaction transaction,
            double defaultThickness, double closedThickness, int curveSegments, int hatchSegments,
            bool includeDimensions)
        {
            if (objectIds == null) throw new ArgumentNullException(nameof(objectIds));
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));

            var outlines = new List<OutlineEntry>();
            var points = new List<List<PlanarPoint>>();
            var issues = new List<SkipRecord>();

            foreach (var objectId in objectIds)
            {
                if (objectId.IsNull) continue;
                var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                if (entity == null)
                {
                    issues.Add(new SkipRecord(objectId.Handle.ToString(), "Неизвестный объект AutoCAD", "Не удалось открыть графический примитив."));
                    continue;
                }

                // Recursion starts at depth 0 with the identity transform; block references raise
                // both values as they descend.
                ExtractEntity(entity, transaction, Matrix3d.Identity, includeDimensions, defaultThickness,
                    closedThickness, curveSegments, hatchSegments,
                    outlines, points, issues, 0);
            }

            return new PointSourceSet(outlines, points, issues);
        }

        /// <summary>
        /// Sends one entity to exactly one outcome. First comes a dimension constraint, when
        /// enabled. Next comes a reported dimension skip. Then comes supported geometry, and last a
        /// generic "unsupported" record. The early returns keep an entity from ever being both a
        /// constraint and a polygon.
        /// </summary>
        private static void ExtractEntity(Entity entity, Transaction transaction, Matrix3d transform, bool includeDimensions,
            double defaultThickness, double closedThickness, int curveSegments, int hatchSegments,
            ICollection<OutlineEntry> outlines, ICollection<List<PlanarPoint>> points,
            ICollection<SkipRecord> issues, int recursionDepth)
        {
            SkipRecord? dimensionIssue = null;
            // Because of the short-circuit `&&`, `dimensionIssue` stays null when
            // `includeDimensions` is false. Dimensions then fall through to the extents case in
            // the type switch.
            if (includeDimensions && TryExtractAlignedDimension(entity, transform, out var outline, out dimensionIssue))
            {
                outlines.Add(new OutlineEntry(entity.ObjectId, outline));
                return;
            }
            // Reached only for dimension types other than aligned or rotated, or for a zero-length
            // baseline. Those are reported and not boxed by their extents.
            if (dimensionIssue.HasValue)
            {
                issues.Add(dimensionIssue.Value);
                return;
            }

            if (TryExtractSupportedEntity(entity, transaction, transform, defaultThickness, closedThickness,
                curveSegments, hatchSegments, points, issues, recursionDepth)) return;

            // Also added after `ExtractExtents` fails, so such an entity carries both the extents
            // message and this one.
            issues.Add(new SkipRecord(entity.Handle.ToString(), GetTypeName(entity),
                "В графической выборке встретился неподдерживаемый примитив; остальная геометрия продолжает анализироваться."));
        }

        /// <summary>
        /// Returns true with an outline only for `AlignedDimension` and `RotatedDimension`. Any
        /// other `Dimension` returns false with an issue, and a non-dimension returns false with a
        /// null issue, which the callers read as "not a dimension".
        /// </summary>
        private static bool TryExtractAlignedDimension(Entity entity, Matrix3d transform,
            out DimensionOutline outline, out SkipRecord? issue)
        {
            outline = default(DimensionOutline);
            issue = null;
            if (entity is AlignedDimension aligned)
            {
                // An aligned dimension measures the straight distance between its two
                // extension-line points, so those points are used directly as the baseline.
                return TryExtractDimensionLine(aligned, transform, From(aligned.XLine1Point.TransformBy(transform)),
                    From(aligned.XLine2Point.TransformBy(transform)), From(aligned.DimLinePoint.TransformBy(transform)),
                    out outline, out issue);
            }

            if (entity is RotatedDimension rotated)
            {
                // Rotated dimensions need their second point projected onto the rotation axis
                // first, because their measured span is not the straight point-to-point distance.
                return TryExtractRotatedDimension(rotated, transform, out outline, out issue);
            }

            if (entity is Dimension)
            {
                issue = new SkipRecord(entity.Handle.ToString(), GetTypeName(entity), "Этот тип размера не описывает измеряемое расстояние и не создается как автоматическая связь.");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Builds a baseline along the rotation direction. Example: rotation 0, first (0,0), second
        /// (3,4). The axis is (1,0) and the projection is 3, so the baseline runs from (0,0) to
        /// (3,0) and measures the horizontal 3, not the diagonal 5.
        /// </summary>
        private static bool TryExtractRotatedDimension(RotatedDimension rotated, Matrix3d transform,
            out DimensionOutline outline, out SkipRecord? issue)
        {
            var first = From(rotated.XLine1Point.TransformBy(transform));
            var second = From(rotated.XLine2Point.TransformBy(transform));
            var dimensionPoint = From(rotated.DimLinePoint.TransformBy(transform));
            var axis = new PlanarPoint(Math.Cos(rotated.Rotation), Math.Sin(rotated.Rotation));
            // A negative projection puts the adjusted second point behind the first. The baseline
            // then points opposite the axis, but its length is still the absolute span.
            var projected = Dot(Subtract(second, first), axis);
            var rotatedXLine2 = Add(first, Multiply(axis, projected));
            return TryExtractDimensionLine(rotated, transform, first, rotatedXLine2, dimensionPoint,
                out outline, out issue);
        }

        /// <summary>
        /// Turns a baseline and a dimension-line point into a `DimensionConstraint`. Its value is
        /// the signed perpendicular offset of the dimension line from the baseline. The handle
        /// string serves as both the label and the outline identifiers.
        /// </summary>
        private static bool TryExtractDimensionLine(Dimension dimension, Matrix3d transform, PlanarPoint first, PlanarPoint second,
            PlanarPoint dimensionPoint, out DimensionOutline outline, out SkipRecord? issue)
        {
            var baseline = Subtract(second, first);
            var length = Magnitude(baseline);
            outline = default(DimensionOutline);
            issue = null;
            // A zero-length baseline has no direction for the normal, and the division below would
            // be by zero.
            if (length <= Tolerance)
            {
                issue = new SkipRecord(dimension.Handle.ToString(), GetTypeName(dimension), "Размер имеет нулевую базовую линию.");
                return false;
            }

            // Unit baseline rotated 90 degrees counter-clockwise. Example: first (0,0), second
            // (4,0), dimension point (2,1.5). The normal is (0,1), so the value is 1.5, and a
            // point at (2,-1.5) would give -1.5.
            var normal = Perpendicular(Multiply(baseline, 1.0 / length));
            var value = Dot(Subtract(dimensionPoint, first), normal);
            var label = dimension.Handle.ToString();
            // The thickness comes from the dimension's own properties, not from the caller's
            // default thickness.
            var thickness = GetDefaultThickness(dimension);
            var endpointPlacement = BuildDimensionEndpointPlacement(dimension, transform, first, second);
            var textPlacement = BuildDimensionTextPlacement(dimension);
            var filletRadius = GetFilletRadius(dimension);
            var constraint = new DimensionConstraint(label, first, second, value, thickness,
                endpointPlacement, textPlacement, filletRadius);
            outline = new DimensionOutline(label, label, constraint);
            return true;
        }

        /// <summary>
        /// When `Dimtih` and `Dimtoh` agree, that shared flag decides directly. When they differ,
        /// the text position picks which flag applies: `Dimtih` if the text projects inside the
        /// measured span, `Dimtoh` otherwise.
        /// </summary>
        private static RetryPolicy BuildDimensionEndpointPlacement(Dimension dimension, Matrix3d transform,
            PlanarPoint first, PlanarPoint second)
        {
            if (dimension.Dimtih == dimension.Dimtoh)
            {
                return dimension.Dimtih
                    ? RetryPolicy.Enabled
                    : RetryPolicy.Disabled;
            }

            return IsDimensionTextInsideSpan(dimension, transform, first, second)
                ? GetDimensionEndpointPlacement(dimension.Dimtih)
                : GetDimensionEndpointPlacement(dimension.Dimtoh);
        }

        /// <summary>
        /// Maps true to `RetryPolicy.Enabled` and false to `RetryPolicy.Disabled`.
        /// </summary>
        private static RetryPolicy GetDimensionEndpointPlacement(bool dimensionInside)
        {
            return dimensionInside
                ? RetryPolicy.Enabled
                : RetryPolicy.Disabled;
        }

        /// <summary>
        /// Any non-zero `Dimtad` maps to `SyncMode.Manual`; only 0 gives `SyncMode.Automatic`.
        /// </summary>
        private static SyncMode BuildDimensionTextPlacement(Dimension dimension)
        {
            return dimension.Dimtad != 0
                ? SyncMode.Manual
                : SyncMode.Automatic;
        }

        /// <summary>
        /// Projects the transformed text position onto the unit baseline. Example: baseline length
        /// 4 and text projecting to 4.0000000001 still counts as inside because of the tolerance on
        /// both ends.
        /// </summary>
        private static bool IsDimensionTextInsideSpan(Dimension dimension, Matrix3d transform,
            PlanarPoint first, PlanarPoint second)
        {
            try
            {
                var dimensionText = From(dimension.TextPosition.TransformBy(transform));
                var baseline = Subtract(second, first);
                var length = Magnitude(baseline);
                if (length <= Tolerance)
                {
                    // A degenerate baseline has no span to test against, so the text is treated as
                    // inside.
                    return true;
                }

                var axis = Multiply(baseline, 1.0 / length);
                var position = Dot(Subtract(dimensionText, first), axis);
                return position >= -Tolerance && position <= length + Tolerance;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // If AutoCAD throws while reading the text position, the text is also treated as
                // inside, so placement falls back to `Dimtih`.
                return true;
            }
        }

        /// <summary>
        /// Reads the named properties by reflection, in order, and returns the first one that is a
        /// double greater than `Tolerance`. Example: if `Dimgap` is 0 and `Dimasz` is 0.18, the
        /// result is 0.18. If none qualifies, or a property is missing, the result is 0.1.
        /// </summary>
        private static double GetDefaultThickness(Dimension dimension)
        {
            foreach (var name in new[] { "Dimgap", "Dimasz", "Dimlfac" })
            {
                var property = dimension.GetType().GetProperty(name);
                var value = property?.GetValue(dimension);
                if (value is double length && length > Tolerance)
                {
                    return length;
                }
            }

            return 0.1;
        }

        /// <summary>
        /// Returns a value only when the reflected object is a double above `Tolerance`; a missing
        /// property, null or any other type gives 0.
        /// </summary>
        private static double GetFilletRadius(Dimension dimension)
        {
            var dimensionStyleName = dimension.GetType().GetProperty("DimensionStyleName")?.GetValue(dimension);
            if (dimensionStyleName == null)
            {
                return 0d;
            }

            var styleValue = dimensionStyleName.GetType().GetProperty("Name")?.GetValue(dimensionStyleName);
            if (styleValue is double filletLength && filletLength > Tolerance)
            {
                return filletLength;
            }

            return 0d;
        }

        /// <summary>
        /// Wraps the type switch so an `ArgumentException` from a geometry helper becomes a skip
        /// record. Returning true afterwards keeps `ExtractEntity` from adding a second
        /// "unsupported" record.
        /// </summary>
        private static bool TryExtractSupportedEntity(Entity entity, Transaction transaction, Matrix3d transform,
            double defaultThickness, double closedThickness, int curveSegments, int hatchSegments,
            ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues,
            int recursionDepth)
        {
            try
            {
                return TryExtractSupportedEntityCore(entity, transaction, transform, defaultThickness, closedThickness,
                    curveSegments, hatchSegments, points, issues, recursionDepth);
            }
            catch (ArgumentException ex)
            {
                issues.Add(new SkipRecord(entity.Handle.ToString(), GetTypeName(entity), "Примитив пропущен, остальная геометрия продолжает извлекаться: " + ex.Message));
                return true;
            }
        }

        /// <summary>
        /// Returns false only for unknown types and for extents that cannot be computed; every
        /// other case reports its own problems and returns true.
        /// </summary>
        private static bool TryExtractSupportedEntityCore(Entity entity, Transaction transaction, Matrix3d transform,
            double defaultThickness, double closedThickness, int curveSegments, int hatchSegments,
            ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues,
            int recursionDepth)
        {
            switch (entity)
            {
                case Line line:
                    ExtractLine(line, transform, defaultThickness, points, issues);
                    return true;
                case Polyline polyline:
                    ExtractPolyline(polyline, transform, defaultThickness, closedThickness, points, issues);
                    return true;
                case Polyline2d polyline2D:
                    // The transaction is passed along because a 2D polyline's vertices are
                    // separate database objects that must be opened.
                    ExtractPolyline2D(polyline2D, transaction, transform, defaultThickness, closedThickness, points);
                    return true;
                case Circle circle:
                    ExtractCircle(circle, transform, defaultThickness, closedThickness, curveSegments, points);
                    return true;
                case Arc arc:
                    // Arcs are open curves, so they go through the open `Expand` with the default
                    // thickness, and the closed thickness is not used.
                    points.Add(ExtractArc(arc, transform, defaultThickness, curveSegments));
                    return true;
                case Hatch hatch:
                    ExtractHatch(hatch, transform, closedThickness, hatchSegments, points, issues);
                    return true;
                // Solid and trace corners run 0, 1, 3, 2 around the outline.
                case Solid solid:
                    ExtractQuadraticEntity(solid, i => solid.GetPointAt((short)(i < 2 ? i : 5 - i)), transform, closedThickness, points, issues);
                    return true;
                case Trace trace:
                    ExtractQuadraticEntity(trace, i => trace.GetPointAt((short)(i < 2 ? i : 5 - i)), transform, closedThickness, points, issues);
                    return true;
                case Face face:
                    ExtractQuadraticEntity(face, i => face.GetVertexAt(i), transform, closedThickness, points, issues);
                    return true;
                // These types are represented only by their bounding box, widened by the default
                // thickness.
                case Wipeout _:
                case RasterImage _:
                case Region _:
                    return ExtractExtents(entity, transform, defaultThickness, points, issues);
                case DBText _:
                case MText _:
                case Dimension _:
                    // With `includeDimensions` true, dimensions never reach here;
                    // `TryExtractAlignedDimension` has already claimed or reported them.
                    return ExtractExtents(entity, transform, defaultThickness, points, issues);
                case BlockReference blockReference:
                    ExtractBlockReference(blockReference, transaction, transform, defaultThickness, closedThickness,
                        curveSegments, hatchSegments, points, issues, recursionDepth);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Handles each loop on its own so one bad loop does not discard the others. If no loop
        /// yields a polygon, the hatch falls back to its bounding box with zero margin. Only
        /// gradient or solid fills finish with no extra note.
        /// </summary>
        private static void ExtractHatch(Hatch hatch, Matrix3d transform, double closedThickness, int hatchSegments,
            ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues)
        {
            var extractedLoopCount = 0;
            for (var loopIndex = 0; loopIndex < hatch.NumberOfLoops; loopIndex++)
            {
                try
                {
                    var loop = hatch.GetLoopAt(loopIndex);
                    // Open or self-intersecting loops are reported and skipped, because they
                    // cannot form a dependable closed polygon.
                    if (loop.LoopType.HasFlag(HatchLoopTypes.NotClosed) || loop.LoopType.HasFlag(HatchLoopTypes.SelfIntersecting))
                    {
                        issues.Add(new SkipRecord(hatch.Handle.ToString(), GetTypeName(hatch), $"Контур штриховки {loopIndex} не является замкнутым внешним контуром и не может быть надежно краевым объектом."));
                        continue;
                    }

                    var vertices = loop.IsPolyline
                        ? GetHatchPolylineVertices(hatch, loop, transform, hatchSegments)
                        : GetHatchCurveVertices(hatch, loop, transform, hatchSegments);
                    // The count rises only when the loop survives expansion with at least 3 points
                    // and a non-zero area.
                    if (TryValidatePolygon(vertices, closedThickness, points)) extractedLoopCount++;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // AutoCAD exceptions are caught per loop, so the next loop is still tried.
                    issues.Add(new SkipRecord(hatch.Handle.ToString(), GetTypeName(hatch), $"Контур штриховки {loopIndex}: {ex.Message}"));
                }
            }

            if (extractedLoopCount == 0)
            {
                // The extents result is ignored here. If the extents also fail, the hatch gets
                // both the extents message and the fallback note.
                ExtractExtents(hatch, transform, 0d, points, issues);
                issues.Add(new SkipRecord(hatch.Handle.ToString(), GetTypeName(hatch), "Контуры штриховки недоступны; использованы габариты объекта как краевые точки."));
                return;
            }

            if (hatch.IsGradient || hatch.IsSolidFill)
            {
                return;
            }

            issues.Add(new SkipRecord(hatch.Handle.ToString(), GetTypeName(hatch), "Штриховка не имеет справочного значения интенсивности окраски; контуры являются копией краевого объекта, но не самостоятельными краевыми объектами."));
        }

        /// <summary>
        /// Zero-length lines are reported instead of producing a degenerate thick segment;
        /// otherwise `OutlineBuilder.DefaultThicknessLine` builds the outline from the two
        /// transformed endpoints.
        /// </summary>
        private static void ExtractLine(Line line, Matrix3d transform, double defaultThickness,
            ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues)
        {
            var first = From(line.StartPoint.TransformBy(transform));
            var second = From(line.EndPoint.TransformBy(transform));
            if (Magnitude(Subtract(second, first)) <= Tolerance)
            {
                issues.Add(new SkipRecord(line.Handle.ToString(), GetTypeName(line), "Линия имеет нулевую длину в плоскости чертежа."));
                return;
            }

            points.Add(OutlineBuilder.DefaultThicknessLine(first, second, defaultThickness));
        }

        /// <summary>
        /// Walks the bulge vertices cyclically. The last vertex pairs with the first, so a bulge on
        /// the closing segment still gets its arc points. Each arc adds only interior points; its
        /// end is added as the next segment's start.
        /// </summary>
        private static List<PlanarPoint> GetHatchPolylineVertices(Hatch hatch, HatchLoop loop, Matrix3d transform, int segmentCount)
        {
            var vertices = new List<PlanarPoint>();
            var bulgeVertices = loop.Polyline;
            for (var i = 0; i < bulgeVertices.Count; i++)
            {
                var current = bulgeVertices[i];
                var next = bulgeVertices[(i + 1) % bulgeVertices.Count];
                var start = From(current.Vertex, hatch.Elevation, transform);
                AddPoint(vertices, start);
                // A single-vertex loop has no chord to bend, so its bulge is ignored.
                if (Math.Abs(current.Bulge) > Tolerance && bulgeVertices.Count > 1)
                {
                    AddFilletPoints(vertices, start, From(next.Vertex, hatch.Elevation, transform), current.Bulge, segmentCount);
                }
            }

            return vertices;
        }

        /// <summary>
        /// Line segments contribute their two endpoints, and `AddPoint` merges shared endpoints
        /// between neighbours. Every other curve type is sampled at no fewer than 3 points, with
        /// the curve's own endpoints among the samples.
        /// </summary>
        private static List<PlanarPoint> GetHatchCurveVertices(Hatch hatch, HatchLoop loop, Matrix3d transform, int segmentCount)
        {
            var vertices = new List<PlanarPoint>();
            foreach (Curve2d curve in loop.Curves)
            {
                if (curve is LineSegment2d segment)
                {
                    AddPoint(vertices, From(segment.StartPoint, hatch.Elevation, transform));
                    AddPoint(vertices, From(segment.EndPoint, hatch.Elevation, transform));
                }
                else
                {
                    var samples = Math.Max(3, segmentCount);
                    foreach (var sample in curve.GetSamplePoints(samples))
                    {
                        AddPoint(vertices, From(sample, hatch.Elevation, transform));
                    }
                }
            }

            return vertices;
        }

        /// <summary>
        /// Reads four corners through the supplied accessor, drops consecutive duplicates and
        /// validates the result as a closed polygon. A solid whose last two corners coincide
        /// therefore becomes a valid triangle.
        /// </summary>
        private static void ExtractQuadraticEntity(Entity entity, Func<short, Point3d> getCorner, Matrix3d transform,
            double closedThickness, ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues)
        {
            var vertices = new List<PlanarPoint>(4);
            for (short i = 0; i < 4; i++)
            {
                AddPoint(vertices, From(getCorner(i).TransformBy(transform)));
            }

            if (!TryValidatePolygon(vertices, closedThickness, points))
            {
                issues.Add(new SkipRecord(entity.Handle.ToString(), GetTypeName(entity), "Четырехугольный примитив вырожден и не образует контур."));
            }
        }

        /// <summary>
        /// Expands the outline as closed with the closed thickness and keeps it only if at least 3
        /// points remain and the area is above `Tolerance`; collinear or collapsed shapes are
        /// rejected.
        /// </summary>
        private static bool TryValidatePolygon(IReadOnlyList<PlanarPoint> vertices, double closedThickness,
            ICollection<List<PlanarPoint>> points)
        {
            var polygon = OutlineBuilder.Expand(vertices, true, closedThickness);
            if (polygon.Count < 3 || Math.Abs(SignedArea(polygon)) <= Tolerance)
            {
                return false;
            }

            points.Add(polygon);
            return true;
        }

        /// <summary>
        /// Samples only the vertex positions; bulge values are read solely to decide whether to add
        /// the note below.
        /// </summary>
        private static void ExtractPolyline(Polyline polyline, Matrix3d transform, double defaultThickness,
            double closedThickness, ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues)
        {
            var ownVertices = new List<PlanarPoint>(polyline.NumberOfVertices);
            var hasBulges = false;
            for (var i = 0; i < polyline.NumberOfVertices; i++)
            {
                // Each vertex is transformed before flattening, so block scale, rotation and
                // offset are baked into the 2D coordinates.
                ownVertices.Add(From(polyline.GetPoint3dAt(i).TransformBy(transform)));
                if (Math.Abs(polyline.GetBulgeAt(i)) > Tolerance) hasBulges = true;
            }

            // `ExpandPolyline` may return several polygons, and all of them are appended.
            foreach (var polygon in OutlineBuilder.ExpandPolyline(ownVertices, polyline.Closed,
                defaultThickness, closedThickness))
            {
                points.Add(polygon);
            }

            if (hasBulges) issues.Add(new SkipRecord(polyline.Handle.ToString(), GetTypeName(polyline), "Ломаная линия содержит сегменты-дуги; для них добавлены ограничивающие круговые секторы при сохранении краевой полилинии."));
        }

        private static void ExtractPolyline2D(Polyline2d polyline, Transaction transaction, Matrix3d transform,
            double defaultThickness, double closedThickness, ICollection<List<PlanarPoint>> points)
        {
            var vertices = new List<PlanarPoint>();
            foreach (ObjectId id in polyline)
            {
                // Ids that do not open as `Vertex2d` are skipped silently.
                if (!(transaction.GetObject(id, OpenMode.ForRead, false) is Vertex2d vertex)) continue;
                vertices.Add(From(vertex.Position.TransformBy(transform)));
            }

            foreach (var polygon in OutlineBuilder.ExpandPolyline(vertices, polyline.Closed,
                defaultThickness, closedThickness))
            {
                points.Add(polygon);
            }
        }

        /// <summary>
        /// Uses at least 8 samples even when fewer are asked for. Points are placed in X and Y
        /// around the centre at the centre's Z and then transformed. The ring is passed as closed,
        /// so the last sample joins back to the first.
        /// </summary>
        private static void ExtractCircle(Circle circle, Matrix3d transform, double defaultThickness, double closedThickness,
            int segmentCount, ICollection<List<PlanarPoint>> points)
        {
            segmentCount = Math.Max(8, segmentCount);
            var vertices = new List<PlanarPoint>(segmentCount);
            for (var i = 0; i < segmentCount; i++)
            {
                var angle = 2 * Math.PI * i / segmentCount;
                var source = new Point3d(circle.Center.X + Math.Cos(angle) * circle.Radius, circle.Center.Y + Math.Sin(angle) * circle.Radius, circle.Center.Z);
                vertices.Add(From(source.TransformBy(transform)));
            }

            foreach (var polygon in OutlineBuilder.ExpandPolyline(vertices, true,
                defaultThickness, closedThickness))
            {
                points.Add(polygon);
            }
        }

        /// <summary>
        /// Wraps the angle difference into (0, 2π]. Example: start 3π/2 and end π/2 give -π, raised
        /// to π. Equal angles give a full turn. `segmentCount + 1` samples include both endpoints.
        /// </summary>
        private static List<PlanarPoint> ExtractArc(Arc arc, Matrix3d transform, double defaultThickness, int segmentCount)
        {
            var delta = arc.EndAngle - arc.StartAngle;
            while (delta <= 0) delta += Math.PI * 2;
            segmentCount = Math.Max(3, segmentCount);
            var vertices = new List<PlanarPoint>(segmentCount + 1);
            for (var i = 0; i <= segmentCount; i++)
            {
                var angle = arc.StartAngle + delta * i / segmentCount;
                var source = new Point3d(arc.Center.X + Math.Cos(angle) * arc.Radius, arc.Center.Y + Math.Sin(angle) * arc.Radius, arc.Center.Z);
                vertices.Add(From(source.TransformBy(transform)));
            }

            return OutlineBuilder.Expand(vertices, false, defaultThickness);
        }

        /// <summary>
        /// Builds a box from `GeometricExtents`, grown by half the default thickness on each side.
        /// Example: thickness 0.2 and extents (0,0)-(10,5) give corners (-0.1,-0.1) and (10.1,5.1).
        /// The corners are then transformed into the caller's space.
        /// </summary>
        private static bool ExtractExtents(Entity entity, Matrix3d transform, double defaultThickness,
            ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues)
        {
            try
            {
                var extents = entity.GeometricExtents;
                var margin = defaultThickness / 2;
                var min = new Point3d(extents.MinPoint.X - margin, extents.MinPoint.Y - margin, extents.MinPoint.Z);
                var max = new Point3d(extents.MaxPoint.X + margin, extents.MaxPoint.Y + margin, extents.MaxPoint.Z);
                var polygon = new[] { new Point3d(min.X, min.Y, min.Z), new Point3d(max.X, min.Y, min.Z),
                    new Point3d(max.X, max.Y, max.Z), new Point3d(min.X, max.Y, max.Z) }
                    .Select(p => From(p.TransformBy(transform))).ToList();
                points.Add(polygon);
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                issues.Add(new SkipRecord(entity.Handle.ToString(), GetTypeName(entity), "Не удалось определить габариты: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Rebuilds an arc from a bulge, with sweep equal to 4·atan(bulge). Example: bulge 1 gives
        /// a sweep of π, radius chord/2 and a centre distance of about 0, so the centre is the
        /// chord midpoint. Only the `segments - 1` interior points are added.
        /// </summary>
        private static void AddFilletPoints(ICollection<PlanarPoint> vertices, PlanarPoint arcStart,
            PlanarPoint arcEnd, double bulge, int segmentCount)
        {
            var chord = Subtract(arcEnd, arcStart);
            var chordLength = Magnitude(chord);
            // Coincident endpoints have no chord, and the radius formula would divide by zero.
            if (chordLength <= Tolerance) return;

            var sweep = 4 * Math.Atan(bulge);
            if (Math.Abs(sweep) <= Tolerance) return;

            var radius = chordLength / (2 * Math.Sin(Math.Abs(sweep) / 2));
            var middle = Multiply(Add(arcStart, arcEnd), 0.5);
            var chordNormal = Perpendicular(Multiply(chord, 1.0 / chordLength));
            var centerDistance = chordLength / (2 * Math.Tan(Math.Abs(sweep) / 2));
            // The sign of the bulge puts the centre on the matching side of the chord, and the
            // sign of the sweep makes the sampling run in the matching direction.
            var center = Add(middle, Multiply(chordNormal, Math.Sign(bulge) * centerDistance));
            var startAngle = Math.Atan2(arcStart.Y - center.Y, arcStart.X - center.X);
            var segments = Math.Max(2, segmentCount);
            for (var i = 1; i < segments; i++)
            {
                var angle = startAngle + sweep * i / segments;
                AddPoint(vertices, new PlanarPoint(center.X + Math.Cos(angle) * radius, center.Y + Math.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Appends a point unless it lies within `Tolerance` of the last point. Only the previous
        /// point is compared, so a ring may still end on a copy of its first point.
        /// </summary>
        private static void AddPoint(ICollection<PlanarPoint> vertices, PlanarPoint point)
        {
            if (vertices.Count == 0)
            {
                vertices.Add(point);
                return;
            }

            var last = vertices.Last();
            if (Magnitude(Subtract(point, last)) > Tolerance) vertices.Add(point);
        }

        /// <summary>
        /// Shoelace formula, wrapping the last vertex to the first. Example: the unit square
        /// (0,0),(1,0),(1,1),(0,1) gives 2/2 = 1. Counter-clockwise order is positive and clockwise
        /// is negative, so callers compare the absolute value.
        /// </summary>
        private static double SignedArea(IReadOnlyList<PlanarPoint> polygon)
        {
            double sum = 0;
            for (var i = 0; i < polygon.Count; i++)
            {
                var next = polygon[(i + 1) % polygon.Count];
                sum += polygon[i].X * next.Y;
                sum -= next.X * polygon[i].Y;
            }
            return sum / 2;
        }

        /// <summary>
        /// Opens the block definition and walks its entities with the reference's block transform
        /// applied inside the outer transform. Nested dimensions are never turned into constraints
        /// here: `includeDimensions` is false and a throwaway outline list is passed. Points and
        /// issues still go into the shared collections.
        /// </summary>
        private static void ExtractBlockReference(BlockReference blockReference, Transaction transaction, Matrix3d transform,
            double defaultThickness, double closedThickness, int curveSegments, int hatchSegments,
            ICollection<List<PlanarPoint>> points, ICollection<SkipRecord> issues, int recursionDepth)
        {
            // Stops deep or cyclic nesting: once the depth reaches 12, the reference is reported
            // and its contents are not opened.
            if (recursionDepth >= MaxBlockReferenceDepth)
            {
                issues.Add(new SkipRecord(blockReference.Handle.ToString(), GetTypeName(blockReference), "Превышена допустимая глубина вложенности блоков."));
                return;
            }

            var blockRecord = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
            if (blockRecord == null)
            {
                issues.Add(new SkipRecord(blockReference.Handle.ToString(), GetTypeName(blockReference), "Не удалось открыть определение блока."));
                return;
            }

            // `PreMultiplyBy` puts the outer transform to the left of the block transform. A
            // nested point is first placed by this block and then by every enclosing reference.
            var blockTransform = blockReference.BlockTransform.PreMultiplyBy(transform);
            foreach (ObjectId id in blockRecord)
            {
                if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity nested)
                {
                    ExtractEntity(nested, transaction, blockTransform, false, defaultThickness, closedThickness,
                        curveSegments, hatchSegments, new List<OutlineEntry>(), points, issues, recursionDepth + 1);
                }
            }
        }

        /// <summary>
        /// Compares the normalized cross product with 0.000001. Any zero-length vector counts as
        /// not collinear.
        /// </summary>
        private static bool AreCollinear(PlanarPoint first, PlanarPoint second)
        {
            var lengthFirst = Magnitude(first);
            var lengthSecond = Magnitude(second);
            if (lengthFirst <= Tolerance || lengthSecond <= Tolerance) return false;
            return Math.Abs(Cross(first, second) / (lengthFirst * lengthSecond)) <= 0.000001;
        }

        /// <summary>
        /// The runtime class name, such as `Line` or `Hatch`, fills the type column of skip
        /// records.
        /// </summary>
        private static string GetTypeName(Entity entity)
        {
            return entity.GetType().Name;
        }

        /// <summary>
        /// Keeps only X and Y; Z is dropped after any transform has been applied.
        /// </summary>
        private static PlanarPoint From(Point3d point)
        {
            return new PlanarPoint(point.X, point.Y);
        }

        /// <summary>
        /// Lifts a 2D hatch point to the hatch elevation before transforming, so block transforms
        /// see the correct plane height.
        /// </summary>
        private static PlanarPoint From(Point2d point, double elevation, Matrix3d transform)
        {
            return From(new Point3d(point.X, point.Y, elevation).TransformBy(transform));
        }

        private static PlanarPoint Add(PlanarPoint left, PlanarPoint right)
        {
            return new PlanarPoint(left.X + right.X, left.Y + right.Y);
        }

        private static PlanarPoint Subtract(PlanarPoint left, PlanarPoint right)
        {
            return new PlanarPoint(left.X - right.X, left.Y - right.Y);
        }

        private static PlanarPoint Multiply(PlanarPoint point, double value)
        {
            return new PlanarPoint(point.X * value, point.Y * value);
        }

        /// <summary>
        /// Rotates 90 degrees counter-clockwise: (1,0) becomes (0,1). This sets which side of a
        /// baseline gives positive dimension values.
        /// </summary>
        private static PlanarPoint Perpendicular(PlanarPoint point)
        {
            return new PlanarPoint(-point.Y, point.X);
        }

        private static double Dot(PlanarPoint left, PlanarPoint right)
        {
            return left.X * right.X + left.Y * right.Y;
        }

        /// <summary>
        /// Z component of the 3D cross product; positive when the right vector lies
        /// counter-clockwise from the left one.
        /// </summary>
        private static double Cross(PlanarPoint left, PlanarPoint right)
        {
            return left.X * right.Y - left.Y * right.X;
        }

        private static double Magnitude(PlanarPoint point)
        {
            return Math.Sqrt(Dot(point, point));
        }
    }
}

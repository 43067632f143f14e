/*
 * Turns a picked AutoCAD entity into a flat AlignShape for the align tools: a label, alignable
 * parts built by AlignGeometry, a drawable outline and a closed flag, all in XY with Z dropped.
 * Read switches on the entity type and routes it through a helper (an oriented box, a segment, a
 * polyline edge, a circle, or the extents box as fallback). Reference reuses Read to derive a
 * reference line from a picked entity, and that reference can later be passed back into Read to
 * lay out circle parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZalveRix.Core.Align;

namespace ZalveRix.AutoCad.Align;

internal static class AlignShapes
{
    /// <summary>
    /// Drops Z; every helper below works on plane coordinates only.
    /// </summary>
    public static Vec V(Point3d p) => new(p.X, p.Y);
    public static Vec V(Vector3d v) => new(v.X, v.Y);

    /// <summary>
    /// Builds the shape for one entity; reference only affects circles and arcs, and click only
    /// selects which polyline segment is used.
    /// </summary>
    public static AlignShape Read(Transaction tr, Entity entity, AlignReference? reference, Vec click, Vec axisX)
    {
        var shape = new AlignShape();
        try
        {
            switch (entity)
            {
                case DBText text:
                    // Text, blocks and leader text get an oriented box so their parts follow the
                    // entity's rotation rather than the world axes.
                    shape.What = AlignText.What("text", text.TextString);
                    Box(shape, RotatedBox(text, text.Position, text.Rotation), text.Rotation);
                    break;

                case MText m:
                    shape.What = AlignText.What("text", m.Text);
                    Box(shape, m.GetBoundingPoints().Cast<Point3d>().ToList(), Math.Atan2(m.Direction.Y, m.Direction.X));
                    break;

                case BlockReference block:
                    shape.What = "block " + BlockName(tr, block);
                    Box(shape, RotatedBox(block, block.Position, block.Rotation), block.Rotation);
                    break;

                case Line line:
                    shape.What = "line";
                    Segment(shape, V(line.StartPoint), V(line.EndPoint));
                    break;

                case Polyline polyline:
                    shape.What = "polyline";
                    PolylineSegment(shape, polyline, click);
                    break;

                case Circle circle:
                    shape.What = "circle";
                    Round(shape, V(circle.Center), circle.Radius, reference, axisX);
                    break;

                case Arc arc:
                    shape.What = "arc";
                    Round(shape, V(arc.Center), arc.Radius, reference, axisX);
                    break;

                case Xline xline:
                    shape.What = "construction line";
                    // The infinite line is reduced to the base point plus one unit along its
                    // direction, which keeps its position and angle.
                    Segment(shape, V(xline.BasePoint), V(xline.BasePoint + xline.UnitDir));
                    // The outline is cleared because a two-point outline would suggest the
                    // construction line has ends.
                    shape.Outline = Array.Empty<Vec>();
                    break;

                case Ray ray:
                    shape.What = "ray";
                    Segment(shape, V(ray.BasePoint), V(ray.BasePoint + ray.UnitDir));
                    shape.Outline = Array.Empty<Vec>();
                    break;

                case Dimension dimension:
                    shape.What = "dimension text";
                    // Only the text position is offered, as a single center part with no
                    // direction.
                    shape.Parts = new[] { new AlignPart("text", AlignPartKind.Center, V(dimension.TextPosition), null) };
                    shape.Outline = Cross(V(dimension.TextPosition), Size(dimension) / 2);
                    break;

                case MLeader leader when leader.ContentType == ContentType.MTextContent && leader.MText != null:
                    // The MText from the leader is wrapped in using so it is disposed once its box
                    // has been read.
                    using (var text = leader.MText)
                    {
                        shape.What = AlignText.What("leader", text.Text);
                        Box(shape, text.GetBoundingPoints().Cast<Point3d>().ToList(), Math.Atan2(text.Direction.Y, text.Direction.X));
                    }

                    break;

                default:
                    shape.What = "object";
                    Extents(shape, entity);
                    break;
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            Extents(shape, entity);
        }

        // An empty part list with no specific Problem (for example empty extents or an unreadable
        // entity) gets the generic message, so callers only need to test Problem.
        if (shape.Parts.Count == 0 && shape.Problem is null)
            shape.Problem = "Align cannot line this up. Pick text, a block, a line, a polyline or a circle.";

        return shape;
    }

    /// <summary>
    /// Returns a reference line or null; circles, arcs and dimensions give no usable direction and
    /// are rejected before any reading.
    /// </summary>
    public static AlignReference? Reference(Transaction tr, Entity entity, Vec click, Vec axisX)
    {
        if (entity is Circle or Arc or Dimension)
            return null;

        // A null reference is passed because the only entities that would use it have already been
        // excluded.
        var shape = Read(tr, entity, null, click, axisX);
        if (shape.Problem is not null)
            return null;

        // Lines, rays, polyline segments and similar entities use their first directed edge or
        // segment part.
        if (entity is not (DBText or MText or BlockReference or MLeader)
            && shape.Parts.FirstOrDefault(p => p.Kind is AlignPartKind.Edge or AlignPartKind.Segment) is { Direction: { } dir } edge)
            return AlignReference.Line(edge.Point, dir);

        if (entity is DBText or MText or BlockReference or MLeader)
        {
            // Boxed entities have four edges, so the one nearest the click is taken as the
            // reference.
            var nearest = AlignGeometry.NearestEdge(shape.Parts, click);
            if (nearest is { Direction: { } direction })
                return AlignReference.Line(nearest.Point, direction);
        }

        return null;
    }

    /// <summary>
    /// Returns the entity's tight rectangle at its own rotation: the rotation is undone around
    /// basePoint, extents are taken, and the four corners are rotated back.
    /// </summary>
    private static List<Point3d> RotatedBox(Entity entity, Point3d basePoint, double rotation)
    {
        Extents3d extents;
        // Near-zero rotation skips the copy; the cos test keeps a 180 degree rotation, whose sine
        // is also zero, on the rotate path.
        if (Math.Abs(Math.Sin(rotation)) < 1e-12 && Math.Cos(rotation) > 0)
        {
            extents = entity.GeometricExtents;
        }
        else
        {
            // The transformed copy is disposed at the end of the block, after its extents are
            // read.
            using var straight = entity.GetTransformedCopy(Matrix3d.Rotation(-rotation, Vector3d.ZAxis, basePoint))!;
            extents = straight.GeometricExtents;
        }

        var back = Matrix3d.Rotation(rotation, Vector3d.ZAxis, basePoint);
        return new[]
        {
            new Point3d(extents.MinPoint.X, extents.MinPoint.Y, 0), new Point3d(extents.MaxPoint.X, extents.MinPoint.Y, 0),
            new Point3d(extents.MaxPoint.X, extents.MaxPoint.Y, 0), new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0),
        }.Select(p => p.TransformBy(back)).ToList();
    }

    /// <summary>
    /// Projects the corners onto the rotated axes and keeps the min and max on each axis, giving an
    /// oriented rectangle; at rotation 0 with corners (1,2) and (5,4), width is 5-1=4 and height is
    /// 4-2=2.
    /// </summary>
    private static void Box(AlignShape shape, IReadOnlyList<Point3d> corners, double rotation)
    {
        var along = new Vec(Math.Cos(rotation), Math.Sin(rotation));
        var across = along.Perp;
        var points = corners.Select(V).ToList();
        // No corners leaves Parts empty, which Read then reports as a problem.
        if (points.Count == 0)
            return;

        var min = points.Min(p => p.Dot(along));
        var max = points.Max(p => p.Dot(along));
        var low = points.Min(p => p.Dot(across));
        var high = points.Max(p => p.Dot(across));
        // The origin is rebuilt from the two minimum projections, so it is the rectangle's low
        // corner in the rotated frame.
        var origin = along * min + across * low;

        shape.Parts = AlignGeometry.BoxParts(origin, along, max - min, high - low);
        shape.Outline = new[] { origin, origin + along * (max - min), origin + along * (max - min) + across * (high - low), origin + across * (high - low) };
        shape.Closed = true;
    }

    private static void Segment(AlignShape shape, Vec a, Vec b)
    {
        shape.Parts = AlignGeometry.SegmentParts(a, b);
        shape.Outline = new[] { a, b };
    }

    private static void PolylineSegment(AlignShape shape, Polyline pline, Vec click)
    {
        // A closed polyline has one extra segment that runs from the last vertex back to the
        // first, handled by the modulo below.
        var segments = pline.Closed ? pline.NumberOfVertices : pline.NumberOfVertices - 1;
        var endpoints = new List<(Vec a, Vec b)>();
        for (var i = 0; i < segments; i++)
            endpoints.Add((V(pline.GetPoint3dAt(i)), V(pline.GetPoint3dAt((i + 1) % pline.NumberOfVertices))));

        var nearest = AlignGeometry.NearestSegment(endpoints, click);
        // A negative index means no segment was found (for example, fewer than two vertices), so
        // no parts are set.
        if (nearest < 0)
            return;

        // Only straight segments can be aligned; an arc segment sets a Problem message.
        if (pline.GetSegmentType(nearest) == SegmentType.Arc)
        {
            shape.Problem = "That segment is curved. Pick a straight one.";
            return;
        }

        shape.Parts = AlignGeometry.SegmentParts(endpoints[nearest].a, endpoints[nearest].b);

        // The outline uses the vertices only, so arc bulges show as straight chords.
        var outline = new List<Vec>();
        for (var i = 0; i < pline.NumberOfVertices; i++)
            outline.Add(V(pline.GetPoint3dAt(i)));
        shape.Outline = outline;
        shape.Closed = pline.Closed;
    }

    private static void Round(AlignShape shape, Vec center, double radius, AlignReference? reference, Vec axisX)
    {
        // Without a reference, the circle is laid out against a point reference at its own center.
        shape.Parts = AlignGeometry.CircleParts(center, radius, reference ?? AlignReference.AtPoint(center), axisX);

        var outline = new List<Vec>();
        // The outline is a 48-sided polygon, one vertex every 7.5 degrees.
        for (var i = 0; i < 48; i++)
        {
            var angle = i * Math.PI * 2 / 48;
            outline.Add(center + new Vec(Math.Cos(angle), Math.Sin(angle)) * radius);
        }

        shape.Outline = outline;
        shape.Closed = true;
    }

    private static void Extents(AlignShape shape, Entity entity)
    {
        try
        {
            var e = entity.GeometricExtents;
            // Two opposite corners would be enough, but all four are passed to Box, which then
            // measures an unrotated rectangle.
            Box(shape, new[] { e.MinPoint, e.MaxPoint, new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0), new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0) }, 0);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // Entities with no extents end up with no parts, which Read turns into the generic
            // problem.
            shape.Parts = Array.Empty<AlignPart>();
        }
    }

    /// <summary>
    /// Five points: left, right, back to center, then bottom and top, so drawing them as one path
    /// forms a plus sign.
    /// </summary>
    private static IReadOnlyList<Vec> Cross(Vec c, double r) => new[] { c - new Vec(r, 0), c + new Vec(r, 0), c, c - new Vec(0, r), c + new Vec(0, r) };

    private static double Size(Dimension dimension)
    {
        // A non-positive scale is treated as 1; for example, Dimtxt 2.5 with Dimscale 0 gives 2.5,
        // and the cross spans twice that, 5.
        var height = dimension.Dimtxt * (dimension.Dimscale > 0 ? dimension.Dimscale : 1);
        return height > 0 ? height * 2 : 1;
    }

    private static string BlockName(Transaction tr, BlockReference block)
    {
        // Dynamic blocks are named from their defining record, not the anonymous record the
        // reference uses; if the record is not a BlockTableRecord, block.Name is used instead.
        var id = block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord;
        return (tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord)?.Name ?? block.Name;
    }
}

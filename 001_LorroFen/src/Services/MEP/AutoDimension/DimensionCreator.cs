/*
 * Turns a planned set of dimensions into Revit dimensions in a plan view, then moves their texts.
 * Create resolves each plan target into a Reference in one of three ways: element references
 * through RefSource, curve centerlines read from view geometry, or outer planar faces for sided
 * targets. Centerlines the view does not yield are retried on a temporary duplicated view inside a
 * rolled-back subtransaction. A dimension is attempted only when it has at least one resolved Ref
 * target and at least one resolved curve target, and each failure records its covered curves and a
 * message. PlaceTexts runs afterwards on Outcome.Made, and DimPlaneMap converts between model feet
 * and view-plane millimetres throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.AutoDimension;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;

namespace LorroFen.Services.MEP.AutoDimension;

internal static class DimensionCreator
{
    /// <summary>
    /// Results of Create: Created and Made gain entries together on success, while FailedCurves and
    /// Errors are filled by Fail; Made is the input PlaceTexts expects.
    /// </summary>
    internal sealed class Outcome
    {
        public int TextsMoved;
        public List<ElementId> Created = new();
        public List<long> FailedCurves = new();
        public List<string> Errors = new();
        public List<(PlannedDimension Plan, Dimension Revit)> Made = new();
    }

    public static Outcome Create(Document doc, ViewPlan view, CollectedDimScene collected,
        DimPlanResult plan, DimensionType? type)
    {
        var outcome = new Outcome();

        // Only curve targets with Side 0 need centerline references; gathering the distinct ids
        // first lets AxisReferences harvest them all in one pass and duplicate the view at most
        // once.
        var axisCurveIds = plan.Dimensions.SelectMany(d => d.Targets)
            .Where(t => t.Kind == TargetKind.Curve && t.Side == 0)
            .Select(t => t.CurveId).Distinct().ToList();
        var axisRefs = AxisReferences(doc, view, collected, axisCurveIds);

        // The dimension line is placed at the view's level elevation, or at 0 when the view has no
        // level.
        double z = view.GenLevel?.Elevation ?? 0;

        foreach (var dim in plan.Dimensions)
        {
            var refs = new ReferenceArray();
            bool hasRealRef = false;
            int axisCount = 0;
            foreach (var t in dim.Targets)
            {
                Reference? r = null;
                if (t.Kind == TargetKind.Ref)
                {
                    // A Ref target whose key is missing, or whose stable string fails to parse,
                    // leaves r null and is skipped.
                    if (collected.Refs.TryGetValue(t.RefKey!, out var src)) r = src.Resolve(doc);
                }
                else if (t.Side == 0)
                {
                    // Leaves r null when no centerline was harvested for this curve.
                    axisRefs.TryGetValue(t.CurveId, out r);
                }
                else if (collected.Curves.TryGetValue(t.CurveId, out var curve))
                {
                    // A target with a side measures to the curve's outer face on that side.
                    r = EdgeReference(curve, view, collected.Map,
                        dim.Normal * t.Side);
                }

                if (r != null)
                {
                    refs.Append(r);
                    // Ref targets and curve targets are counted separately so the check below can
                    // require both.
                    if (t.Kind == TargetKind.Ref) hasRealRef = true; else axisCount++;
                }
            }

            // The message records which side is missing: the first when Ref targets resolved but
            // no curve did, the second when no Ref target resolved.
            if (!hasRealRef || axisCount == 0)
            {
                Fail(outcome, dim, hasRealRef ? "нет ссылки на сеть" : "нет ссылки на привязку");
                continue;
            }

            try
            {
                // The line passes through Station and points along Normal; DirToModel normalizes,
                // so it is one foot long whatever Normal's length.
                var p0 = collected.Map.ToModel(dim.Station, z);
                var line = Line.CreateBound(p0, p0 + collected.Map.DirToModel(dim.Normal));

                var dimension = type != null
                    ? doc.Create.NewDimension(view, line, refs, type)
                    : doc.Create.NewDimension(view, line, refs);
                if (dimension != null)
                {
                    outcome.Created.Add(dimension.Id);
                    outcome.Made.Add((dim, dimension));
                }
                else Fail(outcome, dim, "Revit не создал размер");
            }
            catch (Exception ex)
            {
                // An exception is recorded against this dimension only, so the remaining plans are
                // still attempted.
                Fail(outcome, dim, ex.Message);
            }
        }
        return outcome;
    }

    /// <summary>
    /// Dimensions that are no longer valid objects are skipped; the return value is the total count
    /// of moved texts.
    /// </summary>
    public static int PlaceTexts(List<(PlannedDimension Plan, Dimension Revit)> made, DimPlaneMap map)
    {
        int moved = 0;
        foreach (var (planned, created) in made)
        {
            if (!created.IsValidObject) continue;
            moved += MoveTexts(planned, created, map);
        }
        return moved;
    }

    private static int MoveTexts(PlannedDimension planned, Dimension created, DimPlaneMap map)
    {
        // Nothing is changed unless at least one planned text is flagged Moved.
        if (!planned.Texts.Any(x => x.Moved)) return 0;
        int moved = 0;
        try
        {
            // A dimension without segments is positioned only when the plan has exactly one text.
            if (created.NumberOfSegments == 0)
            {
                var t = planned.Texts.Count == 1 ? planned.Texts[0] : null;
                if (t != null && created.IsTextPositionAdjustable())
                {
                    created.TextPosition = TextPoint(created.Origin, t, map);
                    if (t.Moved) moved++;
                }
            }
            else
            {
                foreach (DimensionSegment seg in created.Segments)
                {
                    var mid = map.ToPlan(seg.Origin);
                    // Each segment takes the planned text whose Mid is nearest its origin in plan;
                    // more than 5 mm away counts as no match, so a text 3 mm off is used and one 6
                    // mm off is not. Texts not flagged Moved are still positioned but not counted.
                    var text = planned.Texts.OrderBy(x => Vec2.Distance(x.Mid, mid)).FirstOrDefault();
                    if (text == null || Vec2.Distance(text.Mid, mid) > 5) continue;
                    if (!seg.IsTextPositionAdjustable()) continue;
                    seg.TextPosition = TextPoint(seg.Origin, text, map);
                    if (text.Moved) moved++;
                }
            }
            if (moved > 0)
            {
                // Once any text has moved, the value orientation parameter is changed from 0 to 1
                // when writable; any other value is left as it is.
                var p = created.get_Parameter(BuiltInParameter.LINEAR_DIM_VALUE_ORIENTATION);
                if (p != null && !p.IsReadOnly && p.AsInteger() == 0) p.Set(1);
            }
        }
        catch { }
        // An exception stops the remaining texts of this dimension, but the count reached so far
        // is still returned.
        return moved;
    }

    /// <summary>
    /// Segment origin plus the offset from Mid to Center, minus half the height along Reading's
    /// perpendicular, scaled from mm to feet. Example: Center−Mid (0,10), Height 4, perpendicular
    /// (0,1) gives (0,8) mm, i.e. 8/304.8 ft along up.
    /// </summary>
    private static XYZ TextPoint(XYZ segmentOrigin, PlannedText text, DimPlaneMap map)
        => segmentOrigin + map.VecToModel(text.Center - text.Mid - text.Reading.Perp() * (text.Height / 2));

    private static void Fail(Outcome outcome, PlannedDimension dim, string error)
    {
        // Every curve the failed dimension would have covered is reported, with one error entry
        // per failed dimension.
        outcome.FailedCurves.AddRange(dim.CoveredCurves);
        outcome.Errors.Add(error);
    }

    // Axis line references of the curves. When the view does not yield all of them,
    // a temporary duplicate without a view template is tried and then rolled back.
    private static Dictionary<long, Reference> AxisReferences(
        Document doc, ViewPlan view, CollectedDimScene collected, List<long> ids)
    {
        var result = new Dictionary<long, Reference>();
        if (ids.Count == 0) return result;
        Harvest(view, ids, collected, result);
        // The duplicate is tried only when some ids still lack a reference and the view allows
        // duplication.
        if (ids.All(result.ContainsKey) || !view.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
            return result;

        // The duplicate exists only inside this subtransaction; RollBack in finally removes it
        // whether harvesting succeeds or throws, while entries already written to result stay.
        using var st = new SubTransaction(doc);
        st.Start();
        try
        {
            var copy = (View)doc.GetElement(view.Duplicate(ViewDuplicateOption.Duplicate))!;
            // Clearing the template and forcing Coarse detail changes which geometry the view
            // yields; Regenerate applies this before the geometry is read.
            copy.ViewTemplateId = ElementId.InvalidElementId;
            copy.DetailLevel = ViewDetailLevel.Coarse;
            doc.Regenerate();
            Harvest(copy, ids, collected, result);
        }
        catch { }
        finally
        {
            st.RollBack();
        }
        return result;
    }

    // The outermost planar face whose normal points toward the given side.
    private static Reference? EdgeReference(Element e, View view, DimPlaneMap map, Vec2 side)
    {
        var geo = e.get_Geometry(new Options { ComputeReferences = true, View = view });
        if (geo == null) return null;
        Reference? best = null;
        // Starting at MinValue makes the first qualifying face win until a farther one is found.
        double bestDist = double.MinValue;
        foreach (var (f, at) in Faces(geo, Transform.Identity))
        {
            if (f.Reference == null) continue;
            var n = map.DirToPlan(at.OfVector(f.FaceNormal)).Normalized();
            // A face qualifies only if its plan-projected normal is within about 2.6 degrees of
            // side (cosine at least 0.999).
            if (Vec2.Dot(n, side) < WallAlignedMin) continue;
            // The face origin's projection on side; the largest value is the outermost face.
            double d = Vec2.Dot(map.ToPlan(at.OfPoint(f.Origin)), side);
            if (d > bestDist) { bestDist = d; best = f.Reference; }
        }
        return best;
    }

    private const double WallAlignedMin = 0.999;

    private static IEnumerable<(PlanarFace Face, Transform At)> Faces(GeometryElement geometry, Transform local)
    {
        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                foreach (var f in solid.Faces)
                    if (f is PlanarFace p) yield return (p, local);
            }
            else if (obj is GeometryInstance inst)
            {
                // The transform is passed through unchanged, so every face is yielded with
                // Identity from EdgeReference.
                foreach (var nested in Faces(inst.GetInstanceGeometry(), local)) yield return nested;
            }
        }
    }

    private static void Harvest(View v, List<long> ids,
        CollectedDimScene collected, Dictionary<long, Reference> into)
    {
        // Including non-visible objects lets centerline geometry come back even when the view
        // hides it.
        var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = v };
        foreach (long id in ids)
        {
            if (into.ContainsKey(id)) continue;
            if (!collected.Curves.TryGetValue(id, out var curve)) continue;
            var geo = curve.get_Geometry(options);
            if (geo == null) continue;
            foreach (var obj in geo)
            {
                // The first Line carrying a reference wins; ids already filled are skipped above,
                // so the pass on the copy only fills gaps.
                if (obj is Line { Reference: { } r })
                {
                    into[id] = r;
                    break;
                }
            }
        }
    }
}

// Deletes warnings (errors still surface) so a batch cannot block on a modal dialog.
internal sealed class SwallowWarnings : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        // Only warnings are deleted; every other severity is left for Revit to report.
        foreach (var f in accessor.GetFailureMessages())
            if (f.GetSeverity() == FailureSeverity.Warning)
                accessor.DeleteWarning(f);
        return FailureProcessingResult.Continue;
    }
}

internal sealed class RefSource
{
    public Reference? Direct;
    public string? Stable;

    /// <summary>
    /// Direct takes priority; otherwise Stable is parsed against doc, and a parse failure yields
    /// null.
    /// </summary>
    public Reference? Resolve(Document doc)
    {
        if (Direct != null) return Direct;
        if (Stable == null) return null;
        try { return Reference.ParseFromStableRepresentation(doc, Stable); }
        catch { return null; }
    }
}

internal sealed class CollectedDimScene
{
    /// <summary>
    /// Declared null-forgiving, so it must be assigned before Create or PlaceTexts use the scene.
    /// </summary>
    public DimPlaneMap Map = null!;
    public DimScene Scene = new();
    public Dictionary<string, RefSource> Refs = new();
    public Dictionary<long, MEPCurve> Curves = new();
    public List<string> Notes = new();
}

// Plan coordinates in millimetres along the view's right and up directions,
// measured from the view origin; model coordinates are in feet.
internal sealed class DimPlaneMap
{
    /// <summary>
    /// Millimetres per foot.
    /// </summary>
    private const double Mm = 304.8;
    private readonly XYZ _origin, _right, _up;

    public DimPlaneMap(View view)
    {
        _origin = view.Origin;
        _right = view.RightDirection;
        _up = view.UpDirection;
    }

    public Vec2 ToPlan(XYZ p)
    {
        var d = p - _origin;
        // Example: a point one foot along the right direction from the origin maps to (304.8, 0).
        return new Vec2(d.DotProduct(_right) * Mm, d.DotProduct(_up) * Mm);
    }

    /// <summary>
    /// Directions are only projected, not scaled or normalized; callers normalize where needed.
    /// </summary>
    public Vec2 DirToPlan(XYZ v) => new(v.DotProduct(_right), v.DotProduct(_up));

    public XYZ ToModel(Vec2 p, double z)
    {
        var q = _origin + _right * (p.X / Mm) + _up * (p.Y / Mm);
        // Z is replaced by the given elevation instead of the height obtained from the view
        // origin.
        return new XYZ(q.X, q.Y, z);
    }

    public XYZ DirToModel(Vec2 v) => (_right * v.X + _up * v.Y).Normalize();

    /// <summary>
    /// Unlike DirToModel, length is kept and only converted from mm to feet, with no origin offset.
    /// </summary>
    public XYZ VecToModel(Vec2 v) => (_right * v.X + _up * v.Y) / Mm;
}

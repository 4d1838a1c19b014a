using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoDimension;
using LorroFen.Models.MEP.AutoDimension;

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>Сбор сцены для авторазмеров: только то, что видно на плане.</summary>
    internal static partial class DimSceneCollector
    {
        private const double Mm = 304.8;
        private static readonly Regex UidToken = new Regex(@"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-" +
                                                           @"[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}-[0-9A-Fa-f]{8}$");
        private static readonly BuiltInCategory[] PassThrough =
        {
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationContainment
        };

        /// <param name="box">Рамка захвата (null — захват выключен).</param>
        /// <param name="scopeIds">Ограничение по манипуляторам (null — без ограничения).</param>
        public static CollectedDimScene Collect(Document doc, ViewPlan view, AutoDimensionConfig config,
            ICollection<ElementId> scopeIds, (XYZ A, XYZ B)? box, DimensionType dimType)
        {
            var result = new CollectedDimScene { Map = new DimPlaneMap(view) };
            var scene = result.Scene;
            scene.ViewName = view.Name;
            scene.Scale = view.Scale;
            var zRange = PlanZRange(view);
            var cropArea = CropOnPlan(view, result.Map);
            scene.Origin = cropArea.HasValue ? new Vec2(cropArea.Value.MinX, cropArea.Value.MinY) : new Vec2(0, 0);

            CollectCurves(doc, view, config, scopeIds, box, result);

            PlanBox? reference = CurvesBox(scene) ?? cropArea;
            if (reference.HasValue)
            {
                double margin = config.MaxRefDistance + 1000;
                reference = new PlanBox(reference.Value.MinX - margin, reference.Value.MinY - margin,
                    reference.Value.MaxX + margin, reference.Value.MaxY + margin);
            }
            CollectGrids(doc, view, config, result);
            CollectStructures(doc, view, config, zRange, reference, result);
            CollectExisting(doc, view, result);
            scene.Text = DimTextMetrics.Style(doc, view, dimType);
            if (reference.HasValue) CollectAnnotations(doc, view, reference.Value, result);

            return result;
        }

        private static void CollectCurves(Document doc, ViewPlan view, AutoDimensionConfig config,
            ICollection<ElementId> scopeIds, (XYZ A, XYZ B)? box, CollectedDimScene result)
        {
            var map = result.Map;
            var scopeSet = scopeIds != null ? new HashSet<long>(scopeIds.Select(IdValue)) : null;
            PlanBox? boxArea = null;
            if (box.HasValue)
            {
                var a = map.ToPlan(box.Value.A); var b = map.ToPlan(box.Value.B);
                boxArea = new PlanBox(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            }
            var categories = new List<BuiltInCategory>();
            if (config.Pipes) categories.Add(BuiltInCategory.OST_PipeCurves);
            if (config.Ducts) categories.Add(BuiltInCategory.OST_DuctCurves);
            if (config.Trays) categories.Add(BuiltInCategory.OST_CableTray);
            if (categories.Count == 0) return;
            var curves = new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(categories))
                .WhereElementIsNotElementType().OfType<MEPCurve>().ToList();
            var curveIds = new HashSet<long>(curves.Select(e => IdValue(e.Id)));
            foreach (var curve in curves)
            {
                if (!(curve.Location is LocationCurve lc) || !(lc.Curve is Line line)) continue;
                var p0 = line.GetEndPoint(0);
                var p1 = line.GetEndPoint(1);
                var a = map.ToPlan(p0);
                var b = map.ToPlan(p1);
                long cid = IdValue(curve.Id);
                var kind = KindOf(curve);
                var sc = new SceneCurve
                {
                    Id = cid, Kind = kind, TypeName = doc.GetElement(curve.GetTypeId())?.Name ?? "",
                    Shape = ShapeOf(curve, kind), A = a, B = b, Width = WidthOf(curve) * Mm,
                    IsRiser = Vec2.Distance(a, b) < 10
                };
                sc.InScope = (scopeSet == null || scopeSet.Contains(cid))
                             && (!boxArea.HasValue || boxArea.Value.Touches(a, b));
                foreach (var (nid, tap) in Neighbors(curve, curveIds))
                {
                    var list = tap.DistanceTo(p0) <= tap.DistanceTo(p1) ? sc.NeighborsA : sc.NeighborsB;
                    if (!list.Contains(nid)) list.Add(nid);
                }
                result.Scene.Curves.Add(sc);
                result.Curves[cid] = curve;
            }
        }

        /// <summary>Соседи через коннекторы; фитинги из списка пропускаются транзитом.</summary>
        private static IEnumerable<(long Id, XYZ Tap)> Neighbors(MEPCurve curve, HashSet<long> curveIds)
        {
            var found = new List<(long, XYZ)>();
            long self = IdValue(curve.Id);
            foreach (Connector start in curve.ConnectorManager.Connectors)
            {
                if (!start.IsConnected || start.ConnectorType == ConnectorType.Reference) continue;
                var seen = new HashSet<long> { self };
                var queue = new Queue<(Connector, int)>();
                foreach (Connector r in start.AllRefs)
                    if (r.ConnectorType != ConnectorType.Reference) queue.Enqueue((r, 0));
                while (queue.Count > 0)
                {
                    var (c, depth) = queue.Dequeue();
                    var owner = c.Owner;
                    if (owner == null) continue;
                    long oid = IdValue(owner.Id);
                    if (!seen.Add(oid)) continue;
                    if (owner is MEPCurve)
                    {
                        if (curveIds.Contains(oid)) found.Add((oid, start.Origin));
                        continue;
                    }
                    if (depth >= 6) continue;
                    if (!(owner is FamilyInstance fi) || fi.MEPModel?.ConnectorManager == null) continue;
                    var cat = owner.Category == null ? (BuiltInCategory)(-1) : (BuiltInCategory)IdValue(owner.Category.Id);
                    if (!PassThrough.Contains(cat)) continue;
                    foreach (Connector inner in fi.MEPModel.ConnectorManager.Connectors)
                    {
                        if (inner.ConnectorType == ConnectorType.Reference || !inner.IsConnected) continue;
                        foreach (Connector r in inner.AllRefs)
                            if (r.ConnectorType != ConnectorType.Reference && r.Owner != null
                                && IdValue(r.Owner.Id) != oid) queue.Enqueue((r, depth + 1));
                    }
                }
            }
            return found;
        }

        internal static CurveKind KindOf(MEPCurve e)
        {
            if (e.Category == null) return CurveKind.Pipe;
            switch ((BuiltInCategory)IdValue(e.Category.Id))
            {
                case BuiltInCategory.OST_CableTray: return CurveKind.Tray;
                case BuiltInCategory.OST_DuctCurves: return CurveKind.Duct;
                default: return CurveKind.Pipe;
            }
        }

        private static CurveShape ShapeOf(MEPCurve e, CurveKind kind)
        {
            if (kind == CurveKind.Pipe) return CurveShape.Round;
            if (kind == CurveKind.Tray) return CurveShape.Rectangular;
            foreach (Connector c in e.ConnectorManager.Connectors)
                switch (c.Shape)
                {
                    case ConnectorProfileType.Round: return CurveShape.Round;
                    case ConnectorProfileType.Oval: return CurveShape.Oval;
                    default: return CurveShape.Rectangular;
                }
            return CurveShape.Rectangular;
        }

        private static void CollectGrids(Document doc, ViewPlan view, AutoDimensionConfig config,
            CollectedDimScene result)
        {
            string sel = config.GridModel;
            if (sel == "-") return;
            var map = result.Map;
            // "" — текущая модель; имя — выбранная связь; null — любая
            if (sel == null || sel == "")
            {
                var local = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Grid)).Cast<Grid>().ToList();
                if (local.Count > 0 || sel != null)
                {
                    foreach (var grid in local)
                    {
                        var line = GridSegment(grid, view);
                        if (line == null) continue;
                        AddRef(result, "g:" + IdValue(grid.Id), RefKind.Grid, "Текущая модель", grid.Name,
                            map.ToPlan(line.GetEndPoint(0)), map.ToPlan(line.GetEndPoint(1)),
                            new RefSource { Direct = new Reference(grid) });
                    }
                    return;
                }
            }
            foreach (var link in VisibleLinks(doc, view))
            {
                string name = LinkName(doc, link);
                if (sel != null && !string.Equals(name, sel, StringComparison.OrdinalIgnoreCase)) continue;
                var linkDoc = link.GetLinkDocument();
                if (linkDoc == null) continue;
                var t = link.GetTotalTransform();
                bool hasGrids = false;
                foreach (var grid in new FilteredElementCollector(linkDoc).OfClass(typeof(Grid)).Cast<Grid>())
                {
                    if (!(grid.Curve is Line l)) continue;
                    hasGrids = true;
                    AddRef(result, "lg:" + IdValue(link.Id) + ":" + IdValue(grid.Id), RefKind.Grid, name, grid.Name,
                        map.ToPlan(t.OfPoint(l.GetEndPoint(0))), map.ToPlan(t.OfPoint(l.GetEndPoint(1))),
                        new RefSource
                        {
                            Stable = link.UniqueId + ":0:RVTLINK:" + IdValue(grid.Id) + ":0:SURFACE"
                        });
                }
                if (sel == null && hasGrids) return;
            }
        }

        /// <summary>Отрезок оси в проекции вида; иначе — линия модели оси.</summary>
        private static Line GridSegment(Grid g, View view)
        {
            try
            {
                foreach (var c in g.GetCurvesInView(DatumExtentType.ViewSpecific, view))
                    if (c is Line l) return l;
            }
            catch { /* лист/3D вид: ось без отдельного вида */ }
            return g.Curve as Line;
        }

        private static void CollectStructures(Document doc, ViewPlan view, AutoDimensionConfig config,
            (double Bottom, double Top) zRange, PlanBox? area, CollectedDimScene result)
        {
            var categories = new List<BuiltInCategory>();
            if (config.Walls) categories.Add(BuiltInCategory.OST_Walls);
            if (config.Columns) categories.Add(BuiltInCategory.OST_Columns);
            if (config.StructuralColumns) categories.Add(BuiltInCategory.OST_StructuralColumns);
            if (categories.Count == 0) return;
            var filter = new ElementMulticategoryFilter(categories);
            var models = config.StructureModels;
            if (models == null || models.Contains(""))
                foreach (var e in new FilteredElementCollector(doc, view.Id)
                    .WherePasses(filter).WhereElementIsNotElementType())
                    AddFaces(result, e, doc, null, null, "Текущая модель", zRange, area);
            foreach (var link in VisibleLinks(doc, view))
            {
                string name = LinkName(doc, link);
                if (models != null && !models.Any(m => string.Equals(m, name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var linkDoc = link.GetLinkDocument();
                if (linkDoc == null) continue;
                var t = link.GetTotalTransform();
                foreach (var e in new FilteredElementCollector(linkDoc).WherePasses(filter)
                    .WhereElementIsNotElementType())
                    AddFaces(result, e, linkDoc, link, t, name, zRange, area);
            }
        }

        /// <summary>Вертикальные торцы в диапазоне высот вида, в габарите рамки.</summary>
        private static void AddFaces(CollectedDimScene result, Element e, Document ownerDoc, RevitLinkInstance link,
            Transform t, string model, (double Bottom, double Top) zRange, PlanBox? area)
        {
            try
            {
                var bb = e.get_BoundingBox(null);
                if (bb == null) return;
                var lo = t != null ? t.OfPoint(bb.Min) : bb.Min;
                var hi = t != null ? t.OfPoint(bb.Max) : bb.Max;
                if (Math.Max(lo.Z, hi.Z) < zRange.Bottom || Math.Min(lo.Z, hi.Z) > zRange.Top) return;
                if (area.HasValue)
                {
                    var a = result.Map.ToPlan(lo); var b = result.Map.ToPlan(hi);
                    if (!area.Value.Intersects(new PlanBox(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                        Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)))) return;
                }
                string label = e.Category?.Name ?? "Конструкция";
                // торцы во вложенных объёмах — геометрией экземпляра
                var geometry = e.get_Geometry(new Options { ComputeReferences = true });
                if (geometry == null) return;
                int n = 0;
                foreach (var (face, local) in PlanarFaces(geometry, Transform.Identity))
                {
                    if (face.Reference == null) continue;
                    var ft = t != null ? t.Multiply(local) : local;
                    var normal = ft.OfVector(face.FaceNormal);
                    if (Math.Abs(normal.Z) > 1e-3) continue;
                    var axis = new XYZ(-normal.Y, normal.X, 0).Normalize();
                    double min = double.MaxValue, max = double.MinValue, bot = double.MaxValue, top = double.MinValue;
                    XYZ mid = null;
                    foreach (EdgeArray loop in face.EdgeLoops)
                        foreach (Edge edge in loop)
                            foreach (XYZ p0 in edge.Tessellate())
                            {
                                var p = ft.OfPoint(p0);
                                if (mid == null) mid = p;
                                double d = p.DotProduct(axis);
                                min = Math.Min(min, d); max = Math.Max(max, d);
                                bot = Math.Min(bot, p.Z); top = Math.Max(top, p.Z);
                            }
                    if (mid == null || (max - min) * Mm < 50) continue;
                    // торец должен попадать в диапазон высот вида
                    if (top < zRange.Bottom - 1e-6 || bot > zRange.Top + 1e-6) continue;
                    var origin = mid - axis * mid.DotProduct(axis);
                    var pa = result.Map.ToPlan(origin + axis * min);
                    var pb = result.Map.ToPlan(origin + axis * max);
                    RefSource source;
                    if (link == null) source = HostFaceSource(ownerDoc, e, face.Reference);
                    else
                    {
                        string s = LinkStable(ownerDoc, link, e, face.Reference);
                        if (s == null) continue;
                        source = new RefSource { Stable = s };
                    }
                    string key = "f:" + (link != null ? IdValue(link.Id) : 0) + ":" + IdValue(e.Id) + ":" + (n++);
                    AddRef(result, key, RefKind.Face, model, label, pa, pb, source);
                }
            }
            catch { /* геометрия чужого документа бывает недоступна */ }
        }

        /// <summary>Плоские грани твёрдых тел, экземпляры семейств раскрываются.</summary>
        private static IEnumerable<(PlanarFace Face, Transform Local)> PlanarFaces(GeometryElement geometry,
            Transform local)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid s)
                {
                    if (s.Faces.Size == 0) continue;
                    foreach (Face face in s.Faces)
                        if (face is PlanarFace pf) yield return (pf, local);
                }
                else if (geometryObject is GeometryInstance gi)
                    foreach (var f in PlanarFaces(gi.GetInstanceGeometry(), local)) yield return f;
            }
        }

        /// <summary>Грань элемента связи как Stable ссылка текущей модели.</summary>
        internal static string LinkStable(Document linkDoc, RevitLinkInstance link, Element e, Reference faceRef)
        {
            string stable = ToIds(linkDoc, faceRef.ConvertToStableRepresentation(linkDoc));
            if (stable == null) return null;
            string idStr = IdValue(e.Id).ToString();
            if (stable.Split(':')[0] != idStr) stable = idStr + ":0:INSTANCE:" + stable;
            return link.UniqueId + ":0:RVTLINK:" + stable;
        }

        private static RefSource HostFaceSource(Document doc, Element e, Reference faceRef)
        {
            string stable = faceRef.ConvertToStableRepresentation(doc);
            if (!stable.StartsWith(e.UniqueId + ":", StringComparison.OrdinalIgnoreCase))
                stable = e.UniqueId + ":0:INSTANCE:" + stable;
            return new RefSource { Stable = stable };
        }

        /// <summary>Stable представление с ElementId вместо UniqueId во внутренних токенах.</summary>
        private static string ToIds(Document doc, string stable)
        {
            var tokens = stable.Split(':');
            for (int i = 0; i < tokens.Length; i++)
                if (UidToken.IsMatch(tokens[i]))
                {
                    var linked = doc.GetElement(tokens[i]);
                    if (linked == null) return null;
                    tokens[i] = IdValue(linked.Id).ToString();
                }
            return string.Join(":", tokens);
        }

        private static void CollectExisting(Document doc, ViewPlan view, CollectedDimScene result)
        {
            foreach (Dimension dim in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                try
                {
                    if (!(dim.Curve is Line line)) continue;
                    var ids = new List<long>();
                    foreach (Reference r in dim.References)
                    {
                        long id = IdValue(r.ElementId);
                        if (result.Curves.ContainsKey(id) && !ids.Contains(id)) ids.Add(id);
                    }
                    if (ids.Count == 0) continue;
                    result.Scene.Existing.Add(new ExistingDimension
                    {
                        CurveIds = ids, Direction = result.Map.DirToPlan(line.Direction)
                    });
                }
                catch { }
            }
        }

        /// <summary>Аннотации в габарите расчётного поля; слишком крупные рамки и большие размеры
        /// исключаются.</summary>
        private static void CollectAnnotations(Document doc, ViewPlan view, PlanBox area, CollectedDimScene result)
        {
            foreach (Element e in new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(e => e is IndependentTag || e is TextNote || e is Dimension
                    || e is SpatialElementTag || e is AnnotationSymbol))
            {
                try
                {
                    var bb = e.get_BoundingBox(view);
                    if (bb == null) continue;
                    var corners = new[]
                    {
                        new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                        new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)
                    }.Select(p => result.Map.ToPlan(bb.Transform.OfPoint(p))).ToList();
                    if (corners.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y)
                        || double.IsInfinity(p.X) || double.IsInfinity(p.Y))) continue;
                    var box = new PlanBox(corners.Min(p => p.X), corners.Min(p => p.Y),
                        corners.Max(p => p.X), corners.Max(p => p.Y));
                    if (!area.Intersects(box)) continue;
                    double w = box.MaxX - box.MinX, h = box.MaxY - box.MinY;
                    if (w > 15000 && h > 15000) continue;
                    if (e is Dimension && w > 5000 && h > 5000) continue;
                    result.Scene.Annotations.Add(new SceneBox
                    {
                        Min = new Vec2(box.MinX, box.MinY), Max = new Vec2(box.MaxX, box.MaxY),
                        Label = e.Category?.Name ?? e.GetType().Name
                    });
                }
                catch { }
            }
        }

        private static void AddRef(CollectedDimScene result, string key, RefKind kind, string model, string label,
            Vec2 a, Vec2 b, RefSource source)
        {
            if (Vec2.Distance(a, b) < 1) return;
            if (result.Refs.ContainsKey(key)) return;
            result.Scene.Refs.Add(new SceneRef { Key = key, Kind = kind, Model = model, Label = label, A = a, B = b });
            result.Refs[key] = source;
        }

        internal static List<RevitLinkInstance> VisibleLinks(Document doc, View view)
        {
            return new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Where(l => l.GetLinkDocument() != null).ToList();
        }

        internal static string LinkName(Document doc, RevitLinkInstance link)
        {
            return doc.GetElement(link.GetTypeId())?.Name ?? link.Name;
        }

        internal static (double Bottom, double Top) PlanZRange(ViewPlan plan)
        {
            double baseZ = plan.GenLevel?.ProjectElevation ?? 0;
            double bottom = baseZ - 1, top = baseZ + 4;
            try
            {
                var vr = plan.GetViewRange();
                top = Elevation(plan.Document, vr, PlanViewPlane.TopClipPlane) ?? top;
                bottom = Elevation(plan.Document, vr, PlanViewPlane.BottomClipPlane) ?? bottom;
            }
            catch { }
            return (Math.Min(bottom, top), Math.Max(bottom, top));
        }

        private static double? Elevation(Document doc, PlanViewRange range, PlanViewPlane plane)
        {
            var id = range.GetLevelId(plane);
            if (id == null || id == ElementId.InvalidElementId) return null;
            return (doc.GetElement(id) as Level)?.ProjectElevation + range.GetOffset(plane);
        }

        private static PlanBox? CropOnPlan(View view, DimPlaneMap map)
        {
            if (!view.CropBoxActive || view.CropBox == null) return null;
            var cb = view.CropBox;
            var pts = new[]
            {
                cb.Transform.OfPoint(new XYZ(cb.Min.X, cb.Min.Y, 0)),
                cb.Transform.OfPoint(new XYZ(cb.Max.X, cb.Min.Y, 0)),
                cb.Transform.OfPoint(new XYZ(cb.Min.X, cb.Max.Y, 0)),
                cb.Transform.OfPoint(new XYZ(cb.Max.X, cb.Max.Y, 0))
            }.Select(map.ToPlan).ToList();
            return new PlanBox(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
        }

        private static PlanBox? CurvesBox(DimScene scene)
        {
            var points = scene.Curves.Where(c => c.InScope)
                .SelectMany(c => new[] { c.A, c.B }).ToList();
            if (points.Count == 0) return null;
            return new PlanBox(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
        }

        /// <summary>Значение ElementId независимо от версии Revit (32 / 64 бита).</summary>
        internal static long IdValue(ElementId id)
        {
#if REVIT2024 || REVIT2025 || REVIT2026
            return id.Value;
#else
            return id.IntegerValue;
#endif
        }
    }
}

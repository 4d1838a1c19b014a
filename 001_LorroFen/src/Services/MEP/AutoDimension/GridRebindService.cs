/*
 * Rebinds straight dimensions in a view from grids of one model to the grids of a chosen model,
 * which is either the current document (empty key) or a visible link keyed by its name. Sources
 * lists which models have grids, and Rebind takes one of those keys. Rebind first sorts the
 * dimensions without a transaction, then in a single transaction builds a new reference array for
 * each dimension, creates the new dimension, and keeps it only if its values match the old one.
 * When they match, it copies the user text across and deletes the original. FreshReferences
 * re-reads the references that are not being replaced, and for that it may briefly duplicate the
 * view inside a sub-transaction that is rolled back. A failure on one dimension goes into the
 * report's Notes and Attention and does not stop the others.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Services.MEP.AutoDimension {

    /// <summary>
    /// Перепривязка размеров вида со старых осей на оси другой модели.
    /// Ключ источника — имя модели связи; пустой ключ — оси текущей модели.
    /// Размер пересоздаётся по новым ссылкам и заменяет прежний, только если значения совпали.
    /// </summary>
    public sealed class GridRebindService : IGridRebindService {

        public const string TransactionName = "Перепривязать размеры к осям";

        /// <summary>
        /// Maximum perpendicular distance in plan, in the document's internal length units, for
        /// SameLine to treat two grid lines as one line.
        /// </summary>
        private const double Tolerance = 0.0032808398950131233;
        

        /// <summary>
        /// The host entry, if any, comes first. Each visible link after it is keyed by its name,
        /// and a link with no grids is left out, so every returned entry has a positive grid count.
        /// </summary>
        public List<GridSourceInfo> Sources(
            Document doc, View view) {
            var result = new List<GridSourceInfo>();
            var localCount = new FilteredElementCollector(doc)
                .OfClass(typeof(Grid))
                .GetElementCount();
            if (localCount > 0) {
                result.Add(new GridSourceInfo {
                    Key = "",
                    Title = "Текущая модель",
                    Grids = localCount
                });
            }
            foreach (var link in DimSceneCollector.VisibleLinks(doc, view)) {
                var name = DimSceneCollector.LinkName(doc, link);
                // Names are compared case-insensitively, so several instances of the same link
                // give one entry whose count comes from the first instance only. GridsOf later
                // gathers grids from every instance with that name.
                if (result.Any(s =>
                    string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase))) {
                    continue;
                }
                var count = new FilteredElementCollector(link.GetLinkDocument())
                    .OfClass(typeof(Grid)).GetElementCount();
                if (count > 0) {
                    result.Add(new GridSourceInfo {
                        Key = name, Title = name, Grids = count
                    });
                }
            }
            return result;
        }
        

        /// <summary>
        /// A null dimensionIds means every dimension in the view. Otherwise only the given ids that
        /// resolve to a Dimension are considered.
        /// </summary>
        public GridRebindReport Rebind(
            Document doc, View view, string targetKey,
            ICollection<ElementId> dimensionIds) {
            var report = new GridRebindReport();
            // Target grids are already in host coordinates, so they can be compared directly with
            // the lines GridOfRef returns.
            var grids = GridsOf(doc, view, targetKey);
            if (grids.Count == 0) {
                report.Notes.Add("В выбранной модели нет осей.");
                return report;
            }
            // сначала только распознавание — без транзакции: судьба размера определяется
            // здесь целиком.
            var pending = new List<(Dimension Dim,
                List<Reference> Refs, Dictionary<int, GridLine> Replace)>();
            var scope = dimensionIds is null
                ? new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Dimension)).Cast<Dimension>()
                : dimensionIds.Select(doc.GetElement).OfType<Dimension>();
            // Only straight dimensions with at least two references can be rebuilt. Everything
            // else is skipped silently and never reaches the report.
            var dims = scope.Where(d => d.Curve is Line && d.References.Size >= 2).ToList();
            foreach (var dim in dims) {
                var refs = dim.References.Cast<Reference>().ToList();
                var replace = new Dictionary<int, GridLine>();
                bool touched = false;
                for (int i = 0; i < refs.Count; i++) {
                    // References that are not grids, or whose grid already belongs to the target
                    // model, stay as they are and do not mark the dimension as touched.
                    var of = GridOfRef(doc, refs[i], out var model, out var line);
                    if (of is null || string.Equals(model, targetKey,
                        StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // A dimension counts as touched as soon as one reference points to a grid of
                    // another model, even if no match is found for it below.
                    touched = true;
                    // The first collinear target grid wins. If the target model has two grids on
                    // the same line, the earlier one in GridsOf order is used.
                    var hit = grids.FirstOrDefault(t => SameLine(t, line!));
                    if (hit is not null) {
                        replace[i] = hit;
                    } else {
                        // для такой оси в выбранной модели пары нет — размер оставляем
                        // и говорим об этом
                        report.Notes.Add($"Размер {DimSceneCollector.IdValue(dim.Id)}: " +
                            $"для оси «{of!.Name}» ({ModelTitle(model)}) нет оси на той же линии.");
                    }
                }
                if (!touched) {
                    continue;
                }
                // Checked counts every touched dimension, including the ones that end up skipped.
                report.Checked++;
                // A dimension is skipped when nothing could be matched, when it is pinned, or when
                // it belongs to a group. The note is only added in the latter two cases, because
                // an unmatched grid was already reported above.
                if (replace.Count == 0 || dim.Pinned || dim.GroupId != ElementId.InvalidElementId) {
                    // к закреплённому и к групповому подступаться нельзя
                    if (replace.Count > 0) {
                        report.Notes.Add($"Размер {DimSceneCollector.IdValue(dim.Id)}: " +
                            $"{(dim.Pinned ? "закреплён" : "в группе")}, не изменён.");
                    }
                    report.Attention.Add(dim.Id);
                    continue;
                }
                pending.Add((dim, refs, replace));
            }
            // Returning here means no transaction is opened when there is nothing to change.
            if (pending.Count == 0) {
                return report;
            }
            using var tx = new Transaction(doc, TransactionName);
            // The failure preprocessor is attached before Start, so it covers every failure raised
            // by the dimension creation and deletion in this transaction.
            var failure = tx.GetFailureHandlingOptions();
            failure.SetFailuresPreprocessor(new SwallowWarnings());
            tx.SetFailureHandlingOptions(failure);
            tx.Start();
            // ссылки, которые не меняются, берём заново из геометрии элементов
            var fresh = FreshReferences(doc, view,
                pending.SelectMany(w => w.Refs.Where((_, i) => !w.Replace.ContainsKey(i))).ToList());
            foreach (var (dim, refs, replace) in pending) {
                try {
                    var refs2 = new ReferenceArray();
                    for (int i = 0; i < refs.Count; i++) {
                        Reference? fresh_ref = null;
                        if (!replace.TryGetValue(i, out var line)) {
                            // A kept grid reference is rebuilt against the live document. Other
                            // references are looked up by their stable string among the freshly
                            // harvested ones, and the original reference is the last fallback.
                            fresh_ref = Rebuilt(doc, refs[i])
                                ?? (fresh.TryGetValue(refs[i].ConvertToStableRepresentation(doc), out var by)
                                    ? by : refs[i]);
                        } else {
                            // The replacement reference is produced by the target grid's own
                            // factory, so a linked grid becomes a link reference parsed in this
                            // document.
                            fresh_ref = line.Ref(doc);
                        }
                        var replaced = fresh_ref;
                        // Throwing here sends the dimension to the catch below, which records it
                        // and leaves it unchanged. This happens before anything is created for it.
                        if (replaced is null) {
                            throw new InvalidOperationException("нет ссылки на ось");
                        }
                        refs2.Append(replaced);
                    }
                    // линия размера — по линии прежнего размера
                    var line0 = (Line)dim.Curve;
                    // The new line starts at the old line's origin and runs one unit along its
                    // unit direction, so the new dimension sits on the same line as the old one.
                    var curve = Line.CreateBound(line0.Origin, line0.Origin + line0.Direction);
                    var created = doc.Create.NewDimension(view, curve, refs2, dim.DimensionType);
                    // The document is regenerated so that the created dimension has computed
                    // values before SameValues reads them.
                    doc.Regenerate();
                    // проверка смысла: новые ссылки должны дать те же значения —
                    // иначе размер переезжает
                    if (!SameValues(dim, created)) {
                        doc.Delete(created.Id);
                        report.Notes.Add($"Размер {DimSceneCollector.IdValue(dim.Id)}: после " +
                            "замены оси значение изменилось, оставлен прежний.");
                        report.Attention.Add(dim.Id);
                        continue;
                    }
                    // User text is copied while the old dimension still exists, and only then is
                    // the old dimension deleted.
                    CopyText(dim, created);
                    doc.Delete(dim.Id);
                    report.Rebound++;
                } catch (Exception ex) {
                    report.Notes.Add($"Размер {DimSceneCollector.IdValue(dim.Id)}: {ex.Message}");
                    report.Attention.Add(dim.Id);
                }
            }
            // One commit applies every successful rebind together. Dimensions that failed simply
            // have no change in it.
            tx.Commit();
            return report;
        }
        private static string ModelTitle(string key) => key.Length == 0 ? "текущая модель" : key;


        /// <summary>
        /// Ссылка, пересобранная из живого документа (исходная указывает на экземпляр ссылки).
        /// </summary>
        private static Reference? Rebuilt(Document doc, Reference r) {
            // A host grid gets a new reference built from the element itself. A grid inside a link
            // gets a link reference parsed from its stable form. Any other element returns null,
            // so the caller falls back to the harvested references.
            if (doc.GetElement(r.ElementId) is Grid grid) {
                return new Reference(grid);
            }
            if (doc.GetElement(r.ElementId) is RevitLinkInstance link &&
                r.LinkedElementId != ElementId.InvalidElementId) {
                var inner = link.GetLinkDocument()?.GetElement(r.LinkedElementId);
                if (inner is Grid) {
                    return Reference.ParseFromStableRepresentation(
                        doc, $"{link.UniqueId}:0:RVTLINK:" +
                             $"{DimSceneCollector.IdValue(r.LinkedElementId)}:0:SURFACE");
                }
            }
            return null;
        }


        /// <summary>
        /// An empty key returns the host's straight grids. Any other key collects straight grids
        /// from every visible link instance whose name matches, so a link placed twice contributes
        /// each grid twice, each with its own transform.
        /// </summary>
        private static List<GridLine> GridsOf(Document doc, View view, string key) {
            var result = new List<GridLine>();
            if (key == "") {
                foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()) {
                    if (g.Curve is Line l) {
                        var grid = g;
                        result.Add(new GridLine {
                            Model = key, Name = g.Name,
                            Origin = l.Origin, Dir = l.Direction,
                            Ref = _ => new Reference(grid)
                        });
                    }
                }
                return result;
            }
            foreach (var link in DimSceneCollector.VisibleLinks(doc, view)) {
                if (!string.Equals(DimSceneCollector.LinkName(doc, link), key,
                    StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // The total transform maps link coordinates into the host, which puts these lines
                // in the same frame that GridOfRef uses.
                var t = link.GetTotalTransform();
                foreach (var g in new FilteredElementCollector(
                    link.GetLinkDocument()).OfClass(typeof(Grid)).Cast<Grid>()) {
                    if (!(g.Curve is Line l)) {
                        continue;
                    }
                    // The stable string is built once per grid and captured, and the lambda parses
                    // it against whatever document is passed in when the reference is needed.
                    var stable = $"{link.UniqueId}:0:RVTLINK:" +
                        $"{DimSceneCollector.IdValue(g.Id)}:0:SURFACE";
                    result.Add(new GridLine {
                        Model = key, Name = g.Name,
                        Origin = t.OfPoint(l.Origin), Dir = t.OfVector(l.Direction),
                        Ref = d => Reference.ParseFromStableRepresentation(d, stable)
                    });
                }
            }
            return result;
        }


        /// <summary>
        /// Ось, на которую ссылается размер: либо своя, либо в связи.
        /// Модель — имя связи (ключ источника), не путь файла.
        /// </summary>
        private static Grid? GridOfRef(
            Document doc, Reference r, out string model, out GridLine? line) {
            // The out values are set up front, so callers get an empty model and a null line
            // whenever the method returns null.
            model = string.Empty;
            line = null;
            var el = doc.GetElement(r.ElementId);
            if (el is Grid g && g.Curve is Line l0) {
                model = "";
                line = new GridLine { Origin = l0.Origin, Dir = l0.Direction, Name = g.Name };
                return g;
            }
            // A linked grid is only recognised when the reference carries a linked element id. Its
            // line is transformed into host coordinates, and the link's name becomes the model
            // key.
            if (el is RevitLinkInstance link &&
                r.LinkedElementId != ElementId.InvalidElementId) {
                var inner = link.GetLinkDocument()?.GetElement(r.LinkedElementId);
                if (inner is Grid ig && ig.Curve is Line l) {
                    var t = link.GetTotalTransform();
                    model = DimSceneCollector.LinkName(doc, link);
                    line = new GridLine {
                        Origin = t.OfPoint(l.Origin), Dir = t.OfVector(l.Direction), Name = ig.Name
                    };
                    return ig;
                }
            }
            // Grids with curved lines fall through to here as well, so they are never rebound.
            return null;
        }


        /// <summary>Ось новой модели, той же линии (направление и расстояние).</summary>
        private static bool SameLine(GridLine a, GridLine b) {
            // The lines are compared in plan only. A direction with no horizontal part has zero
            // length here and makes the method return false.
            var d = new XYZ(a.Dir.X, a.Dir.Y, 0);
            var e = new XYZ(b.Dir.X, b.Dir.Y, 0);
            if (d.GetLength() < 1e-9 || e.GetLength() < 1e-9) {
                return false;
            }
            d = d.Normalize();
            e = e.Normalize();
            // Opposite directions also match because the absolute dot product is used.
            if (Math.Abs(Math.Abs(d.DotProduct(e)) - 1) > 1e-6) {
                return false;
            }
            var w = new XYZ(b.Origin.X - a.Origin.X, b.Origin.Y - a.Origin.Y, 0);
            // This is the 2D cross product of the unit direction with the origin offset, which
            // gives the perpendicular distance. Example: a runs along X from (0,0), and b runs
            // along −X from (5, 0.001). Then the dot product is −1 and the cross product is
            // 1·0.001 − 0·5 = 0.001, which is within Tolerance, so the lines match.
            return Math.Abs(d.X * w.Y - d.Y * w.X) <= Tolerance;
        }


        /// <summary>
        /// Заново полученные ссылки на грани и рёбра элементов: сначала из геометрии вида
        /// как есть, затем, если чего-то не хватило, из временной копии вида без шаблона
        /// и с грубой детализацией. Копия откатывается.
        /// </summary>
        private static Dictionary<string, Reference> FreshReferences(
            Document doc, View view, List<Reference> refs) {
            // The wanted references are keyed by stable string. Missing elements, link instances
            // and grids are left out, since grids are rebuilt separately by Rebuilt.
            var wanted = new Dictionary<string, ElementId>();
            foreach (var r in refs) {
                var el = doc.GetElement(r.ElementId);
                if (el is null || el is RevitLinkInstance || el is Grid) {
                    continue;
                }
                wanted[r.ConvertToStableRepresentation(doc)] = r.ElementId;
            }
            var result = new Dictionary<string, Reference>();
            if (wanted.Count == 0) {
                return result;
            }
            // одна геометрия на элемент, а не на ссылку: у стены десятки граней
            void Harvest(View v) {
                // IncludeNonVisibleObjects — внутренние грани стен: размер ставят именно на них.
                var opts = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = v };
                // Geometry is read once per distinct element, and only the first reference found
                // for each wanted key is kept.
                foreach (var id in wanted.Values.Distinct()) {
                    var geometry = doc.GetElement(id)?.get_Geometry(opts);
                    if (geometry is null) {
                        continue;
                    }
                    foreach (var r in AllReferences(geometry)) {
                        var key = r.ConvertToStableRepresentation(doc);
                        if (wanted.ContainsKey(key) && !result.ContainsKey(key)) {
                            result[key] = r;
                        }
                    }
                }
            }
            Harvest(view);
            // A second pass is only attempted when some keys are still missing and the view can be
            // duplicated.
            if (wanted.Keys.All(result.ContainsKey) || !view.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)) {
                return result;
            }
            using var sub = new SubTransaction(doc);
            sub.Start();
            try {
                // The duplicate has no template and uses coarse detail, and it is regenerated so
                // that its geometry reflects those settings before the second harvest.
                var copy = (View)doc.GetElement(view.Duplicate(ViewDuplicateOption.Duplicate));
                copy.ViewTemplateId = ElementId.InvalidElementId;
                copy.DetailLevel = ViewDetailLevel.Coarse;
                doc.Regenerate();
                Harvest(copy);
                // вернуть как было: копию отбрасывают
            } catch {
                // не вышло — дальше ссылка просто останется как была
            } finally {
                // The rollback runs on every path, so the duplicate view never remains in the
                // document.
                sub.RollBack();
            }
            return result;
        }


        /// <summary>
        /// Only curve, solid face and solid edge references are yielded. Instance geometry is
        /// walked recursively through its transformed copy, and any other geometry object is
        /// ignored.
        /// </summary>
        private static IEnumerable<Reference> AllReferences(GeometryElement geometry) {
            foreach (var obj in geometry) {
                if (obj is Curve c && c.Reference is not null) {
                    yield return c.Reference;
                    continue;
                }
                if (obj is Solid solid) {
                    foreach (Face f in solid.Faces) {
                        if (f.Reference is not null) {
                            yield return f.Reference;
                        }
                    }
                    foreach (Edge e in solid.Edges) {
                        if (e.Reference is not null) {
                            yield return e.Reference;
                        }
                    }
                    continue;
                }
                if (obj is GeometryInstance gi) {
                    foreach (var r in AllReferences(gi.GetInstanceGeometry())) {
                        yield return r;
                    }
                }
            }
        }


        private static bool SameValues(Dimension a, Dimension b) {
            var va = Values(a);
            var vb = Values(b);
            // The values must match in count and pairwise within the fixed tolerance. A missing
            // value counts as 0, and for example a three-segment dimension never matches a
            // two-segment one.
            return va.Count == vb.Count &&
                   va.Zip(vb, (x, y) => Math.Abs(x - y) < 0.0016404199475065617).All(ok => ok);
        }
        

        /// <summary>
        /// A single-segment dimension reports zero segments, so its overall Value is used as a
        /// one-item list.
        /// </summary>
        private static List<double> Values(Dimension d) =>
            d.NumberOfSegments <= 0
                ? new List<double> { d.Value ?? 0.0 }
                : d.Segments.Cast<DimensionSegment>().Select(s => s.Value ?? 0.0).ToList();
        

        /// <summary>
        /// Текст пользователя (префикс, суффикс, текст над и под, замена значения,
        /// положение подписи, комментарий) переносится на новый размер.
        /// </summary>
        private static void CopyText(Dimension from, Dimension to) {
            // Text is copied segment by segment only when both dimensions have the same number of
            // segments. If the segment counts differ, only the comment is carried over.
            if (from.NumberOfSegments > 0 && from.NumberOfSegments == to.NumberOfSegments) {
                for (int i = 0; i < from.NumberOfSegments; i++) {
                    CopySegment(from.Segments[i], to.Segments[i]);
                }
            } else if (from.NumberOfSegments == 0 && to.NumberOfSegments == 0) {
                Try(() => to.Prefix = from.Prefix);
                Try(() => to.Suffix = from.Suffix);
                Try(() => to.Above = from.Above);
                Try(() => to.Below = from.Below);
                Try(() => to.ValueOverride = from.ValueOverride);
                if (from.IsTextPositionAdjustable()) {
                    Try(() => to.TextPosition = from.TextPosition);
                }
            }
            // The instance comment is copied in every case, whatever happened with the segments.
            var comment = from.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if (!string.IsNullOrEmpty(comment)) {
                Try(() => to.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment));
            }
        }
        

        private static void CopySegment(DimensionSegment from, DimensionSegment to) {
            Try(() => to.Prefix = from.Prefix);
            Try(() => to.Suffix = from.Suffix);
            Try(() => to.Above = from.Above);
            Try(() => to.Below = from.Below);
            Try(() => to.ValueOverride = from.ValueOverride);
            if (from.IsTextPositionAdjustable()) {
                Try(() => to.TextPosition = from.TextPosition);
            }
        }


        /// <summary>
        /// Each property is wrapped separately, so one assignment that throws does not stop the
        /// others from being copied.
        /// </summary>
        private static void Try(Action a) {
            try {
                a();
            } catch {
                // пользовательский текст нужен не настолько, чтобы ронять перепривязку
            }
        }


        /// <summary>Ось источника: в координаты общие для всех моделей.</summary>
        private sealed class GridLine {
            /// <summary>
            /// Model and Ref are only filled in by GridsOf. Lines built by GridOfRef keep the
            /// defaults, and their Ref returns null.
            /// </summary>
            public string Model = string.Empty;
            public string Name = string.Empty;
            public XYZ Origin = XYZ.Zero;
            public XYZ Dir = XYZ.BasisX;
            /// <summary>
            /// Ref takes the document so that a linked grid's reference is parsed in the document
            /// where the dimension is created.
            /// </summary>
            public Func<Document, Reference?> Ref = _ => null;
        }
    }
}

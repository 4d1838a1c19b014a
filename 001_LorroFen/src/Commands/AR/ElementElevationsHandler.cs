/*
 * Lets the user pick walls or columns in the host model or through a Revit link, and stores each
 * as an ElementRefItem holding an element id, a link instance id (or -1 for the host) and an
 * exterior flag. AllColumns gathers columns of the active view without prompting. DescribeWalls
 * and DescribeColumns turn stored refs back into elements through Resolve, run
 * ElementElevationCollector on them and build ElementInfo rows with a subtitle, a preview and the
 * number of views already tagged in the document. Mark places markers at the picked elements, also
 * through Resolve.
 */
using Autodesk.Revit.UI;
using LorroFen.Core.Extensions;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;
using LorroFen.Services.RoomElevations;
using LorroFen.Views.Common;
using Nice3point.Revit.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitDb = Autodesk.Revit.DB;
using RevitSel = Autodesk.Revit.UI.Selection;

namespace LorroFen.Commands.AR;

/// <summary>Выбор стен и колонн для развёрток и подсчёт уже созданных видов (по тегам).
/// Стены и колонны — отдельные сценарии: свои выборки, свои теги, свой отчёт.</summary>
public static class ElementElevationsHandler
{
    private const string Title = "Развёртки";
    /// <summary>Сколько над уровнем вида брать горизонталь для отбора колонн связей.</summary>
    private const double AbovePlanFt = 1.0;

    /// <summary>Выбрать стены или колонны — в модели или в связи.</summary>
    public static List<ElementRefItem> Pick(UIDocument uidoc, bool walls, bool fromLink, bool defaultExterior)
    {
        var doc = uidoc.Document;
        string noun = walls ? "стены" : "колонны";
        // The same predicate feeds both selection filters, so host and linked picks accept the
        // same kinds of element.
        Func<RevitDb.Element, bool> accept = walls
            ? e => e is RevitDb.Wall
            : IsColumn;

        if (!fromLink)
        {
            // For a host pick the reference's ElementId is the element itself, and -1 in the link
            // slot marks it as not linked.
            List<ElementRefItem> local = [.. uidoc.Selection
                .PickObjects(RevitSel.ObjectType.Element, new Filter(accept),
                    "Выберите " + noun + " щелчком или рамкой и нажмите «Готово»")
                .Select(r => new ElementRefItem(r.ElementId.ToInt(), -1, defaultExterior))];
            return local;
        }

        // For a linked pick the reference's ElementId is the link instance and LinkedElementId is
        // the element inside the link document, hence the swapped order in the constructor.
        List<ElementRefItem> linked = [.. uidoc.Selection
            .PickObjects(RevitSel.ObjectType.LinkedElement, new LinkedFilter(doc, accept),
                "Выберите " + noun + " в связи и нажмите «Готово»")
            .Select(r => new ElementRefItem(r.LinkedElementId.ToInt(), r.ElementId.ToInt(), defaultExterior))];
        return linked;
    }

    /// <summary>Все колонны активного вида — без запросов пользователю.
    /// С <paramref name="includeLinks"/> к ним добавляются колонны видимых связей,
    /// пересекающие отметку вида.</summary>
    public static List<ElementRefItem> AllColumns(RevitDb.Document doc, bool includeLinks)
    {
        RevitDb.View view = doc.ActiveView;
        // Уровень вида — по нему отбираются колонны связей.
        double? vl = (view as RevitDb.ViewPlan)?.GenLevel?.Elevation;

        // A collector scoped to the view returns only elements visible there; host columns get no
        // height check.
        var list = new RevitDb.FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(RevitDb.FamilyInstance))
            .Where(IsColumn)
            .Select(e => new ElementRefItem(e.Id.ToInt(), -1, true))
            .ToList();

        if (!includeLinks) return list;
        foreach (RevitDb.RevitLinkInstance li in new RevitDb.FilteredElementCollector(doc, view.Id)
                     .OfClass(typeof(RevitDb.RevitLinkInstance))
                     .Cast<RevitDb.RevitLinkInstance>())
        {
            RevitDb.Document ld = li.GetLinkDocument();
            if (ld is null) continue;
            // The total transform maps link coordinates into host coordinates, so the bounding-box
            // Z values below are compared with the host level elevation.
            RevitDb.Transform xf = li.GetTotalTransform();
            foreach (RevitDb.Element e in new RevitDb.FilteredElementCollector(ld)
                         .OfClass(typeof(RevitDb.FamilyInstance)).Where(IsColumn))
            {
                // Колонна должна пересекать горизонталь над уровнем вида — в координатах проекта.
                if (vl.HasValue)
                {
                    // A null bounding box skips the test and keeps the column.
                    RevitDb.BoundingBoxXYZ? bb = e.get_BoundingBox(null);
                    // A column is dropped if its bottom is above the plane or its top is below it.
                    // With the plane at 1.0, a column from 0.0 to 3.0 is kept and one from 4.0 to
                    // 7.0 is dropped.
                    if (bb is not null && (xf.OfPoint(bb.Min).Z > vl.Value + AbovePlanFt
                        || xf.OfPoint(bb.Max).Z < vl.Value + AbovePlanFt)) continue;
                }
                list.Add(new ElementRefItem(e.Id.ToInt(), li.Id.ToInt(), true));
            }
        }
        return list;
    }

    /// <summary>Архитектурная или несущая колонна.</summary>
    public static bool IsColumn(RevitDb.Element e)
    {
        // Only family instances count; both column categories are matched by their integer
        // category id.
        if (e is not RevitDb.FamilyInstance) return false;
        RevitDb.Category? c = e.Category;
        return c is not null
            && (c.Id.ToInt() == (int)RevitDb.BuiltInCategory.OST_StructuralColumns
                || c.Id.ToInt() == (int)RevitDb.BuiltInCategory.OST_Columns);
    }

    /// <summary>Описание уже выбранных стен: лента, превью, число созданных видов.</summary>
    public static List<ElementInfo> DescribeWalls(
        RevitDb.Document doc, IReadOnlyList<ElementRefItem> walls,
        BoundaryOptions options)
    {
        // Only refs that resolve to a Wall are kept, so the result can be shorter than the input
        // and refs from an unloaded link drop out.
        var picks = new List<(ElementRefItem Item, WallPick Pick)>();
        foreach (ElementRefItem item in walls)
        {
            (RevitDb.Element? e, RevitDb.RevitLinkInstance? link) = Resolve(doc, item);
            if (e is RevitDb.Wall wall)
                picks.Add((item, new WallPick
                {
                    Wall = wall, Link = link, Exterior = item.Exterior
                }));
        }

        // The collector's report is a fresh object that is not read afterwards.
        var collector = new ElementElevationCollector(options, new ElevationReport());
        List<RoomElevationData> chains = collector.CollectWalls([.. picks.Select(p => p.Pick)]);
        Dictionary<string, List<RevitDb.Element>> tags = RoomElevationTags.All(doc);
        // The counts are built parallel to chains, so existing[i] belongs to chains[i].
        List<int> existing = [.. chains.Select(chain =>
        {
            // Each face is matched back to its pick by id and by document, since a host wall and a
            // linked wall can share the same id.
            IEnumerable<(RevitDb.Element Wall, RevitDb.RevitLinkInstance? Link)> chainWalls = chain.Faces
                .Select(f => picks.First(p => p.Pick.Wall.Id == f.BoundingElementId
                    && p.Pick.Wall.Document.Equals(f.BoundingDoc)))
                .Select(p => ((RevitDb.Element)p.Pick.Wall, p.Pick.Link));
            // The chain's exterior flag is taken from the pick whose wall is the chain's source,
            // and it becomes part of the tag key.
            bool exterior = picks.First(p => p.Pick.Wall == chain.Source).Pick.Exterior;
            return tags.TryGetValue(RoomElevationTags.WallChainKey(chainWalls, exterior), out List<RevitDb.Element>? has)
                ? RoomElevationTags.ViewCount(has) : 0;
        })];

        var list = new List<ElementInfo>(picks.Count);
        foreach ((ElementRefItem item, WallPick pick) in picks)
        {
            // The index is -1 when no chain contains this wall; the row then gets the
            // straight-walls-only note, no preview and zero views.
            int chain = chains.FindIndex(c => c.Faces.Any(f => f.BoundingElementId == pick.Wall.Id
                && pick.Wall.Document.Equals(f.BoundingDoc)));
            RoomElevationData? own = chain >= 0 ? chains[chain] : null;
            // The level is read from the wall's own document, because a linked wall's LevelId
            // refers to the link.
            RevitDb.Level? level = pick.Wall.Document.GetElement(pick.Wall.LevelId) as RevitDb.Level;
            string sub = level?.Name ?? "";
            if (pick.Link is not null) sub += " · связь: " + LinkName(pick.Link);
            sub += own is null
                ? " · только прямые стены"
                : own.Faces.Count > 1 ? $" · лента {chain + 1}: стен {own.Faces.Count}" : " · отдельно";
            list.Add(new ElementInfo
            {
                Ref = item,
                Title = ElementElevationCollector.WallTitle(pick.Wall),
                Sub = sub,
                Preview = own is null ? null : Preview(own, options, PreviewKind.Walls),
                ExistingViews = chain >= 0 ? existing[chain] : 0
            });
        }
        return list;
    }

    /// <summary>Уже выбранные колонны.</summary>
    public static List<ElementInfo> DescribeColumns(RevitDb.Document doc,
        IReadOnlyList<ElementRefItem> columns, BoundaryOptions options)
    {
        // Tags are read once and shared by every column in the loop.
        Dictionary<string, List<RevitDb.Element>>? tags = RoomElevationTags.All(doc);
        var collector = new ElementElevationCollector(options, new ElevationReport());

        var list = new List<ElementInfo>(columns.Count);
        foreach (ElementRefItem item in columns)
        {
            (RevitDb.Element? e, RevitDb.RevitLinkInstance? link) = Resolve(doc, item);
            if (e is not RevitDb.FamilyInstance fi) continue;

            // When the collector returns null, the subtitle has no face counts and the preview
            // stays empty.
            RoomElevationData? data = collector.CollectColumn(fi, link);
            RevitDb.Level? level = fi.Document.GetElement(fi.LevelId) as RevitDb.Level;
            string sub = level?.Name ?? "";
            if (link is not null) sub += " · связь: " + LinkName(link);
            if (data is not null)
            {
                // Faces skipped because they touch a wall are counted apart from the faces that
                // can get a view.
                int nSkip = data.Faces.Count(f => f.Skip == SkipReason.AdjacentWall);
                sub += $" · видов: {data.CreatableFaceCount}" + (nSkip > 0 ? $" · у стены: {nSkip}" : "");
            }

            // The tag key is built from the instance and its link, so a row shows zero when no tag
            // matches.
            int views = tags.TryGetValue(RoomElevationTags.ColumnKey(fi, link), out List<RevitDb.Element>? has)
                ? RoomElevationTags.ViewCount(has) : 0;

            list.Add(new ElementInfo
            {
                Ref = item,
                Title = ElementElevationCollector.ColumnTitle(fi),
                Sub = sub,
                Preview = data is null ? null : Preview(data, options, PreviewKind.Column),
                ExistingViews = views
            });
        }
        return list;
    }

    /// <summary>
    /// Faces are flattened to XY with their skip reason kept; the outline is drawn closed for a
    /// column or a chain that is not open.
    /// </summary>
    private static RoomContourPreview Preview(RoomElevationData data, BoundaryOptions options, PreviewKind kind) => new(
        [.. data.Faces.Select(f => new Segment2(new Vec2(f.P0.X, f.P0.Y), new Vec2(f.P1.X, f.P1.Y))
        {
            Skip = f.Skip })],
        [], StartCornerSource.TopLeft, options.ViewRight, options.ViewUp, null,
        kind, kind == PreviewKind.Column || !data.OpenChain);

    /// <summary>Подсветить выбранные элементы маркерами на активном виде.</summary>
    public static void Mark(UIDocument uidoc, IEnumerable<ElementRefItem> items)
    {
        RevitDb.Document doc = uidoc.Document;
        var pts = new List<RevitDb.XYZ>();
        foreach (ElementRefItem it in items)
        {
            (RevitDb.Element? e, RevitDb.RevitLinkInstance? link) = Resolve(doc, it);
            // Identity for host elements, so both paths yield host coordinates.
            RevitDb.Transform xf = link?.GetTotalTransform() ?? RevitDb.Transform.Identity;
            switch (e?.Location)
            {
                case RevitDb.LocationCurve lc:
                    // Normalized parameter 0.5 is the curve's midpoint; elements with neither a
                    // curve nor a point location add no marker.
                    pts.Add(xf.OfPoint(lc.Curve.Evaluate(0.5, true)));
                    break;
                case RevitDb.LocationPoint lp:
                    pts.Add(xf.OfPoint(lp.Point));
                    break;
            }
        }
        RoomPickMarks.Show(doc, uidoc.ActiveView, pts);
    }

    public static (RevitDb.Element? Element, RevitDb.RevitLinkInstance? Link) Resolve(
        RevitDb.Document doc, ElementRefItem item)
    {
        // FromLink chooses the path. An unloaded link gives a null link document, which yields a
        // null element but keeps the link.
        if (!item.FromLink)
            return (doc.GetElement(item.ElementId.ToElementId()), null);
        var link = doc.GetElement(item.LinkInstanceId.ToElementId()) as RevitDb.RevitLinkInstance;
        return (link?.GetLinkDocument()?.GetElement(item.ElementId.ToElementId()), link);
    }

    private static string LinkName(RevitDb.RevitLinkInstance link)
    {
        string n = link.Name ?? "";
        // Everything before the first colon is kept and ".rvt" is removed, so "Arch.rvt : 2"
        // becomes "Arch". A colon at index 0 keeps the whole name.
        int i = n.IndexOf(':');
        return (i > 0 ? n[..i] : n).Trim().Replace(".rvt", "");
    }

    /// <summary>Сообщение: выбор доступен только на плане.</summary>
    public static void InfoNotPlan(string what) => MessageDialog.Info(Title,
        "Откройте план", what + " выбираются на плане.", "");

    /// <summary>Фильтр щелчка или рамки: только те категории, что нужны сценарию.</summary>
    private sealed class Filter(Func<RevitDb.Element, bool> fits) : RevitSel.ISelectionFilter
    {
        public bool AllowElement(RevitDb.Element element) => fits(element);
        /// <summary>
        /// Rejecting references limits picks to whole elements and leaves out faces and edges.
        /// </summary>
        public bool AllowReference(RevitDb.Reference reference, RevitDb.XYZ position) => false;
    }

    /// <summary>Фильтр элементов связанной модели.</summary>
    private sealed class LinkedFilter(RevitDb.Document doc, Func<RevitDb.Element, bool> fits)
        : RevitSel.ISelectionFilter
    {
        /// <summary>
        /// The link instance is accepted so the cursor can reach into the link; the real check runs
        /// in AllowReference on the linked element.
        /// </summary>
        public bool AllowElement(RevitDb.Element element) => element is RevitDb.RevitLinkInstance;
        public bool AllowReference(RevitDb.Reference reference, RevitDb.XYZ position)
        {
            // The reference's ElementId must be a link instance whose loaded document holds the
            // linked element, and that element must pass the shared predicate.
            if (doc.GetElement(reference.ElementId) is not RevitDb.RevitLinkInstance link) return false;
            return link.GetLinkDocument()?.GetElement(reference.LinkedElementId) is { } linked
                && fits(linked);
        }
    }
}

/*
 * Queues requests from the window as actions and runs them later inside the Revit API context,
 * when Execute works through the queue in first-in, first-out order. Each Request method wraps one
 * step (picking, describing, marking, saving a start point or generating) in a lambda. The lambda
 * sends its result back through one of the Action properties. Rooms travel as RoomRefItem ids and
 * are turned into a Room plus an optional link instance by Resolve each time they are used.
 * Describing writes the active plan's right and up directions into the caller's BoundaryOptions,
 * so those options change as a side effect.
 */
using System;
using System.Collections.Generic;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.Extensions;
using System.Linq;
using LorroFen.Services.RoomElevations;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;
using Autodesk.Revit.UI.Selection;
using LorroFen.Views.Common;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Extensions;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace LorroFen.Commands.AR;

/// <summary>
/// External Event для «РАЗВЕРТКИ ПОМЕЩЕНИЙ»: действия окна ставятся в очередь и выполняются в контексте API.
/// </summary>
public sealed class RoomElevationsEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Title of every dialog this handler shows, including the error dialog raised from Execute.
    /// </summary>
    const string Title = "Развёртки помещений";
    // допуск по уровню при «Все помещения», футы
    const double LevelToleranceFt = 1.5;

    /// <summary>Помещения, помеченные на плане.</summary>
    public Action<List<RoomInfo>> RoomsSelected { get; set; }

    /// <summary>Помещения, добавленные щелчками — к уже выбранным в окне.</summary>
    public Action<List<RoomInfo>> RoomsAdded { get; set; }

    /// <summary>Начало развёртки выбрано/сохранено/сброшено: помещение и точка (null — сброс).</summary>
    public Action<RoomRefItem, Vec2?> StartChanged { get; set; }

    /// <summary>Готова модель предпросмотра (без NET-части отчёта).</summary>
    public Action<ElevationReport> Generated { get; set; }

    /// <summary>
    /// Pending actions, run and removed in the order they were added each time Execute runs.
    /// </summary>
    readonly Queue<Action<UIApplication>> _actions = new();

    /// <summary>
    /// Only adds the action to the queue; nothing runs until Execute is called with a
    /// UIApplication.
    /// </summary>
    public void Enqueue(Action<UIApplication> action) => _actions.Enqueue(action);

    // ---- помещения (интерактив → снимок для NET) ----

    public void RequestPickRooms(IReadOnlyList<RoomRefItem> existing, BoundaryOptions options)
    {
        Enqueue(app =>
        {
            var doc = app.ActiveUIDocument;
            var filter = new RoomSelectionFilter();
            // If the user cancels, PickObjects throws Revit's OperationCanceledException, which
            // Execute swallows, so neither the callback nor the marks run.
            var picked = doc.Selection.PickObjects(
                    ObjectType.Element, filter, "Выберите помещения щелчком или рамкой и нажмите «Готово»")
                .Select(r => new RoomRefItem(r.ElementId.ToInt())).ToList();
            // Only the newly picked rooms are described and sent; the window adds them to its own
            // list.
            if (picked.Count > 0) RoomsAdded?.Invoke(Describe(doc.Document, picked, options));
            // Marks show the whole merged set, so rooms that were already chosen stay marked after
            // a new pick.
            MarkRooms(doc, Merge(existing, picked));
        });
    }

    public void RequestPickLinkRooms(IReadOnlyList<RoomRefItem> existing, BoundaryOptions options)
    {
        Enqueue(app =>
        {
            var doc = app.ActiveUIDocument;
            // PickLinkRooms handles Esc itself and returns what was picked so far, so the lines
            // below still run after Esc.
            var picked = PickLinkRooms(doc, existing);
            if (picked.Count > 0) RoomsAdded?.Invoke(Describe(doc.Document, picked, options));
            MarkRooms(doc, Merge(existing, picked));
        });
    }

    // ---- развёртки стен и колонн ----

    public Action<List<ElementInfo>> WallsDescribed { get; set; }
    public Action<List<ElementInfo>> ColumnsDescribed { get; set; }

    public void RequestPickElements(
        bool walls, bool fromLink, IReadOnlyList<ElementRefItem> existing, bool defaultExterior,
        BoundaryOptions options)
    {
        Enqueue(app =>
        {
            var doc = app.ActiveUIDocument;
            // Picking needs a plan view, so any other view only gets an info dialog.
            if (doc.ActiveView is not ViewPlan) { ElementElevationsHandler.InfoNotPlan(walls ? "Стены" : "Колонны"); return; }
            // The list starts from the existing items; a picked item is appended only if no item
            // already in the list is Same as it, so earlier items keep their order.
            var all = existing.ToList();
            foreach (var item in ElementElevationsHandler.Pick(doc, walls, fromLink, defaultExterior)
                         .Where(item => !all.Any(x => x.Same(item)))) all.Add(item);
            // The full list, old items plus new ones, is described and marked, not just the new
            // picks.
            DescribeElements(doc, walls, all, options);
        });
    }

    public void RequestDescribeElements(bool walls, IReadOnlyList<ElementRefItem> list, BoundaryOptions options)
        => Enqueue(app => DescribeElements(app.ActiveUIDocument, walls, list.ToList(), options));

    /// <summary>
    /// false selects the column branch of DescribeElements.
    /// </summary>
    public void RequestAllColumns(bool includeLinks, BoundaryOptions options)
        => Enqueue(app => DescribeElements(
            app.ActiveUIDocument, false, ElementElevationsHandler.AllColumns(app.ActiveUIDocument.Document, includeLinks), options));

    public void RequestElementMarks(IReadOnlyList<ElementRefItem> list)
        => Enqueue(app => ElementElevationsHandler.Mark(app.ActiveUIDocument, list));

    public void RequestGenerateElements(
        bool walls, IReadOnlyList<ElementRefItem> items, RoomElevationsSettings settings,
        Action<Document> beforeRun)
    {
        Enqueue(app =>
        {
            var uidoc = app.ActiveUIDocument;
            // beforeRun gets the document before generation starts.
            beforeRun?.Invoke(uidoc.Document);
            // The runner is fetched from the service container each time a generation runs.
            var runner = Host.GetService<IRoomElevationsRunner>();
            Generated?.Invoke(walls
                ? runner.RunWalls(uidoc, items, settings)
                : runner.RunColumns(uidoc, items, settings));
        });
    }

    /// <summary>Описание и метки одного списка (стен или колонн).</summary>
    void DescribeElements(UIDocument uidoc, bool walls, List<ElementRefItem> list, BoundaryOptions options)
    {
        var doc = uidoc.Document;
        // Outside a plan view the options keep whatever view directions they already had.
        if (doc.ActiveView is ViewPlan plan)
        {
            options.ViewRight = new Vec2(plan.RightDirection.X, plan.RightDirection.Y);
            options.ViewUp = new Vec2(plan.UpDirection.X, plan.UpDirection.Y);
        }
        if (walls) WallsDescribed?.Invoke(ElementElevationsHandler.DescribeWalls(doc, list, options));
        else ColumnsDescribed?.Invoke(ElementElevationsHandler.DescribeColumns(doc, list, options));
        // Marks are redrawn for the list that was just described.
        ElementElevationsHandler.Mark(uidoc, list);
    }

    // ---- метки выбранных помещений ----

    public void RequestMarks(IReadOnlyList<RoomRefItem> rooms) => Enqueue(app => MarkRooms(app.ActiveUIDocument, rooms));

    /// <summary>
    /// Clearing needs no document, but Execute still skips it when no document is active.
    /// </summary>
    public void RequestClearMarks() => Enqueue(_ => RoomPickMarks.ClearAll());

    /// <summary>Временные метки помещений: текст расставляет метод (без дополнительного Raise).</summary>
    static void MarkRooms(UIDocument uidoc, IEnumerable<RoomRefItem> rooms)
    {
        var doc = uidoc.Document;
        var resolved = new List<(Room Room, RevitLinkInstance Link)>();
        foreach (var item in rooms)
        {
            // Rooms that no longer resolve, for example from an unloaded link, are skipped and get
            // no mark.
            var (room, link) = Resolve(doc, item);
            if (room != null) resolved.Add((room, link));
        }
        RoomPickMarks.Show(doc, uidoc.ActiveView, resolved);
    }

    /// <summary>Выбранные + добавленные щелчками: общий набор после каждого процесса.</summary>
    static List<RoomRefItem> Merge(IEnumerable<RoomRefItem> a, IEnumerable<RoomRefItem> b)
    {
        var list = new List<RoomRefItem>();
        foreach (var item in a.Concat(b))
        {
            // Two items are duplicates when both the room id and the link instance id match, so
            // room 12 in link 3 and room 12 in link 4 both stay. The first copy wins and order is
            // kept: a = [10, 12@3], b = [12@3, 12@4] gives [10, 12@3, 12@4].
            if (list.Any(r => r.RoomId == item.RoomId && r.LinkInstanceId == item.LinkInstanceId)) continue;
            list.Add(item);
        }
        return list;
    }

    // ---- помещения ----

    public void RequestSelectAll(bool includeLinks, BoundaryOptions options)
        => Enqueue(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            // Replaces the window's selection with every room SelectAll finds, not adding to it.
            RoomsSelected?.Invoke(Describe(doc, SelectAll(doc, includeLinks), options));
        });

    /// <summary>Описание выбранных возвращается в окно.</summary>
    public void RequestDescribe(IReadOnlyList<RoomRefItem> rooms, BoundaryOptions options)
        => Enqueue(app => RoomsSelected?.Invoke(Describe(app.ActiveUIDocument.Document, rooms, options)));

    public void RequestSaveStart(RoomRefItem room, Vec2? start)
        => Enqueue(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            // SaveStart can throw when another user owns the room; Execute then shows the error
            // and StartChanged is not raised.
            SaveStart(doc, room, start);
            StartChanged?.Invoke(room, start);
        });

    /// <summary>Пользователь щёлкает рядом с углом в виде — берётся ближайший вершинный угол помещения.</summary>
    public void RequestPickStart(RoomRefItem room, RoomContourPreview contour)
        => Enqueue(app =>
        {
            var uidoc = app.ActiveUIDocument;
            // Corner picking needs a plan view, so any other view only gets an info dialog.
            if (uidoc.ActiveView is not ViewPlan) { MessageDialog.Info(Title, "Откройте план", "Начало указывается щелчком на плане рядом с углом помещения."); return; }
            var point = uidoc.Selection.PickPoint(
                ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections, "Щёлкните рядом с углом помещения, с которого начать развёртку");
            var (_, link) = Resolve(uidoc.Document, room);
            // For a room in a link, the clicked host point is moved into the link's coordinates
            // with the inverse of the link transform; host rooms use the point as it is.
            var local = link?.GetTotalTransform().Inverse.OfPoint(point) ?? point;
            // NearestCorner returns a segment index, and that segment's start point P0 becomes the
            // saved corner, so the start always lands on a contour vertex rather than on the
            // click.
            var corner = contour.Segments[StartCornerResolver.NearestCorner(contour.Segments, new Vec2(local.X, local.Y))].P0;
            SaveStart(uidoc.Document, room, corner);
            StartChanged?.Invoke(room, corner);
        });

    public void RequestGenerate(IReadOnlyList<RoomRefItem> rooms, RoomElevationsSettings settings, Action<Document> beforeRun)
    {
        Enqueue(app =>
        {
            var uidoc = app.ActiveUIDocument;
            // beforeRun gets the document before the runner starts.
            beforeRun?.Invoke(uidoc.Document);
            var runner = Host.GetService<IRoomElevationsRunner>();
            Generated?.Invoke(runner.Run(uidoc, rooms, settings));
        });
    }

    public void Execute(UIApplication app)
    {
        // With no open document the queue is emptied so stale requests do not run later.
        if (app.ActiveUIDocument == null)
        {
            _actions.Clear();
            return;
        }
        // Each action has its own try block, so a failing action does not stop the ones after it.
        while (_actions.Count > 0)
        {
            var action = _actions.Dequeue();
            try
            {
                action(app);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MessageDialog.Error(Title, "Не удалось выполнить действие", ex.Message, ex.ToString());
            }
        }
    }

    /// <summary>Сохранение начала — своя транзакция.</summary>
    static void SaveStart(Document doc, RoomRefItem item, Vec2? start)
    {
        var (room, link) = Resolve(doc, item);
        if (room == null) return;
        // The checkout check covers only host rooms in a workshared model; rooms from a link are
        // written without it.
        if (link == null && doc.IsWorkshared
            && WorksharingUtils.GetCheckoutStatus(doc, room.Id, out var owner) == CheckoutStatus.OwnedByOtherUser)
            throw new InvalidOperationException($"Помещение {room.Number} занято пользователем {owner} — начало не сохранено.");
        // RoomStartStore.Write runs inside this transaction; if it throws before Commit, disposing
        // the transaction rolls it back.
        using var tx = new Transaction(doc, "LorroFen: начало развёртки");
        tx.Start();
        RoomStartStore.Write(doc, room, link, start);
        tx.Commit();
    }

    static List<RoomInfo> Describe(Document doc, IReadOnlyList<RoomRefItem> rooms, BoundaryOptions options)
    {
        // Existing elevation tags for the document, looked up per room below to count the views
        // already made.
        var marked = RoomElevationTags.All(doc);
        // Same view orientation step as in DescribeElements.
        if (doc.ActiveView is ViewPlan plan)
        {
            options.ViewRight = new Vec2(plan.RightDirection.X, plan.RightDirection.Y);
            options.ViewUp = new Vec2(plan.UpDirection.X, plan.UpDirection.Y);
        }
        // The collector reads manual start points through this delegate while it builds each
        // contour.
        options.ManualStart = (room, link) => RoomStartStore.Read(doc, room, link);
        var result = new List<RoomInfo>();
        foreach (var item in rooms)
        {
            var (room, link) = Resolve(doc, item);
            if (room == null) continue;
            // A new collector with its own empty report for each room, so nothing is shared
            // between rooms.
            var collector = new RoomBoundaryCollector(options, new ElevationReport());
            // mine stays null when the room has no tags, which gives ExistingViews = 0.
            marked.TryGetValue(RoomElevationTags.Key(room, link), out var mine);
            result.Add(new RoomInfo
            {
                Ref = item,
                Number = room.Number ?? "",
                Name = room.Name ?? "",
                Level = room.Level?.Name + (link != null ? " · связь: " + LinkName(link) : ""),
                Contour = collector.CollectContour(room, link),
                ManualStart = RoomStartStore.Read(doc, room, link),
                ExistingViews = mine == null ? 0 : RoomElevationTags.ViewCount(mine)
            });
        }
        // Sorted by number as text with a case-insensitive current-culture comparison, so "10"
        // comes before "2".
        return result.OrderBy(r => r.Number, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    static string LinkName(RevitLinkInstance link)
    {
        var type = link.Name ?? "";
        var i = type.IndexOf(':');
        // Keeps the text before the first colon, trims it and removes ".rvt" (case-sensitive):
        // "Arch.rvt : 2 : x" becomes "Arch". If the colon is at index 0 or missing, the whole name
        // is kept.
        return (i > 0 ? type.Substring(0, i) : type).Trim().Replace(".rvt", "");
    }

    public static (Room Room, RevitLinkInstance Link) Resolve(Document doc, RoomRefItem item)
    {
        // A linked reference returns a null room when the link instance is gone, its document is
        // not loaded, or the id is not a Room; the link may still be non-null.
        if (item.FromLink)
        {
            var link = doc.GetElement(item.LinkInstanceId.ToElementId()) as RevitLinkInstance;
            return (link?.GetLinkDocument()?.GetElement(item.RoomId.ToElementId()) as Room, link);
        }
        return (doc.GetElement(item.RoomId.ToElementId()) as Room, null);
    }

    /// <summary>Помещения из RVT-связей: PickPoint не видит элементы связи, поэтому щелчки
    /// проверяются против всех помещений связей видимого плана — с любым количеством щелчков
    /// подряд (GetRoomAtPoint принимает точку, перемещённую из координат хост-модели ОБРАТНО
    /// в координаты связи; 1 фут выше — нож режет пол). Esc завершает выбор.</summary>
    static List<RoomRefItem> PickLinkRooms(UIDocument uidoc, IReadOnlyList<RoomRefItem> existing)
    {
        var picked = new List<RoomRefItem>();
        // Clicks are tested against rooms, so they only make sense in a plan view.
        if (uidoc.ActiveView is not ViewPlan view)
        {
            MessageDialog.Info(Title, "Откройте план", "Помещения связи выбираются щелчком внутри них на плане.");
            return picked;
        }
        // Only link instances visible in this view and with a loaded document are searched.
        var links = new FilteredElementCollector(uidoc.Document, view.Id)
            .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
            .Where(l => l.GetLinkDocument() != null).ToList();
        if (links.Count == 0)
        {
            MessageDialog.Info(Title, "На плане нет связей", "Помещения этой модели выбираются кнопкой «Выбрать на плане».");
            return picked;
        }
        // Runs until Esc; a click that lands outside every linked room does nothing and asks
        // again.
        while (true)
        {
            XYZ point;
            try
            {
                point = uidoc.Selection.PickPoint(picked.Count == 0
                    ? "Щёлкните внутри помещения связи. Esc — закончить"
                    : $"Выбрано помещений связи: {picked.Count}. Щёлкните внутри следующего, Esc — закончить");
            }
            catch (OperationCanceledException) { break; }
            // Raises the click by 1 ft so the test point sits above the floor plane, then moves it
            // into each link's coordinates before GetRoomAtPoint.
            var probe = new XYZ(point.X, point.Y, point.Z + 1);
            foreach (var link in links)
            {
                var linkRoom = link.GetLinkDocument().GetRoomAtPoint(link.GetTotalTransform().Inverse.OfPoint(probe));
                if (linkRoom == null) continue;
                var item = new RoomRefItem(linkRoom.Id.ToInt(), link.Id.ToInt());
                // A room that is already chosen ends the search for this click without being added
                // again.
                if (existing.Concat(picked).Any(r => r.RoomId == item.RoomId && r.LinkInstanceId == item.LinkInstanceId)) break;
                picked.Add(item);
                // Marks are refreshed after each new room so the user sees what has been chosen so
                // far.
                MarkRooms(uidoc, Merge(existing, picked));
                break;
            }
        }
        return picked;
    }

    /// <summary>Все помещения текущего плана; из связей — только помещения, близкие к уровню вида.</summary>
    static List<RoomRefItem> SelectAll(Document doc, bool includeLinks)
    {
        var view = doc.ActiveView;
        var result = new List<RoomRefItem>();
        // Host rooms come only from elements visible in the active view.
        foreach (var room in PlacedRooms(new FilteredElementCollector(doc, view.Id)))
            result.Add(new RoomRefItem(room.Id.ToInt()));
        if (!includeLinks) return result;

        // Null when the view is not a plan or has no level, and then linked rooms are not filtered
        // by level.
        double? viewLevel = (view as ViewPlan)?.GenLevel?.Elevation;
        foreach (var link in new FilteredElementCollector(doc, view.Id).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var linkDoc = link.GetLinkDocument();
            if (linkDoc == null) continue;
            var transform = link.GetTotalTransform();
            // Linked rooms are collected from the whole link document, so the level check below
            // limits them.
            foreach (var room in PlacedRooms(new FilteredElementCollector(linkDoc)))
            {
                // только помещения, близкие к уровню вида
                if (viewLevel != null && room.Level != null)
                {
                    // The room level's elevation is moved through the link transform into host Z.
                    // Example: view level at 10.0 ft, link level at 8.0 ft, link shifted up 3.0 ft
                    // gives 11.0; the difference 1.0 is within 1.5, so the room is kept.
                    var lz = transform.OfPoint(new XYZ(0, 0, room.Level.Elevation)).Z;
                    if (Math.Abs(lz - viewLevel.Value) > LevelToleranceFt) continue;
                }
                result.Add(new RoomRefItem(room.Id.ToInt(), link.Id.ToInt()));
            }
        }
        return result;
    }

    /// <summary>
    /// Area &gt; 0 and a non-null Location leave out unplaced and unbounded rooms.
    /// </summary>
    static IEnumerable<Room> PlacedRooms(FilteredElementCollector collector)
        => collector.OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
            .Cast<Room>().Where(r => r.Area > 0 && r.Location != null);

    /// <summary>
    /// Fixed name that identifies this handler to Revit.
    /// </summary>
    public string GetName() => "LorroFen.RoomElevationsEventHandler";
}

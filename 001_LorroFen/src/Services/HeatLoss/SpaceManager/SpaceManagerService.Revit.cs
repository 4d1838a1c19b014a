/*
 * Reads rooms from the current model or from a loaded link, taking link coordinates into the host
 * through the link's transform, and flags rooms whose point already lies in a host space. Reads
 * host spaces with their parameter values and the names of writable parameters. Creates or updates
 * spaces from a plan in one transaction: each item is located by the room's X and Y on the chosen
 * level, an existing space there is skipped or updated according to the mode, otherwise a new
 * space gets heights, number, name and parameters. Parameter failures are counted per name and
 * reason, and spaces checked out by another user are skipped in both create and delete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using LorroFen.Core.SpaceManager;

namespace LorroFen.Services.HeatLoss.SpaceManager
{
    /// <summary>
    /// Revit-сторона менеджера пространств: чтение помещений текущей модели или связи, чтение
    /// пространств, создание пространств по плану (точка помещения через преобразование связи,
    /// номер, имя, смещения, верхний уровень по отметке, параметры) и удаление пространств.
    /// Вызывается в контексте Revit API.
    /// </summary>
    public sealed class SpaceManagerService : ISpaceManagerService
    {
        /// <summary>Уровни совпадают при разнице отметок меньше 0.1 фута.</summary>
        private const double LevelTolerance = 0.1;

        public IReadOnlyList<SourceModelInfo> GetSourceModels(Document doc)
        {
            // Id 0 stands for the current model; Source relies on the same value.
            var models = new List<SourceModelInfo> { new SourceModelInfo(0, "Текущая модель") };
            // Unloaded links have no document and are left out.
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                if (link.GetLinkDocument() != null)
                    models.Add(new SourceModelInfo(link.Id.Value, link.Name));
            return models;
        }

        public SourceRoomsData ReadRooms(Document doc, long linkInstanceId)
        {
            var (source, transform) = Source(doc, linkInstanceId);
            var spaces = Spaces(doc);
            var rooms = new List<RoomSnapshot>();
            var withSpace = new HashSet<long>();
            // Only placed, bounded rooms can give a space.
            foreach (var room in PlacedRooms(source))
            {
                rooms.Add(new RoomSnapshot(room.Id.Value, room.LevelId.Value, Values(room)));
                // The room point is taken into host coordinates before testing spaces on any
                // level.
                var point = transform.OfPoint(((LocationPoint)room.Location).Point);
                if (spaces.Any(s => s.IsPointInSpace(point))) withSpace.Add(room.Id.Value);
            }
            // Elevations are shifted by the link transform, e.g. level 3 in a link moved up 10
            // gives 13.
            var levels = new FilteredElementCollector(source).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => new SpaceLevelInfo(l.Id.Value, l.Name, transform.OfPoint(new XYZ(0, 0, l.Elevation)).Z))
                .ToList();
            return new SourceRoomsData(rooms, levels, withSpace);
        }

        public SpacesData ReadSpaces(Document doc)
        {
            var spaces = Spaces(doc);
            // The flag tells whether the space is placed.
            var snapshots = spaces.Select(s => new SpaceSnapshot(s.Id.Value, s.LevelId.Value, s.Location != null, s.Area, Values(s))).ToList();
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => new SpaceLevelInfo(l.Id.Value, l.Name, l.Elevation)).ToList();
            var names = ParameterSnapshot.CollectParameterNames(snapshots);
            // Names are gathered across all spaces, without duplicates that differ only in case,
            // and sorted for display.
            var writable = spaces.SelectMany(s => s.Parameters.Cast<Parameter>())
                .Where(p => !p.IsReadOnly && p.StorageType != StorageType.ElementId)
                .Select(p => p.Definition.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return new SpacesData(snapshots, levels, names, writable);
        }

        public SpaceCreateResult CreateSpaces(Document doc, long linkInstanceId,
            IReadOnlyList<SpaceCreateItem> items, ExistingSpaceMode mode)
        {
            var result = new SpaceCreateResult();
            var (source, transform) = Source(doc, linkInstanceId);
            var issues = new Dictionary<(string Name, string Reason), int>();
            var created = new List<Space>();

            using (var trans = new Transaction(doc, "Создание пространств"))
            {
                trans.Start();
                // Spaces created below are added to this list, so a later item at the same point
                // finds them as existing.
                var spaces = Spaces(doc);
                foreach (var item in items)
                {
                    try
                    {
                        var room = source.GetElement(new ElementId(item.RoomId)) as Room;
                        var level = doc.GetElement(new ElementId(item.TargetLevelId)) as Level;
                        // A room that is missing, has no point location, or a level that is
                        // missing counts as a failure.
                        if (room?.Location is not LocationPoint lp || level == null)
                        {
                            result.Failed++;
                            continue;
                        }

                        // Only X and Y are used; the target level fixes the height of the space.
                        var point = transform.OfPoint(lp.Point);
                        var atLevel = new XYZ(point.X, point.Y, level.Elevation);
                        // Only spaces on the target level are considered, tested at the level's
                        // height.
                        var existing = spaces.FirstOrDefault(s => s.LevelId == level.Id && s.IsPointInSpace(atLevel));
                        switch (SpacePlanner.Decide(existing != null, mode))
                        {
                            case SpaceAction.Skip:
                                result.Skipped++;
                                continue;
                            case SpaceAction.Update:
                                // A busy space is neither updated nor counted as updated; its
                                // reason goes to Busy.
                                if (IsBusy(doc, existing, result.Busy)) continue;
                                Write(existing, item, issues);
                                result.Updated++;
                                continue;
                        }

                        var space = doc.Create.NewSpace(level, new UV(point.X, point.Y));
                        // Id 0 means the room comes from the host, so its level ids can be used
                        // directly.
                        CopyHeights(doc, source, room, space, linkInstanceId == 0, transform);
                        Write(space, item, issues);
                        spaces.Add(space);
                        created.Add(space);
                        result.Created++;
                    }
                    catch (Exception)
                    {
                        // Any exception counts only this item as failed; the transaction carries
                        // on with the next one.
                        result.Failed++;
                    }
                }

                // Boundaries are updated before the areas are checked.
                doc.Regenerate();
                // Created spaces with no area are reported but still committed.
                foreach (var space in created.Where(s => s.Area <= 0))
                    result.Unbounded.Add(new UnboundedSpace(space.Id.Value, space.Level?.Name ?? string.Empty, space.Number, space.Name));
                trans.Commit();
            }

            foreach (var pair in issues)
                result.ParameterIssues.Add(new ParameterWriteIssue(pair.Key.Name, pair.Key.Reason, pair.Value));
            return result;
        }

        public SpaceDeleteResult DeleteSpaces(Document doc, IReadOnlyCollection<long> spaceIds)
        {
            var result = new SpaceDeleteResult();
            using var trans = new Transaction(doc, "Удаление пространств");
            trans.Start();
            foreach (var id in spaceIds)
            {
                // Ids that are not spaces are passed over without being counted.
                if (doc.GetElement(new ElementId(id)) is not Space space) continue;
                if (IsBusy(doc, space, result.Busy)) continue;
                doc.Delete(space.Id);
                result.Deleted++;
            }
            trans.Commit();
            return result;
        }

        public void Select(UIDocument uidoc, IReadOnlyCollection<long> elementIds)
            => uidoc.Selection.SetElementIds(elementIds.Select(id => new ElementId(id)).ToList());

        private static (Document Source, Transform Transform) Source(Document doc, long linkInstanceId)
        {
            if (linkInstanceId == 0) return (doc, Transform.Identity);
            var link = doc.GetElement(new ElementId(linkInstanceId)) as RevitLinkInstance
                       ?? throw new InvalidOperationException("Связь не найдена в модели");
            // Throws when the link is missing or not loaded, so callers get no rooms from it.
            return (link.GetLinkDocument() ?? throw new InvalidOperationException("Связь не загружена"), link.GetTransform());
        }

        /// <summary>
        /// Rooms with no area or no point location are left out, since they cannot give a space
        /// point.
        /// </summary>
        private static List<Room> PlacedRooms(Document source) =>
            new FilteredElementCollector(source).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<Room>().Where(r => r.Area > 0 && r.Location is LocationPoint).ToList();

        private static List<Space> Spaces(Document doc) =>
            new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType()
                .OfType<Space>().ToList();

        private static IEnumerable<KeyValuePair<string, string>> Values(Element element) =>
            element.Parameters.Cast<Parameter>()
                .Select(p => new KeyValuePair<string, string>(p.Definition.Name,
                    p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()));

        /// <summary>Элемент, занятый другим пользователем, пропускается и учитывается по причине.</summary>
        private static bool IsBusy(Document doc, Element element, BusyElements busy)
        {
            // Without worksharing nothing is ever busy.
            if (!doc.IsWorkshared) return false;
            if (WorksharingUtils.GetCheckoutStatus(doc, element.Id, out var owner) != CheckoutStatus.OwnedByOtherUser) return false;
            busy.Add("занято пользователем " + owner);
            return true;
        }

        /// <summary>
        /// Смещения и верхний предел как у помещения. Id уровня действует только в своём документе,
        /// поэтому верхний уровень помещения связи ищется в модели по отметке, пересчитанной преобразованием связи.
        /// </summary>
        private static void CopyHeights(Document doc, Document source, Room room, Space space, bool sameDocument, Transform transform)
        {
            space.get_Parameter(BuiltInParameter.ROOM_HEIGHT_OFFSET_FROM_LEVEL)?.Set(room.BaseOffset);
            var upper = room.UpperLimit;
            if (upper != null)
            {
                // E.g. link upper level at 12 with the link lifted by 2 looks for a host level
                // within 0.1 of 14; with none found, this method does not set the upper level.
                var target = sameDocument
                    ? upper
                    : new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(l => Math.Abs(l.Elevation - transform.OfPoint(new XYZ(0, 0, upper.Elevation)).Z) < LevelTolerance);
                if (target != null) space.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)?.Set(target.Id);
            }
            // The limit offset is copied even when no upper level was set.
            space.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.Set(room.LimitOffset);
        }

        private static void Write(Space space, SpaceCreateItem item, Dictionary<(string, string), int> issues)
        {
            // An empty number or name leaves the value Revit gave the space.
            if (!string.IsNullOrEmpty(item.Number)) space.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Set(item.Number);
            if (!string.IsNullOrEmpty(item.Name)) space.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(item.Name);
            foreach (var pair in item.Parameters)
            {
                var reason = SetValue(space.LookupParameter(pair.Key), pair.Value);
                if (reason == null) continue;
                var key = (pair.Key, reason);
                issues[key] = issues.TryGetValue(key, out var n) ? n + 1 : 1;
            }
        }

        /// <summary>Пишет текст в параметр его типа; возвращает причину отказа или null.</summary>
        private static string SetValue(Parameter parameter, string value)
        {
            if (parameter == null) return "нет у пространства";
            if (parameter.IsReadOnly) return "только для чтения";
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    parameter.Set(value ?? string.Empty);
                    return null;
                // Parsed with the invariant culture, so "12.0" fails and is reported.
                case StorageType.Integer when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i):
                    parameter.Set(i);
                    return null;
                // A comma becomes a dot, so "2,5" gives 2.5; the number goes to Set as is, in
                // internal units.
                case StorageType.Double when double.TryParse(value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d):
                    parameter.Set(d);
                    return null;
                default:
                    // Reached for element id parameters and for text that does not parse.
                    return "значение не подходит к типу параметра";
            }
        }
    }
}

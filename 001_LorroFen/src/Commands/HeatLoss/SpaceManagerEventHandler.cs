/*
 * Creates or deletes MEP spaces as a Revit external event handler. Callers use one of the Execute*
 * request methods, which only store their arguments in fields and set the pending action. Revit
 * later calls Execute in API context, which runs that action and resets it to None. Creation
 * places a space for each placed room of the chosen model, which may be the current document or a
 * link, on the mapped target level. It copies number, name and height offsets, then reports spaces
 * left without a closed boundary. Deletion removes spaces on the selected target levels,
 * optionally only unclosed ones. A second request stored before Execute runs replaces the first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using LorroFen.ViewModels.SpaceManager;
using LorroFen.Core.Extensions;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace LorroFen.Commands.HeatLoss
{
    public partial class SpaceManagerEventHandler : IExternalEventHandler, ISpaceManagerEventHandler
    {
        /// <summary>
        /// The pending request; None means Execute has nothing to do.
        /// </summary>
        private enum ActionType
        {
            None,
            Create,
            DeleteAll,
            DeleteUnplaced
        }

        /// <summary>
        /// Set by the request methods and reset after each Execute, so a stored request runs once.
        /// </summary>
        private ActionType _currentAction = ActionType.None;
        private ModelItem _selectedModel;
        private List<LevelMappingItem> _selectedLevels;
        /// <summary>
        /// Names of parameters looked up on source rooms for the space number and name; an empty or
        /// unknown name copies nothing.
        /// </summary>
        private string _numberParam = "";
        private string _nameParam = "";

        /// <summary>
        /// Only stores the request; the model is changed later, inside Execute.
        /// </summary>
        public void ExecuteCreateSpaces(ModelItem selectedModel, List<LevelMappingItem> selectedLevels, string numberParam, string nameParam)
        {
            _selectedModel = selectedModel;
            _selectedLevels = selectedLevels;
            _numberParam = numberParam;
            _nameParam = nameParam;
            _currentAction = ActionType.Create;
        }

        /// <summary>
        /// Needs only the level rows, because deletion reads each row's TargetLevel and ignores the
        /// stored model.
        /// </summary>
        public void ExecuteDeleteAllSpaces(List<LevelMappingItem> selectedLevels)
        {
            _selectedLevels = selectedLevels;
            _currentAction = ActionType.DeleteAll;
        }

        public void ExecuteDeleteUnplacedSpaces(List<LevelMappingItem> selectedLevels)
        {
            _selectedLevels = selectedLevels;
            _currentAction = ActionType.DeleteUnplaced;
        }

        /// <summary>
        /// Dispatches on the stored action; with None, no branch runs and no dialog is shown.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;

            if (_currentAction == ActionType.Create)
            {
                CreateSpaces(doc);
            }
            else if (_currentAction == ActionType.DeleteAll)
            {
                DeleteSpaces(doc, false);
            }
            else if (_currentAction == ActionType.DeleteUnplaced)
            {
                DeleteSpaces(doc, true);
            }

            // If a branch throws, this reset is skipped and the action stays stored for the next
            // Execute.
            _currentAction = ActionType.None;
        }

        private void CreateSpaces(Document doc)
        {
            // Returns silently, with no dialog, when the model, its document or the level list is
            // missing.
            if (_selectedModel == null || _selectedModel.Document == null || _selectedLevels == null) return;

            // Collect all valid Rooms from the selected document
            var rooms = new FilteredElementCollector(_selectedModel.Document)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>()
                .Where(r => r.Area > 0) // Only create spaces for placed rooms
                .ToList();

            // Every created space is kept with its source room and target level, so zero-area ones
            // can be picked out after regeneration.
            var unclosedSpaces = new List<(Space space, Room room, Level level)>();
            var allCreatedSpaces = new List<(Space space, Room room, Level level)>();

            // Counts every space NewSpace returned, closed or not.
            int createdCount = 0;

            // All creation happens in one transaction, so the whole batch is one undo step.
            using (var trans = new Transaction(doc, "Создание пространств"))
            {
                trans.Start();

                foreach (var levelMapping in _selectedLevels)
                {
                    if (levelMapping.SourceLevel == null || levelMapping.TargetLevel == null) continue; // User opted to not map this level
                    // The row names the target level by id; the level itself lives in this document.
                    if (doc.GetElement(new ElementId(levelMapping.TargetLevel.Id)) is not Level target) continue;

                    // Filter rooms by that source level, then map the parameters
                    var roomsOnLevel = rooms.Where(r => r.LevelId == levelMapping.SourceLevel.Id).ToList();
                    // Each room on the source level yields at most one space on the target level.
                    foreach (var savedRoom in roomsOnLevel)
                    {
                        // Get room location point
                        var locPoint = savedRoom.Location as LocationPoint;
                        // Rooms without a point location cannot give a placement point and are
                        // skipped.
                        if (locPoint == null) continue;

                        var pointInRoom = locPoint.Point;
                        
                        // Transform to host doc coordinate system if it's a link
                        if (_selectedModel.LinkInstance != null)
                        {
                            // Link coordinates are mapped into the host document, so the space
                            // lands at the room's place in the active model.
                            var transform = _selectedModel.LinkInstance.GetTransform();
                            pointInRoom = transform.OfPoint(pointInRoom);
                        }

                        // Z is dropped; NewSpace takes a plan point, and the target level sets the
                        // elevation.
                        var uv = new UV(pointInRoom.X, pointInRoom.Y);

                        // A failed NewSpace is swallowed; that room is skipped and not counted.
                        Space newSpace = null;
                        try
                        {
                            // Create space on TargetLevel (User-Facing Level in active doc)
                            newSpace = doc.Create.NewSpace(target, uv);
                        }
                        catch
                        {
                            // It might fail if there's already a space or the point is weird
                            continue; 
                        }

                        if (newSpace == null) continue;
                        createdCount++;

                        // 1. Copy Number (Template Parameter from Room)
                        var roomNumber = savedRoom.LookupParameter(_numberParam)?.AsValueString() ?? savedRoom.LookupParameter(_numberParam)?.AsString() ?? "";
                        if (!string.IsNullOrEmpty(roomNumber))
                        {
                            newSpace.get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(roomNumber);
                        }

                        // 2. Copy Name
                        var roomName = savedRoom.LookupParameter(_nameParam)?.AsValueString() ?? savedRoom.LookupParameter(_nameParam)?.AsString() ?? "";
                        if (!string.IsNullOrEmpty(roomName))
                        {
                            newSpace.get_Parameter(BuiltInParameter.ROOM_NAME).Set(roomName);
                        }

                        // 3. Copy Level height logic offsets
                        double sourceOffset = savedRoom.BaseOffset;
                        // Offsets are copied as raw values in Revit internal units, with no
                        // conversion.
                        double sourceLimitOffset = savedRoom.LimitOffset;
                        // A room without an upper limit gets InvalidElementId, which skips the
                        // upper level mapping below.
                        ElementId sourceUpperLevelId = savedRoom.UpperLimit?.Id ?? ElementId.InvalidElementId;

                        // Set Base Offset natively since it's standard for Rooms/Spaces
                        newSpace.get_Parameter(BuiltInParameter.ROOM_HEIGHT_OFFSET_FROM_LEVEL).Set(sourceOffset);

                        // Attempt to map Upper Level and Limit Offset
                        if (sourceUpperLevelId != ElementId.InvalidElementId)
                        {
                            // Inside one document the level id is valid as it stands.
                            if (_selectedModel.IsCurrentDocument)
                            {
                                // If it's the same document, Upper Limit ElementId is identical
                                newSpace.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL).Set(sourceUpperLevelId);
                            }
                            else
                            {
                                // If it's a link document, we need to find the corresponding Level in the current doc by elevation
                                var sourceUpperLevel = _selectedModel.Document.GetElement(sourceUpperLevelId) as Level;
                                if (sourceUpperLevel != null)
                                {
                                    // Elevations are in internal feet with a 0.1 tolerance. A link
                                    // level at 30.00 matches a host level at 30.05 but not one at
                                    // 30.2, and the first match in collector order wins.
                                    var targetLevel = new FilteredElementCollector(doc)
                                        .OfClass(typeof(Level))
                                        .Cast<Level>()
                                        .FirstOrDefault(l => Math.Abs(l.Elevation - sourceUpperLevel.Elevation) < 0.1); // Match by elevation with small tolerance

                                    // With no matching level, the space keeps the upper level
                                    // NewSpace gave it.
                                    if (targetLevel != null)
                                    {
                                        newSpace.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL).Set(targetLevel.Id);
                                    }
                                }
                            }
                        }

                        // Always set the limit offset regardless if upper level is invalid
                        newSpace.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).Set(sourceLimitOffset);

                        allCreatedSpaces.Add((newSpace, savedRoom, target));
                    }
                }

                // Regenerate to ensure boundaries update before checking area
                doc.Regenerate();

                // Check which spaces have zero area (not closed or no host)
                foreach (var item in allCreatedSpaces)
                {
                    // Only an exact zero counts as unclosed.
                    if (item.space.Area == 0)
                    {
                        unclosedSpaces.Add(item);
                    }
                }

                // The commit keeps unclosed spaces in the model; the report below can delete them
                // in a separate step.
                trans.Commit();
            }

            // The success message appears only when every created space closed; if no room
            // matched, it reports a count of 0.
            if (unclosedSpaces.Count > 0)
            {
                ShowUnclosedReport(unclosedSpaces, doc);
            }
            else
            {
                 TaskDialog.Show("Успех", $"Создано пространств: {createdCount}");
            }
        }

        private void DeleteSpaces(Document doc, bool unplacedOnly)
        {
            // With no level list, nothing is searched and no dialog is shown.
            if (_selectedLevels == null) return;

            // All spaces in the active document are collected, then narrowed by level.
            var allSpaces = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MEPSpaces)
                .WhereElementIsNotElementType()
                .Cast<Space>()
                .ToList();

            // Target Levels in current document based on selection
            var targetLevelIds = _selectedLevels.Where(l => l.TargetLevel != null).Select(l => new ElementId(l.TargetLevel.Id)).ToHashSet();

            // Filter spaces by target levels
            var spacesToDelete = allSpaces.Where(s => targetLevelIds.Contains(s.LevelId)).ToList();

            // Unplaced mode keeps only spaces with no location or zero area; otherwise every space
            // on those levels is deleted.
            if (unplacedOnly)
            {
                // Unplaced/Unclosed: Location is null or Area is 0 (not closed in Revit)
                spacesToDelete = spacesToDelete.Where(s => s.Location == null || s.Area == 0).ToList();
            }

            // Finding nothing shows a message and opens no transaction.
            if (spacesToDelete.Count == 0)
            {
                TaskDialog.Show("Удаление", "Не найдено пространств для удаления на выбранных уровнях.");
                return;
            }

            // The count is taken before deletion, so it is the number requested, not confirmed.
            int count = spacesToDelete.Count;

            using (var trans = new Transaction(doc, "Удаление пространств"))
            {
                trans.Start();
                foreach (var space in spacesToDelete)
                {
                    // A failing Delete here is not caught, unlike in the report's delete loop.
                    doc.Delete(space.Id);
                }
                trans.Commit();
            }

            TaskDialog.Show("Удаление", $"Успешно удалено пространств: {count}");
        }

        /// <summary>
        /// Shows the unclosed spaces in a dialog with a tab-separated table, offering to copy it,
        /// delete those spaces or keep them.
        /// </summary>
        private void ShowUnclosedReport(List<(Space space, Room room, Level level)> unclosedSpaces, Document doc)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Создано пространств, которые не окружены границами: {unclosedSpaces.Count}");
            sb.AppendLine("Убедитесь, что для связи включена галочка 'Граница помещения' (Room Bounding), или в модели есть стены.");
            sb.AppendLine();
            // Tab separators let the copied report paste into spreadsheet columns.
            sb.AppendLine("Уровень\tНомер\tИмя\tID Пространства");

            foreach (var item in unclosedSpaces)
            {
                // Number and Name come from the room's own properties, not from the parameters
                // chosen for copying.
                sb.AppendLine($"{item.level.Name}\t{item.room.Number}\t{item.room.Name}\t{item.space.Id.ToInt()}");
            }

            var td = new TaskDialog("Внимание: Неокруженные пространства")
            {
                MainInstruction = $"Найдено неокруженных пространств: {unclosedSpaces.Count}",
                MainContent = "Часть пространств была создана, но они не окружены замкнутым контуром. Вы можете скопировать список в буфер обмена.",
                ExpandedContent = sb.ToString()
            };

            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Скопировать отчет в буфер обмена");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Удалить эти неокруженные пространства прямо сейчас");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Оставить как есть");

            var res = td.Show();

            if (res == TaskDialogResult.CommandLink1)
            {
                try
                {
                    // A clipboard failure is ignored silently.
                    Clipboard.SetText(sb.ToString());
                }
                catch { }
            }
            else if (res == TaskDialogResult.CommandLink2)
            {
                // This is a new transaction after the creation one committed, so deletion is a
                // separate undo step.
                using (var trans = new Transaction(doc, "Удаление неокруженных пространств"))
                {
                    trans.Start();
                    foreach (var item in unclosedSpaces)
                    {
                        // Each delete is caught on its own, so one failure does not stop the rest.
                        try
                        {
                            doc.Delete(item.space.Id);
                        }
                        catch { }
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns a fixed name for the handler.
        /// </summary>
        public string GetName() => "SpaceManagerEventHandler";
    }
}

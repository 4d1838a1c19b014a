/*
 * Reads levels from the host model and from loaded links, then changes host levels through three
 * batch operations: create or update, stretch along a link, and rename. Read methods convert
 * elevations to meters and, for links, into host coordinates, so their results can feed the later
 * batches. Each batch opens one transaction and handles changes in order. A failing change becomes
 * an Error result and the loop goes on, and the transaction still commits the rest. Every batch
 * returns one result per input change, in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.LinkUpdater;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.BIM.Levels
{
    /// <summary>
    /// «Создать уровни»: чтение уровней модели и связей, создание уровней, растяжение по связи
    /// и исправление имён. Каждое изменение — одна транзакция; окно модальное и работает в
    /// контексте Revit API.
    /// </summary>
    public sealed class LevelsService : ILevelsService
    {
        /// <summary>
        /// Each transaction name starts with this prefix plus the operation name, so the undo list
        /// shows which operation made the change.
        /// </summary>
        private const string TransactionPrefix = "LorroFen: Уровни · ";

        private readonly ILogger<LevelsService> _logger;

        public LevelsService(ILogger<LevelsService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Revit stores lengths in internal feet. A level at 9.8425 ft comes out as about 3.0 m.
        /// </summary>
        private static double ToMeters(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

        /// <summary>
        /// This is the reverse of ToMeters and is used before writing an elevation into Revit.
        /// </summary>
        private static double ToFeet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

        /// <summary>
        /// Sorted by elevation in ascending order. It is used for both host and link documents, and
        /// also for the name-conflict searches during creation and renaming.
        /// </summary>
        private static List<Level> LevelsOf(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

        public List<LevelInfo> GetLevels(Document doc)
        {
            // Elevation is reported as stored in this document, in meters. No link transform is
            // applied here.
            return LevelsOf(doc).Select(level => new LevelInfo
            {
                Id = level.Id,
                Name = level.Name,
                WorksetName = WorksetName(doc, level),
                ElevationMeters = ToMeters(level.Elevation),
                IsBuildingStory = IsBuildingStory(level),
                IsPinned = level.Pinned,
                IsMonitoring = level.IsMonitoringLinkElement()
            }).ToList();
        }

        /// <summary>
        /// The list is sorted case-insensitively by the instance's display name, and Display is
        /// also what ToString shows.
        /// </summary>
        public List<LinkedModelInfo> GetLinkedModels(Document doc)
        {
            // Выгруженная связь документа не даёт — уровни из неё не прочитать.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Select(link => (link, linked: link.GetLinkDocument()))
                .Where(x => x.linked != null)
                .Select(x => new LinkedModelInfo
                {
                    InstanceId = x.link.Id,
                    DocumentTitle = x.linked.Title,
                    Display = x.link.Name
                })
                .OrderBy(l => l.Display, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public List<LinkedLevelInfo> GetLinkedLevels(Document doc, ElementId linkInstanceId)
        {
            // Returns an empty list when the id is not a link instance or when the link has no
            // loaded document.
            if (doc.GetElement(linkInstanceId) is not RevitLinkInstance link || link.GetLinkDocument() is not Document linked)
                return new List<LinkedLevelInfo>();

            // The total transform maps link coordinates into host coordinates. Only the Z of the
            // transformed point is kept, so a link placed 1.5 m higher reports its level at 0.000
            // as 1.5. A rotation in plan leaves Z unchanged.
            Transform transform = link.GetTotalTransform();
            // Протяжённость уровня видна на разрезе или фасаде связи.
            View section = SectionOf(linked);

            List<LinkedLevelInfo> result = new List<LinkedLevelInfo>();
            foreach (Level level in LevelsOf(linked))
            {
                LinkedLevelInfo info = new LinkedLevelInfo
                {
                    Name = level.Name,
                    LinkLevelId = level.Id,
                    ElevationMeters = ToMeters(transform.OfPoint(new XYZ(0, 0, level.Elevation)).Z),
                    IsBuildingStory = IsBuildingStory(level),
                    WorksetName = WorksetName(linked, level)
                };

                if (section != null)
                {
                    try
                    {
                        // Takes the first model-extent curve of the level in that section. With no
                        // curve, the extents stay null.
                        Curve curve = level.GetCurvesInView(DatumExtentType.Model, section).FirstOrDefault();
                        if (curve != null)
                        {
                            info.ExtentStart = transform.OfPoint(curve.GetEndPoint(0));
                            info.ExtentEnd = transform.OfPoint(curve.GetEndPoint(1));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed extent read is only logged at debug level. The level is still
                        // added, without extents.
                        _logger.LogDebug(ex, "Протяжённость уровня '{Name}' в связи не прочитана", level.Name);
                    }
                }

                result.Add(info);
            }

            return result;
        }

        public List<string> GetUserWorksetNames(Document doc)
        {
            // A model without worksharing has no worksets, so the list is empty.
            if (!doc.IsWorkshared) return new List<string>();

            return new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .ToWorksets()
                .Select(w => w.Name)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public List<LevelOperationResult> Apply(Document doc, IReadOnlyList<LevelApplyChange> changes)
        {
            List<LevelOperationResult> results = new List<LevelOperationResult>();
            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "создание уровней"))
            {
                transaction.Start();
                foreach (LevelApplyChange change in changes)
                {
                    try
                    {
                        // A null or invalid id means a new level. Any other id points to an
                        // existing host level that should be updated.
                        results.Add(change.ExistingLevelId == null || change.ExistingLevelId == ElementId.InvalidElementId
                            ? Create(doc, change)
                            : UpdateExisting(doc, change));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Уровень '{Name}' не обработан", change.Name);
                        // Changes already made for this entry before the exception stay in the
                        // transaction and are committed with the others.
                        results.Add(new LevelOperationResult { Kind = LevelResultKind.Error, Name = change.Name, Details = RevitErrorRu.Describe(ex) });
                    }
                }

                transaction.Commit();
            }

            // Only Created and Updated are counted. Warning, Skipped and Error results appear only
            // in the returned list.
            _logger.LogInformation("Уровни: создано {Created}, обновлено {Updated}",
                results.Count(r => r.Kind == LevelResultKind.Created), results.Count(r => r.Kind == LevelResultKind.Updated));
            return results;
        }

        private LevelOperationResult Create(Document doc, LevelApplyChange change)
        {
            // The elevation arrives in meters and is converted to feet before the level is
            // created.
            Level level = Level.Create(doc, ToFeet(change.ElevationMeters));
            // Имя уникально среди уровней модели; занятое получает номер.
            string name = LevelPlanner.MakeUniqueName(change.Name,
                LevelsOf(doc).Where(l => l.Id != level.Id).Select(l => l.Name));
            level.Name = name;
            // If the parameter is missing, the building-story flag is left as Revit created it.
            level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.Set(change.IsBuildingStory ? 1 : 0);

            // A non-empty warning turns the result into Warning, but the level still exists and is
            // committed.
            string warning = SetWorkset(doc, level, change.WorksetName);
            level.Pinned = change.Pinned;

            return new LevelOperationResult
            {
                Kind = warning.Length == 0 ? LevelResultKind.Created : LevelResultKind.Warning,
                LevelId = level.Id,
                Name = name,
                Details = "Создан" + (name != change.Name ? $" под именем «{name}»" : string.Empty) + warning
            };
        }

        /// <summary>Существующий уровень: имя и отметка не меняются, только «этаж» и закрепление.</summary>
        private static LevelOperationResult UpdateExisting(Document doc, LevelApplyChange change)
        {
            // A stale or non-level id gives an Error, and nothing is changed.
            if (doc.GetElement(change.ExistingLevelId) is not Level level)
                return new LevelOperationResult { Kind = LevelResultKind.Error, Name = change.Name, Details = "Уровень не найден в модели" };

            // Set if any of the three properties really changed. If none did, the result is
            // Skipped.
            bool changed = false;
            // Renaming runs only on request and does not check whether another level already uses
            // the name.
            if (change.RenameExisting && level.Name != change.Name)
            {
                level.Name = change.Name;
                changed = true;
            }

            Parameter story = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
            // Compares the stored 1/0 with the requested flag. A missing or read-only parameter is
            // left alone and raises no warning.
            if (story != null && !story.IsReadOnly && (story.AsInteger() == 1) != change.IsBuildingStory)
            {
                story.Set(change.IsBuildingStory ? 1 : 0);
                changed = true;
            }

            if (level.Pinned != change.Pinned)
            {
                level.Pinned = change.Pinned;
                changed = true;
            }

            return new LevelOperationResult
            {
                Kind = changed ? LevelResultKind.Updated : LevelResultKind.Skipped,
                LevelId = level.Id,
                Name = level.Name,
                Details = changed ? "Используется уровень модели, свойства обновлены" : "Уровень уже есть в модели"
            };
        }

        /// <summary>Рабочий набор по имени; возвращает текст предупреждения или пустую строку.</summary>
        private static string SetWorkset(Document doc, Level level, string worksetName)
        {
            // Without worksharing or a requested name, no workset is set and no warning is given.
            if (!doc.IsWorkshared || string.IsNullOrWhiteSpace(worksetName)) return string.Empty;

            // Uses the first user workset whose name matches the trimmed request, ignoring case.
            Workset workset = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .ToWorksets()
                .FirstOrDefault(w => string.Equals(w.Name, worksetName.Trim(), StringComparison.CurrentCultureIgnoreCase));
            // Warnings start with ". " so they read as a second sentence after "Создан".
            if (workset == null) return $". Рабочего набора «{worksetName}» нет — уровень в активном наборе";

            Parameter parameter = level.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (parameter == null || parameter.IsReadOnly) return ". Рабочий набор уровня изменить нельзя";
            // The partition parameter takes the workset id as an integer.
            parameter.Set(workset.Id.IntegerValue);
            return string.Empty;
        }

        public List<LevelOperationResult> StretchExisting(Document doc, IReadOnlyList<LevelStretchChange> changes)
        {
            List<LevelOperationResult> results = new List<LevelOperationResult>();
            // The section is looked up once. Every change in the batch uses the same view, so
            // without one, every change fails the same way.
            View section = SectionOf(doc);
            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "растяжение уровней"))
            {
                transaction.Start();
                foreach (LevelStretchChange change in changes)
                {
                    // Id and name are filled in first, so each branch and the catch only need to
                    // set Kind and Details.
                    LevelOperationResult result = new LevelOperationResult { LevelId = change.LevelId, Name = change.Name };
                    try
                    {
                        if (doc.GetElement(change.LevelId) is not Level level)
                        {
                            result.Kind = LevelResultKind.Error;
                            result.Details = "Уровень не найден в модели";
                        }
                        else if (section == null)
                        {
                            result.Kind = LevelResultKind.Error;
                            result.Details = "В модели нет разреза или фасада — протяжённость уровня задать негде";
                        }
                        else
                        {
                            // Концы берутся в плане, по высоте — отметка самого уровня.
                            Line line = Line.CreateBound(
                                new XYZ(change.Start.X, change.Start.Y, level.Elevation),
                                new XYZ(change.End.X, change.End.Y, level.Elevation));
                            // The Model extent type sets the level's 3D extent rather than a
                            // view-specific 2D one.
                            level.SetCurveInView(DatumExtentType.Model, section, line);
                            result.Kind = LevelResultKind.Updated;
                            result.Details = "Растянут по связи";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A rejected curve is logged as a warning. The batch goes on and the other
                        // stretches are committed.
                        _logger.LogWarning(ex, "Уровень '{Name}' не растянут", change.Name);
                        result.Kind = LevelResultKind.Error;
                        result.Details = RevitErrorRu.Describe(ex);
                    }

                    results.Add(result);
                }

                transaction.Commit();
            }

            return results;
        }

        public List<LevelOperationResult> RenameLevels(Document doc, IReadOnlyList<LevelApplyChange> changes)
        {
            List<LevelOperationResult> results = new List<LevelOperationResult>();
            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "исправление имён"))
            {
                transaction.Start();
                foreach (LevelApplyChange change in changes)
                {
                    // A missing id is reported as InvalidElementId.
                    LevelOperationResult result = new LevelOperationResult { LevelId = change.ExistingLevelId ?? ElementId.InvalidElementId, Name = change.Name };
                    Level level = change.ExistingLevelId == null ? null : doc.GetElement(change.ExistingLevelId) as Level;
                    // Levels are re-read for each change, so a name given earlier in the same
                    // batch counts as taken. Renaming A to "L1" and then B to "l1 " makes the
                    // second one an Error.
                    Level holder = LevelsOf(doc).FirstOrDefault(l => l != level
                        && string.Equals(l.Name.Trim(), change.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
                    // Checks run in order: missing level, then name conflict, then an already
                    // matching name. A case-only change such as "l1" to "L1" passes the conflict
                    // check, because the level itself is excluded, and so it is renamed.
                    if (level == null)
                    {
                        result.Kind = LevelResultKind.Error;
                        result.Details = "Уровень не найден в модели";
                    }
                    else if (holder != null)
                    {
                        result.Kind = LevelResultKind.Error;
                        result.Details = $"Имя «{change.Name}» уже занято другим уровнем";
                    }
                    else if (level.Name == change.Name)
                    {
                        result.Kind = LevelResultKind.Skipped;
                        result.Details = "Имя уже совпадает";
                    }
                    else
                    {
                        // Only the name assignment can throw here. A name Revit refuses becomes an
                        // Error for this change alone.
                        try
                        {
                            string old = level.Name;
                            level.Name = change.Name;
                            result.Kind = LevelResultKind.Updated;
                            result.Details = $"Переименован из «{old}»";
                        }
                        catch (Exception ex)
                        {
                            result.Kind = LevelResultKind.Error;
                            result.Details = RevitErrorRu.Describe(ex);
                        }
                    }

                    results.Add(result);
                }

                transaction.Commit();
            }

            return results;
        }

        /// <summary>
        /// Takes the first non-template ViewSection the collector returns, with no choice by name
        /// or direction.
        /// </summary>
        private static View SectionOf(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);

        /// <summary>
        /// A missing parameter gives null, which is not 1, so the level counts as not a building
        /// story.
        /// </summary>
        private static bool IsBuildingStory(Level level) =>
            level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() == 1;

        private static string WorksetName(Document doc, Element element)
        {
            if (!doc.IsWorkshared) return string.Empty;
            // Gives an empty name when the workset lookup finds nothing.
            return doc.GetWorksetTable().GetWorkset(element.WorksetId)?.Name ?? string.Empty;
        }
    }
}

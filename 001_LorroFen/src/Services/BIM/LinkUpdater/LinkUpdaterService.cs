/*
 * Implements the link loader service on top of the Revit API. It reads top-level link types and
 * their instances into table rows, applies workset and pin changes, reloads a link type from a new
 * file, inserts new links and writes coordinate diagnostics to the log. Most Revit reads go
 * through small Safe helpers that return an empty value instead of throwing, so one bad link does
 * not break the whole table. Reload and add share state with the ambient LinkOperationSuppressor:
 * its last problem is reset before the operation, and its suppressed problem and automatic
 * resolutions are added to the status text afterwards. Reload can temporarily move a link type out
 * of a closed workset, and every exit path after the move tries to move it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.LinkUpdater;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.BIM.LinkUpdater;

/// <summary>
/// Core-сервис загрузчика связей: чтение связей документа, простановка рабочих
/// наборов/фиксации, перезагрузка связи из файла и вставка новой связи.
/// </summary>
public sealed class LinkUpdaterService : ILinkUpdaterService {
    private readonly ILogger<LinkUpdaterService> _logger;

    /// <summary>
    /// Расхождение общих координат хоста и связи в плане (в метрах), начиная с которого
    /// координаты считаются заданными в разных системах.
    /// </summary>
    private const double CoordinateMismatchMeters = 10000;

    /// <summary>Revit API хранит координаты в футах.</summary>
    private const double FeetToMeters = 0.3048;

    /// <summary>
    /// Имя рабочего набора, в который плагин переносит тип связи, если в модели
    /// открытых рабочих наборов нет. Создаётся только в этом случае.
    /// </summary>
    private const string FallbackWorksetName = "LorroFen_Обновление связей";

    /// <summary>
    /// The logger is the only instance state. Every other value is read from the document passed to
    /// each call, so one service instance can serve any number of documents.
    /// </summary>
    public LinkUpdaterService(ILogger<LinkUpdaterService> logger) {
        _logger = logger;
    }

    /// <inheritdoc />
    public List<LinkRowInfo> GetLinks(Document doc) {
        // Stays null for a non-workshared document. The workset helpers below read null as "no
        // worksets", which gives every row an empty workset name and an open (not closed) state.
        var worksetTable = doc.IsWorkshared ? doc.GetWorksetTable() : null;

        // Экземпляры RevitLinkInstance сгруппированы по Id типа — один проход по документу
        // вместо повторной фильтрации на каждую строку таблицы.
        var instancesByType = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .GroupBy(i => i.GetTypeId())
            .ToDictionary(g => g.Key, g => g.ToList());

        // Nested links are dropped here. IsTopLevel keeps a type whose nesting flag cannot be
        // read, so such a type still appears as a row.
        var types = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkType))
            .Cast<RevitLinkType>()
            .Where(IsTopLevel)
            .ToList();

        var rows = new List<LinkRowInfo>();
        // Each type is read inside its own try, so an exception from one link produces a fallback
        // row instead of aborting the whole table.
        foreach (RevitLinkType type in types) {
            try {
                // A type with no placed instance gets an empty list. Its row then has no instance
                // ids, is not pinned, and has an empty workset name and an empty shared site.
                instancesByType.TryGetValue(type.Id, out List<RevitLinkInstance> instances);
                instances ??= new List<RevitLinkInstance>();
                RevitLinkInstance firstInstance = instances.FirstOrDefault();
                var row = new LinkRowInfo {
                    TypeId = type.Id,
                    InstanceIds = instances.Select(i => i.Id).ToList(),
                    LinkName = SafeGetName(type),
                    Status = SafeStatus(type),
                    AttachmentType = SafeAttachment(type),
                    IsPinned = SafePinned(firstInstance),
                    WorksetName = GetInstanceWorksetName(worksetTable, firstInstance),
                    SharedSite = firstInstance == null ? string.Empty : SharedSiteFromName(SafeInstanceName(firstInstance)),
                    IsWorksetClosed = IsTypeWorksetClosed(worksetTable, type)
                };

                // Path fields are filled only when the external reference can be read. Otherwise
                // SavedPath and PathType stay empty and IsReloadable keeps its default of true.
                ExternalFileReference extRef = SafeGetExternalReference(type);
                if (extRef != null) {
                    ModelPath mp = extRef.GetPath();
                    row.SavedPath = SafeUserVisiblePath(mp);
                    row.PathType = PathTypeToRu(extRef.PathType);
                    // Only a cloud model path clears IsReloadable here. Absolute, relative and
                    // server paths stay reloadable.
                    row.IsReloadable = !IsCloudPath(mp);
                }

                rows.Add(row);
            } catch (Exception ex) {
                _logger.LogError(ex, "Не удалось прочитать связь TypeId={TypeId}", type.Id);
                // The fallback row carries only the id and a best-effort name. IsReloadable is
                // false, so the row reports that it cannot be reloaded from a file.
                rows.Add(new LinkRowInfo {
                    TypeId = type.Id,
                    LinkName = SafeGetName(type),
                    Status = "Ошибка чтения",
                    IsReloadable = false
                });
            }
        }

        // The logged count includes fallback rows written after read errors.
        _logger.LogInformation("Считано связей: {Count}", rows.Count);
        // Sorting is ordinal and case-insensitive, so "b" and "B" sort together regardless of the
        // current culture.
        return rows.OrderBy(r => r.LinkName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <inheritdoc />
    public HashSet<string> GetLinkedFileNames(Document doc) {
        // Runs the full GetLinks read, so every row name is in the set, including a fallback
        // row's. The comparer makes "Tower" and "TOWER" a single entry.
        return GetLinks(doc).Select(r => r.LinkName).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public bool IsWorkshared(Document doc) {
        return doc.IsWorkshared;
    }

    /// <inheritdoc />
    public SelfModelInfo GetSelfModelInfo(Document doc) {
        // Each read goes through SafeGet, so a property that throws or returns null becomes an
        // empty string instead of failing the call.
        string fullPath = SafeGet(() => doc.PathName);
        string title = SafeGet(() => doc.Title);
        string centralPath = SafeGet(() => {
            if (!doc.IsWorkshared) {
                return string.Empty;
            }

            // The central path exists only for workshared models. A non-workshared model yields an
            // empty string before this call is reached.
            ModelPath central = doc.GetWorksharingCentralModelPath();
            return central != null ? SafeUserVisiblePath(central) : string.Empty;
        });

        // Only a trailing ".rvt" is removed, case-insensitively: a title of "Tower.RVT" becomes
        // "Tower", and "Tower" is left as it is.
        if (title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) {
            title = System.IO.Path.GetFileNameWithoutExtension(title);
        }

        return new SelfModelInfo(fullPath, centralPath, title);
    }

    /// <summary>
    /// Turns both a null result and any exception from the delegate into an empty string. The
    /// callers in GetSelfModelInfo rely on this to build the record without null checks.
    /// </summary>
    private static string SafeGet(Func<string> read) {
        try {
            return read() ?? string.Empty;
        } catch {
            return string.Empty;
        }
    }

    /// <inheritdoc />
    public List<string> GetUserWorksetNames(Document doc) {
        // A non-workshared document returns an empty list without touching the workset collector.
        if (!doc.IsWorkshared) {
            return new List<string>();
        }

        return new FilteredWorksetCollector(doc)
            .OfKind(WorksetKind.UserWorkset)
            .ToWorksets()
            .Select(w => w.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<ScannedFile> ScanFolder(string folder, bool includeSubfolders) {
        // A blank path, or a folder that does not exist, returns an empty list, so callers need no
        // separate check.
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) {
            return Array.Empty<ScannedFile>();
        }

        var searchOption = includeSubfolders
            ? System.IO.SearchOption.AllDirectories
            : System.IO.SearchOption.TopDirectoryOnly;

        // Backup copies are filtered out first. ToList runs the whole enumeration here instead of
        // leaving a lazy sequence to the caller.
        return System.IO.Directory.EnumerateFiles(folder, "*.rvt", searchOption)
            .Where(p => !IsBackupFile(p))
            .Select(CreateScannedFile)
            .ToList();
    }

    /// <inheritdoc />
    public LinkOperationResult ReloadFromPath(Document doc, ElementId typeId,
        string newFullPath, bool moveFromClosedWorkset = false) {
        // An id that is missing or not a link type fails at once. The result is named by the full
        // path because no file name has been derived yet.
        if (doc.GetElement(typeId) is not RevitLinkType type) {
            return new LinkOperationResult(newFullPath, false, "Тип связи не найден");
        }

        string name = System.IO.Path.GetFileNameWithoutExtension(newFullPath);
        // Сбрасываем последнюю проблему обработчика ошибок, чтобы статус относился
        // только к этой загрузке.
        LinkOperationSuppressor.Current?.ResetLastProblem();
        // The move happens only on request and only when the type's workset is actually closed.
        // Otherwise moved is null and every later RestoreWorkset call does nothing.
        WorksetMove moved = moveFromClosedWorkset
            ? TryMoveTypeToOpenWorkset(doc, typeId, name)
            : null;

        // Имена экземпляров до загрузки — потом видно, изменилась ли общая площадка.
        Dictionary<ElementId, string> instanceNamesBefore = CaptureInstanceNames(doc, typeId);

        try {
            // The user-visible path is converted to a ModelPath for LoadFrom. The same string is
            // later compared with the saved path to tell whether Revit applied the load.
            var newPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(newFullPath);
            // OpenLastViewed is passed to both load attempts, so the retry opens the link with the
            // same workset settings.
            var worksetConfig = new WorksetConfiguration(WorksetConfigurationOption.OpenLastViewed);
            _logger.LogInformation("Перезагрузка связи '{Name}' из '{Path}'", name, newFullPath);
            // LoadFrom runs outside any transaction opened by this method. The temporary workset
            // move has already been committed in its own transaction.
            LinkLoadResult result = type.LoadFrom(newPath, worksetConfig);

            // Если LoadFrom не удался — выгружаем связь и пробуем загрузить ещё раз.
            if (!IsLoadSuccess(result.LoadResult)) {
                // The second attempt starts from an unloaded link. Its result replaces the first
                // one in everything below.
                _logger.LogWarning(
                    "LoadFrom '{Name}' вернул {Result}; пробуем Unload + LoadFrom",
                    name, result.LoadResult);
                // An Unload failure is only logged. The second LoadFrom still runs.
                try {
                    type.Unload(null);
                } catch (Exception unloadEx) {
                    _logger.LogWarning(unloadEx, "Unload '{Name}' не удался", name);
                }

                // The result of this retry decides success even if it is worse than the first
                // attempt.
                result = type.LoadFrom(newPath, worksetConfig);
            }

            // Example: a first attempt of CantOpenFile followed by a retry of LinkReloaded gives
            // resultOk true. If both attempts fail, the retry's code is what the status text
            // shows.
            bool resultOk = IsLoadSuccess(result.LoadResult);
            _logger.LogInformation("Связь '{Name}': результат {Result} (успех={Ok})",
                name, result.LoadResult, resultOk);

            // On failure the workset is restored first. The translated load code is returned, with
            // any problem the suppressor captured appended after it.
            if (!resultOk) {
                RestoreWorkset(doc, moved, name);
                return new LinkOperationResult(name, false, WithSuppressedReason(LoadResultToRu(result.LoadResult)));
            }

            // Both notes are computed while the type still sits in the temporary open workset.
            // Each note is either empty or starts with ". ", so they can be appended straight to
            // the status text.
            string placementNote = DescribeSharedSiteChange(doc, instanceNamesBefore, name);
            placementNote += CheckSharedCoordinates(doc, typeId, name);

            // Фактический статус — однозначный источник «была ли реальная загрузка».
            LinkedFileStatus? actualStatus = SafeGetStatus(type);

            // Сохранённый путь — по нему видно, применил ли Revit новую загрузку.
            string savedPath = SafeGetSavedPath(type);
            // Вернуть рабочий набор на место — вне зависимости от исхода.
            RestoreWorkset(doc, moved, name);

            // A closed-workset status means Revit does not report whether the link loaded, so the
            // saved path is the remaining evidence. If it equals the requested path, the result is
            // success with a warning. A different path means Revit cancelled the load.
            if (actualStatus == LinkedFileStatus.InClosedWorkset) {
                if (PathsEqual(savedPath, newFullPath)) {
                    // Путь реально обновлён; статус недоступен, пока набор закрыт.
                    _logger.LogInformation(
                        "Связь '{Name}': путь обновлён (набор закрыт, состояние недоступно)", name);
                    // Automatic resolutions recorded by the suppressor are added here, which also
                    // marks the result as a warning.
                    return WithAppliedResolutions(new LinkOperationResult(name, true,
                        $"Загружено. Связь в закрытом рабочем наборе — Revit не показывает её состояние{placementNote}")
                    { Warning = true });
                }

                _logger.LogWarning(
                    "Связь '{Name}': путь не изменился, сохранён '{Path}'", name, savedPath);
                return new LinkOperationResult(name, false,
                    WithSuppressedReason("Путь связи не изменился — Revit отменил загрузку"));
            }

            // A null status (read failed) skips this check and falls through to success. A known
            // status other than Loaded or MaybeReloadable turns a reported success into a failure,
            // for example LinkLoaded with a NotFound status.
            if (actualStatus is { } knownStatus && !IsLoadedStatus(knownStatus)) {
                string statusRu = StatusToRu(knownStatus);
                _logger.LogWarning(
                    "Связь '{Name}': загрузка сообщила об успехе, но состояние «{Status}»", name, statusRu);
                return new LinkOperationResult(name, false,
                    WithSuppressedReason($"Загрузка не состоялась: связь в состоянии «{statusRu}»"));
            }

            // Plain success: the translated load code followed by any shared-site or coordinate
            // notes.
            return WithAppliedResolutions(new LinkOperationResult(name, true,
                LoadResultToRu(result.LoadResult) + placementNote));
        } catch (Exception ex) {
            // Exceptions from path conversion, loading or the notes end here. The workset is put
            // back, and the exception is classified so the caller can flag disk-space and
            // closed-workset cases.
            _logger.LogError(ex, "Ошибка перезагрузки связи '{Name}' из '{Path}'", name, newFullPath);
            RestoreWorkset(doc, moved, name);
            return new LinkOperationResult(name, false, WithSuppressedReason(RevitErrorRu.Describe(ex))) {
                DiskSpace = RevitErrorRu.IsDiskSpace(ex),
                ClosedWorkset = RevitErrorRu.IsClosedWorkset(ex)
            };
        }
    }

    /// <summary>Запись о переносе типа связи из закрытого рабочего набора — для отката.</summary>
    private sealed class WorksetMove {
        /// <summary>
        /// OriginalWorksetId is the raw integer read from the workset parameter, so RestoreWorkset
        /// can write the same value back.
        /// </summary>
        public WorksetMove(ElementId typeId, int originalWorksetId, string targetName) {
            TypeId = typeId;
            OriginalWorksetId = originalWorksetId;
            TargetName = targetName;
        }

        /// <summary>Id типа связи.</summary>
        public ElementId TypeId { get; }

        /// <summary>Id рабочего набора до переноса — куда вернуть.</summary>
        public int OriginalWorksetId { get; }

        /// <summary>Имя набора, в который перенесли.</summary>
        public string TargetName { get; }
    }

    /// <inheritdoc />
    public List<LinkOperationResult> ApplyWorksetAndPin(Document doc, IReadOnlyList<LinkApplyChange> changes) {
        var results = new List<LinkOperationResult>();
        // Null or empty input returns an empty list without starting a transaction.
        if (changes == null || changes.Count == 0) {
            return results;
        }

        bool isWorkshared = doc.IsWorkshared;

        // All changes share this one transaction and one commit. Each change has its own try, so a
        // failing change adds an error result and the loop moves on to the next one.
        using var tx = new Transaction(doc, "LorroFen: Рабочие наборы и фиксация связей");
        tx.Start();
        // The name-to-id map is built once and extended by GetOrCreateWorkset. A workset created
        // for one change is reused by later changes with the same name in any letter case.
        var nameToWorkset = isWorkshared ? BuildWorksetMap(doc) : new Dictionary<string, WorksetId>();

        foreach (LinkApplyChange change in changes) {
            string linkName = change.LinkName;
            try {
                WorksetId targetWorksetId = null;
                // A blank or null target name, or a non-workshared model, leaves targetWorksetId
                // null. In that case only pin changes are written.
                if (isWorkshared && !string.IsNullOrWhiteSpace(change.WorksetName)) {
                    targetWorksetId = GetOrCreateWorkset(doc, change.WorksetName, nameToWorkset);
                }

                // anyBusy records that at least one element was held by another user. changed
                // counts real writes, because TrySetWorkset and the pin check skip values that
                // already match.
                bool anyBusy = false;
                int changed = 0;

                // The type's workset is changed along with the instances'. A type held by another
                // user marks the change busy, but its instances are still processed.
                if (targetWorksetId != null && change.TypeId != null) {
                    if (IsOwnedByOther(doc, change.TypeId, isWorkshared)) {
                        anyBusy = true;
                    } else {
                        Element typeElement = doc.GetElement(change.TypeId);
                        if (typeElement != null) {
                            changed += TrySetWorkset(typeElement, targetWorksetId);
                        }
                    }
                }

                // Instance ids that no longer resolve are skipped silently and do not count as
                // busy.
                foreach (ElementId instanceId in change.InstanceIds) {
                    Element instance = doc.GetElement(instanceId);
                    if (instance == null) {
                        continue;
                    }

                    if (IsOwnedByOther(doc, instanceId, isWorkshared)) {
                        anyBusy = true;
                        continue;
                    }

                    if (targetWorksetId != null) {
                        changed += TrySetWorkset(instance, targetWorksetId);
                    }

                    // Pin is written only when a value was requested and it differs from the
                    // current one.
                    if (change.Pinned.HasValue && instance.Pinned != change.Pinned.Value) {
                        instance.Pinned = change.Pinned.Value;
                        changed++;
                    }
                }

                // Busy with no writes is a failure flagged Occupied. Busy with some writes is a
                // partial success. Writes with nothing busy is a success. With nothing busy and
                // nothing written, no result is added, so unchanged rows are absent from the list.
                // Example: three instances, one held by another user, pin changed on the other two
                // gives changed 2 and "Частично".
                if (anyBusy && changed == 0) {
                    results.Add(new LinkOperationResult(linkName, false, "Занято другим пользователем") {
                        Occupied = true
                    });
                } else if (anyBusy) {
                    results.Add(new LinkOperationResult(linkName, true, "Частично (часть занята другим пользователем)"));
                } else if (changed > 0) {
                    results.Add(new LinkOperationResult(linkName, true, "РН/фиксация изменены"));
                }
            } catch (Exception ex) {
                // The exception is reported for this change only. The shared transaction is not
                // rolled back, and the loop continues with the next change.
                _logger.LogError(ex, "Ошибка применения РН/фиксации для '{Name}'", linkName);
                results.Add(new LinkOperationResult(linkName, false, "РН/фиксация: " + RevitErrorRu.Describe(ex)));
            }
        }

        // Commit runs once after the loop, whatever the individual outcomes were.
        tx.Commit();
        return results;
    }

    /// <inheritdoc />
    public LinkOperationResult AddLink(Document doc, string fullPath, LinkPlacement placement,
        string worksetName, bool pinned) {
        // The name is taken from the path before anything can fail, so every result, including
        // error results, carries the file name without extension.
        string name = System.IO.Path.GetFileNameWithoutExtension(fullPath);
        // Сбрасываем последнюю проблему обработчика ошибок — «чистый» старт.
        LinkOperationSuppressor.Current?.ResetLastProblem();
        try {
            var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(fullPath);
            // The constructor argument is the relative-path flag, so false links the file by its
            // absolute path.
            var options = new RevitLinkOptions(false);

            _logger.LogInformation("Добавление связи '{Name}' из '{Path}'", name, fullPath);

            // Type creation, instance placement, workset and pin all happen in one transaction.
            // Leaving by exception disposes it without a commit, so Revit rolls back the new type
            // as well.
            using var tx = new Transaction(doc, "LorroFen: Добавление связи");
            tx.Start();

            LinkLoadResult loadResult = RevitLinkType.Create(doc, modelPath, options);
            // A load code outside IsLoadSuccess rolls back explicitly and returns the translated
            // code. The suppressor's problem is not appended on this path.
            if (!IsLoadSuccess(loadResult.LoadResult)) {
                _logger.LogWarning("Не удалось создать тип связи '{Name}': {Result}", name, loadResult.LoadResult);
                tx.RollBack();
                return new LinkOperationResult(name, false, LoadResultToRu(loadResult.LoadResult));
            }

            ElementId typeId = loadResult.ElementId;
            RevitLinkInstance instance;
            bool placementFallback = false;
            string placementNote = "Добавлено";
            // Only a Shared placement that fails with a shared-coordinate mismatch falls back to
            // Origin. Any other exception leaves through the outer catch, and the transaction is
            // rolled back.
            try {
                instance = RevitLinkInstance.Create(doc, typeId, ToImportPlacement(placement));
            } catch (Exception ex) when (placement == LinkPlacement.Shared && RevitErrorRu.IsSharedCoordinateMismatch(ex)) {
                // общие координаты моделей разные — ставим по внутренним началам и помечаем результат
                _logger.LogWarning(
                    "У '{Name}' разные общие координаты — размещаю по внутренним началам", name);
                instance = RevitLinkInstance.Create(doc, typeId, ImportPlacement.Origin);
                placementFallback = true;
                placementNote = "Добавлено по внутренним началам (у моделей разные общие координаты)";
            }

            // Workset is applied only for a workshared model with a non-blank name. Both the
            // instance and the type are moved, and TrySetWorkset quietly skips a read-only
            // parameter.
            if (doc.IsWorkshared && !string.IsNullOrWhiteSpace(worksetName)) {
                var nameToWorkset = BuildWorksetMap(doc);
                WorksetId targetWorksetId = GetOrCreateWorkset(doc, worksetName, nameToWorkset);
                TrySetWorkset(instance, targetWorksetId);

                Element type = doc.GetElement(typeId);
                if (type != null) {
                    TrySetWorkset(type, targetWorksetId);
                }
            }

            // With pinned false, the instance keeps the pin state Revit gave it on creation.
            if (pinned) {
                instance.Pinned = true;
            }

            tx.Commit();
            _logger.LogInformation("Связь '{Name}' добавлена{Warn}", name,
                placementFallback ? " (запасное размещение)" : "");
            // Warning is set here only for the fallback placement. WithAppliedResolutions may set
            // it as well when Revit errors were resolved automatically.
            return WithAppliedResolutions(new LinkOperationResult(name, true, placementNote) {
                CreatedTypeId = typeId,
                Warning = placementFallback
            });
        } catch (Exception ex) {
            // Only disk space is classified here. The closed-workset flag is not set by this
            // method.
            _logger.LogError(ex, "Ошибка добавления связи '{Name}' из '{Path}'", name, fullPath);
            return new LinkOperationResult(name, false, RevitErrorRu.Describe(ex)) {
                DiskSpace = RevitErrorRu.IsDiskSpace(ex)
            };
        }
    }

    /// <summary>
    /// Сверяет общие координаты хоста и загруженной связи. Если расхождение в плане
    /// не меньше <see cref="CoordinateMismatchMeters"/>, возвращает примечание о том,
    /// что Revit не привяжет связь к общей площадке; иначе пустую строку.
    /// </summary>
    private string CheckSharedCoordinates(Document doc, ElementId typeId, string name) {
        try {
            // Only the first instance of the type is checked. If there is none, or its link
            // document is not loaded, no note is produced.
            var instance = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .FirstOrDefault(i => i.GetTypeId() == typeId);
            Document linkDoc = instance == null ? null : SafeLinkDocument(instance);
            if (linkDoc == null) {
                return string.Empty;
            }

            // Both positions are taken at the internal origin of each document's active location.
            // A missing position on either side produces no note.
            ProjectPosition hostPosition = SafeActivePosition(doc);
            ProjectPosition linkPosition = SafeActivePosition(linkDoc);
            if (hostPosition == null || linkPosition == null) {
                return string.Empty;
            }

            // Differences are in feet and are converted to metres before the planar distance is
            // taken. Example: host east-west 40000 ft, link 0, north-south equal gives 40000 ×
            // 0.3048 = 12192 m, which is above the 10000 m threshold, so the note says about 12
            // km.
            double eastWest = (hostPosition.EastWest - linkPosition.EastWest) * FeetToMeters;
            double northSouth = (hostPosition.NorthSouth - linkPosition.NorthSouth) * FeetToMeters;
            double delta = Math.Sqrt(eastWest * eastWest + northSouth * northSouth);

            // The log shows raw positions in feet and the distance in kilometres with one decimal,
            // which is 12.2 for the example above.
            _logger.LogInformation(
                "Связь '{Name}': общие координаты — хост ({HostE:0}; {HostN:0}), связь ({LinkE:0}; {LinkN:0}), расхождение {Km:0.#} км",
                name, hostPosition.EastWest, hostPosition.NorthSouth,
                linkPosition.EastWest, linkPosition.NorthSouth, delta / 1000.0);

            // Anything under the threshold counts as the same coordinate system. Elevation and
            // angle are not compared.
            if (delta < CoordinateMismatchMeters) {
                return string.Empty;
            }

            _logger.LogWarning(
                "Связь '{Name}': общие координаты в разных системах — привязка к общей площадке невозможна", name);
            // The note starts with ". " so ReloadFromPath can append it directly to the status.
            return $". Общие координаты связи не совпадают с координатами проекта " +
                   $"(расхождение ~{delta / 1000.0:0} км), поэтому Revit не привязывает её " +
                   "к общей площадке — координаты нужно опубликовать в самом файле связи";
        } catch (Exception ex) {
            // Any failure during the comparison yields an empty note, so the reload result never
            // depends on this check succeeding.
            _logger.LogWarning(ex, "Связь '{Name}': не удалось сверить общие координаты", name);
            return string.Empty;
        }
    }

    /// <summary>
    /// Положение активной площадки документа для начала координат; null при ошибке.
    /// </summary>
    private static ProjectPosition SafeActivePosition(Document document) {
        try {
            // A null active location gives null through the null-conditional operator, the same
            // result as a thrown exception.
            return document.ActiveProjectLocation?.GetProjectPosition(XYZ.Zero);
        } catch {
            return null;
        }
    }

    /// <inheritdoc />
    public string DumpCoordinateDiagnostics(Document doc, IReadOnlyList<ElementId> typeIds) {
        // inspected counts only ids that resolve to a link type. Ids of other or deleted elements
        // are skipped and do not change the summary.
        int inspected = 0;
        try {
            _logger.LogInformation("=== ДИАГНОСТИКА КООРДИНАТ: начало ===");
            // The host's own locations are logged first, so each link block below can be compared
            // with them.
            DumpDocumentLocations(doc, "ХОСТ-МОДЕЛЬ " + SafeTitle(doc));

            // Instances are grouped once by type id, as in GetLinks, instead of filtering the
            // document again for each requested type.
            var instancesByType = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .GroupBy(i => i.GetTypeId())
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (ElementId typeId in typeIds) {
                if (doc.GetElement(typeId) is not RevitLinkType type) {
                    continue;
                }

                inspected++;
                _logger.LogInformation("--- Связь '{Name}' (тип {Id}) ---", SafeGetName(type), typeId);
                _logger.LogInformation("  Состояние: {Status}", SafeStatus(type));
                _logger.LogInformation("  Сохранённый путь: {Path}", SafeGetSavedPath(type));

                // A type without instances gets a single line, with no transform or document dump.
                if (!instancesByType.TryGetValue(typeId, out List<RevitLinkInstance> instances)) {
                    _logger.LogInformation("  Экземпляров нет");
                    continue;
                }

                foreach (RevitLinkInstance instance in instances) {
                    _logger.LogInformation("  Экземпляр {Id}: имя «{Name}»", instance.Id, SafeInstanceName(instance));
                    _logger.LogInformation("    Общая площадка из имени: «{Site}»",
                        SharedSiteFromName(SafeInstanceName(instance)));
                    // The transform belongs to the host's instance, so it is logged even when the
                    // link document below turns out to be unavailable.
                    DumpTransform(instance);

                    // A null document skips only the location dump for this instance. The loop
                    // continues with the next instance.
                    Document linkDoc = SafeLinkDocument(instance);
                    if (linkDoc == null) {
                        _logger.LogInformation("    Документ связи недоступен (связь не загружена)");
                        continue;
                    }

                    DumpDocumentLocations(linkDoc, "    ДОКУМЕНТ СВЯЗИ " + SafeTitle(linkDoc));
                }
            }

            _logger.LogInformation("=== ДИАГНОСТИКА КООРДИНАТ: конец ===");
        } catch (Exception ex) {
            // The dump helpers catch their own errors and log them as lines. Only a failure in
            // this loop itself, such as while grouping instances, ends here with the short failure
            // text.
            _logger.LogError(ex, "Сбой диагностики координат");
            return "Диагностика прервана ошибкой — подробности в журнале.";
        }

        // The returned text is what the UI shows. It repeats the number of link types inspected.
        return $"Диагностика записана в журнал (%AppData%\\LorroFen\\logs). Связей: {inspected}.";
    }

    /// <summary>
    /// The active location and the full location list are read in separate tries, so a failure in
    /// one still lets the other be logged.
    /// </summary>
    private void DumpDocumentLocations(Document document, string caption) {
        _logger.LogInformation("{Caption}", caption);

        try {
            ProjectLocation active = document.ActiveProjectLocation;
            _logger.LogInformation("  Активная площадка: «{Name}» (Id {Id})",
                SafeLocationName(active), active?.Id);
        } catch (Exception ex) {
            _logger.LogInformation("  Активная площадка недоступна: {Message}", ex.Message);
        }

        try {
            int found = 0;
            // found serves both as the 1-based index in the log and as the empty-list check
            // afterwards.
            foreach (ProjectLocation location in document.ProjectLocations) {
                found++;
                _logger.LogInformation("  Площадка {Index}: «{Name}» (Id {Id}) {Position}",
                    found, SafeLocationName(location), location.Id, DescribePosition(location));
            }

            if (found == 0) {
                _logger.LogInformation("  Площадок нет");
            }
        } catch (Exception ex) {
            _logger.LogInformation("  Список площадок недоступен: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Position is read at the internal origin. East-west, north-south and elevation are in feet as
    /// Revit stores them, and the angle is in radians.
    /// </summary>
    private static string DescribePosition(ProjectLocation location) {
        try {
            ProjectPosition position = location.GetProjectPosition(XYZ.Zero);
            return $"В/З={position.EastWest:0.###}; С/Ю={position.NorthSouth:0.###}; " +
                   $"отметка={position.Elevation:0.###}; угол={position.Angle:0.######}";
        } catch (Exception ex) {
            return "(позиция недоступна: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// From the instance's own transform, only the origin and the X and Y of BasisX are logged. The
    /// total transform contributes only its origin.
    /// </summary>
    private void DumpTransform(RevitLinkInstance instance) {
        try {
            Transform own = instance.GetTransform();
            Transform total = instance.GetTotalTransform();
            _logger.LogInformation(
                "    Трансформация: начало ({X:0.###}; {Y:0.###}; {Z:0.###}), поворот X ({BX:0.###}; {BY:0.###})",
                own.Origin.X, own.Origin.Y, own.Origin.Z, own.BasisX.X, own.BasisX.Y);
            _logger.LogInformation(
                "    Полная трансформация: начало ({X:0.###}; {Y:0.###}; {Z:0.###})",
                total.Origin.X, total.Origin.Y, total.Origin.Z);
        } catch (Exception ex) {
            _logger.LogInformation("    Трансформация недоступна: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the link document cannot be obtained, including when GetLinkDocument
    /// throws.
    /// </summary>
    private static Document SafeLinkDocument(RevitLinkInstance instance) {
        try {
            return instance.GetLinkDocument();
        } catch {
            return null;
        }
    }

    /// <summary>
    /// A title that cannot be read is replaced by "(без имени)", so the caption lines in the log
    /// are never missing.
    /// </summary>
    private static string SafeTitle(Document document) {
        try {
            return document.Title;
        } catch {
            return "(без имени)";
        }
    }

    /// <summary>
    /// Distinguishes a null location, shown as "(нет)", from a name that throws, shown as "(имя
    /// недоступно)".
    /// </summary>
    private static string SafeLocationName(ProjectLocation location) {
        try {
            return location?.Name ?? "(нет)";
        } catch {
            return "(имя недоступно)";
        }
    }

    /// <summary>
    /// Maps each instance id of the type to its current name. On an error, the names read so far
    /// are kept, so the later comparison covers only those instances.
    /// </summary>
    private Dictionary<ElementId, string> CaptureInstanceNames(Document doc, ElementId typeId) {
        var names = new Dictionary<ElementId, string>();
        try {
            foreach (RevitLinkInstance instance in new FilteredElementCollector(doc)
                         .OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>()
                         .Where(i => i.GetTypeId() == typeId)) {
                names[instance.Id] = SafeInstanceName(instance);
            }
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Не удалось прочитать имена экземпляров связи");
        }

        return names;
    }

    /// <summary>
    /// Сравнивает прежние имена экземпляров с новыми и описывает изменение общей
    /// площадки, которую Revit хранит в имени экземпляра. Возвращает примечание
    /// о сменившейся или восстановленной площадке либо пустую строку.
    /// </summary>
    private string DescribeSharedSiteChange(Document doc, Dictionary<ElementId, string> before, string name) {
        // No instances before the load means nothing to compare, so the note is empty.
        if (before.Count == 0) {
            return string.Empty;
        }

        var lostSites = new List<string>();
        var restoredSites = new List<string>();
        try {
            foreach (KeyValuePair<ElementId, string> previous in before) {
                // Instances that disappeared after the load are skipped, not reported.
                if (doc.GetElement(previous.Key) is not RevitLinkInstance instance) {
                    continue;
                }

                string after = SafeInstanceName(instance);
                // Unchanged names are skipped. A changed name is logged even when its site part
                // stays the same.
                if (after == previous.Value) {
                    continue;
                }

                _logger.LogWarning(
                    "Связь '{Name}': имя экземпляра изменилось. Было «{Before}», стало «{After}»",
                    name, previous.Value, after);
                string siteBefore = SharedSiteFromName(previous.Value);
                string siteAfter = SharedSiteFromName(after);
                if (siteBefore != siteAfter) {
                    // Example: a site of "<x>" before and "North" after counts as restored.
                    // "North" before and "<x>" or "South" after counts as lost. Any change that is
                    // not from an angle-bracket value to a real site counts as lost.
                    if (IsNotShared(siteBefore) && !IsNotShared(siteAfter)) {
                        restoredSites.Add(siteAfter);
                    } else {
                        lostSites.Add($"было «{siteBefore}», стало «{siteAfter}»");
                    }
                }
            }
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Связь '{Name}': не удалось сверить общую площадку", name);
            return string.Empty;
        }

        // Lost sites take priority: if any instance lost its site, restored ones are not
        // mentioned. Distinct merges identical entries from several instances of the same type.
        if (lostSites.Count > 0) {
            return ". ВНИМАНИЕ: общая площадка изменилась (" + string.Join("; ", lostSites.Distinct())
                   + ") — задать её из плагина нельзя, поправьте в свойствах связи";
        }

        if (restoredSites.Count > 0) {
            return ". Общая площадка восстановлена: «" + string.Join("», «", restoredSites.Distinct()) + "»";
        }

        return string.Empty;
    }

    /// <summary>
    /// A site wrapped in angle brackets, such as "&lt;x&gt;", is read as "no shared site". An empty
    /// string does not count as such.
    /// </summary>
    private static bool IsNotShared(string site) {
        return site.StartsWith("<", StringComparison.Ordinal) && site.EndsWith(">", StringComparison.Ordinal);
    }

    /// <summary>
    /// Used both before and after a load. An unreadable name becomes empty, which
    /// SharedSiteFromName turns into an empty site.
    /// </summary>
    private static string SafeInstanceName(RevitLinkInstance instance) {
        try {
            return instance.Name ?? string.Empty;
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Имя общей площадки из имени экземпляра связи: часть после последнего « : »
    /// без префикса «позиция » / «position ».
    /// </summary>
    public static string SharedSiteFromName(string instanceName) {
        // A blank or null name gives an empty site, the same value GetLinks stores when a type has
        // no instance.
        if (string.IsNullOrWhiteSpace(instanceName)) {
            return string.Empty;
        }

        // Example: "A : B : position North" takes the part after the last " : ", which is
        // "position North", and removing the prefix gives "North". A name without " : " is used
        // whole, so "Site X" returns "Site X". Prefix matching ignores case, and only the first
        // matching prefix is removed.
        int colon = instanceName.LastIndexOf(" : ", StringComparison.Ordinal);
        string position = (colon < 0 ? instanceName : instanceName.Substring(colon + 3)).Trim();
        foreach (string prefix in new[] { "позиция ", "position " }) {
            if (position.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                return position.Substring(prefix.Length).Trim();
            }
        }

        return position;
    }

    /// <summary>
    /// Revit не загружает связь, тип которой лежит в закрытом рабочем наборе. Тип
    /// переносят в открытый набор на время загрузки, после неё возвращают обратно через
    /// <see cref="RestoreWorkset"/>. Если открытых наборов нет, создаётся набор
    /// <see cref="FallbackWorksetName"/>.
    /// </summary>
    private WorksetMove TryMoveTypeToOpenWorkset(Document doc, ElementId typeId, string name) {
        // Non-workshared documents have no worksets, so nothing is moved and null is returned.
        if (!doc.IsWorkshared) {
            return null;
        }

        try {
            Element type = doc.GetElement(typeId);
            if (type == null) {
                return null;
            }

            WorksetTable table = doc.GetWorksetTable();
            Workset current = table.GetWorkset(type.WorksetId);
            // A current workset that is open needs no move. Null is returned, and RestoreWorkset
            // later does nothing.
            if (current == null || current.IsOpen) {
                return null;
            }

            // The workset is changed through its built-in parameter. A missing or read-only
            // parameter ends the attempt with a warning and no move.
            Parameter paramWorkset = type.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (paramWorkset == null || paramWorkset.IsReadOnly) {
                _logger.LogWarning("Связь '{Name}': рабочий набор типа изменить нельзя", name);
                return null;
            }

            // The original id is captured before the transaction, so RestoreWorkset can write back
            // the exact value.
            int originalWorksetId = paramWorkset.AsInteger();

            // The move is committed in its own transaction before LoadFrom runs. RestoreWorkset
            // later uses a separate one.
            using var tx = new Transaction(doc, "LorroFen: Перенос типа связи в открытый рабочий набор");
            tx.Start();

            // Сначала ищем подходящий открытый набор; только если его нет — создаём свой.
            Workset target = FindOpenWorkset(doc, table, typeId) ?? CreateOpenWorkset(doc, name);
            // If both lookups fail, the transaction is rolled back and the type stays where it
            // was.
            if (target == null) {
                tx.RollBack();
                return null;
            }

            paramWorkset.Set(target.Id.ToInt());
            tx.Commit();

            _logger.LogInformation("Связь '{Name}': тип перенесён из закрытого РН '{From}' в открытый '{To}'",
                name, current.Name, target.Name);
            // The returned record is the only handle for undoing the move. ReloadFromPath passes
            // it to RestoreWorkset on each exit path.
            return new WorksetMove(typeId, originalWorksetId, target.Name);
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Связь '{Name}': не удалось перенести тип в открытый рабочий набор", name);
            return null;
        }
    }

    /// <summary>
    /// Открытый рабочий набор для временного переноса: сначала набор экземпляра этой связи,
    /// затем активный набор, затем первый открытый.
    /// </summary>
    private static Workset FindOpenWorkset(Document doc, WorksetTable table, ElementId typeId) {
        // Only open user worksets are candidates. With none, null tells the caller to create one.
        var open = new FilteredWorksetCollector(doc)
            .OfKind(WorksetKind.UserWorkset)
            .ToWorksets()
            .Where(w => w.IsOpen)
            .ToList();
        if (open.Count == 0) {
            return null;
        }

        // First preference: the workset of the first instance of this link type, if that workset
        // is open. An exception falls through to the next preference.
        try {
            RevitLinkInstance instance = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .FirstOrDefault(i => i.GetTypeId() == typeId);
            if (instance != null) {
                Workset byInstance = open.FirstOrDefault(w => w.Id == instance.WorksetId);
                if (byInstance != null) {
                    return byInstance;
                }
            }
        } catch {
            // перебираем дальше
        }

        // Second preference is the active workset. The third, reached when both fail or throw, is
        // the first open workset in collector order.
        try {
            Workset byView = open.FirstOrDefault(w => w.Id == table.GetActiveWorksetId());
            if (byView != null) {
                return byView;
            }
        } catch {
            // перебираем дальше
        }

        return open[0];
    }

    /// <summary>
    /// Создаёт отдельный рабочий набор, когда в модели открытых наборов нет.
    /// Вызывать внутри транзакции. На ошибке — null и лог.
    /// </summary>
    private Workset CreateOpenWorkset(Document doc, string linkName) {
        try {
            // Example: if "LorroFen_Обновление связей" already exists, the loop tries the same
            // name with " 2", then " 3", and so on until the name is unique.
            string unique = FallbackWorksetName;
            int suffix = 2;
            while (!WorksetTable.IsWorksetNameUnique(doc, unique)) {
                unique = $"{FallbackWorksetName} {suffix++}";
            }

            // Needs the caller's open transaction. A failure returns null, and
            // TryMoveTypeToOpenWorkset then rolls back.
            Workset created = Workset.Create(doc, unique);
            _logger.LogInformation(
                "Связь '{Link}': открытых рабочих наборов не было — создан набор '{Name}'", linkName, unique);
            return created;
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Связь '{Link}': не удалось создать рабочий набор для переноса", linkName);
            return null;
        }
    }

    /// <summary>
    /// Does nothing for a null move or a type that no longer resolves. Otherwise writes the
    /// original workset id back in its own transaction. Failures are logged and never thrown, so a
    /// reload result is not replaced by a restore error.
    /// </summary>
    private void RestoreWorkset(Document doc, WorksetMove move, string name) {
        if (move == null) {
            return;
        }

        try {
            Element type = doc.GetElement(move.TypeId);
            if (type == null) {
                return;
            }

            Parameter param = type.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (param == null || param.IsReadOnly) {
                return;
            }

            using var tx = new Transaction(doc, "LorroFen: Возврат рабочего набора типа связи");
            tx.Start();
            param.Set(move.OriginalWorksetId);
            tx.Commit();
            _logger.LogInformation("Связь '{Name}': рабочий набор типа возвращён на место", name);
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Связь '{Name}': не удалось вернуть рабочий набор типа", name);
        }
    }

    /// <summary>
    /// Appends whatever problem the suppressor captured. With no suppressor, or an empty problem,
    /// the status is returned unchanged.
    /// </summary>
    private static string WithSuppressedReason(string status) {
        string suppressed = LinkOperationSuppressor.Current?.LastSuppressedProblem ?? string.Empty;
        return suppressed.Length == 0 ? status : $"{status}. Revit сообщил: {suppressed}";
    }

    /// <summary>
    /// Если при операции ошибки Revit были разрешены автоматически, добавляет их
    /// имена в статус и помечает результат как предупреждение.
    /// </summary>
    private static LinkOperationResult WithAppliedResolutions(LinkOperationResult result) {
        // The record is rebuilt, not modified, and every init property is copied by hand. A new
        // property added to LinkOperationResult has to be copied here too, or it is lost on this
        // path.
        IReadOnlyList<string> resolutions = LinkOperationSuppressor.Current?.AppliedResolutions;
        if (resolutions == null || resolutions.Count == 0) {
            return result;
        }

        // Example: resolutions "A" and "B" become «A», «B» inside the status text.
        string names = string.Join("», «", resolutions);
        return new LinkOperationResult(result.LinkName, result.Success,
            result.Status + $". Ошибки Revit разрешены автоматически: «{names}» — зависимые элементы " +
            $"(например, размеры по связи) удалены") {
            CreatedTypeId = result.CreatedTypeId,
            Occupied = result.Occupied,
            DiskSpace = result.DiskSpace,
            ClosedWorkset = result.ClosedWorkset,
            Warning = true,
            AutoResolved = true
        };
    }

    /// <summary>
    /// Проставляет рабочий набор на элемент, только если он действительно отличается.
    /// Возвращает 1, если запись была, иначе 0.
    /// </summary>
    private static int TrySetWorkset(Element element, WorksetId worksetId) {
        // Works on the built-in workset parameter, so it applies equally to types and instances. A
        // missing or read-only parameter returns 0 without writing.
        Parameter paramWorkset = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
        if (paramWorkset == null || paramWorkset.IsReadOnly) {
            return 0;
        }

        // Compares integer values, so applying the same workset again writes nothing and returns
        // 0, and ApplyWorksetAndPin's changed count stays accurate.
        if (paramWorkset.AsInteger() == worksetId.ToInt()) {
            return 0;
        }

        paramWorkset.Set(worksetId.ToInt());
        return 1;
    }

    /// <summary>
    /// Non-workshared documents have no ownership. A failed checkout query counts as not owned, so
    /// the write is attempted and any error lands in the caller's catch.
    /// </summary>
    private static bool IsOwnedByOther(Document doc, ElementId elementId, bool isWorkshared) {
        if (!isWorkshared) {
            return false;
        }

        try {
            return WorksharingUtils.GetCheckoutStatus(doc, elementId) == CheckoutStatus.OwnedByOtherUser;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Keys ignore case. If two user worksets differ only by case, the later one in collector order
    /// wins.
    /// </summary>
    private static Dictionary<string, WorksetId> BuildWorksetMap(Document doc) {
        var map = new Dictionary<string, WorksetId>(StringComparer.OrdinalIgnoreCase);
        foreach (Workset w in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets()) {
            map[w.Name] = w.Id;
        }

        return map;
    }

    /// <summary>
    /// Must run inside an open transaction because it may create a workset.
    /// </summary>
    private WorksetId GetOrCreateWorkset(Document doc, string name, Dictionary<string, WorksetId> nameToWorkset) {
        // The name is trimmed first, so " Links " and "Links" resolve to the same workset, and the
        // trimmed name is the cache key.
        string trimmed = name.Trim();

        // сначала кэш «имя РН → Id», затем поиск по модели, иначе создание
        if (nameToWorkset.TryGetValue(trimmed, out WorksetId existingId)) {
            return existingId;
        }

        // A name that is not unique already exists somewhere in the table. The search covers every
        // workset kind, not just user ones, and a match is added to the cache.
        if (!WorksetTable.IsWorksetNameUnique(doc, trimmed)) {
            Workset existing = new FilteredWorksetCollector(doc).ToWorksets()
                .FirstOrDefault(w => string.Equals(w.Name, trimmed, StringComparison.OrdinalIgnoreCase));
            if (existing != null) {
                nameToWorkset[trimmed] = existing.Id;
                return existing.Id;
            }
        }

        // Reached when the name is unique, or when the search finds no case-insensitive match.
        Workset created = Workset.Create(doc, trimmed);
        _logger.LogInformation("Создан рабочий набор '{Name}'", trimmed);
        nameToWorkset[trimmed] = created.Id;
        return created.Id;
    }

    /// <summary>
    /// Закрытость рабочего набора типа связи, не пробрасывая исключение наружу.
    /// При ошибке чтения рабочего набора считаем набор открытым (false).
    /// </summary>
    private static bool IsTypeWorksetClosed(WorksetTable worksetTable, RevitLinkType type) {
        // A null table marks a non-workshared document, where no workset can be closed.
        if (worksetTable == null) {
            return false;
        }

        try {
            Workset ws = worksetTable.GetWorkset(type.WorksetId);
            return ws != null && !ws.IsOpen;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Безопасное получение имени рабочего набора экземпляра связи.
    /// При ошибке чтения возвращает пустую строку.
    /// </summary>
    private static string GetInstanceWorksetName(WorksetTable worksetTable, RevitLinkInstance instance) {
        // A null table (non-workshared) or no instance gives an empty name.
        if (worksetTable == null || instance == null) {
            return string.Empty;
        }

        try {
            return worksetTable.GetWorkset(instance.WorksetId)?.Name ?? string.Empty;
        } catch {
            return string.Empty;
        }
    }

    // === безопасные вызовы Revit API ===

    /// <summary>Безопасная проверка, что связь — верхнего уровня.</summary>
    private static bool IsTopLevel(RevitLinkType type) {
        // An unreadable nesting flag counts as top level, so the type stays in the table rather
        // than disappearing.
        try {
            return !type.IsNestedLink;
        } catch {
            return true;
        }
    }

    /// <summary>
    /// Falls back to the raw type name, then to "(без имени)" when the type itself is null.
    /// </summary>
    private static string SafeGetName(RevitLinkType type) {
        try {
            return GetLinkDisplayName(type, SafeGetExternalReference(type));
        } catch {
            return type?.Name ?? "(без имени)";
        }
    }

    private static string SafeStatus(RevitLinkType type) {
        try {
            return StatusToRu(type.GetLinkedFileStatus());
        } catch {
            return string.Empty;
        }
    }

    private static string SafeAttachment(RevitLinkType type) {
        try {
            return AttachmentToRu(type.AttachmentType);
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// A null instance, meaning a type without placements, reads as not pinned.
    /// </summary>
    private static bool SafePinned(RevitLinkInstance instance) {
        try {
            return instance?.Pinned ?? false;
        } catch {
            return false;
        }
    }

    /// <summary>Безопасное получение внешней ссылки на файл.</summary>
    private static ExternalFileReference SafeGetExternalReference(RevitLinkType type) {
        try {
            return type.GetExternalFileReference();
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Отображаемое имя связи. Если известен путь к внешнему файлу, возвращается
    /// имя этого файла без расширения; иначе используется запасной вариант — имя
    /// типа связи из Revit, у которого расширение «.rvt» тоже убирается.
    /// </summary>
    private static string GetLinkDisplayName(RevitLinkType type, ExternalFileReference extRef) {
        // Example: a reference to "D:\Models\Tower.rvt" gives "Tower". An unreadable or empty path
        // falls back to the type name, where "Tower.rvt" also becomes "Tower".
        if (extRef != null) {
            try {
                string fileName = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath());
                if (!string.IsNullOrEmpty(fileName)) {
                    return System.IO.Path.GetFileNameWithoutExtension(fileName);
                }
            } catch {
                // путь не прочитался — берём имя типа связи
            }
        }

        string typeName = type.Name;
        return typeName.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)
            ? System.IO.Path.GetFileNameWithoutExtension(typeName)
            : typeName;
    }

    private static string SafeUserVisiblePath(ModelPath path) {
        try {
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// An unreadable cloud flag counts as not cloud, so the row stays reloadable.
    /// </summary>
    private static bool IsCloudPath(ModelPath path) {
        try {
            return path.CloudPath;
        } catch {
            return false;
        }
    }

    /// <summary>Безопасное чтение атрибутов одного RVT-файла для сканирования папки.</summary>
    private static ScannedFile CreateScannedFile(string path) {
        // If the file attributes cannot be read, the entry is kept with a default timestamp and
        // zero size instead of being dropped.
        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        try {
            var info = new System.IO.FileInfo(path);
            return new ScannedFile(path, name, info.LastWriteTime, info.Length);
        } catch {
            return new ScannedFile(path, name, default, 0L);
        }
    }

    /// <summary>
    /// Признак резервной копии Revit («Имя.0001.rvt», «Имя.0002.rvt», ...):
    /// перед «.rvt» стоят точка и четыре цифры.
    /// </summary>
    private static bool IsBackupFile(string fullPath) {
        // Example: "Tower.0001.rvt" becomes "Tower.0001" and then ".0001", which has length 5, a
        // leading dot and four digits, so it is a backup. "Tower.rvt" gives "" and "Tower.v2.rvt"
        // gives ".v2", and both fail the length test.
        string ext = System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(fullPath));
        return ext.Length == 5
               && ext.StartsWith(".")
               && ext.Skip(1).All(char.IsDigit);
    }

    /// <summary>
    /// Any value outside the four known members falls back to Origin instead of throwing.
    /// </summary>
    private static ImportPlacement ToImportPlacement(LinkPlacement placement) {
        return placement switch {
            LinkPlacement.Origin => ImportPlacement.Origin,
            LinkPlacement.Centered => ImportPlacement.Centered,
            LinkPlacement.Shared => ImportPlacement.Shared,
            LinkPlacement.Site => ImportPlacement.Site,
            _ => ImportPlacement.Origin
        };
    }

    /// <summary>
    /// Безопасное чтение статуса связи напрямую из Revit API.
    /// Если данные недоступны, возвращает null.
    /// </summary>
    private static LinkedFileStatus? SafeGetStatus(RevitLinkType type) {
        // Null here means "unknown". ReloadFromPath then skips both status checks and reports
        // success.
        try {
            return type.GetLinkedFileStatus();
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Безопасное чтение текущего сохранённого пути связи. Используется для проверки,
    /// изменился ли путь после операции загрузки.
    /// </summary>
    private static string SafeGetSavedPath(RevitLinkType type) {
        // Returns an empty string when the reference or its path cannot be read. PathsEqual never
        // matches an empty string.
        ExternalFileReference extRef = SafeGetExternalReference(type);
        return extRef != null ? SafeUserVisiblePath(extRef.GetPath()) : string.Empty;
    }

    /// <summary>Сравнение путей без учёта регистра и конечных разделителей.</summary>
    private static bool PathsEqual(string a, string b) {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) {
            return false;
        }

        // Example: " C:\A\b.rvt\" and "c:\a\B.rvt" are equal after trimming spaces and trailing
        // separators and ignoring case.
        return string.Equals(a.Trim().TrimEnd('\\', '/'), b.Trim().TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Фактически загружена ли связь (значение статуса из Revit API).
    /// </summary>
    private static bool IsLoadedStatus(LinkedFileStatus status) {
        // MaybeReloadable counts as loaded. Other statuses, such as NotFound or Unloaded, do not.
        return status == LinkedFileStatus.Loaded || status == LinkedFileStatus.MaybeReloadable;
    }

    /// <summary>
    /// ProblemsAfterReload counts as success: the load happened even though Revit reported
    /// problems.
    /// </summary>
    private static bool IsLoadSuccess(LinkLoadResultType result) {
        return result switch {
            LinkLoadResultType.LinkLoaded => true,
            LinkLoadResultType.LinkAlreadyExists => true,
            LinkLoadResultType.LinkReloaded => true,
            LinkLoadResultType.ProblemsAfterReload => true,
            _ => false
        };
    }

    /// <summary>Перевод статуса LinkedFileStatus в текст.</summary>
    private static string StatusToRu(LinkedFileStatus status) {
        // Unlisted values fall back to the enum name, so a status added by the platform still
        // shows as text.
        return status switch {
            LinkedFileStatus.Invalid => "Недействительно",
            LinkedFileStatus.Loaded => "Загружено",
            LinkedFileStatus.Unloaded => "Выгружено",
            LinkedFileStatus.Imported => "Импортировано",
            LinkedFileStatus.NotFound => "Не найдено",
            LinkedFileStatus.MaybeReloadable => "Можно обновить",
            LinkedFileStatus.InClosedWorkset => "В закрытом рабочем наборе",
            LinkedFileStatus.LocallyUnloaded => "Выгружено локально",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Unlisted attachment types fall back to the enum name.
    /// </summary>
    private static string AttachmentToRu(AttachmentType type) {
        return type switch {
            AttachmentType.Overlay => "Наложение",
            AttachmentType.Attachment => "Прикрепление",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Перевод типа пути внешней ссылки (PathType) в текст. «Относительный» —
    /// путь относительно файла текущей модели; «Хранилище» — облачная модель.
    /// </summary>
    private static string PathTypeToRu(PathType type) {
        // Unlisted path types fall back to the enum name rather than an empty cell.
        return type switch {
            PathType.Absolute => "Абсолютный",
            PathType.Relative => "Относительный",
            PathType.Server => "Сервер",
            PathType.Cloud => "Хранилище",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Codes without a translation fall back to the enum name, so every failure still carries a
    /// readable reason.
    /// </summary>
    private static string LoadResultToRu(LinkLoadResultType result) {
        return result switch {
            LinkLoadResultType.LinkLoaded => "Загружено",
            LinkLoadResultType.LinkAlreadyExists => "Использована существующая",
            LinkLoadResultType.LinkReloaded => "Связь уже существует",
            LinkLoadResultType.ProblemsAfterReload => "Загружено (можно обновить)",
            LinkLoadResultType.CantOpenFile => "Файл не найден",
            _ => result.ToString()
        };
    }
}

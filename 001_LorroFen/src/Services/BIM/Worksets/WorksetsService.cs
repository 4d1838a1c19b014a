/*
 * Reads and edits the user worksets of a Revit document, and the elements they hold, through the
 * Revit API. GetUserWorksets builds the workset rows: name order, owner, active flag, and default
 * and per-view visibility. GetElements walks each open workset with an ElementWorksetFilter and
 * builds element snapshots that carry a can-move flag and a reason. Apply takes the chosen moves
 * back and rewrites each element's workset parameter. Every other public method does one workset
 * or element action in its own transaction, and any checkout attempt runs before that transaction
 * with failures only logged. The logger is the only instance state; caches live for a single call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using LorroFen.Core.Extensions;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.LinkUpdater;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.BIM.Worksets
{
    /// <summary>
    /// Модуль «Рабочие наборы»: чтение, перенос, вид видимости, создание,
    /// переименование, удаление наборов и действия с элементами.
    /// Содержимое наборов читается через ElementWorksetFilter.
    /// </summary>
    public sealed class WorksetsService : IWorksetsService
    {
        /// <summary>
        /// Undo-history names of the transactions opened here begin with this text, followed by a
        /// short action name.
        /// </summary>
        public const string TransactionPrefix = "LorroFen: Рабочие наборы · ";

        private readonly ILogger<WorksetsService> _logger;

        public WorksetsService(ILogger<WorksetsService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Element ids leave and enter this service as 64-bit long values; these two helpers
        /// convert between that form and ElementId.
        /// </summary>
        private static long IdValue(ElementId id) => id.Value;

        private static ElementId MakeId(long id) => new ElementId(id);

        #region Наборы

        /// <summary>
        /// Without a view, only default visibility is filled, so ViewSetting and IsVisibleInView
        /// keep whatever defaults WorksetInfo gives them.
        /// </summary>
        public List<WorksetInfo> GetUserWorksets(Document doc)
        {
            return GetUserWorksets(doc, null);
        }

        public List<WorksetInfo> GetUserWorksets(Document doc, View view)
        {
            // An empty list means there is no document or it is not workshared, so the visibility
            // reads are skipped entirely.
            List<WorksetInfo> list = ReadWorksets(doc);
            if (list.Count == 0) return list;

            FillDefaultVisibility(doc, list);
            // Per-view settings are read only when the view passes SupportsWorksetVisibility;
            // otherwise the rows carry default visibility only.
            if (view != null && SupportsWorksetVisibility(view)) FillViewVisibility(view, list);
            return list;
        }

        /// <summary>Видимость наборов настраивается только на видах модели;
        /// на ограничивающих видах штатный диалог её не предлагает.</summary>
        private static bool SupportsWorksetVisibility(View view)
        {
            try
            {
                // View templates are excluded, and so is any view that does not allow graphics
                // overrides; any exception from these checks also counts as unsupported.
                return !view.IsTemplate && view.AreGraphicsOverridesAllowed();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void FillDefaultVisibility(Document doc, List<WorksetInfo> list)
        {
            try
            {
                // One try covers the whole loop, so a failure part way leaves the earlier rows
                // filled and the rest at their defaults, with only a warning logged.
                WorksetDefaultVisibilitySettings settings =
                    WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(doc);
                foreach (WorksetInfo info in list)
                {
                    info.VisibleByDefault = settings.IsWorksetVisible(new WorksetId(info.Id));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось прочитать видимость наборов по умолчанию");
            }
        }

        private void FillViewVisibility(View view, List<WorksetInfo> list)
        {
            // Each workset is read in its own try, so a failing read leaves only that row without
            // view values.
            foreach (WorksetInfo info in list)
            {
                try
                {
                    WorksetId id = new WorksetId(info.Id);
                    WorksetVisibility setting = view.GetWorksetVisibility(id);
                    // Revit's three-state setting is mapped onto the module's enum; any value
                    // other than Visible or Hidden becomes UseGlobal. IsVisibleInView then stores
                    // the visibility state that IsWorksetVisible reports for this view.
                    info.ViewSetting = setting == WorksetVisibility.Visible
                        ? WorksetViewVisibility.Visible
                        : setting == WorksetVisibility.Hidden
                            ? WorksetViewVisibility.Hidden
                            : WorksetViewVisibility.UseGlobal;
                    info.IsVisibleInView = view.IsWorksetVisible(id);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Видимость набора {Id} на виде не прочитана", info.Id);
                }
            }
        }

        private static List<WorksetInfo> ReadWorksets(Document doc)
        {
            // A missing or non-workshared document has no worksets to show, so an empty list is
            // returned instead of querying the workset table.
            if (doc == null || !doc.IsWorkshared) return new List<WorksetInfo>();

            // The active workset id is read once here and compared with each workset's id,
            // converted the same way, to set IsActive.
            int activeId = doc.GetWorksetTable().GetActiveWorksetId().ToInt();
            // Empty when the user name cannot be read; a workset owned by anyone is then reported
            // as owned by another user.
            string me = SafeUserName(doc);

            // Only user worksets are collected, so view, family and standard worksets never
            // appear; rows are sorted by name in current culture, ignoring case.
            return new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .ToWorksets()
                .Select(w =>
                {
                    // A null owner becomes empty, and IsOwnedByOther is true only for a non-empty
                    // owner that differs from the current user ignoring case: owner "UserA" with
                    // current user "usera" gives false.
                    string owner = w.Owner ?? string.Empty;
                    return new WorksetInfo
                    {
                        Id = w.Id.ToInt(),
                        Name = w.Name,
                        IsOpen = w.IsOpen,
                        IsEditable = w.IsEditable,
                        Owner = owner,
                        IsOwnedByOther = owner.Length > 0
                                         && !string.Equals(owner, me, StringComparison.OrdinalIgnoreCase),
                        IsActive = w.Id.ToInt() == activeId
                    };
                })
                .OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        #endregion

        #region Содержимое наборов

        /// <summary>
        /// Returns one snapshot per element kept by TryDescribe, in workset order and then
        /// collector order; closed worksets are skipped.
        /// </summary>
        public List<WorksetElementSnapshot> GetElements(Document doc, IReadOnlyList<WorksetInfo> worksets)
        {
            List<WorksetElementSnapshot> result = new List<WorksetElementSnapshot>();
            if (doc == null || worksets == null || worksets.Count == 0) return result;

            // Type family and type names are cached by type id across all worksets, so each type
            // element is looked up once per call.
            Dictionary<ElementId, (string, string)> typeNames = new Dictionary<ElementId, (string, string)>();
            foreach (WorksetInfo workset in worksets)
            {
                // Closed worksets are skipped, and the final log line counts only open ones.
                if (!workset.IsOpen) continue;

                int count = 0;
                // The collector does not exclude element types, so TryDescribe decides which types
                // stay in the list.
                IEnumerable<Element> items = new FilteredElementCollector(doc)
                    .WherePasses(new ElementWorksetFilter(new WorksetId(workset.Id)));
                foreach (Element element in items)
                {
                    WorksetElementSnapshot snapshot = TryDescribe(doc, element, workset, typeNames);
                    if (snapshot == null) continue;

                    result.Add(snapshot);
                    count++;
                }

                _logger.LogDebug("Рабочий набор '{Name}': элементов прочитано {Count}", workset.Name, count);
            }

            // The workset count in this message comes from IsOpen, so it matches the worksets
            // actually walked above.
            _logger.LogInformation(
                "Содержимое рабочих наборов прочитано: {Count} элементов в {Worksets} наборах",
                result.Count, worksets.Count(w => w.IsOpen));
            return result;
        }

        /// <summary>
        /// Returns null to drop an element: element types other than link, CAD link and point-cloud
        /// types, and any element whose category is null or cannot be read. The move checks run in
        /// a fixed order and the first that matches sets the reason: workset owned by another user,
        /// then membership in a group, then a missing or read-only workset parameter.
        /// </summary>
        private static WorksetElementSnapshot TryDescribe(
            Document doc, Element element, WorksetInfo workset, Dictionary<ElementId, (string, string)> typeNames)
        {
            if (element == null) return null;

            bool isType = element is ElementType;
            if (isType && !IsShownType(element)) return null;

            Category category = SafeCategory(element);
            if (category == null) return null;

            WorksetContentKind kind = Classify(element);
            string name = SafeName(element);
            // Type rows get a suffix so that they read differently from instances of the same
            // name.
            if (isType) name += "  · тип";

            bool canMove = true;
            string reason = string.Empty;
            if (workset.IsOwnedByOther)
            {
                canMove = false;
                reason = "Рабочий набор занят пользователем " + workset.Owner;
            }
            else if (IsInGroup(element))
            {
                canMove = false;
                reason = "Элемент внутри группы — набор задаёт группа";
            }
            else
            {
                // ELEM_PARTITION_PARAM holds the element's workset; this is the same test MoveOne
                // applies at move time, so the flag shown in the list matches what Apply will do.
                Parameter worksetParam = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                if (worksetParam == null || worksetParam.IsReadOnly)
                {
                    canMove = false;
                    reason = "Рабочий набор этого элемента изменить нельзя";
                }
            }

            (string familyName, string typeName) = ReadFamilyAndType(doc, element, typeNames);
            // The snapshot stores the element id as a long and the id of the workset being walked.
            return new WorksetElementSnapshot(
                IdValue(element.Id), name, category.Name, kind, workset.Id, canMove, reason, familyName, typeName);
        }

        /// <summary>
        /// A type element reports its own family and type names. An instance resolves its type id
        /// through the cache; if the type element is not an ElementType, an empty pair is cached,
        /// so later misses for that id are not looked up again. Any exception yields an empty pair
        /// without touching the cache.
        /// </summary>
        private static (string, string) ReadFamilyAndType(
            Document doc, Element element, Dictionary<ElementId, (string, string)> cache)
        {
            try
            {
                if (element is ElementType ownType)
                {
                    return (ownType.FamilyName ?? string.Empty, ownType.Name ?? string.Empty);
                }

                ElementId typeId = element.GetTypeId();
                // No type, so no family or type names.
                if (typeId == null || typeId == ElementId.InvalidElementId)
                {
                    return (string.Empty, string.Empty);
                }

                if (cache.TryGetValue(typeId, out (string, string) cached)) return cached;

                (string, string) names = doc.GetElement(typeId) is ElementType type
                    ? (type.FamilyName ?? string.Empty, type.Name ?? string.Empty)
                    : (string.Empty, string.Empty);
                cache[typeId] = names;
                return names;
            }
            catch (Exception)
            {
                return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// These are the only element types kept in the content list: Revit link types, CAD link
        /// types and point-cloud types.
        /// </summary>
        private static bool IsShownType(Element element)
        {
            return element is RevitLinkType || element is CADLinkType || element is PointCloudType;
        }

        #endregion

        #region Перенос

        /// <summary>
        /// Переносит элементы на выбранный рабочий набор. Перед переносом элементы
        /// захватываются штатным CheckoutElements; занятые другим пользователем
        /// не переносятся.
        /// </summary>
        public List<WorksetMoveResult> Apply(Document doc, IReadOnlyList<WorksetMoveItem> moves)
        {
            // One result is produced for each move, in the order of the moves.
            List<WorksetMoveResult> results = new List<WorksetMoveResult>();
            if (doc == null || moves == null || moves.Count == 0) return results;

            // All ids are checked out in one call before the transaction. A failed checkout is
            // only logged, and MoveOne then checks each element's checkout status on its own.
            List<ElementId> ids = moves.Select(m => MakeId(m.ElementId)).ToList();

            try
            {
                WorksharingUtils.CheckoutElements(doc, ids);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось захватить элементы перед переносом");
            }

            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "перенос элементов"))
            {
                // All moves share one transaction. Each move's exception is caught and becomes an
                // Error result, so one failing element does not roll back the others.
                transaction.Start();

                foreach (WorksetMoveItem move in moves)
                {
                    try
                    {
                        results.Add(MoveOne(doc, move));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Ошибка переноса элемента {Id}", move.ElementId);
                        results.Add(new WorksetMoveResult
                        {
                            ElementId = move.ElementId,
                            Name = move.Name,
                            Kind = WorksetMoveResultKind.Error,
                            Details = RevitErrorRu.Describe(ex)
                        });
                    }
                }

                // The transaction is committed even when every move was skipped or failed.
                transaction.Commit();

                _logger.LogInformation(
                    "Перенос завершён: перенесено {Moved}, пропущено {Skipped}, ошибок {Errors}",
                    results.Count(r => r.Kind == WorksetMoveResultKind.Moved),
                    results.Count(r => r.Kind == WorksetMoveResultKind.Skipped),
                    results.Count(r => r.Kind == WorksetMoveResultKind.Error));
                return results;
            }
        }

        /// <summary>
        /// Checks run in this order: missing element gives Error; element owned by another user
        /// gives Skipped; missing or read-only workset parameter gives Skipped; element already in
        /// the target gives Skipped. Only then is the parameter written.
        /// </summary>
        private static WorksetMoveResult MoveOne(Document doc, WorksetMoveItem move)
        {
            Element element = doc.GetElement(MakeId(move.ElementId));
            if (element == null)
            {
                return Result(move, WorksetMoveResultKind.Error, "Элемент не найден в модели");
            }

            if (WorksharingUtils.GetCheckoutStatus(doc, element.Id) == CheckoutStatus.OwnedByOtherUser)
            {
                return Result(move, WorksetMoveResultKind.Skipped, "Занят другим пользователем");
            }

            Parameter worksetParam = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (worksetParam == null || worksetParam.IsReadOnly)
            {
                return Result(move, WorksetMoveResultKind.Skipped, "Рабочий набор этого элемента изменить нельзя");
            }

            // The workset parameter stores the workset id as an integer, so it is compared
            // directly with TargetWorksetId: a value of 513 with a target of 513 is skipped as
            // already there.
            if (worksetParam.AsInteger() == move.TargetWorksetId)
            {
                return Result(move, WorksetMoveResultKind.Skipped, "Уже в этом наборе");
            }

            worksetParam.Set(move.TargetWorksetId);
            return Result(move, WorksetMoveResultKind.Moved, string.Empty);
        }

        /// <summary>
        /// Copies the element id and name from the move item, so every result row can be matched to
        /// the row that asked for it.
        /// </summary>
        private static WorksetMoveResult Result(WorksetMoveItem move, WorksetMoveResultKind kind, string details)
            => new WorksetMoveResult
            {
                ElementId = move.ElementId,
                Name = move.Name,
                Kind = kind,
                Details = details
            };

        #endregion

        #region Глобальные действия с наборами

        /// <summary>
        /// Deletion is always reported as available.
        /// </summary>
        public bool SupportsDelete => true;

        /// <summary>
        /// The name is trimmed and checked for uniqueness before any transaction opens. An
        /// exception from Workset.Create is not caught here and leaves the method with the
        /// transaction uncommitted.
        /// </summary>
        public WorksetOperationResult CreateWorkset(Document doc, string name)
        {
            string cleanName = (name ?? string.Empty).Trim();
            if (!WorksetTable.IsWorksetNameUnique(doc, cleanName))
            {
                return WorksetOperationResult.Fail($"Набор «{cleanName}» уже есть");
            }

            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "создание набора"))
            {
                transaction.Start();
                Workset workset = Workset.Create(doc, cleanName);
                transaction.Commit();

                _logger.LogInformation("Создан рабочий набор '{Name}'", cleanName);
                var created = WorksetOperationResult.Ok($"Создан набор «{cleanName}»", 1, 0);
                // The new workset's id is returned so that the caller can find the row it just
                // created.
                created.NewWorksetId = workset.Id.ToInt();
                return created;
            }
        }

        public WorksetOperationResult CreateWorksets(Document doc, IReadOnlyList<string> names)
        {
            // Names are trimmed, blanks dropped, and duplicates merged ignoring case, with the
            // first spelling kept.
            List<string> wanted = (names ?? Array.Empty<string>())
                .Select(n => (n ?? string.Empty).Trim())
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Names already in the model are filtered out. For example, input " A ", "a", "" and
            // "B" with B existing gives wanted A and B, and toCreate A only.
            List<string> toCreate = wanted
                .Where(n => WorksetTable.IsWorksetNameUnique(doc, n))
                .ToList();

            if (toCreate.Count == 0)
            {
                // Reached when every wanted name exists, and also when no usable names remain;
                // Skipped then equals the number of wanted names.
                return WorksetOperationResult.Ok("Все наборы уже есть в модели", 0, wanted.Count);
            }

            List<string> failures = new List<string>();
            int created = 0;
            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "создание наборов"))
            {
                transaction.Start();
                foreach (string name in toCreate)
                {
                    // Each name is created in its own try, so one failure is collected in Details
                    // while the names already created stay in the committed transaction.
                    try
                    {
                        Workset.Create(doc, name);
                        created++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Набор '{Name}' не создан", name);
                        failures.Add($"«{name}» — {RevitErrorRu.Describe(ex)}");
                    }
                }

                transaction.Commit();

                _logger.LogInformation("Создано наборов: {Created} из {Wanted}", created, toCreate.Count);
                // Skipped counts names that already existed together with names that failed: in
                // the example above, creating A gives Changed 1, Skipped 1 and a message that
                // mentions one name was already there.
                return new WorksetOperationResult
                {
                    Success = created > 0,
                    Changed = created,
                    Skipped = wanted.Count - created,
                    Message = $"Создано наборов: {created}"
                              + (wanted.Count - toCreate.Count > 0 ? $", уже были: {wanted.Count - toCreate.Count}" : string.Empty),
                    Details = string.Join("\n", failures)
                };
            }
        }

        public WorksetOperationResult RenameWorkset(Document doc, int worksetId, string name)
        {
            string cleanName = (name ?? string.Empty).Trim();
            WorksetId id = new WorksetId(worksetId);
            // The workset is looked up before any change so that a missing id returns Fail instead
            // of throwing inside the transaction.
            Workset workset = doc.GetWorksetTable().GetWorkset(id);

            if (workset == null)
            {
                return WorksetOperationResult.Fail("Набор не найден в модели");
            }

            string oldName = workset.Name;
            // A name that is not unique is still accepted when it equals the current name ignoring
            // case, so "walls" can become "Walls".
            if (!WorksetTable.IsWorksetNameUnique(doc, cleanName)
                && !string.Equals(oldName, cleanName, StringComparison.CurrentCultureIgnoreCase))
            {
                return WorksetOperationResult.Fail($"Набор «{cleanName}» уже есть");
            }

            // Checkout is only attempted; if it fails, the rename still runs and any exception
            // from RenameWorkset leaves the method uncommitted.
            TryCheckoutWorksets(doc, new[] { id });

            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "переименование набора"))
            {
                transaction.Start();
                WorksetTable.RenameWorkset(doc, id, cleanName);
                transaction.Commit();
                _logger.LogInformation("Набор '{Old}' переименован в '{New}'", oldName, cleanName);
                return WorksetOperationResult.Ok($"Набор «{oldName}» переименован в «{cleanName}»", 1, 0);
            }
        }

        // Активный набор меняется без транзакции; если Revit требует транзакцию,
        // вызов повторяется внутри неё.
        public WorksetOperationResult SetActiveWorkset(Document doc, int worksetId)
        {
            WorksetId id = new WorksetId(worksetId);
            WorksetTable table = doc.GetWorksetTable();
            // The display name falls back to the numeric id when the workset is not found.
            string name = table.GetWorkset(id)?.Name ?? worksetId.ToString(CultureInfo.InvariantCulture);

            // Only ModificationOutsideTransactionException leads to the retry inside a
            // transaction; any other exception leaves the method.
            try
            {
                table.SetActiveWorksetId(id);
            }
            catch (ModificationOutsideTransactionException)
            {
                using (Transaction transaction = new Transaction(doc, "LorroFen: Рабочие наборы · активный набор"))
                {
                    transaction.Start();
                    table.SetActiveWorksetId(id);
                    transaction.Commit();
                }
            }

            return WorksetOperationResult.Ok($"Активный набор — «{name}»", 1, 0);
        }

        /// <summary>
        /// Only worksets whose default setting differs from the target are written; the rest count
        /// as skipped. With five ids and two already at the target, Changed is 3 and Skipped is 2.
        /// The result is Ok even when nothing changed.
        /// </summary>
        public WorksetOperationResult SetDefaultVisibility(Document doc, IReadOnlyList<int> worksetIds, bool visible)
        {
            WorksetDefaultVisibilitySettings settings =
                WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(doc);

            int changed = 0;
            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "видимость на всех видах"))
            {
                transaction.Start();
                foreach (int worksetId in worksetIds)
                {
                    WorksetId id = new WorksetId(worksetId);
                    if (settings.IsWorksetVisible(id) == visible) continue;
                    settings.SetWorksetVisibility(id, visible);
                    changed++;
                }

                transaction.Commit();
                return WorksetOperationResult.Ok(
                    (visible ? "Видимы на всех видах" : "Скрыты на всех видах по умолчанию") + $": наборов {changed}",
                    changed, worksetIds.Count - changed);
            }
        }

        public WorksetOperationResult SetViewVisibility(
            Document doc, View view, IReadOnlyList<int> worksetIds, WorksetViewVisibility visibility)
        {
            // Views that fail SupportsWorksetVisibility are refused before any transaction starts.
            if (view == null || !SupportsWorksetVisibility(view))
            {
                return WorksetOperationResult.Fail(
                    "На активном виде видимость рабочих наборов не настраивается (лист, спецификация, легенда)");
            }

            // Same mapping as FillViewVisibility in reverse; any value other than Visible or
            // Hidden becomes UseGlobalSetting.
            WorksetVisibility target = visibility == WorksetViewVisibility.Visible
                ? WorksetVisibility.Visible
                : visibility == WorksetViewVisibility.Hidden
                    ? WorksetVisibility.Hidden
                    : WorksetVisibility.UseGlobalSetting;

            int changed = 0;
            // The try wraps the whole using block, so any exception disposes the transaction
            // without Commit and none of the partial changes are kept.
            try
            {
                using (Transaction transaction = new Transaction(doc, TransactionPrefix + "видимость на виде"))
                {
                    transaction.Start();
                    foreach (int worksetId in worksetIds)
                    {
                        WorksetId id = new WorksetId(worksetId);
                        if (view.GetWorksetVisibility(id) == target) continue;
                        view.SetWorksetVisibility(id, target);
                        changed++;
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось изменить видимость наборов на виде '{View}'", view.Name);
                // When the view has a template, the failure message names that template instead of
                // the raw error text.
                ElementId templateId = view.ViewTemplateId;
                if (templateId != null && templateId != ElementId.InvalidElementId
                    && doc.GetElement(templateId) is View template)
                {
                    return WorksetOperationResult.Fail(
                        $"Видимостью на виде «{view.Name}» управляет шаблон вида «{template.Name}». "
                        + "Измените видимость наборов в шаблоне или отключите в нём этот пункт.");
                }

                return WorksetOperationResult.Fail(RevitErrorRu.Describe(ex));
            }

            // Text for the success message; any value other than Visible or Hidden reads as the
            // default setting.
            string state = visibility == WorksetViewVisibility.Visible ? "показаны"
                : visibility == WorksetViewVisibility.Hidden ? "скрыты" : "как по умолчанию";
            return WorksetOperationResult.Ok(
                $"На виде «{view.Name}» наборы {state}: {changed}",
                changed, worksetIds.Count - changed);
        }

        /// <summary>
        /// Every listed workset is deleted with its elements moved to moveToWorksetId. The target
        /// name falls back to "?" when that workset is not found.
        /// </summary>
        public WorksetOperationResult DeleteWorksets(Document doc, IReadOnlyList<int> worksetIds, int moveToWorksetId)
        {
            WorksetTable table = doc.GetWorksetTable();
            WorksetId target = new WorksetId(moveToWorksetId);
            string targetName = table.GetWorkset(target)?.Name ?? "?";

            List<WorksetId> ids = worksetIds.Select(i => new WorksetId(i)).ToList();
            // All worksets are checked out before the transaction; a failure is only logged, and
            // CanDeleteWorkset then decides per workset.
            TryCheckoutWorksets(doc, ids);

            List<string> deleted = new List<string>();
            List<string> failures = new List<string>();

            using (Transaction transaction = new Transaction(doc, TransactionPrefix + "удаление наборов"))
            {
                transaction.Start();
                foreach (WorksetId id in ids)
                {
                    string name = table.GetWorkset(id)?.Name ?? id.ToInt().ToString(CultureInfo.InvariantCulture);
                    try
                    {
                        DeleteWorksetSettings settings = new DeleteWorksetSettings(
                            DeleteWorksetOption.MoveElementsToWorkset, target);
                        // Revit's own check runs with the same settings used for the delete, so a
                        // refused workset becomes a failure line instead of an exception.
                        if (!WorksetTable.CanDeleteWorkset(doc, id, settings))
                        {
                            failures.Add($"«{name}» — Revit не разрешает удалить: набор или его элементы заняты другим пользователем");
                            continue;
                        }

                        WorksetTable.DeleteWorkset(doc, id, settings);
                        deleted.Add(name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Не удалось удалить набор '{Name}'", name);
                        failures.Add($"«{name}» — {RevitErrorRu.Describe(ex)}");
                    }
                }

                transaction.Commit();

                _logger.LogInformation(
                    "Удалено наборов {Deleted}, не удалено {Failed}; элементы перенесены в '{Target}'",
                    deleted.Count, failures.Count, targetName);

                // Skipped equals the number of failure lines, and Success needs at least one
                // deleted workset.
                return new WorksetOperationResult
                {
                    Success = deleted.Count > 0,
                    Changed = deleted.Count,
                    Skipped = failures.Count,
                    Message = deleted.Count > 0
                        ? $"Удалено наборов: {deleted.Count}, элементы перенесены в «{targetName}»"
                        : "Наборы не удалены",
                    Details = string.Join("\n", failures)
                };
            }
        }

        #endregion

        #region Действия с элементами

        /// <summary>
        /// Gathers, for each listed workset, the ids of non-type elements that have a category.
        /// When inView is given, only elements in that view are collected.
        /// </summary>
        public List<long> CollectElementIds(Document doc, IReadOnlyList<int> worksetIds, View inView)
        {
            List<long> ids = new List<long>();
            foreach (int worksetId in worksetIds)
            {
                FilteredElementCollector collector;
                try
                {
                    // Building a view-scoped collector can throw for some views; the ids gathered
                    // so far are then returned and later worksets are not read.
                    collector = inView != null
                        ? new FilteredElementCollector(doc, inView.Id)
                        : new FilteredElementCollector(doc);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Для вида '{View}' элементы не собираются", inView?.Name);
                    return ids;
                }

                IEnumerable<Element> items = collector
                    .WherePasses(new ElementWorksetFilter(new WorksetId(worksetId)))
                    .WhereElementIsNotElementType();
                foreach (Element element in items)
                {
                    // The category check drops the same categoryless elements that GetElements
                    // leaves out of the content list.
                    if (SafeCategory(element) != null) ids.Add(element.Id.Value);
                }
            }

            return ids;
        }

        /// <summary>
        /// Checkout runs only for workshared documents, and its failure is only logged. In the
        /// loop, a missing id or a type is skipped with no reason; an element owned by another
        /// user, or one whose Pinned setter throws, is skipped with a counted reason; an element
        /// already in the wanted state is skipped silently.
        /// </summary>
        public WorksetOperationResult SetPinned(Document doc, IReadOnlyList<long> ids, bool pinned)
        {
            List<ElementId> elementIds = ids.Select(MakeId).ToList();

            try
            {
                if (doc.IsWorkshared)
                {
                    WorksharingUtils.CheckoutElements(doc, elementIds);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось захватить элементы перед закреплением");
            }

            int changed = 0;
            int skipped = 0;
            // Maps each skip reason to how many elements hit it; Details turns it into "reason —
            // count" lines. For example, 10 ids with 7 changed, 2 owned by others and 1 already
            // pinned give Changed 7, Skipped 3 and one Details line with count 2.
            Dictionary<string, int> reasons = new Dictionary<string, int>();

            using (Transaction transaction = new Transaction(doc,
                TransactionPrefix + (pinned ? "прикрепить элементы" : "открепить элементы")))
            {
                transaction.Start();
                foreach (ElementId id in elementIds)
                {
                    Element element = doc.GetElement(id);
                    if (element == null || element is ElementType)
                    {
                        skipped++;
                        continue;
                    }

                    try
                    {
                        if (doc.IsWorkshared
                            && WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser)
                        {
                            Count(reasons, "Заняты другим пользователем");
                            skipped++;
                            continue;
                        }

                        if (element.Pinned == pinned)
                        {
                            skipped++;
                            continue;
                        }

                        element.Pinned = pinned;
                        changed++;
                    }
                    catch (Exception)
                    {
                        Count(reasons, "Не поддерживают фиксацию");
                        skipped++;
                    }
                }

                // The transaction is committed even when nothing changed.
                transaction.Commit();

                return new WorksetOperationResult
                {
                    Success = changed > 0,
                    Changed = changed,
                    Skipped = skipped,
                    Message = $"{(pinned ? "Прикреплено" : "Откреплено")}: {changed}"
                              + (skipped > 0 ? $", без изменений: {skipped}" : string.Empty),
                    Details = string.Join("\n", reasons.Select(r => $"{r.Key} — {r.Value}"))
                };
            }
        }

        public WorksetOperationResult SelectElements(UIDocument uidoc, IReadOnlyList<long> ids)
        {
            Document doc = uidoc.Document;
            // Ids that are not in the document, and ids of types, are dropped.
            List<ElementId> valid =
                ids.Select(MakeId).Where(id => doc.GetElement(id) != null && !(doc.GetElement(id) is ElementType)).ToList();

            // The current selection is replaced with the valid ids, and with an empty list when
            // none are valid, before Fail is returned.
            uidoc.Selection.SetElementIds(valid);

            return valid.Count > 0
                ? WorksetOperationResult.Ok($"Выделено в модели: {valid.Count}", valid.Count, ids.Count - valid.Count)
                : WorksetOperationResult.Fail("Нечего выделять: элементов нет в модели");
        }

        public WorksetOperationResult IsolateInActiveView(UIDocument uidoc, IReadOnlyList<long> ids)
        {
            View view = uidoc.ActiveView;
            if (view == null || !view.CanUseTemporaryVisibilityModes())
            {
                return WorksetOperationResult.Fail("На активном виде временная изоляция недоступна");
            }

            // The ids are not checked against the document here; only an empty list is refused.
            List<ElementId> valid = ids.Select(MakeId).ToList();
            if (valid.Count == 0)
            {
                return WorksetOperationResult.Fail($"На активном виде «{view.Name}» нет элементов этих наборов");
            }

            using (Transaction transaction = new Transaction(uidoc.Document, TransactionPrefix + "изоляция на виде"))
            {
                transaction.Start();
                // Temporary isolation is set inside a transaction; the message tells the user how
                // to undo it.
                view.IsolateElementsTemporary(valid);
                transaction.Commit();
                return WorksetOperationResult.Ok(
                    $"Изолировано на виде «{view.Name}»: {valid.Count}. "
                    + "Снять — «Сбросить изоляцию» или штатной кнопкой Revit", valid.Count, 0);
            }
        }

        public WorksetOperationResult ResetTemporaryIsolation(UIDocument uidoc)
        {
            View view = uidoc.ActiveView;
            if (view == null || !view.CanUseTemporaryVisibilityModes())
            {
                return WorksetOperationResult.Fail("На активном виде временная изоляция недоступна");
            }

            using (Transaction transaction = new Transaction(uidoc.Document, TransactionPrefix + "сброс изоляции"))
            {
                transaction.Start();
                // Turns off temporary hide/isolate on the active view, whoever set it.
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                transaction.Commit();
                return WorksetOperationResult.Ok($"Временное скрытие и изоляция на виде «{view.Name}» сброшены", 0, 0);
            }
        }

        #endregion

        #region Параметры

        public List<string> GetParameterNames(Document doc, IReadOnlyList<long> sampleIds)
        {
            // Names are merged ignoring case, so "Mark" and "mark" appear once, in the first
            // spelling seen.
            HashSet<string> names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (doc == null || sampleIds == null) return new List<string>();

            foreach (long sampleId in sampleIds)
            {
                Element element = doc.GetElement(MakeId(sampleId));
                if (element == null) continue;

                // Both instance and type parameters are collected, matching ReadParameterValues,
                // which falls back to the type.
                CollectParameterNames(element, names);
                Element type = SafeType(doc, element);
                if (type != null) CollectParameterNames(type, names);
            }

            return names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// An exception while enumerating stops collection for that element, but the names already
        /// added stay in the set.
        /// </summary>
        private static void CollectParameterNames(Element element, HashSet<string> names)
        {
            try
            {
                foreach (Parameter parameter in element.Parameters)
                {
                    string name = parameter?.Definition?.Name;
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
            }
            catch (Exception)
            {
                // Параметры элемента недоступны — имена не собираются.
            }
        }

        /// <summary>
        /// Every requested id gets an entry. The value is null when the element is missing, the
        /// parameter is not found, it has no value, or reading throws. The instance parameter is
        /// tried first, and the type parameter only when the instance has none of that name.
        /// </summary>
        public Dictionary<long, string> ReadParameterValues(Document doc, IReadOnlyList<long> ids, string parameterName)
        {
            Dictionary<long, string> values = new Dictionary<long, string>();
            if (doc == null || ids == null || string.IsNullOrWhiteSpace(parameterName)) return values;

            // Type-level values are cached per type id, nulls included, so elements sharing a type
            // read it once.
            Dictionary<ElementId, string> typeValues = new Dictionary<ElementId, string>();
            foreach (long id in ids)
            {
                Element element = doc.GetElement(MakeId(id));
                if (element == null)
                {
                    values[id] = null;
                    continue;
                }

                string value = null;
                try
                {
                    Parameter parameter = element.LookupParameter(parameterName);
                    if (parameter != null)
                    {
                        value = ReadValue(parameter);
                    }
                    else
                    {
                        // A type element does not fall back further, so for it only its own
                        // parameter counts.
                        ElementId typeId = element is ElementType ? ElementId.InvalidElementId : element.GetTypeId();
                        // On a cache hit, TryGetValue already sets value and the block is skipped.
                        // For two walls of one type, the first reads the type parameter and the
                        // second reuses it.
                        if (typeId != null && typeId != ElementId.InvalidElementId
                            && !typeValues.TryGetValue(typeId, out value))
                        {
                            Parameter typeParameter = doc.GetElement(typeId)?.LookupParameter(parameterName);
                            value = typeParameter != null ? ReadValue(typeParameter) : null;
                            typeValues[typeId] = value;
                        }
                    }
                }
                catch (Exception)
                {
                    value = null;
                }

                values[id] = value;
            }

            return values;
        }

        /// <summary>
        /// A parameter without a value gives null. Strings are returned as stored. Numbers prefer
        /// Revit's display string with units and fall back to the raw value formatted invariantly,
        /// so a double then appears in Revit's internal units. ElementId values use only the
        /// display string. Any other storage type gives null.
        /// </summary>
        private static string ReadValue(Parameter parameter)
        {
            if (!parameter.HasValue) return null;

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString();
                case StorageType.Double:
                    return parameter.AsValueString()
                           ?? parameter.AsDouble().ToString(CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return parameter.AsValueString()
                           ?? parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return parameter.AsValueString();
                default:
                    return null;
            }
        }

        #endregion

        #region Вспомогательное

        /// <summary>
        /// Increments the counter for a reason, starting it at 1 the first time.
        /// </summary>
        private static void Count(Dictionary<string, int> reasons, string reason)
        {
            reasons[reason] = reasons.TryGetValue(reason, out int count) ? count + 1 : 1;
        }

        /// <summary>
        /// The order of the checks decides the kind: link and point-cloud instances and types come
        /// first. Imports are split into links and imports by IsLinked, and CAD link types by
        /// whether they are external file references. Levels, grids, reference planes and elements
        /// in the OST_VolumeOfInterest category count as datums; everything else is Model.
        /// </summary>
        private static WorksetContentKind Classify(Element element)
        {
            if (element is RevitLinkInstance or RevitLinkType) return WorksetContentKind.RevitLink;
            if (element is PointCloudInstance or PointCloudType) return WorksetContentKind.PointCloud;
            if (element is ImportInstance import)
                return SafeIsLinked(import) ? WorksetContentKind.CadLink : WorksetContentKind.CadImport;
            if (element is CADLinkType cad)
                return SafeIsExternalReference(cad) ? WorksetContentKind.CadLink : WorksetContentKind.CadImport;
            if (element is Level or Grid or ReferencePlane) return WorksetContentKind.Datum;

            ElementId categoryId = SafeCategory(element)?.Id;
            // The category id's value is compared with the built-in category enum cast to long.
            return categoryId != null && IdValue(categoryId) == (long)BuiltInCategory.OST_VolumeOfInterest
                ? WorksetContentKind.Datum
                : WorksetContentKind.Model;
        }

        private static string SafeUserName(Document doc)
        {
            // Each Safe helper wraps one API read and returns a neutral value, empty, null or
            // false, when it throws.
            try { return doc.Application.Username ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        private static Category SafeCategory(Element element)
        {
            try { return element.Category; }
            catch (Exception) { return null; }
        }

        private static Element SafeType(Document doc, Element element)
        {
            try
            {
                if (element is ElementType) return null;

                ElementId typeId = element.GetTypeId();
                return typeId == null || typeId == ElementId.InvalidElementId ? null : doc.GetElement(typeId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SafeName(Element element)
        {
            try { return element.Name ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        private static bool IsInGroup(Element element)
        {
            // An element with a group id is inside a group; TryDescribe then blocks moving it.
            try { return element.GroupId != null && element.GroupId != ElementId.InvalidElementId; }
            catch (Exception) { return false; }
        }

        private static bool SafeIsLinked(ImportInstance import)
        {
            try { return import.IsLinked; }
            catch (Exception) { return false; }
        }

        private static bool SafeIsExternalReference(Element element)
        {
            try { return element.IsExternalFileReference(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Checks out the worksets only in workshared documents. A failure is logged and the caller
        /// continues, leaving the later transaction or Revit checks to decide.
        /// </summary>
        private void TryCheckoutWorksets(Document doc, ICollection<WorksetId> ids)
        {
            try
            {
                if (doc.IsWorkshared)
                {
                    WorksharingUtils.CheckoutWorksets(doc, ids);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось захватить рабочие наборы");
            }
        }

        #endregion
    }
}

/*
 * Reassigns elements of a workshared Revit document to worksets by the rules of the last saved or
 * opened template, with no window. Execute checks the license and that the document is workshared,
 * then loads the template and checks that it has at least one rule. It reads the user worksets,
 * the element snapshots and the parameter values the rules need, and builds a move plan with
 * WorksetRuleEngine. After the user confirms, the service applies the moves and the outcome is
 * reported, with failures grouped by reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.Worksets;
using LorroFen.Services.Common.Logging;
using LorroFen.Views.Common;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.BIM
{
    /// <summary>
    /// «Обновить рабочие наборы» — раскладывает модель по последнему сохранённому/открытому шаблону
    /// без открытия окна.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class WorksetsUpdateCommand : IExternalCommand
    {
        private const string CommandTitle = "Обновить рабочие наборы";

        /// <summary>
        /// Returns Cancelled when access is denied, the project is not workshared, no template is
        /// set, the template has no rules, or the user declines. Returns Failed when the template
        /// cannot be loaded or any exception escapes. Returns Succeeded otherwise, including when
        /// the plan has nothing to move.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var log = Log.For<WorksetsUpdateCommand>();
            log.LogInformation($"Команда «{CommandTitle}» запущена");

            if (!LicenseGuard.CheckAccess("BIM", commandData.Application.MainWindowHandle))
                return Result.Cancelled;

            try
            {
                var document = commandData.Application.ActiveUIDocument.Document;
                if (!document.IsWorkshared)
                {
                    MessageDialog.Info(CommandTitle, "В этом проекте не включена совместная работа", "Поэтому рабочих наборов нет.");
                    return Result.Cancelled;
                }

                var store = Host.GetService<IWorksetTemplateStore>();
                var path = store.LastPath;
                // An empty path and a file that no longer exists are treated alike: both count as
                // no template chosen.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MessageDialog.Info(
                        CommandTitle,
                        "Шаблон рабочих наборов не выбран",
                        "Откройте «Рабочие наборы» → вкладка «Правила», настройте правила и сохраните шаблон. "
                        + "Эта кнопка раскладывает модель по последнему сохранённому или открытому шаблону.");
                    return Result.Cancelled;
                }

                WorksetTemplate template;
                // A load error is reported with the template path and returns Failed, without
                // reaching the outer catch.
                try { template = store.Load(path); }
                catch (Exception ex)
                {
                    MessageDialog.Error(CommandTitle, "Не удалось открыть шаблон", path + "\n\n" + ex.Message);
                    return Result.Failed;
                }

                // A template counts as having no rules when every rule in every workset is
                // IsEmpty, and also when it has no worksets or no rules at all.
                if (!template.Worksets.SelectMany(w => w.Rules).Any(r => !r.IsEmpty))
                {
                    MessageDialog.Info(CommandTitle, "В шаблоне нет правил", "Шаблон «" + Path.GetFileName(path) + "» не содержит ни одного правила распределения.");
                    return Result.Cancelled;
                }

                var service = Host.GetService<IWorksetsService>();
                // The wait cursor is reset in finally, so an exception while reading the model
                // does not leave it over Revit.
                Mouse.OverrideCursor = Cursors.Wait;
                WorksetRulePlan rulePlan;
                List<WorksetElementSnapshot> snapshots;
                string fileName;
                List<WorksetMoveItem> items;
                int moved;
                List<string> stillFailing;
                try
                {
                    var user = service.GetUserWorksets(document);
                    snapshots = service.GetElements(document, user);
                    // Each parameter request is read from the model once in bulk. Keys are
                    // compared case-insensitively in the current culture, so two request keys that
                    // differ only in case would make ToDictionary throw.
                    var valuesByRequest = WorksetRuleEngine.ParameterRequests(snapshots, template)
                        .ToDictionary(
                            request => request.Key,
                            request => service.ReadParameterValues(document, request.Value, request.Key),
                            StringComparer.CurrentCultureIgnoreCase);
                    // Current workset per element id. The lookup passed to Build returns 0 for an
                    // id that is not among the snapshots.
                    var byElement = snapshots.ToDictionary(e => e.Id, e => e.WorksetId);
                    // User worksets are matched by name case-insensitively. The value lookup
                    // returns null when either the request or the element has no entry.
                    rulePlan = WorksetRuleEngine.Build(snapshots, id => byElement.TryGetValue(id, out var w) ? w : 0, template,
                        user.ToDictionary(w => w.Name, w => w.Id, StringComparer.CurrentCultureIgnoreCase),
                        (name, id) => valuesByRequest.TryGetValue(name, out var values) && values.TryGetValue(id, out var value) ? value : null);
                }
                finally { Mouse.OverrideCursor = null; }

                fileName = Path.GetFileName(path);
                // An empty plan is only reported; no transaction is started.
                if (rulePlan.Moves.Count == 0)
                {
                    MessageDialog.Info(CommandTitle, WorksetRulePlanReport.Headline(rulePlan),
                        "Шаблон «" + fileName + "».\n\n" + WorksetRulePlanReport.Summary(rulePlan),
                        WorksetRulePlanReport.Details(rulePlan));
                    return Result.Succeeded;
                }

                if (!MessageDialog.Ask(CommandTitle, WorksetRulePlanReport.Headline(rulePlan) + ". Перенести?",
                        "Шаблон «" + fileName + "».\n\n" + WorksetRulePlanReport.Summary(rulePlan)
                        + "\n\nПеренос — одна транзакция, её можно отменить в Revit (Ctrl+Z).",
                        "Перенести", "Отмена", false))
                    return Result.Cancelled;

                // Every plan key must be a snapshot id; otherwise the indexer throws and the outer
                // catch reports Failed. Each item carries the element id, its name, its current
                // workset and its target workset.
                var byId = snapshots.ToDictionary(e => e.Id);
                items = rulePlan.Moves.Select(m => new WorksetMoveItem(m.Key, byId[m.Key].Name, byId[m.Key].WorksetId, m.Value)).ToList();
                var results = service.Apply(document, items);
                // Moved counts only Moved results. Other results are grouped by Details, most
                // frequent first. For example, five elements failing for reason A and two for B
                // give "• A — элементов: 5" and then the B line.
                moved = results.Count(r => r.Kind == WorksetMoveResultKind.Moved);
                stillFailing = results
                    .Where(r => r.Kind != WorksetMoveResultKind.Moved)
                    .GroupBy(r => r.Details)
                    .OrderByDescending(g => g.Count())
                    .Select(g => "• " + g.Key + " — элементов: " + g.Count())
                    .ToList();

                log.LogInformation("Обновление наборов по шаблону '{Template}': перенесено {Moved} из {Total}",
                    fileName, moved, items.Count);

                // The failure count is items.Count minus moved, and the warning lists at most the
                // first 12 reason groups.
                if (stillFailing.Count == 0)
                {
                    MessageDialog.Info(CommandTitle, "Перенесено элементов: " + moved,
                        WorksetRulePlanReport.Summary(rulePlan),
                        WorksetRulePlanReport.Details(rulePlan));
                }
                else
                {
                    // Отказы группируются по причине: по каждому элементу подробность не выводится.
                    MessageDialog.Warning(CommandTitle,
                        "Перенесено: " + moved + ", не удалось: " + (items.Count - moved),
                        string.Join("\n", stillFailing.Take(12)),
                        WorksetRulePlanReport.Details(rulePlan));
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged with its stack, shown to the user and copied
                // into message for Revit.
                log.LogError(ex, $"Сбой в команде «{CommandTitle}»");
                MessageDialog.Error(CommandTitle, "Не удалось выполнить команду", ex.Message + "\n\nПодробности записаны в журнал: %AppData%\\LorroFen\\logs");
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}

/*
 * Rebinds dimensions on the active plan or section from grids of other models to grids of one
 * model the user chooses. The grid rebind service lists the grid sources, and a choice dialog
 * picks one of them. The service then rewrites the selected dimensions, or all of the view's
 * dimensions when none are selected. Elements in its Attention list are selected in the UI and
 * summarized together with the notes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using LorroFen.Services.MEP.AutoDimension;
using LorroFen.Views.Common;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Перепривязывает размеры активного вида к осям выбранной модели:
/// ссылки на оси других моделей заменяются осями выбранной, лежащими на той же линии.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RebindGridsCommand : Nice3point.Revit.Toolkit.External.ExternalCommand
{
    private const string CommandTitle = "Перепривязать размеры";

    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess("Mark", Application.MainWindowHandle))
            return;

        var uiDoc = Application.ActiveUIDocument;
        var doc = uiDoc.Document;
        var view = doc.ActiveView;

        // View templates are rejected along with every view that is neither a plan nor a section.
        if (view is not (ViewPlan or ViewSection) || view.IsTemplate)
        {
            MessageDialog.Info(CommandTitle, "Команда работает на планах и разрезах");
            return;
        }

        var service = Host.GetService<IGridRebindService>();
        var sources = service.Sources(doc, view);
        if (sources.Count == 0)
        {
            MessageDialog.Info(CommandTitle, "Осей нет",
                "Ни в текущей модели, ни в связях на виде нет осей.");
            return;
        }

        // Only dimensions count from the current selection. If none are selected, the scope widens
        // to the whole view.
        var picked = uiDoc.Selection.GetElementIds()
            .Where(id => doc.GetElement(id) is Dimension)
            .ToList();

        var scope = picked.Count > 0
            ? $"Будут проверены выбранные размеры: {picked.Count}."
            : "Будут проверены все размеры активного вида.";

        // Cancel is appended last. With two sources the options are 0 and 1 with Cancel at 2, so
        // any index of sources.Count or more, or a negative one, aborts.
        var options = sources.Select(s => $"{s.Title} (осей {s.Grids})").Concat(["Отмена"]).ToList();
        var choice = MessageDialog.Choose(CommandTitle, MessageKind.Question,
            "К осям какой модели привязать размеры?",
            scope + " Ссылки на оси других моделей заменятся осями выбранной, если они лежат на той же линии.",
            options, 0, options.Count - 1);
        if (choice < 0 || choice >= sources.Count) return;

        try
        {
            // Null is passed when nothing was picked, matching the message that all dimensions of
            // the view will be checked.
            var report = service.Rebind(doc, view, sources[choice].Key, picked.Count > 0 ? picked : null);

            if (report.Attention.Count > 0)
            {
                // Duplicate ids and ids that no longer resolve to an element are dropped before
                // selecting.
                uiDoc.Selection.SetElementIds(report.Attention.Distinct()
                    .Where(id => doc.GetElement(id) is not null).ToList());
            }

            var summary = report.Checked == 0
                ? "Размеров к осям других моделей нет"
                : $"Перепривязано размеров: {report.Rebound} из {report.Checked}";
            var detail = report.Attention.Count > 0
                ? $"Требуют внимания: {report.Attention.Distinct().Count()}. Они выделены на виде."
                : "";

            if (report.Attention.Count > 0)
                MessageDialog.Warning(CommandTitle, summary, detail, string.Join(Environment.NewLine, report.Notes));
            else
                MessageDialog.Info(CommandTitle, summary, detail, string.Join(Environment.NewLine, report.Notes));
        }
        catch (Exception ex)
        {
            // Any failure is reported in a dialog, with the full exception text as details, and is
            // not rethrown.
            MessageDialog.Error(CommandTitle, "Ошибка при перепривязке", ex.Message, ex.ToString());
        }
    }
}

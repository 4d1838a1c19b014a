/*
 * Merges tags onto a base tag picked in the active view. The base tag is picked once. A loop then
 * picks either one tag or a set of tags, depending on the stored mode, and hands them to the merge
 * service inside one transaction per round. Pressing Esc at any pick ends the command. Each
 * round's report can raise warnings for tags with different text and for failed merges.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using LorroFen.Services.GALVODOR.AutoTag;
using LorroFen.Views.Common;
using Nice3point.Revit.Toolkit.External;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace LorroFen.Commands.GALVODOR;

/// <summary>
/// Совмещение марок: укажите основную марку, затем марки с тем же текстом (по одной или
/// несколько, по <see cref="MergeTagsMode"/>). Работает до Esc.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MergeTagsCommand : ExternalCommand
{
    private const string CommandTitle = "Совместить марки";

    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess(LicenseModules.Mark, Application.MainWindowHandle))
            return;

        var uiDoc = Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        View view = doc.ActiveView;
        var service = Host.GetService<TagMergeService>();
        var filter = new TagFilter();

        IndependentTag baseTag;
        try
        {
            // The cast holds because TagFilter admits only IndependentTag elements; Esc here ends
            // the command with no change.
            baseTag = (IndependentTag)doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, filter, "Укажите основную марку"));
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The mode is read once per run, so switching it on the ribbon takes effect on the next
        // run.
        bool multiple = MergeTagsMode.Multiple;
        while (true)
        {
            List<IndependentTag> others;
            try
            {
                // In multiple mode OfType drops anything that is not a tag; in single mode the one
                // picked tag becomes a one-item list.
                others = multiple
                    ? uiDoc.Selection.PickObjects(ObjectType.Element, filter, "Выберите марки с тем же текстом и нажмите «Готово» (Esc — выход)")
                        .Select(r => doc.GetElement(r)).OfType<IndependentTag>().ToList()
                    : [(IndependentTag)doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, filter, "Укажите марку с тем же текстом (Esc — выход)"))];
            }
            catch (OperationCanceledException)
            {
                return;
            }

            TagMergeReport report;
            // Each round commits on its own, so tags merged in earlier rounds stay merged when a
            // later pick is cancelled with Esc.
            using (var transaction = new Transaction(doc, CommandTitle))
            {
                transaction.Start();
                report = service.Merge(doc, view, baseTag, others);
                transaction.Commit();
            }

            if (report.DifferentText.Count > 0)
                MessageDialog.Warning(CommandTitle, "Текст марки отличается от основной",
                    $"Не совмещено: {report.DifferentText.Count}. Совмещаются только марки с тем же текстом.");
            if (report.Failed.Count > 0)
                MessageDialog.Warning(CommandTitle, "Не все марки совмещены",
                    string.Join("\n", report.Failed.Select(f => $"{f.Id}: {f.Error}")));
        }
    }

    /// <summary>Только марки элементов.</summary>
    private sealed class TagFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is IndependentTag;

        public bool AllowReference(Reference reference, XYZ position) => true;
    }
}

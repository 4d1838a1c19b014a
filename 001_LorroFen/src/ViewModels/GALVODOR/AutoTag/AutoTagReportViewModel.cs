/*
 * Turns an AutoTagReport into a tree of ReportNode sections, a set of counters and a one-line
 * status text for display. The constructor runs Build once, which splits the results by status and
 * then groups them by category, tag type, message or reason. Empty sections are left out, and the
 * rest are added in a fixed order. The selection commands take an ElementId or a node from the
 * view and select and show those elements in the active Revit document. The export command writes
 * the status line and the whole tree as indented text to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Models.GALVODOR.AutoTag;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.AutoTag
{
    /// <summary>
    /// Модель отчёта по AutoTag: заголовок, итог одной строкой, дерево результатов, кнопка
    /// «Копировать». Клик по элементу в дереве выбирает и показывает его.
    /// </summary>
    public sealed partial class AutoTagReportViewModel : ObservableObject
    {
        /// <summary>
        /// Used only by the selection commands, to reach the active document when they run.
        /// </summary>
        private readonly UIApplication _uiApplication;

        /// <summary>
        /// These are set once at the end of Build and raise no change notifications, which works
        /// because Build runs only from the constructor.
        /// </summary>
        public int PlacedCount { get; private set; }
        public int DroppedCount { get; private set; }
        public int EmptyCount { get; private set; }
        public int AlreadyCount { get; private set; }
        public int ErrorCount { get; private set; }

        /// <summary>Заголовок маркировки: если что-то не легло или завершилось ошибкой,
        /// пользователь видит это сразу.</summary>
        public string Headline => DroppedCount > 0 || ErrorCount > 0
            ? "Марки расставлены не все"
            : "Марки расставлены";

        public ObservableCollection<ReportNode> TreeData { get; } = new ObservableCollection<ReportNode>();

        /// <summary>
        /// The toolkit generates a public StatusText property from this field, and that property
        /// raises change notifications.
        /// </summary>
        [ObservableProperty]
        private string _statusText = string.Empty;

        public AutoTagReportViewModel(UIApplication uiApplication, AutoTagReport report)
        {
            _uiApplication = uiApplication;
            Build(report);
        }

        private void Build(AutoTagReport report)
        {
            List<AutoTagResult> results = report.Results;

            // Each call scans the full result list again, so every status gets its own filtering
            // pass.
            List<AutoTagResult> GetByStatus(AutoTagStatus status) =>
                results.Where(r => r.Status == status).ToList();

            // Success and NoFreeSpace both count as placed. For example, 5 and 2 give PlacedCount
            // 7, and the same 2 are listed again under the overlap section.
            var placed = GetByStatus(AutoTagStatus.Success)
                .Concat(GetByStatus(AutoTagStatus.NoFreeSpace))
                .ToList();

            // Порядок разделов: «Поставлено» → «Не поставлено» → «Поставлено с наложениями»
            // → «Пустые марки» → «Ошибки» → «Пропущено» → «Уже промаркировано» → прочее.
            // Пользователь видит главное вверху, диагностику внизу.
            AddNode(new ReportNode(
                "Поставлено",
                placed.GroupBy(r => r.CategoryName)
                    .OrderBy(g => g.Key)
                    .Select(g => new ReportNode(g.Key, g
                        .GroupBy(r => string.IsNullOrEmpty(r.TagTypeName) ? "(тип не известен)" : r.TagTypeName)
                        .OrderBy(t => t.Key)
                        .Select(t => ReportNode.Leaf(t.Key, t.Select(r => r.ElementId)))
                        .ToList()))
                    .ToList()));

            // Problem sections start expanded so they are visible without clicking.
            AddNode(new ReportNode("Не поставлено — нет чистого места",
                ByCategory(GetByStatus(AutoTagStatus.Dropped)), isExpanded: true));
            AddNode(new ReportNode("Поставлено с наложениями",
                ByCategory(GetByStatus(AutoTagStatus.NoFreeSpace)), isExpanded: true));

            // Results are matched to EmptyTags by element id, skipping Skipped results. EmptyCount
            // is the raw list size, so it can differ from this section's count, which counts
            // distinct ids per category.
            if (report.EmptyTags.Count > 0)
            {
                // The set gives constant-time lookups instead of scanning the list for each
                // result.
                var emptySet = new HashSet<ElementId>(report.EmptyTags);
                AddNode(new ReportNode("Пустые марки (у элемента нет значения параметра)",
                    ByCategory(results.Where(r => r.Status != AutoTagStatus.Skipped && emptySet.Contains(r.ElementId))),
                    isExpanded: true));
            }

            // Results are grouped by message first, with blank messages under "Без описания", then
            // by category. Message groups keep the order in which each message first appears.
            AddNode(new ReportNode("Ошибки",
                results.Where(r => r.Status == AutoTagStatus.Error)
                    .GroupBy(r => string.IsNullOrEmpty(r.Message) ? "Без описания" : r.Message)
                    .Select(g => new ReportNode(g.Key, ByCategory(g)))
                    .ToList(),
                isExpanded: true));

            // Reasons are ordered largest group first. For example, a reason with 12 results is
            // listed above one with 3.
            AddNode(new ReportNode("Пропущено",
                GetByStatus(AutoTagStatus.Skipped).GroupBy(r => string.IsNullOrEmpty(r.Message) ? "Без причины" : r.Message)
                    .OrderByDescending(g => g.Count())
                    .Select(g => new ReportNode(g.Key, ByCategory(g)))
                    .ToList()));

            AddNode(new ReportNode("Уже промаркировано", ByCategory(GetByStatus(AutoTagStatus.AlreadyTagged))));

            // This section bypasses AddNode, so the count check is what keeps an empty section
            // out.
            if (report.ShelfAdvice.Count > 0)
                TreeData.Add(new ReportNode("Советы по полкам марок",
                    report.ShelfAdvice.Select(ReportNode.Text).ToList(), isExpanded: true));

            // Text-only lines; the "Прочее" section appears only if at least one of them applies.
            var extras = new List<ReportNode>();
            if (report.Misplaced > 0)
                extras.Add(ReportNode.Text($"Марок, легших не туда, где рассчитано: {report.Misplaced} (подробности — в журнале LorroFen)"));
            if (!string.IsNullOrEmpty(report.SnapshotPath))
                extras.Add(ReportNode.Text($"Снимок вида: {report.SnapshotPath}"));
            if (extras.Count > 0)
                TreeData.Add(new ReportNode("Прочее", extras, isExpanded: true));

            // DroppedCount and ErrorCount decide which Headline is shown.
            PlacedCount = placed.Count;
            DroppedCount = GetByStatus(AutoTagStatus.Dropped).Count;
            EmptyCount = report.EmptyTags.Count;
            AlreadyCount = GetByStatus(AutoTagStatus.AlreadyTagged).Count;
            ErrorCount = GetByStatus(AutoTagStatus.Error).Count;

            // For example, 7 placed, 2 dropped and 0 empty give "Поставлено марок: 7, без места:
            // 2". Zero parts are omitted.
            StatusText = $"Поставлено марок: {PlacedCount}"
                         + (DroppedCount > 0 ? $", без места: {DroppedCount}" : "")
                         + (report.EmptyTags.Count > 0 ? $", пустых: {report.EmptyTags.Count}" : "");
        }

        /// <summary>
        /// Creates one leaf per category, with blank names under "Без категории", sorted by name.
        /// Leaf removes duplicate ids, so an id repeated in one category is counted once.
        /// </summary>
        private static List<ReportNode> ByCategory(IEnumerable<AutoTagResult> items) =>
            items.GroupBy(r => string.IsNullOrEmpty(r.CategoryName) ? "Без категории" : r.CategoryName)
                .OrderBy(g => g.Key)
                .Select(g => ReportNode.Leaf(g.Key, g.Select(r => r.ElementId)))
                .ToList();

        /// <summary>
        /// A section is kept if it has ids or any children. For example, "Поставлено" with nothing
        /// placed has no children and is dropped.
        /// </summary>
        private void AddNode(ReportNode node)
        {
            if (node != null && (node.Count > 0 || node.Children.Count > 0))
                TreeData.Add(node);
        }

        [RelayCommand]
        private void SelectElement(object param)
        {
            // A parameter that is not an ElementId, or having no open document, leaves the
            // selection unchanged.
            if (param is not ElementId id) return;
            UIDocument uiDoc = _uiApplication.ActiveUIDocument;
            if (uiDoc == null) return;
            // Replaces the current selection rather than adding to it.
            uiDoc.Selection.SetElementIds(new List<ElementId> { id });
            uiDoc.ShowElements(id);
        }

        [RelayCommand]
        private void SelectNode(object param)
        {
            // Nodes with no ids in their subtree, such as advice lines, are ignored.
            if (param is not ReportNode node || node.Count == 0) return;
            UIDocument uiDoc = _uiApplication.ActiveUIDocument;
            if (uiDoc == null) return;
            Document doc = uiDoc.Document;
            // Ids are gathered from the whole subtree without duplicates, and elements no longer
            // in the document are dropped. If none remain, nothing happens.
            var ids = node.AllIds().Where(i => doc.GetElement(i) != null).ToList();
            if (ids.Count == 0) return;
            uiDoc.Selection.SetElementIds(ids);
            uiDoc.ShowElements(ids);
        }

        [RelayCommand]
        private void ExportToClipboard()
        {
            var sb = new StringBuilder();

            // Indents two spaces per level and writes every id, unlike the tree view, which caps
            // the ids it shows.
            void Write(ReportNode node, int depth)
            {
                string indent = new string(' ', depth * 2);
                string line = indent + node.Name + (node.Count > 0 ? $" [{node.Count}]" : "");
                if (node.Ids.Count > 0)
                    line += ": " + string.Join(", ", node.Ids.Select(i => i.ToString()));
                sb.AppendLine(line);
                foreach (ReportNode child in node.Children)
                    Write(child, depth + 1);
            }

            // The status line comes first, then each root section at depth 0.
            sb.AppendLine(StatusText);
            foreach (ReportNode root in TreeData)
                Write(root, 0);

            Clipboard.SetText(sb.ToString());
        }
    }
}

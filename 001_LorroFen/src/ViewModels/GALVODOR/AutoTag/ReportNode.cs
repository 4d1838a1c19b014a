using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace LorroFen.ViewModels.GALVODOR.AutoTag
{
    /// <summary>
    /// Узел дерева отчёта: имя, вложенные узлы и список id элементов. Узел с id — лист.
    /// </summary>
    public sealed class ReportNode
    {
        /// <summary>
        /// A leaf shows at most this many id links. With 55 ids, 40 links are shown and MoreIdsText
        /// reads "+ 15".
        /// </summary>
        private const int ShownIds = 40;

        public List<ElementId> Ids { get; private set; } = new List<ElementId>();

        public ReportNode(string name, List<ReportNode> children, bool isExpanded = false)
        {
            Name = name;
            Children = children;
            IsExpanded = isExpanded;
        }

        /// <summary>Узел-лист с id элементов.</summary>
        public static ReportNode Leaf(string name, IEnumerable<ElementId> ids)
            => new ReportNode(name, new List<ReportNode>()) { Ids = new List<ElementId>(ids.Distinct()) };

        public static ReportNode Text(string text) => new ReportNode(text, new List<ReportNode>());

        public string Name { get; }
        public List<ReportNode> Children { get; }
        public bool IsExpanded { get; set; }
        /// <summary>
        /// Count is recomputed recursively on every read. An id present in two children is counted
        /// twice here, while AllIds returns it only once.
        /// </summary>
        public int Count => Ids.Count + Children.Sum(c => c.Count);
        public string CountText => Count > 0 ? $"[{Count}]" : string.Empty;

        /// <summary>Видимые в дереве ссылки на элементы.</summary>
        public List<ReportIdLink> IdLinks => Ids.Take(ShownIds).Select(i => new ReportIdLink(i)).ToList();

        /// <summary>Сколько id скрыто за пределами ShownIds (показывается как «+ N»).</summary>
        public string MoreIdsText => Ids.Count > ShownIds ? $"+ {Ids.Count - ShownIds}" : string.Empty;

        public IEnumerable<ElementId> AllIds()
            => Ids.Concat(Children.SelectMany(c => c.AllIds())).Distinct();
    }
}

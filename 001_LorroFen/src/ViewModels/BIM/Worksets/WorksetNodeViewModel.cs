using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.Worksets;

namespace LorroFen.ViewModels.BIM.Worksets
{
    /// <summary>
    /// Узел дерева вкладки «Элементы»: рабочий набор и его содержимое по видам и категориям,
    /// как оно будет после подготовленных переносов.
    /// </summary>
    public sealed class WorksetNodeViewModel
    {
        public WorksetNodeViewModel(int id, string name, IReadOnlyList<WorksetContentGroup> groups, WorksetPlanDelta? delta)
        {
            Id = id;
            Name = name;
            Groups = groups;
            Count = groups.Sum(g => g.Count);
            Delta = delta;
        }

        public int Id { get; }

        public string Name { get; }

        public IReadOnlyList<WorksetContentGroup> Groups { get; }

        public int Count { get; }

        /// <summary>Сколько элементов придёт в набор и уйдёт из него по плану; null — без изменений.</summary>
        public WorksetPlanDelta? Delta { get; }

        public string Title => Delta == null
            ? $"{Name} ({Count})"
            : $"{Name} ({Count}; +{Delta.Incoming} / −{Delta.Outgoing})";

        /// <summary>Элементы набора, которые можно перенести в другой набор.</summary>
        public IEnumerable<long> MovableIds() =>
            Groups.SelectMany(g => g.Elements).Where(e => e.CanMove).Select(e => e.Id);

        public override string ToString() => Title;
    }
}

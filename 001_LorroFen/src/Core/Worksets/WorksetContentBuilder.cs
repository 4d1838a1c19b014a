/*
 * Turns element snapshots either into display groups keyed by content kind and category, or into a
 * three-way count that the audit passes to role detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Состав набора: элементы по типу и категории. Итоги — отдельно: аудиту незачем строить
    /// и сортировать список элементов только ради счётчиков.
    /// </summary>
    public static class WorksetContentBuilder
    {
        /// <summary>
        /// Groups by kind plus category, matching categories case-insensitively, and sorts the
        /// elements inside each group by name. Groups are then ordered by kind enum value and
        /// category name, so the list keeps its order between refreshes.
        /// </summary>
        public static IReadOnlyList<WorksetContentGroup> BuildGroups(IEnumerable<WorksetElementSnapshot> elements)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            // Типы идут по порядку важности, в пределах типа — по алфавиту: в окне список не должен скакать.
            return elements
                .GroupBy(e => new GroupKey(e.Kind, e.CategoryName))
                .Select(g => new WorksetContentGroup(
                    g.Key.Kind,
                    g.Key.CategoryName,
                    g.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList()))
                .OrderBy(g => WorksetContentKinds.Order(g.Kind))
                .ThenBy(g => g.CategoryName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Только числа — один проход с тремя счётчиками, без построения групп.
        /// </summary>
        public static WorksetContentTally Tally(IEnumerable<WorksetElementSnapshot> elements)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            int external = 0, datum = 0, model = 0;
            foreach (var element in elements)
            {
                // The checks run in order, so every external kind is counted as external first.
                // Anything that is neither external nor Datum, including Other, counts as model: 2
                // Revit links, 1 level and 3 Other give 2, 1, 3.
                if (WorksetContentKinds.IsExternal(element.Kind)) external++;
                else if (element.Kind == WorksetContentKind.Datum) datum++;
                else model++;
            }
            return new WorksetContentTally(external, datum, model);
        }

        /// <summary>
        /// Grouping key that compares category names case-insensitively under the current culture,
        /// so Walls and walls fall into one group.
        /// </summary>
        private readonly struct GroupKey : IEquatable<GroupKey>
        {
            public GroupKey(WorksetContentKind kind, string? categoryName)
            {
                Kind = kind;
                CategoryName = categoryName;
            }

            public WorksetContentKind Kind { get; }
            public string? CategoryName { get; }

            public bool Equals(GroupKey other) =>
                Kind == other.Kind
                && string.Equals(CategoryName, other.CategoryName, StringComparison.CurrentCultureIgnoreCase);

            public override bool Equals(object? obj) => obj is GroupKey other && Equals(other);

            public override int GetHashCode()
            {
                unchecked
                {
                    // The hash uses the same case-insensitive comparer as Equals, so equal keys
                    // hash alike; a null category hashes as an empty string.
                    return ((int)Kind * 397) ^ StringComparer.CurrentCultureIgnoreCase.GetHashCode(CategoryName ?? string.Empty);
                }
            }
        }
    }
}

/*
 * Holds one kind-and-category group of elements, with null inputs replaced by empty values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>Состав набора: какие элементы и по какой категории.</summary>
    public sealed class WorksetContentGroup
    {
        public WorksetContentGroup(WorksetContentKind kind, string? categoryName, IReadOnlyList<WorksetElementSnapshot> elements)
        {
            Kind = kind;
            CategoryName = categoryName ?? string.Empty;
            Elements = elements ?? Array.Empty<WorksetElementSnapshot>();
            // The movable count is computed once when the group is built, while Count reads
            // Elements each time.
            MovableCount = Elements.Count(e => e.CanMove);
        }

        public WorksetContentKind Kind { get; }

        public string CategoryName { get; }

        public IReadOnlyList<WorksetElementSnapshot> Elements { get; }

        public int MovableCount { get; }

        public int Count => Elements.Count;
    }
}

/*
 * Turns element snapshots into one proposed workset per linked file. Revit links always count, and
 * CAD links count only when the naming settings allow them. Each element gets a file stem, from
 * its name for Revit links or from its category name for CAD links. Elements with an empty stem
 * are dropped, the rest are grouped by stem ignoring case, and each group is named with the
 * settings mask. The proposals come out sorted by workset name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Предложение рабочего набора для связанного файла: по одному набору на
    /// файл, в каждый — его элементы.
    /// </summary>
    public sealed class LinkWorksetProposal
    {
        /// <summary>
        /// No checks are made here, so null arguments are stored as they are.
        /// </summary>
        public LinkWorksetProposal(string fileStem, string worksetName, IReadOnlyList<long> elementIds)
        {
            FileStem = fileStem;
            WorksetName = worksetName;
            ElementIds = elementIds;
        }

        public string FileStem { get; }

        public string WorksetName { get; }

        public IReadOnlyList<long> ElementIds { get; }
    }

    public static class LinkWorksetPlanner
    {
        /// <summary>
        /// По одному набору на файл, без файлов с пустым именем, в порядке
        /// имени набора.
        /// </summary>
        public static IReadOnlyList<LinkWorksetProposal> Propose(
            IEnumerable<WorksetElementSnapshot> elements, LinkWorksetNamingSettings naming)
        {
            // Only the element sequence is required to be non-null.
            if (elements == null) throw new System.ArgumentNullException(nameof(elements));
            // Missing settings fall back to a default instance instead of failing.
            if (naming == null) naming = new LinkWorksetNamingSettings();
            // Grouping ignores case, so stems "Arch" and "ARCH" make one proposal holding both
            // ids, and the key keeps the spelling seen first.
            return elements
                .Where(e => e.Kind == WorksetContentKind.RevitLink
                    || (naming.IncludeCad && e.Kind == WorksetContentKind.CadLink))
                .Select(e => new
                {
                    Element = e,
                    FileStem = LinkWorksetNaming.FileStem(
                        e.Kind == WorksetContentKind.RevitLink ? e.Name : e.CategoryName),
                })
                .Where(x => x.FileStem.Length > 0)
                .GroupBy(x => x.FileStem, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new LinkWorksetProposal(
                    g.Key,
                    LinkWorksetNaming.WorksetName(naming.Mask, g.Key),
                    g.Select(x => x.Element.Id).ToList()))
                .OrderBy(p => p.WorksetName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}

/*
 * Merges tags whose text matches a base tag's text into that base tag. Merge compares normalized
 * text, records differing tags, and for each matching tag first tries TryAddReference, which moves
 * the tag's references into the base tag and deletes the tag. If that is not possible, Overlay
 * gives the tag the base type, puts its head on the base head and leads its leader to the base
 * elbow or the edge of the base's box. These calls edit and delete elements, so they need an open
 * transaction. Errors are caught per tag and recorded in the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    // Результат объединения: сколько марок совмещено, что обойдено и почему.
    public sealed class TagMergeReport
    {
        /// <summary>Сколько марок совмещено с базовой</summary>
        public int Merged { get; set; }

        /// <summary>Сколько из них совмещено добавлением ссылок в базовую марку</summary>
        public int MultiReference { get; set; }

        /// <summary>
        /// DifferentText lists tags skipped because their normalized text differs; Failed lists
        /// tags whose merge threw, with the exception message.
        /// </summary>
        public List<ElementId> DifferentText { get; } = new();
        public List<(ElementId Id, string? Error)> Failed { get; } = new();
    }

    // Совмещение марок с одинаковым текстом: ссылки переносятся в базовую марку,
    // а если это не удалось — марка ставится поверх базовой.
    public sealed class TagMergeService
    {
        private readonly ILogger<TagMergeService> _logger;

        public TagMergeService(ILogger<TagMergeService> logger)
        {
            _logger = logger;
        }

        public TagMergeReport Merge(
            Document doc,
            View view,
            IndependentTag baseTag,
            IReadOnlyList<IndependentTag> others)
        {
            var report = new TagMergeReport();
            // Normalization makes "A\r\nB " and "A\nB" compare equal.
            var baseText = Normalize(baseTag.TagText);

            foreach (var tag in others)
            {
                // The base tag may appear in the list and is simply skipped.
                if (tag.Id.Equals(baseTag.Id)) continue;
                if (Normalize(tag.TagText) != baseText)
                {
                    report.DifferentText.Add(tag.Id);
                    continue;
                }

                try
                {
                    // Merged counts both paths, while MultiReference counts only the
                    // reference-moving path.
                    if (TryAddReference(doc, baseTag, tag))
                    {
                        report.MultiReference++;
                        report.Merged++;
                        continue;
                    }

                    Overlay(doc, view, baseTag, tag);
                    report.Merged++;
                }
                catch (Exception ex)
                {
                    // One failing tag does not stop the loop.
                    _logger.LogWarning(ex, "Совмещение марок: марка {Id} не совмещена", tag.Id);
                    report.Failed.Add((tag.Id, ex.Message));
                }
            }

            return report;
        }

        // Переводы строк \r\n и \r приводятся к \n, края обрезаются.
        internal static string Normalize(string? text) =>
            (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();

        // Марка на несколько элементов: ссылки марки добавляются в базовую, сама марка удаляется.
        // Свободные концы выносок переносятся, излом берётся у базовой.
        private bool TryAddReference(Document doc, IndependentTag baseTag, IndependentTag tag)
        {
            var refs = tag.GetTaggedReferences();
            // Without references on the tag, or without a leader on the base, the method returns
            // false and the caller falls back to overlaying.
            if (refs.Count == 0 || !baseTag.HasLeader) return false;

            var baseRef = baseTag.GetTaggedReferences().First();
            // The elbow of the base's first reference is reused for every newly added reference.
            var baseElbow = baseTag.HasLeaderElbow(baseRef) ? baseTag.GetLeaderElbow(baseRef) : null;

            var ends = new List<(Reference Ref, XYZ? End)>();
            foreach (var item in refs)
            {
                XYZ? end = null;
                // Free leader ends are read before the references move, because the tag is deleted
                // afterwards. A failed read leaves the end null.
                try
                {
                    if (tag.HasLeader && tag.LeaderEndCondition == LeaderEndCondition.Free)
                        end = tag.GetLeaderEnd(item);
                }
                catch
                {
                    // ignored
                }

                ends.Add((item, end));
            }

            try
            {
                // If AddReferences throws, false is returned with the tag untouched, so Overlay
                // can still use it.
                baseTag.AddReferences(refs);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Совмещение марок: марка на несколько элементов не вышла — наложение");
                return false;
            }

            foreach (var (reference, end) in ends)
            {
                // Each added reference is found again by element id and linked element id; a
                // reference that cannot be found gets no leader adjustment.
                var added = baseTag.GetTaggedReferences()
                    .FirstOrDefault(r => r.ElementId == reference.ElementId
                        && r.LinkedElementId == reference.LinkedElementId);
                if (added == null) continue;
                try
                {
                    // The saved end is applied only when the base's leaders have free ends.
                    if (end != null && baseTag.LeaderEndCondition == LeaderEndCondition.Free)
                        baseTag.SetLeaderEnd(added, end);
                    if (baseElbow != null) baseTag.SetLeaderElbow(added, baseElbow);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Совмещение марок: выноска новой ссылки не выставлена");
                }
            }

            // The tag is deleted only after its references are on the base tag.
            doc.Delete(tag.Id);
            return true;
        }

        // Наложение: марка получает тип базовой, её голова ставится на голову базовой,
        // а выноска со свободным концом ведётся к излому у базовой.
        private static void Overlay(Document doc, View view, IndependentTag baseTag, IndependentTag tag)
        {
            if (tag.GetTypeId() != baseTag.GetTypeId())
                tag.ChangeTypeId(baseTag.GetTypeId());

            // The end is read before the leader is forced on and made free; it is null if the tag
            // had no free leader.
            var end = LeaderEnd(tag);

            if (!tag.HasLeader) tag.HasLeader = true;
            if (tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Free))
                tag.LeaderEndCondition = LeaderEndCondition.Free;

            // Placing the head exactly on the base head makes the two tags coincide.
            tag.TagHeadPosition = baseTag.TagHeadPosition;

            doc.Regenerate(); // габарит базовой после смены типа

            // With no saved end, the head itself is used as the direction, which gives a zero
            // offset and picks the right-hand edge.
            var elbow = BaseElbow(view, baseTag, end ?? tag.TagHeadPosition);
            SetLeader(tag, end, elbow);
        }

        // Излом выноски базовой марки; без него — точка на краю её габарита со стороны,
        // в которую смотрит выноска.
        private static XYZ BaseElbow(View view, IndependentTag baseTag, XYZ towards)
        {
            // An existing elbow on the base's first reference is used unchanged.
            if (baseTag.HasLeader)
            {
                var baseRef = baseTag.GetTaggedReferences().First();
                if (baseTag.HasLeaderElbow(baseRef)) return baseTag.GetLeaderElbow(baseRef);
            }

            var head = baseTag.TagHeadPosition;
            var bb = baseTag.get_BoundingBox(view);
            // Without a box in the view, the elbow falls back to the base head.
            if (bb == null) return head;

            var right = view.RightDirection;
            // Example: with the right direction along X, head x=10 and a box from 8 to 14, a
            // target at x=20 gives across=14 and an elbow 4 units right of the head. A target at
            // x=0 gives 8.
            var across = (towards - head).DotProduct(right) >= 0
                ? Math.Max(bb.Min.DotProduct(right), bb.Max.DotProduct(right))
                : Math.Min(bb.Min.DotProduct(right), bb.Max.DotProduct(right));
            return head + right * (across - head.DotProduct(right));
        }

        private static XYZ? LeaderEnd(IndependentTag tag)
        {
            try
            {
                if (tag.HasLeader && tag.LeaderEndCondition == LeaderEndCondition.Free)
                    return tag.GetLeaderEnd(tag.GetTaggedReferences().First());
            }
            catch
            {
                // ignored
            }

            return null;
        }

        private static void SetLeader(IndependentTag tag, XYZ? end, XYZ? elbow)
        {
            // Only the first reference is adjusted. The end is set before the elbow, and the elbow
            // is set even when the end is null.
            var taggedRef = tag.GetTaggedReferences().First();
            // Сначала концевая точка, затем излом
            if (end != null && tag.LeaderEndCondition == LeaderEndCondition.Free)
                tag.SetLeaderEnd(taggedRef, end);
            tag.SetLeaderElbow(taggedRef, elbow);
        }
    }
}

/*
 * Audits worksets against a plain snapshot of elements, with no Revit calls. Elements are first
 * grouped by the workset that the effectiveWorkset callback reports. Each workset then gets a role
 * from its name and a tally of its content, and the link worksets and the first shared
 * levels-and-grids workset are fixed. A second pass over the worksets reports empty worksets, use
 * of the default workset, model elements in link worksets, external content in model worksets and
 * datum elements outside the shared workset. Findings carry only movable element ids and are
 * sorted by severity and workset name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Проверка наборов на снимке модели, без обращений к API.
    /// </summary>
    public static class WorksetAuditor
    {
        /// <summary>
        /// <paramref name="effectiveWorkset"/> возвращает набор, в котором элемент показан на виде,
        /// отдельным аргументом, чтобы ядро не знало о Revit API.
        /// </summary>
        public static IReadOnlyList<AuditFinding> Run(
            IReadOnlyList<WorksetRef> worksets,
            IReadOnlyList<WorksetElementSnapshot> elements,
            Func<long, int> effectiveWorkset,
            Func<string, IReadOnlyList<string>, string>? suggestLinkWorkset = null)
        {
            if (worksets == null) throw new ArgumentNullException(nameof(worksets));
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            if (effectiveWorkset == null) throw new ArgumentNullException(nameof(effectiveWorkset));

            // Grouping uses effectiveWorkset rather than the snapshot's WorksetId, so the callback
            // decides where an element counts. GroupBy keys are unique, so ToDictionary cannot
            // throw on duplicates. Elements mapped to an id that is not in worksets are never
            // reported.
            var byWorkset = elements
                .GroupBy(e => effectiveWorkset(e.Id))
                .ToDictionary(g => g.Key, g => (IReadOnlyList<WorksetElementSnapshot>)g.ToList());

            // Роль набора — из имени и содержимого.
            var roles = new Dictionary<int, WorksetRole>();
            foreach (var ws in worksets)
            {
                // A workset with no elements leaves content null, and its tally is then taken over
                // an empty array.
                byWorkset.TryGetValue(ws.Id, out var content);
                roles[ws.Id] = WorksetRoleDetector.Detect(ws.Name, WorksetContentBuilder.Tally(content ?? Array.Empty<WorksetElementSnapshot>()));
            }

            var linkWorksets = worksets.Where(w => roles[w.Id] == WorksetRole.Links).ToList();
            var linkWorksetNames = linkWorksets.Select(w => w.Name).ToList();
            // Only the first shared levels-and-grids workset in input order counts as shared; if
            // two are detected, datum elements in the second are reported as being outside the
            // first.
            var datumWorkset = worksets.FirstOrDefault(w => roles[w.Id] == WorksetRole.SharedLevelsGrids);

            var findings = new List<AuditFinding>();
            foreach (var ws in worksets)
            {
                byWorkset.TryGetValue(ws.Id, out var contentRaw);
                var content = contentRaw ?? Array.Empty<WorksetElementSnapshot>();
                var role = roles[ws.Id];

                // An empty workset gets only this finding, because the continue skips the default,
                // role and datum checks for it.
                if (content.Count == 0)
                {
                    findings.Add(new AuditFinding(AuditCode.EmptyWorkset, AuditSeverity.Info, ws, "Набор пуст"));
                    continue;
                }

                // Набор по умолчанию.
                if (WorksetRoleDetector.IsDefaultName(ws.Name))
                {
                    // The message counts every element, but only movable ones are offered as ids;
                    // the role checks below still run for the default workset.
                    findings.Add(new AuditFinding(
                        AuditCode.DefaultWorksetUsed, AuditSeverity.Info, ws,
                        $"Используется набор по умолчанию — элементов: {content.Count}",
                        content.Where(e => e.CanMove).Select(e => e.Id).ToList()));
                }

                switch (role)
                {
                    // Набор для связей — внешний контент, чужое в нём — замечание.
                    case WorksetRole.Links:
                        var model = content.Where(e => !WorksetContentKinds.IsExternal(e.Kind)).ToList();
                        if (model.Count > 0)
                        {
                            findings.Add(new AuditFinding(
                                AuditCode.ModelInLinksWorkset, AuditSeverity.Warning, ws,
                                $"В наборе для связей элементы модели: {Describe(model)}",
                                model.Where(e => e.CanMove).Select(e => e.Id).ToList()));
                        }
                        break;

                    // В наборе модели не должно быть внешнего — и, по возможности, куда именно.
                    case WorksetRole.Unknown:
                    case WorksetRole.Model:
                        // Unknown shares this branch, but only the Model role turns external
                        // elements into findings.
                        var external = content.Where(e => WorksetContentKinds.IsExternal(e.Kind)).ToList();
                        if (external.Count > 0 && role == WorksetRole.Model)
                        {
                            AddLinkFindings(findings, ws, external, linkWorksets, linkWorksetNames, suggestLinkWorkset);
                        }
                        break;
                }

                // Уровни и оси — в общем наборе, один для всех.
                if (datumWorkset != null && ws.Id != datumWorkset.Id)
                {
                    // Datum elements in any workset other than the shared one are listed with the
                    // shared workset as the target; with no detected shared workset this check is
                    // skipped entirely.
                    var datum = content.Where(e => e.Kind == WorksetContentKind.Datum).ToList();
                    if (datum.Count > 0)
                    {
                        findings.Add(new AuditFinding(
                            AuditCode.DatumOutsideSharedWorkset, AuditSeverity.Info, ws,
                            $"Уровни и оси вне набора «{datumWorkset.Name}»: {datum.Count}",
                            datum.Where(e => e.CanMove).Select(e => e.Id).ToList(), datumWorkset));
                    }
                }
            }

            // Сначала то, что важнее; внутри — по имени набора, чтобы список не скакал между запусками.
            return findings.OrderBy(f => f.Severity).ThenBy(f => f.Workset.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// По возможности говорим, куда конкретно переносить, — и только если это однозначно.
        /// Если подходящий набор для связей не найден, элементы попадают в общее замечание без цели.
        /// </summary>
        private static void AddLinkFindings(
            List<AuditFinding> findings, WorksetRef ws,
            List<WorksetElementSnapshot> external, List<WorksetRef> linkWorksets, List<string> linkWorksetNames,
            Func<string, IReadOnlyList<string>, string>? suggest)
        {
            // Elements are bucketed by target workset id, so each target yields one finding;
            // elements with no target collect into a single unresolved finding.
            var byTarget = new Dictionary<int, List<WorksetElementSnapshot>>();
            var unresolved = new List<WorksetElementSnapshot>();

            foreach (var e in external)
            {
                WorksetRef? target = null;
                if (suggest != null && linkWorksetNames.Count > 0)
                {
                    // The suggester gets the element name and all link workset names. Its answer
                    // is matched back case-insensitively, and a name that matches no link workset
                    // leaves the target empty.
                    var name = suggest(e.Name, linkWorksetNames);
                    if (name != null)
                    {
                        target = linkWorksets.FirstOrDefault(w =>
                            string.Equals(w.Name, name, StringComparison.CurrentCultureIgnoreCase));
                    }
                }
                // When the model has exactly one link workset, it becomes the target whenever the
                // suggester gave none, so ambiguity only arises with two or more. For example,
                // with three link worksets and a null suggestion the element stays unresolved.
                if (target == null && linkWorksets.Count == 1) target = linkWorksets[0];

                if (target == null) { unresolved.Add(e); continue; }

                if (!byTarget.TryGetValue(target.Id, out var bucket))
                    byTarget[target.Id] = bucket = new List<WorksetElementSnapshot>();
                bucket.Add(e);
            }

            foreach (var pair in byTarget)
            {
                // First cannot fail here, since every key came from a workset taken from
                // linkWorksets.
                var target = linkWorksets.First(w => w.Id == pair.Key);
                findings.Add(new AuditFinding(
                    AuditCode.LinksInModelWorkset, AuditSeverity.Warning, ws,
                    $"В наборе модели связи: {Describe(pair.Value)} → «{target.Name}»",
                    pair.Value.Where(e => e.CanMove).Select(e => e.Id).ToList(), target));
            }

            if (unresolved.Count > 0)
            {
                // The hint tells apart a model with no link workset at all from one where no link
                // workset could be chosen.
                var hint = linkWorksets.Count == 0 ? "набора для связей в модели нет" : "подходящий набор не подобран";
                findings.Add(new AuditFinding(
                    AuditCode.LinksInModelWorkset, AuditSeverity.Warning, ws,
                    $"В наборе модели связи: {Describe(unresolved)} ({hint})",
                    unresolved.Where(e => e.CanMove).Select(e => e.Id).ToList()));
            }
        }

        private static string Describe(IReadOnlyList<WorksetElementSnapshot> elements)
        {
            // Categories are compared case-insensitively and ordered by size; ties keep
            // first-appearance order because OrderByDescending is stable.
            var parts = elements.GroupBy(e => e.CategoryName, StringComparer.CurrentCultureIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key} {g.Count()}")
                .ToList();

            var tail = string.Join(", ", parts.Take(3));
            // Only three categories are named. For Walls 5, Doors 2, Windows 1 and Floors 1, the
            // text names the first three, then reports one more category, then the total of 9.
            if (parts.Count > 3) tail += $", ещё категорий: {parts.Count - 3}";
            return $"{tail} (всего {elements.Count})";
        }
    }
}

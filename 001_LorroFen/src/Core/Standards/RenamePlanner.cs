/*
 * Turns a batch of rename requests into a conflict-free plan, one scope at a time. Names that
 * exist in a scope count as taken, except those that every existing copy of is being renamed away.
 * Requests with an explicit target are placed first, then automatic ones. A request that gets no
 * name keeps its current name, which can evict an earlier request that had claimed that name. The
 * ordered steps then move clashing items to temporary names before any final rename runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Standards
{
    public static class RenamePlanner
    {
        /// <summary>
        /// Joined to the current name and a running counter to build the temporary name for the
        /// first of the two steps.
        /// </summary>
        private const string TempMark = "~bz~";

        public static RenamePlan Plan(
            IEnumerable<RenameRequest> requests,
            IDictionary<string, IEnumerable<string>> existing)
        {
            var cmp = StringComparer.CurrentCultureIgnoreCase;
            var plan = new RenamePlan();
            // Only an exact ordinal match counts as a no-op, so a change of letter case alone
            // stays in the work list.
            var work = requests.Where(r => r.Target == null
                || !string.Equals(r.Target, r.Current, StringComparison.Ordinal)).ToList();

            var renaming = work.GroupBy(r => r.Scope)
                .ToDictionary(g => g.Key, g => g.Select(r => r.Current).ToHashSet(cmp));

            var taken = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var kv in existing)
            {
                var set = new HashSet<string>(kv.Value, cmp);
                if (renaming.TryGetValue(kv.Key, out var names))
                {
                    // A name is freed only when it has no more existing copies than planned
                    // renames. Two existing "a" items with one rename of "a" leave "a" taken,
                    // since 2 > 1.
                    var counts = kv.Value.GroupBy(x => x, cmp).ToDictionary(g => g.Key, g => g.Count(), cmp);
                    var plannedCounts = work.Where(r => r.Scope == kv.Key)
                        .GroupBy(r => r.Current, cmp).ToDictionary(g => g.Key, g => g.Count(), cmp);
                    foreach (string n in names)
                        if (counts.TryGetValue(n, out int c) && plannedCounts.TryGetValue(n, out int p) && c <= p)
                            set.Remove(n);
                }
                taken[kv.Key] = set;
            }
            HashSet<string> TakenOf(string scope)
            {
                if (!taken.TryGetValue(scope, out var s)) taken[scope] = s = new HashSet<string>(cmp);
                return s;
            }

            // Explicit targets are placed before numbered auto-names, so an auto-name cannot take
            // a name that someone asked for by name.
            var order = work.OrderBy(r => r.Target == null ? 1 : 0).ToList();
            var done = new List<(RenameRequest req, string final, RenameOutcome outcome)>();
            // A failed item keeps its current name. A request that already claimed that name loses it.
            void Keep(RenameRequest req)
            {
                TakenOf(req.Scope).Add(req.Current);
                int i = done.FindIndex(d => d.req.Scope == req.Scope && cmp.Equals(d.final, req.Current));
                if (i < 0) return;
                var lost = done[i];
                done.RemoveAt(i);
                lost.outcome.Final = null;
                lost.outcome.Note = $"конфликт: «{lost.final}» уже занято";
                // The evicted request also falls back to its own current name, which can evict
                // another request in turn.
                Keep(lost.req);
            }
            foreach (var r in order)
            {
                var set = TakenOf(r.Scope);
                string? final = null;
                var outcome = new RenameOutcome { Id = r.Id, Current = r.Current };
                plan.Outcomes.Add(outcome);

                if (r.Target != null && !set.Contains(r.Target))
                    final = r.Target;
                else if (r.Target == null || r.Policy == ConflictPolicy.NextNumber)
                {
                    if (r.WithNumber != null)
                    {
                        // Numbering starts at FirstNumber, but no lower than 1, and stops after
                        // 100,000 tries. If all are taken, final stays null.
                        for (int n = Math.Max(1, r.FirstNumber); n < r.FirstNumber + 100_000; n++)
                        {
                            string cand = r.WithNumber(n);
                            if (!set.Contains(cand)) { final = cand; break; }
                        }
                        if (final != null && r.Target != null)
                            outcome.Note = $"«{r.Target}» занято — взят следующий номер";
                    }
                    else
                        outcome.Note = $"«{r.Target}» занято, а номера в шаблоне нет";
                }
                else if (r.Policy == ConflictPolicy.Suffix)
                {
                    // Candidates run from Target_2 to Target_999, and the first free one is used.
                    for (int n = 2; n < 1000; n++)
                    {
                        string cand = $"{r.Target}_{n}";
                        if (!set.Contains(cand)) { final = cand; outcome.Note = $"«{r.Target}» занято — добавлен суффикс"; break; }
                    }
                }
                else
                    outcome.Note = $"конфликт: «{r.Target}» уже занято";

                // No name was found, so the item keeps its current name in this scope.
                if (final == null)
                {
                    if (outcome.Note.Length == 0) outcome.Note = "свободное имя не найдено";
                    Keep(r);
                    continue;
                }
                outcome.Final = final;
                set.Add(final);
                done.Add((r, final, outcome));
            }

            var wanted = done.GroupBy(d => d.req.Scope)
                .ToDictionary(g => g.Key, g => g.Select(d => d.final).ToList());

            int tmp = 0;
            // An item needs a temporary step when another planned final in its scope equals its
            // current name. For A→B and B→A, both move to temporary names first, then to their
            // finals. A case-only rename is skipped here.
            foreach (var d in done.Where(d => wanted[d.req.Scope].Any(w => cmp.Equals(w, d.req.Current))
                                  && !cmp.Equals(d.final, d.req.Current)))
                plan.Steps.Add(new RenameStep(d.req.Id, d.req.Current + TempMark + (++tmp), true));

            foreach (var d in done)
                plan.Steps.Add(new RenameStep(d.req.Id, d.final, false));
            return plan;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. Null or unrecognised text gives Skip.
        /// </summary>
        public static ConflictPolicy ParsePolicy(string text) => (text ?? "").Trim().ToLowerInvariant() switch
        {
            "nextnumber" => ConflictPolicy.NextNumber,
            "suffix" => ConflictPolicy.Suffix,
            _ => ConflictPolicy.Skip
        };
    }
}

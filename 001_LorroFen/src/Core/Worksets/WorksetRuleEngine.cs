/*
 * Distributes elements to worksets by the rules of a template, without touching the model.
 * ActiveRules flattens the template into an ordered list of (workset entry, rule) pairs.
 * ParameterRequests uses it to tell the caller which parameter values to read for which elements.
 * Build then takes those values through the parameterValue callback and gives each element the
 * first rule it matches. Each element is then counted as missing, already in place, locked or to
 * move in a WorksetRulePlan. Build matches parameters only through the callback, so it should come
 * after the values from ParameterRequests are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// План разнесения по шаблону (чистая модель, без Revit): какие
    /// элементы уже под каким правилом, каких наборов нет в модели, кого
    /// переносить и почему чего-то не трогаем.
    /// </summary>
    public sealed class WorksetRulePlan
    {
        /// <summary>
        /// Each pair is an element id and the id of the workset it should move to. This list is the
        /// input MoveMany expects.
        /// </summary>
        public List<KeyValuePair<long, int>> Moves { get; } = new List<KeyValuePair<long, int>>();

        public int Locked { get; set; }

        public int AlreadyInPlace { get; set; }

        public int Unmatched { get; set; }

        /// <summary>
        /// Counts, per template workset name, every element whose first matching rule belongs to
        /// that workset and whose workset exists in the model. The count includes elements that are
        /// already in place or locked.
        /// </summary>
        public Dictionary<string, int> MatchedByWorkset { get; }
            = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>Рабочие наборы из шаблона, которых нет в модели.</summary>
        public Dictionary<string, int> MissingWorksets { get; }
            = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Движок правил шаблона: элементы по правилам (вида, категории, фильтра
    /// по параметру) распределяются в целевые наборы. Порядок правил =
    /// порядок наборов в шаблоне, первое совпадение побеждает.
    /// </summary>
    public static class WorksetRuleEngine
    {
        /// <summary>
        /// Параметры активных правил с привязкой к параметру — только для этих
        /// элементов нужно читать значения параметров. Группированы по имени
        /// параметра.
        /// </summary>
        public static IReadOnlyDictionary<string, List<long>> ParameterRequests(
            IEnumerable<WorksetElementSnapshot> elements, WorksetTemplate template)
        {
            // A HashSet per parameter name keeps an element from being listed twice when several
            // rules read the same parameter.
            var grouped = new Dictionary<string, HashSet<long>>(StringComparer.CurrentCultureIgnoreCase);
            var rules = ActiveRules(template)
                .Where(r => r.Rule.UsesParameter)
                .ToList();
            if (rules.Count == 0)
                return new Dictionary<string, List<long>>();
            foreach (WorksetElementSnapshot element in elements)
            {
                foreach (var pair in rules)
                {
                    WorksetRule rule = pair.Rule;
                    // Only kind and category are checked here, because parameter values have not
                    // been read yet.
                    if (!MatchesKindAndCategory(rule, element)) continue;
                    // Keys are trimmed so that " Mark" and "Mark" share one request.
                    string name = rule.ParameterName.Trim();
                    if (!grouped.TryGetValue(name, out HashSet<long> ids))
                        grouped[name] = ids = new HashSet<long>();
                    ids.Add(element.Id);
                }
            }
            return grouped.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToList(),
                StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Elements are processed one at a time, so the counts and Moves follow the order in which
        /// the elements are enumerated.
        /// </summary>
        public static WorksetRulePlan Build(
            IEnumerable<WorksetElementSnapshot> elements,
            Func<long, int> currentWorkset,
            WorksetTemplate template,
            IReadOnlyDictionary<string, int> worksetIdByName,
            Func<string, long, string> parameterValue)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            if (currentWorkset == null) throw new ArgumentNullException(nameof(currentWorkset));
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (worksetIdByName == null) throw new ArgumentNullException(nameof(worksetIdByName));
            if (parameterValue == null) throw new ArgumentNullException(nameof(parameterValue));

            // Model names are trimmed and compared ignoring case. If two names collide after
            // trimming, the later one wins.
            var nameToId = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (KeyValuePair<string, int> pair in worksetIdByName)
                nameToId[pair.Key.Trim()] = pair.Value;

            List<(WorksetTemplateEntry Entry, WorksetRule Rule)> rules = ActiveRules(template).ToList();
            var result = new WorksetRulePlan();

            foreach (WorksetElementSnapshot element in elements)
            {
                // When no rule matches, FirstOrDefault returns a default tuple whose Entry is
                // null, and that null marks the element as unmatched.
                WorksetTemplateEntry entry = rules.FirstOrDefault(r => Matches(r.Rule, element, parameterValue)).Entry;
                if (entry == null)
                {
                    result.Unmatched++;
                    continue;
                }
                string target = entry.Name.Trim();
                // An element whose target workset is absent from the model is counted only under
                // MissingWorksets, not under MatchedByWorkset.
                if (!nameToId.TryGetValue(target, out int targetId))
                {
                    Increment(result.MissingWorksets, target);
                    continue;
                }
                Increment(result.MatchedByWorkset, target);
                // The in-place check comes before the lock check, so a locked element already in
                // its target workset counts as in place, not as locked.
                if (currentWorkset(element.Id) == targetId)
                {
                    result.AlreadyInPlace++;
                    continue;
                }
                if (!element.CanMove)
                {
                    result.Locked++;
                    continue;
                }
                result.Moves.Add(new KeyValuePair<long, int>(element.Id, targetId));
            }
            return result;
        }

        private static IEnumerable<(WorksetTemplateEntry Entry, WorksetRule Rule)> ActiveRules(WorksetTemplate template)
        {
            // The pairs follow the template order, worksets first and then their rules, which is
            // what makes the first match win. Unnamed worksets and empty rules are skipped.
            return template.Worksets
                .Where(w => w != null && !string.IsNullOrWhiteSpace(w.Name))
                .SelectMany(w => (w.Rules ?? new List<WorksetRule>())
                    .Where(r => r != null && !r.IsEmpty)
                    .Select(r => (w, r)));
        }

        private static bool MatchesKindAndCategory(WorksetRule rule, WorksetElementSnapshot element)
        {
            // A rule with no kind or a blank category places no limit on that field.
            if (rule.Kind.HasValue && rule.Kind.Value != element.Kind) return false;
            if (!string.IsNullOrWhiteSpace(rule.Category)
                && !string.Equals(rule.Category.Trim(), element.CategoryName, StringComparison.CurrentCultureIgnoreCase))
                return false;
            return true;
        }

        public static bool Matches(WorksetRule rule, WorksetElementSnapshot element, Func<string, long, string> parameterValue)
        {
            // Matches is public, so it repeats the null and empty checks that ActiveRules already
            // does for Build.
            if (rule == null || rule.IsEmpty) return false;
            if (!MatchesKindAndCategory(rule, element)) return false;
            if (!rule.UsesParameter) return true;
            return ParameterFilter.Matches(
                parameterValue(rule.ParameterName.Trim(), element.Id), rule.Condition, rule.Value);
        }

        private static void Increment(Dictionary<string, int> counts, string key)
        {
            // A missing key starts at 1.
            counts[key] = counts.TryGetValue(key, out int count) ? count + 1 : 1;
        }
    }
}

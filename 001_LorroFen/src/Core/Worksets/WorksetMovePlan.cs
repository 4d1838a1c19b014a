using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Чистая модель переназначения элементов по рабочим наборам с отменой
    /// шагами. Снимок ввода копируется, в модели не меняется ничего.
    /// </summary>
    public sealed class WorksetMovePlan
    {
        /// <summary>
        /// Starting workset per element id; a later snapshot with the same id overwrites an earlier
        /// one, so the last entry wins.
        /// </summary>
        private readonly Dictionary<long, int> _origin = new Dictionary<long, int>();
        private readonly Dictionary<long, string> _names = new Dictionary<long, string>();
        private readonly HashSet<long> _locked = new HashSet<long>();
        private readonly Dictionary<long, int> _moves = new Dictionary<long, int>();
        /// <summary>
        /// Undo stack: each step records, for every element it touched, the target it had before
        /// that step, or null if it was not in the plan then.
        /// </summary>
        private readonly List<List<KeyValuePair<long, int?>>> _steps =
            new List<List<KeyValuePair<long, int?>>>();

        public WorksetMovePlan(IEnumerable<WorksetElementSnapshot> elements)
        {
            if (elements == null) throw new System.ArgumentNullException(nameof(elements));
            foreach (WorksetElementSnapshot element in elements)
            {
                // Ids outside the snapshot are never moved, because MoveMany skips ids missing
                // from this dictionary.
                _origin[element.Id] = element.WorksetId;
                _names[element.Id] = element.Name;
                if (!element.CanMove) _locked.Add(element.Id);
            }
        }

        /// <summary>Перенесённых элементов между изначальными и нынешними местами.</summary>
        public int Count => _moves.Count;

        /// <summary>Доступных шагов отмены.</summary>
        public int StepCount => _steps.Count;

        public bool IsEmpty => _moves.Count == 0;

        /// <summary>
        /// Куда элемент попадёт при «Сохранить»: целевой набор,
        /// изначальный — если перенос отменили, или 0 для неизвестного id.
        /// </summary>
        public int EffectiveWorkset(long elementId)
        {
            // A planned target takes precedence; without one the element stays in its starting
            // workset, and an unknown id gives 0.
            if (_moves.TryGetValue(elementId, out int target)) return target;
            return _origin.TryGetValue(elementId, out int origin) ? origin : 0;
        }

        public bool IsMoved(long elementId) => _moves.ContainsKey(elementId);

        /// <summary>
        /// Переносит все элементы в один набор одним шагом: отмена откатывает
        /// перенос целиком, возврат на изначальный набор удаляет элемент из
        /// плана. Неперемещаемые элементы и элементы, уже лежащие в целевом
        /// наборе, пропускаются.
        /// </summary>
        public int Move(IEnumerable<long> elementIds, int targetWorksetId)
        {
            if (elementIds == null) throw new System.ArgumentNullException(nameof(elementIds));
            return MoveMany(elementIds.Select(id => new KeyValuePair<long, int>(id, targetWorksetId)));
        }

        /// <summary>
        /// То же самое для нескольких целевых наборов из одного выбора — одна
        /// отмена (Ctrl+Z) вернёт все затронутые элементы. Пары с повтором
        /// одного id берётся первая.
        /// </summary>
        public int MoveMany(IEnumerable<KeyValuePair<long, int>> moves)
        {
            if (moves == null) throw new System.ArgumentNullException(nameof(moves));
            var step = new List<KeyValuePair<long, int?>>();
            var seen = new HashSet<long>();
            foreach (KeyValuePair<long, int> move in moves)
            {
                long elementId = move.Key;
                int targetWorksetId = move.Value;
                // Only the first pair for a repeated id counts; later pairs would otherwise record
                // a second undo entry for the same element.
                if (!seen.Add(elementId)) continue;
                if (!_origin.TryGetValue(elementId, out int origin)) continue;
                if (_locked.Contains(elementId)) continue;
                // Moving to where the element already ends up is skipped, so it adds nothing to
                // the step and cannot produce an empty undo.
                if (EffectiveWorkset(elementId) == targetWorksetId) continue;
                // The previous value is recorded before the change; undo restores it, or removes
                // the id when there was no earlier target.
                step.Add(new KeyValuePair<long, int?>(
                    elementId,
                    _moves.TryGetValue(elementId, out int previous) ? previous : (int?)null));
                // Returning to the starting workset takes the element out of the plan, so Count
                // and Items only list elements that really change.
                if (targetWorksetId == origin) _moves.Remove(elementId);
                else _moves[elementId] = targetWorksetId;
            }
            // Steps with no effect are not stacked, so one undo always reverts something.
            if (step.Count > 0) _steps.Add(step);
            return step.Count;
        }

        /// <summary>Отменяет последний шаг. Возвращает сколько элементов откатило.</summary>
        public int UndoLast()
        {
            if (_steps.Count == 0) return 0;
            List<KeyValuePair<long, int?>> step = _steps[_steps.Count - 1];
            _steps.RemoveAt(_steps.Count - 1);
            // Restoring previous values in any order is enough, because a step holds each id at
            // most once.
            foreach (KeyValuePair<long, int?> pair in step)
            {
                if (pair.Value.HasValue) _moves[pair.Key] = pair.Value.Value;
                else _moves.Remove(pair.Key);
            }
            return step.Count;
        }

        public void Clear()
        {
            // Clearing drops the undo history as well, because the recorded previous targets would
            // no longer match the plan.
            _moves.Clear();
            _steps.Clear();
        }

        /// <summary>Перенесённые элементы в порядке возрастания id.</summary>
        public IReadOnlyList<WorksetMoveItem> Items()
        {
            // The indexer is safe to use here: every id in _moves passed the _origin check in
            // MoveMany.
            return _moves.OrderBy(pair => pair.Key)
                .Select(pair => new WorksetMoveItem(
                    pair.Key,
                    _names.TryGetValue(pair.Key, out string name) ? name : string.Empty,
                    _origin[pair.Key],
                    pair.Value))
                .ToList();
        }

        /// <summary>
        /// Дельта числа элементов по рабочим наборам от нынешних местонахождений:
        /// сколько прибудет в целевые наборы и сколько уйдёт из изначальных.
        /// </summary>
        public IReadOnlyDictionary<int, WorksetPlanDelta> Deltas()
        {
            var arrive = new Dictionary<int, int>();
            var leave = new Dictionary<int, int>();
            foreach (KeyValuePair<long, int> pair in _moves)
            {
                // Leaving is counted from the starting workset, not an intermediate target. For
                // example, A→B then B→C gives C +1 and A −1, and B is absent.
                int origin = _origin[pair.Key];
                arrive[pair.Value] = arrive.TryGetValue(pair.Value, out int a) ? a + 1 : 1;
                leave[origin] = leave.TryGetValue(origin, out int l) ? l + 1 : 1;
            }
            var result = new Dictionary<int, WorksetPlanDelta>();
            // A workset that both gains and loses elements appears once, with both counts.
            foreach (int id in arrive.Keys.Concat(leave.Keys).Distinct())
            {
                result[id] = new WorksetPlanDelta(
                    arrive.TryGetValue(id, out int a) ? a : 0,
                    leave.TryGetValue(id, out int l) ? l : 0);
            }
            return result;
        }
    }
}

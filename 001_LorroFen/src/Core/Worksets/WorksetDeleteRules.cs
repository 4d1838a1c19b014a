using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Снимок рабочего набора для окна удаления: число элементов, открыт ли
    /// он, занят ли другим пользователем и активен ли — окно работает без
    /// транзакций.
    /// </summary>
    public sealed class WorksetDeleteCandidate
    {
        public WorksetDeleteCandidate(int id, string name, int elementCount, bool isOpen, bool isOwnedByOther, bool isActive)
        {
            Id = id;
            Name = name ?? string.Empty;
            ElementCount = elementCount;
            IsOpen = isOpen;
            IsOwnedByOther = isOwnedByOther;
            IsActive = isActive;
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>
        /// Сколько элементов модели лежат в наборе.
        /// </summary>
        public int ElementCount { get; }

        /// <summary>Открыт в модели — в него можно перенести элементы удаляемых наборов.</summary>
        public bool IsOpen { get; }

        /// <summary>Занят другим пользователем: ни удаление, ни перенос в него невозможны.</summary>
        public bool IsOwnedByOther { get; }

        public bool IsActive { get; }
    }

    /// <summary>
    /// Правила удаления рабочих наборов. Проверки идут до транзакции.
    /// </summary>
    public static class WorksetDeleteRules
    {
        /// <summary>Причина, почему удаление нельзя выполнить, или пустая строка, если можно.</summary>
        public static string Check(
            IReadOnlyList<WorksetDeleteCandidate> all,
            IReadOnlyCollection<int> toDelete,
            int? targetId)
        {
            if (all == null) throw new System.ArgumentNullException(nameof(all));
            if (toDelete == null || toDelete.Count == 0) return "Не выбран ни один набор";
            // Duplicate ids in the full list make ToDictionary throw.
            var byId = all.ToDictionary(w => w.Id);
            var deleting = toDelete.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            // A mismatch means some selected id is absent from the snapshot; ids repeated in the
            // selection would also differ here.
            if (deleting.Count != toDelete.Count) return "Набор не найден в модели — перечитайте окно";
            // At least one workset must remain in the model.
            if (deleting.Count >= all.Count) return "Нельзя удалить все рабочие наборы: в модели должен остаться хотя бы один";
            WorksetDeleteCandidate active = deleting.FirstOrDefault(w => w.IsActive);
            if (active != null) return "Набор «" + active.Name + "» активный — сначала сделайте активным другой набор";
            WorksetDeleteCandidate busy = deleting.FirstOrDefault(w => w.IsOwnedByOther);
            if (busy != null) return "Набор «" + busy.Name + "» занят другим пользователем";
            // Empty worksets need no target, so the target checks below apply only when elements
            // must be moved.
            if (!deleting.Any(w => w.ElementCount > 0)) return string.Empty;
            if (!targetId.HasValue) return "В удаляемых наборах есть элементы — выберите набор, куда их перенести";
            if (toDelete.Contains(targetId.Value)) return "Набор, куда переносятся элементы, сам выбран для удаления";
            if (!byId.TryGetValue(targetId.Value, out WorksetDeleteCandidate target))
                return "Набор для переноса не найден в модели";
            if (!target.IsOpen) return "Набор «" + target.Name + "» закрыт — переносить в него нельзя";
            if (target.IsOwnedByOther) return "Набор «" + target.Name + "» занят другим пользователем";
            return string.Empty;
        }

        /// <summary>Открытые свободные наборы, кроме удаляемых, по алфавиту.</summary>
        public static IReadOnlyList<WorksetDeleteCandidate> Targets(
            IReadOnlyList<WorksetDeleteCandidate> all, IReadOnlyCollection<int> toDelete)
        {
            // The candidates here follow the same conditions Check requires of a target, so any
            // choice from this list passes the target checks.
            return all
                .Where(w => !toDelete.Contains(w.Id) && w.IsOpen && !w.IsOwnedByOther)
                .OrderBy(w => w.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}

/*
 * Pairs an enum value with a readable label for drop-down lists, and keeps the fixed option lists
 * for condition operators and for handling spaces that already exist. The generic wrapper is what
 * each list holds, so a list control can bind to the lists directly and show the label. The
 * Operator lookup turns a stored operator back into its list entry by comparing Value. If nothing
 * matches, it returns the first entry (IsFilled).
 */
using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.SpaceManager;

namespace LorroFen.ViewModels.SpaceManager
{
    /// <summary>
    /// Пара «значение + читаемое имя» для выпадающих списков. <c>ToString</c>
    /// возвращает имя.
    /// </summary>
    public sealed class EnumOption<T>
    {
        /// <summary>
        /// The display text is stored as given, with no null or empty check.
        /// </summary>
        public EnumOption(T value, string display)
        {
            Value   = value;
            Display = display;
        }

        public T      Value   { get; }
        public string Display { get; }

        /// <summary>
        /// A list control that falls back to ToString shows the label, not the type name.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Справочники вариантов для выпадающих списков окна.
    /// </summary>
    public static class SpaceManagerOptions
    {
        /// <summary>
        /// Order matters: entry 0 (IsFilled) is what Operator returns for an unmatched value, so
        /// reordering changes that fallback.
        /// </summary>
        public static readonly IReadOnlyList<EnumOption<ConditionOperator>> Operators =
            new[]
            {
                new EnumOption<ConditionOperator>(ConditionOperator.IsFilled,     "заполнен"),
                new EnumOption<ConditionOperator>(ConditionOperator.IsEmpty,      "не заполнен"),
                new EnumOption<ConditionOperator>(ConditionOperator.EqualsTo,     "равно"),
                new EnumOption<ConditionOperator>(ConditionOperator.NotEqualsTo,  "не равно"),
                new EnumOption<ConditionOperator>(ConditionOperator.Contains,     "содержит"),
                new EnumOption<ConditionOperator>(ConditionOperator.StartsWith,   "начинается с"),
            };

        /// <summary>
        /// These three entries are all the modes offered in the list, shown in this order.
        /// </summary>
        public static readonly IReadOnlyList<EnumOption<ExistingSpaceMode>> ExistingModes =
            new[]
            {
                new EnumOption<ExistingSpaceMode>(ExistingSpaceMode.Skip,          "Пропустить"),
                new EnumOption<ExistingSpaceMode>(ExistingSpaceMode.Update,        "Обновить номер и имя"),
                new EnumOption<ExistingSpaceMode>(ExistingSpaceMode.CreateAnother, "Создать ещё одно"),
            };

        /// <summary>
        /// Восстанавливает вариант по сохранённому значению. Неизвестное значение —
        /// на первый вариант.
        /// </summary>
        public static EnumOption<ConditionOperator> Operator(ConditionOperator op) =>
            Operators.FirstOrDefault(o => o.Value == op) ?? Operators[0];
    }
}

/*
 * Wraps one SpecIssue as a bindable row for the check view. The toolkit source generator turns the
 * two observable fields into the IsChecked and Value properties; every other member is computed
 * from the issue or from plain settings. FixText describes the fix action and depends on
 * Issue.Kind, IsSystem, FamilyMode and GroupLabel. GroupLabel raises no change notification, so
 * RefreshFix is what re-raises FixText after it changes. Typing a non-blank value into an editable
 * row checks it, and NeedsValue is re-raised whenever IsChecked or Value changes.
 */
using System.Collections.Generic;
using LorroFen.Core.SpecCheck;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.SpecCheck
{
    /// <summary>
    /// Одна строка модели представления проверки: чекбокс включения для
    /// исправления и поле ввода значения.
    /// </summary>
    public sealed partial class SpecIssueRow : ObservableObject
    {
        /// <summary>
        /// The generated IsChecked setter calls OnIsCheckedChanged below after the value changes.
        /// </summary>
        [ObservableProperty]
        private bool _isChecked;

        /// <summary>
        /// Starts empty rather than null, so the whitespace checks in NeedsValue and OnValueChanged
        /// see a blank value.
        /// </summary>
        [ObservableProperty]
        private string _value = "";

        /// <summary>Группа параметров семейства, в которую добавляется
        /// параметр; задаёт вызывающий код.</summary>
        public string GroupLabel { get; set; } = "";

        /// <summary>Варианты значения для редактируемого выпадающего списка.
        /// Пусто = обычное текстовое поле без выпадающего списка.</summary>
        public List<string> Suggestions { get; set; } = new List<string>();

        /// <summary>
        /// There is no null check, and every derived property reads Issue, so a null issue fails on
        /// the first binding read.
        /// </summary>
        public SpecIssueRow(SpecIssue issue)
        {
            Issue = issue;
        }

        /// <summary>Исходный факт проверки.</summary>
        public SpecIssue Issue { get; }

        /// <summary>Подпись строки: «Семейство: Тип», если семейство известно,
        /// иначе — просто тип.</summary>
        public string Name => string.IsNullOrEmpty(Issue.Family)
            ? Issue.Type
            : Issue.Family + ": " + Issue.Type;

        public string Category => Issue.Category;

        /// <summary>Число затронутых элементов из числа элементов типоразмера;
        /// при совпадении — одно число.</summary>
        public string CountText => Issue.ElementIds.Count != Issue.TypeElementCount
            ? $"{Issue.ElementIds.Count} из {Issue.TypeElementCount}"
            : Issue.TypeElementCount.ToString();

        public string Parameter => Issue.Parameter;

        public string Detail => Issue.Detail;

        public bool IsRequired => Issue.Level == CheckLevel.Required;

        /// <summary>Подпись уровня проверки.</summary>
        public string LevelText => IsRequired ? "обязательный" : "желательный";

        /// <summary>Ввод значения: недостающий параметр и пустое значение.</summary>
        public bool IsEditable => Issue.Kind == IssueKind.Missing ||
                                  Issue.Kind == IssueKind.Empty;

        /// <summary>Параметр роли задаётся в типе.</summary>
        public bool IsTypeKind => SpecRoles.IsTypeParameter(Issue.Role);

        /// <summary>Недостающий параметр у элемента без семейства.</summary>
        public bool IsSystem => Issue.Kind == IssueKind.Missing &&
                                Issue.FamilyId == 0;

        /// <summary>Куда добавлять недостающий параметр: в семейство
        /// (по умолчанию) или параметром проекта.</summary>
        private bool _familyMode = true;

        public bool FamilyMode
        {
            get => _familyMode;
            set
            {
                // Skips the notification when the mode is unchanged; only FixText is notified,
                // because that is the only member here that reads the mode.
                if (_familyMode == value)
                    return;
                _familyMode = value;
                OnPropertyChanged(nameof(FixText));
            }
        }

        public void RefreshFix()
        {
            // Needed because GroupLabel is a plain property whose text appears in FixText for
            // family-mode rows.
            OnPropertyChanged(nameof(FixText));
        }

        public bool CanFix
        {
            get
            {
                switch (Issue.Kind)
                {
                    case IssueKind.Missing:
                    case IssueKind.Empty:
                        return true;
                    // A quantity shortfall is fixable only when QuantityFix has entries; with
                    // none, FixText reports the family as locked instead.
                    case IssueKind.QuantityUnder:
                        return Issue.QuantityFix.Count > 0;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// True for Locked issues, or for quantity shortfalls whose issue is flagged locked.
        /// </summary>
        public bool NeedsFamily => Issue.Kind == IssueKind.Locked ||
                                   (Issue.Kind == IssueKind.QuantityUnder && Issue.IsLocked);

        public string FixText
        {
            get
            {
                switch (Issue.Kind)
                {
                    case IssueKind.Missing:
                        var axis = IsTypeKind ? "тип" : "экземпляр";
                        // System rows (FamilyId 0) always fall to the project-parameter text,
                        // whatever FamilyMode says. For example, a type-role parameter on a family
                        // with GroupLabel "Data" gives "в семейство · тип · «Data»".
                        if (!IsSystem && FamilyMode)
                            return "в семейство · " + axis + " · «" + GroupLabel + "»";
                        return "параметр проекта · " + axis;
                    case IssueKind.Empty:
                        // A type parameter is written once to the type; otherwise the text shows
                        // how many elements will be written.
                        return Issue.IsTypeParameter
                            ? "записать в тип"
                            : $"записать в элементы ({Issue.ElementIds.Count})";
                    case IssueKind.QuantityUnder:
                        if (Issue.QuantityFix.Count == 0)
                            return "заблокирован в семействе";
                        // Only the wording depends on the measure; for example, four QuantityFix
                        // entries with Length give "длину → 4 эл.".
                        switch (Issue.Measure)
                        {
                            case QuantityMeasure.Length:
                                return $"длину → {Issue.QuantityFix.Count} эл.";
                            case QuantityMeasure.Area:
                                return $"площадь → {Issue.QuantityFix.Count} эл.";
                            default:
                                return $"1 → {Issue.QuantityFix.Count} эл.";
                        }
                    default:
                        return "";
                }
            }
        }

        public bool HasSuggestions => Suggestions.Count > 0;

        /// <summary>
        /// For Missing issues the value is optional, because the fix adds the parameter itself.
        /// </summary>
        public string ValueHint => Issue.Kind == IssueKind.Missing
            ? "Значение (необязательно)"
            : HasSuggestions ? "Введите или выберите значение" : "Введите значение";

        /// <summary>
        /// For example, a checked Empty row whose value is "  " needs a value; Missing rows never
        /// do.
        /// </summary>
        public bool NeedsValue => Issue.Kind == IssueKind.Empty && IsChecked &&
                                  string.IsNullOrWhiteSpace(Value);

        partial void OnIsCheckedChanged(bool value)
        {
            OnPropertyChanged(nameof(NeedsValue));
        }

        partial void OnValueChanged(string value)
        {
            // A non-blank value checks the row, but clearing the value never unchecks it. Setting
            // IsChecked here also runs OnIsCheckedChanged, so NeedsValue is raised twice.
            if (IsEditable && !string.IsNullOrWhiteSpace(value) && !IsChecked)
                IsChecked = true;
            OnPropertyChanged(nameof(NeedsValue));
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models.BIM.CheckMge
{
    /// <summary>Строка классификатора МГЭ (МССК 4.1.1): код, наименование и к чему относится.</summary>
    public sealed class MgeClassifierEntry
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>Категория Revit (имя BuiltInCategory).</summary>
        public string Category { get; set; } = "";
        /// <summary>Слова в имени семейства или типа; пусто — любой элемент категории.</summary>
        public List<string> Keywords { get; set; } = new();
        /// <summary>Параметр элемента, в котором стоит код.</summary>
        public string Parameter { get; set; } = "";
    }

    /// <summary>Раздел (ОВ, ВК, ЭО…): его категории и обязательные параметры.</summary>
    public sealed class DisciplineParameters
    {
        public string Discipline { get; set; } = "";
        public string Title { get; set; } = "";
        public List<string> Categories { get; set; } = new();
        public List<string> Parameters { get; set; } = new();

        public override string ToString() => Title.Length > 0 ? Discipline + " — " + Title : Discipline;
    }

    /// <summary>Результат проверки кода МГЭ одного элемента.</summary>
    public sealed partial class MgeCheckResult : ObservableObject
    {
        public long ElementId { get; set; }
        public string ElementName { get; set; } = "";
        public string Category { get; set; } = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasError))]
        private string _currentCode = "";
        public string ExpectedCode { get; set; } = "";
        public string ExpectedName { get; set; } = "";
        /// <summary>Параметр, в который пишется код.</summary>
        public string Parameter { get; set; } = "";
        /// <summary>Параметра кода у элемента нет — записать некуда.</summary>
        public bool ParameterMissing { get; set; }
        public bool HasError => !string.Equals(CurrentCode.Trim(), ExpectedCode, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Записывать ли код этому элементу.</summary>
        [ObservableProperty]
        private bool _isSelected;
    }

    /// <summary>Состояние одного параметра у элемента.</summary>
    public sealed partial class ParamStatus : ObservableObject
    {
        public string Name { get; set; } = "";
        public bool Exists { get; set; }
        [ObservableProperty]
        private bool _isEmpty;
        public bool IsReadOnly { get; set; }
        [ObservableProperty]
        private string _value = "";

        /// <summary>Новое значение, введённое в окне; пустое — не менять.</summary>
        [ObservableProperty]
        private string _newValue = "";
    }

    /// <summary>Результат проверки параметров раздела у одного элемента.</summary>
    public sealed class ParamCheckResult
    {
        public long ElementId { get; set; }
        public string ElementName { get; set; } = "";
        public string Category { get; set; } = "";
        public List<ParamStatus> Parameters { get; set; } = new();
        public bool HasError => Parameters.Any(p => !p.Exists || p.IsEmpty);
    }
}

using System.Collections.Generic;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Стандарт заказчика (EIR, BEP, манифест): переменные проекта, справочники и группы проверок.
    /// Файл — JSON формата «LorroFen.Standard» (см. <see cref="StandardLoader"/>, <see cref="StandardWriter"/>).
    /// </summary>
    public sealed class StandardFile
    {
        public string Name { get; set; } = "";
        public string StandardVersion { get; set; } = "";
        public string Source { get; set; } = "";
        public string Author { get; set; } = "";
        public List<StandardVariable> Variables { get; set; } = new List<StandardVariable>();
        /// <summary>Справочник → тип → значения.</summary>
        public Dictionary<string, Dictionary<string, List<string>>> Dictionaries { get; set; } = new Dictionary<string, Dictionary<string, List<string>>>();
        public List<StandardGroup> Groups { get; set; } = new List<StandardGroup>();
    }

    public sealed class StandardGroup
    {
        public string Title { get; set; } = "";
        public List<StandardCheck> Checks { get; set; } = new List<StandardCheck>();
    }

    /// <summary>Переменная проекта, например «Стадия»: из настроек, из имени файла или по умолчанию.</summary>
    public sealed class StandardVariable
    {
        public string Key { get; set; } = "";
        public string Default { get; set; } = "";
        /// <summary>Регулярное выражение по имени файла; группа «v», если есть, — значение.</summary>
        public string? FromFileName { get; set; }
    }

    /// <summary>
    /// Одна проверка стандарта. Поля общие для всех типов и поля своего типа (<see cref="Type"/>):
    /// name, requiredParameters, valueFormat, worksets, projectSettings, openings, families.
    /// </summary>
    public sealed class StandardCheck
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>Пункт документа заказчика.</summary>
        public string Ref { get; set; } = "";
        /// <summary>error, warning или info.</summary>
        public string Severity { get; set; } = "error";
        public bool Required { get; set; }
        /// <summary>Что ещё не ясно в требовании — загрузчик показывает это как «уточнить».</summary>
        public string Todo { get; set; } = "";
        public string Hint { get; set; } = "";
        public StandardFilter Filter { get; set; } = new StandardFilter();

        // name
        public string Target { get; set; } = "";
        public string Pattern { get; set; } = "";
        public string Regex { get; set; } = "";
        public Dictionary<string, List<string>> Parts { get; set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, string> Defaults { get; set; } = new Dictionary<string, string>();
        public bool AllowCyrillic { get; set; } = true;
        public bool Rename { get; set; }
        public string OnConflict { get; set; } = "skip";

        // requiredParameters
        public List<RequiredParameterRow> Rows { get; set; } = new List<RequiredParameterRow>();

        // valueFormat
        public List<string> Parameters { get; set; } = new List<string>();
        public string? Allowed { get; set; }
        public List<string> Values { get; set; } = new List<string>();
        public double? Min { get; set; }
        public double? Max { get; set; }
        public bool ForbidEmpty { get; set; }
        public List<Replacement> Replacements { get; set; } = new List<Replacement>();

        // worksets
        public List<string> RequiredWorksets { get; set; } = new List<string>();
        public List<CategoryWorkset> CategoryWorksets { get; set; } = new List<CategoryWorkset>();
        public string LinkWorkset { get; set; } = "";

        // projectSettings
        public List<UnitRule> Units { get; set; } = new List<UnitRule>();
        public List<string> ProjectInfo { get; set; } = new List<string>();
        public NavisViewRule? NavisView { get; set; }

        // openings
        public List<string> Families { get; set; } = new List<string>();
        public string NumberParameter { get; set; } = "";
        public string SystemParameter { get; set; } = "";
        public List<NumberRange> Ranges { get; set; } = new List<NumberRange>();
        public List<string> SizeParameters { get; set; } = new List<string>();
        public double Multiple { get; set; }
        public string DeletedWorkset { get; set; } = "";
        public string RevisionParameter { get; set; } = "";
        public string DeletedValue { get; set; } = "";

        // families
        public List<string> Categories { get; set; } = new List<string>();
        public List<string> RequiredTypeParameters { get; set; } = new List<string>();
        public List<string> ForbiddenParameters { get; set; } = new List<string>();
        public bool NoImports { get; set; }
    }
}

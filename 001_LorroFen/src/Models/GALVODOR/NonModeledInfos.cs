using Autodesk.Revit.DB;

namespace LorroFen.Models.GALVODOR
{
    /// <summary>Категория с загруженными семействами — пункт выбора.</summary>
    public sealed class CategoryInfo
    {
        public ElementId Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public override string ToString() => Name;
    }

    /// <summary>Семейство — пункт выбора.</summary>
    public sealed class FamilyInfo
    {
        public ElementId Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public override string ToString() => Name;
    }

    /// <summary>Типоразмер семейства — пункт выбора и найденный символ для размещения.</summary>
    public sealed class FamilySymbolInfo
    {
        public ElementId Id { get; set; }
        public string FamilyName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>Как хранится в настройках: «Семейство : Тип».</summary>
        public string FullName => FamilyName + " : " + Name;
        public override string ToString() => FullName;
    }

    /// <summary>Пользовательский рабочий набор — пункт выбора.</summary>
    public sealed class WorksetInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public override string ToString() => Name;
    }
}

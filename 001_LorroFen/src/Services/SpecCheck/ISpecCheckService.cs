using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LorroFen.Services.SpecCheck;

/// <summary>Категория документа, обогащённая для интерфейса сравнения спецификаций.</summary>
public sealed class SpecCheckCategory
{
    public SpecCheckCategory(BuiltInCategory id, string name, int count)
    {
        Id = id;
        Name = name;
        Count = count;
    }

    public BuiltInCategory Id { get; }
    public string Name { get; }
    public int Count { get; }
}

/// <summary>Запись в модель от «Корректора спецификаций».</summary>
public sealed class SpecValueWrite
{
    /// <summary>Параметр, который записывается.</summary>
    public string Parameter { get; set; } = "";
    /// <summary>
    /// Target elements; with ToType set the value goes to the type given by TypeId instead.
    /// </summary>
    public List<long> ElementIds { get; set; } = [];
    public long TypeId { get; set; }
    public bool ToType { get; set; }
    /// <summary>Отдельное числовое значение для каждого элемента.</summary>
    public Dictionary<long, double>? Numbers { get; set; }
    /// <summary>
    /// Text value written when Numbers is null.
    /// </summary>
    public string? Text { get; set; }
}

using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LorroFen.Services.SpecCheck;

/// <summary>Именованная группа параметров для вставки в семейство.</summary>
public sealed class ParamGroupOption
{
    public ParamGroupOption(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }

    /// <summary>
    /// ToString returns Label, so list controls bound to these options display the label without
    /// any extra template.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Запрос на добавление общего параметра в семейство.</summary>
public sealed class FamilyParamRequest
{
    /// <summary>Id семейства, в которое будет добавлен параметр.</summary>
    public long FamilyId { get; set; }

    /// <summary>Имя добавляемого параметра.</summary>
    public string Parameter { get; set; } = "";

    /// <summary>Экземплярный параметр — иначе типовой.</summary>
    public bool IsInstance { get; set; }
}

/// <summary>Итог массового добавления параметров семействам.</summary>
public sealed class FamilyAddResult
{
    /// <summary>Id семейств, где параметр добавлен или уже есть.</summary>
    public HashSet<long> Done { get; } = [];

    /// <summary>
    /// Readable messages for families where adding the parameter failed; their ids are not put in
    /// Done.
    /// </summary>
    public List<string> Problems { get; } = [];
}

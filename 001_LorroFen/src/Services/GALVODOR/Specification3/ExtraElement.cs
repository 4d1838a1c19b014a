using Autodesk.Revit.DB;
using LorroFen.Core.Specification;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>Существующая доп. позиция «По мерным длинам» и её строка спецификации.</summary>
public sealed class ExtraElement
{
    public ExtraElement(ElementId id, SpecLine line)
    {
        Id = id;
        Line = line;
    }

    public ElementId Id { get; }
    public SpecLine Line { get; }
}

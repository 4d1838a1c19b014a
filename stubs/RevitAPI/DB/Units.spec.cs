// Stand-in for the Revit API (RevitAPI.dll): the symbols of the project's display units and their
// labels, and which specs carry units at all. The units themselves (Document.GetUnits, FormatOptions)
// and Definition.GetDataType stand in ModelAudit/Units.modelaudit.cs and ModelAudit/Bindings.modelaudit.cs.
namespace Autodesk.Revit.DB;

public partial class FormatOptions
{
    /// <summary>The symbol the host shows after a value in this unit (mm, m², ...); empty for a unit without one.</summary>
    public ForgeTypeId GetSymbolTypeId()
    {
        var unit = GetUnitTypeId();
        var symbol = unit == UnitTypeId.Millimeters ? "mm"
            : unit == UnitTypeId.SquareMeters ? "m²"
            : unit == UnitTypeId.CubicMeters ? "m³"
            : unit == UnitTypeId.Degrees ? "°"
            : unit == UnitTypeId.Kilograms ? "kg"
            : null;
        return symbol == null ? new ForgeTypeId() : new ForgeTypeId("autodesk.unit.symbol:" + symbol);
    }
}

public static partial class LabelUtils
{
    /// <summary>The symbol as the user sees it: the text after the id's prefix.</summary>
    public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => symbolTypeId.TypeId.Split(':').Last();
}

public static partial class UnitUtils
{
    /// <summary>True for specs whose values carry units (lengths, areas, ...); false for text, yes/no, plain numbers.</summary>
    public static bool IsMeasurableSpec(ForgeTypeId specTypeId) =>
        specTypeId != null && specTypeId.TypeId.StartsWith("autodesk.spec.aec:") && specTypeId != SpecTypeId.Boolean.YesNo
        && specTypeId != SpecTypeId.Number;
}

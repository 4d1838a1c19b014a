/*
 * Converts between the tool's SpecCategory values and Revit built-in categories. Of maps each
 * known value through a switch and returns INVALID for any other value. From goes the other way by
 * comparing an element's category id with the id of each mapped category.
 */
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.Specification;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>
/// The Revit categories the spec dispatches over.
/// </summary>
public static class SpecRevitCategories
{
    /// <summary>Revit category for the tool's category enum.</summary>
    public static BuiltInCategory Of(SpecCategory c)
        => c switch
        {
            SpecCategory.Pipe => BuiltInCategory.OST_PipeCurves,
            SpecCategory.PipeFitting => BuiltInCategory.OST_PipeFitting,
            SpecCategory.FlexPipe => BuiltInCategory.OST_FlexPipeCurves,
            SpecCategory.PipeInsulation => BuiltInCategory.OST_PipeInsulations,
            SpecCategory.Duct => BuiltInCategory.OST_DuctCurves,
            SpecCategory.DuctFitting => BuiltInCategory.OST_DuctFitting,
            SpecCategory.FlexDuct => BuiltInCategory.OST_FlexDuctCurves,
            SpecCategory.DuctInsulation => BuiltInCategory.OST_DuctInsulations,
            SpecCategory.DuctLining => BuiltInCategory.OST_DuctLinings,
            SpecCategory.CableTray => BuiltInCategory.OST_CableTray,
            SpecCategory.CableTrayFitting => BuiltInCategory.OST_CableTrayFitting,
            SpecCategory.Conduit => BuiltInCategory.OST_Conduit,
            SpecCategory.ConduitFitting => BuiltInCategory.OST_ConduitFitting,
            _ => BuiltInCategory.INVALID,
        };

    /// <summary>Tool category of a Revit element, null when the element is not one the spec edits.</summary>
    public static SpecCategory? From(Element element)
    {
        // Some elements have no Category, so the null-conditional gives a null id and the method
        // returns null instead of throwing.
        var id = element.Category?.Id;
        if (id is null) return null;
        // Each value in SpecCategories.All is turned into an ElementId through Of and compared
        // with the element's category id, and the first match wins; for example, an element in
        // OST_DuctCurves gives Duct.
        foreach (var c in SpecCategories.All)
            if (id.Equals(new ElementId(Of(c)))) return c;
        // No value in SpecCategories.All matched the element's category.
        return null;
    }
}

// Replacement for the Nice3point.Revit.Extensions package (not served by the registry): the element
// id conversions the add-in calls, written from its callers.
using Autodesk.Revit.DB;

namespace Nice3point.Revit.Extensions;

public static class ElementIdExtensions
{
    public static long ToLong(this ElementId id) => id.Value;

    public static ElementId ToElementId(this long value) => new(value);

    public static ElementId ToElementId(this int value) => new(value);
}

/*
 * Converts Revit ElementId and WorksetId to int; ElementId's Value is narrowed by an explicit
 * cast.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Core.Extensions
{
    public static class ElementIdExtensions
    {
        public static int ToInt(this ElementId id)
        {
            return (int)id.Value;
        }

        public static int ToInt(this WorksetId id)
        {
            return id.IntegerValue;
        }
    }
}

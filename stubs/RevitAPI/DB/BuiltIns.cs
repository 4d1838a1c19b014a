// Stand-in for the Revit API (RevitAPI.dll): the built-in categories.
namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    INVALID = -1,
}

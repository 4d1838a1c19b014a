// Stand-in for the Revit API (RevitAPI.dll): the extent kinds of a datum (level, grid) in a view.
namespace Autodesk.Revit.DB;

public enum DatumExtentType
{
    Model,
    ViewSpecific,
}

// Stand-in for the Revit API (RevitAPI.dll): creation of rooms and spaces on a level at a point.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.Creation;

public partial class Document
{
    public Space NewSpace(Level level, UV point)
    {
        if (level == null || level.Document != _document) throw new Autodesk.Revit.Exceptions.ArgumentException("The level is not of this document.");
        return SpatialElement.Place(_document, new Space(), level, point, BuiltInCategory.OST_MEPSpaces);
    }

    internal Room NewRoom(Level level, UV point) =>
        SpatialElement.Place(_document, new Room(), level, point, BuiltInCategory.OST_Rooms);
}

// Stand-in for the Revit API (RevitAPI.dll): a room of the architectural model.
namespace Autodesk.Revit.DB.Architecture;

public partial class Room : SpatialElement
{
}

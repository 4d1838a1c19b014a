// Stand-in for the Revit API (RevitAPI.dll): a test-model helper that points a link type at a file
// path with a given status (a link saved on another machine, or whose file is gone).
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkType
    {
        internal void PointAt(string userVisiblePath, LinkedFileStatus status)
        {
            _path = new ModelPath(userVisiblePath);
            _pathType = PathType.Absolute;
            _status = status;
        }
    }
}

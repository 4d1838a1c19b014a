// Stand-in for the Revit API (RevitAPIUI.dll): the running host session as an add-in sees it.
namespace Autodesk.Revit.UI;

public class UIApplication
{
}

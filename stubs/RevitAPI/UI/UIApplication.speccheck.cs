// Stand-in for the Revit API (RevitAPIUI.dll): opening a saved family file and making it the active
// document of the session.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    public UIDocument OpenAndActivateDocument(string fileName)
    {
        ActiveUIDocument = new UIDocument(Document.OpenFamilyFile(fileName));
        return ActiveUIDocument;
    }
}

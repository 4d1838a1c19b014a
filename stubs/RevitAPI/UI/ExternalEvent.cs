// Stand-in for the Revit API (RevitAPIUI.dll): the host's side of an add-in's UI work.
namespace Autodesk.Revit.UI;

public interface IExternalEventHandler
{
    void Execute(UIApplication app);

    string GetName();
}

// Stand-in for the Nice3point.Revit.Toolkit package (not served by the registry): the command base
// class. It keeps what the host hands in and runs the command's own Execute().
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Toolkit.External;

public abstract class ExternalCommand : IExternalCommand
{
    public ExternalCommandData ExternalCommandData { get; private set; }

    public UIApplication Application => ExternalCommandData.Application;

    public UIDocument UiDocument => Application.ActiveUIDocument;

    public Document Document => UiDocument.Document;

    public View ActiveView => UiDocument.ActiveView;

    public Result Result { get; set; } = Result.Succeeded;

    public string ErrorMessage { get; set; } = string.Empty;

    public ElementSet ElementSet { get; private set; }

    public abstract void Execute();

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        ExternalCommandData = commandData;
        ElementSet = elements;
        Execute();
        message = ErrorMessage;
        return Result;
    }
}

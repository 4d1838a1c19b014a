// Stand-in for the Revit API (RevitAPI.dll): a fabrication part, an MEP element with its own connector
// manager (a model holds none unless a test places one).
namespace Autodesk.Revit.DB;

public partial class FabricationPart : Element
{
    internal FabricationPart() => ConnectorManager = new ConnectorManager(this);

    public ConnectorManager ConnectorManager { get; }
}

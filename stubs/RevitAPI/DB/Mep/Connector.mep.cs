// Stand-in for the Revit API (RevitAPI.dll): the system type of a connector's system, by the
// classification of the owner's system type. Asked of a connector of another domain, it throws, as
// the host does.
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB;

public partial class Connector
{
    public PipeSystemType PipeSystemType => Domain == Domain.DomainPiping
        ? Enum.TryParse<PipeSystemType>(Classification(), out var t) ? t : PipeSystemType.UndefinedSystemType
        : throw new Exceptions.InvalidOperationException("The connector is not a piping connector.");

    public DuctSystemType DuctSystemType => Domain == Domain.DomainHvac
        ? Enum.TryParse<DuctSystemType>(Classification(), out var t) ? t : DuctSystemType.UndefinedSystemType
        : throw new Exceptions.InvalidOperationException("The connector is not a duct connector.");

    private string Classification() =>
        (Owner.Document?.GetElement(MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId) as MEPSystemType)?.SystemClassification.ToString() ?? string.Empty;
}

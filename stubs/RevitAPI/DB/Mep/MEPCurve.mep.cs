// Stand-in for the Revit API (RevitAPI.dll): the system abbreviation a curve shows, that of its system
// type.
namespace Autodesk.Revit.DB;

public abstract partial class MEPCurve
{
    internal void AddSystemAbbreviation() =>
        AddParameter("System Abbreviation", StorageType.String, null, true, BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM).Computed =
            () => MEPSystem == null ? null : (Document?.GetElement(SystemTypeId) as MEPSystemType)?.Abbreviation;
}

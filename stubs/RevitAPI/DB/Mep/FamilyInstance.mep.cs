// Stand-in for the Revit API (RevitAPI.dll): what an MEP family instance adds. Its orientation beyond
// the turn about Z (a fitting rotated about a horizontal port), and the system name and abbreviation
// the host shows on a fitting or equipment: those of the systems of the curves joined to it.
namespace Autodesk.Revit.DB;

public partial class FamilyInstance
{
    private Transform _tilt = Transform.Identity;

    /// <summary>The rotation applied after the turn about Z (identity for an upright instance).</summary>
    internal Transform Tilt
    {
        get => _tilt;
        set => Change(_tilt, value, v => _tilt = v);
    }

    internal void AddSystemParameters()
    {
        AddParameter("System Name", StorageType.String, null, true, BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Computed =
            () => Joined(s => s.Name);
        AddParameter("System Abbreviation", StorageType.String, null, true, BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM).Computed =
            () => Joined(s => (Document?.GetElement(s.GetTypeId()) as MEPSystemType)?.Abbreviation);
    }

    private string Joined(Func<MEPSystem, string> text)
    {
        var systems = (MEPModel?.ConnectorManager.All ?? [])
            .SelectMany(c => c.AllRefs)
            .Select(r => (r.Owner as MEPCurve)?.MEPSystem)
            .Where(s => s != null).Distinct().ToList();
        return systems.Count == 0 ? null : string.Join(",", systems.Select(text).Where(t => !string.IsNullOrEmpty(t)).Distinct());
    }
}

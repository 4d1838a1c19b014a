// Stand-in for the Revit API (RevitAPI.dll): the calculation level of an MEP system type, with the
// host's values.
namespace Autodesk.Revit.DB.Mechanical;

public enum SystemCalculationLevel
{
    None = 0,
    Flow = 1,
    Volume = 2,
    Performance = 4,
    All = -1,
}

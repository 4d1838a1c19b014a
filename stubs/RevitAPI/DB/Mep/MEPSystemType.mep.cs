// Stand-in for the Revit API (RevitAPI.dll): the "Calculations" setting of an MEP system type. A new
// type calculates everything, as the host's template types do; a change goes through the document.
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB;

public partial class MEPSystemType
{
    private SystemCalculationLevel _calculationLevel = SystemCalculationLevel.All;

    public SystemCalculationLevel CalculationLevel
    {
        get => _calculationLevel;
        set
        {
            if (!Enum.IsDefined(value)) throw new Exceptions.ArgumentException("The calculation level is not valid.");
            Change(_calculationLevel, value, v => _calculationLevel = v);
        }
    }
}

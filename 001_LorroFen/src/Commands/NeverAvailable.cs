/*
 * Availability check that returns false in every context, keeping any command bound to it
 * disabled.
 */
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LorroFen.Commands;

public class NeverAvailable : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories) => false;
}

/*
 * Finds where a named parameter is located for an element, tells whether a parameter is locked by
 * a formula and reads its value as a string.
 */
#region Namespaces
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Grouping;
#endregion

namespace LorroFen.Services.GALVODOR.Grouping
{
    public interface IParameterProcessingService
    {
        ParameterLocationResult FindParameterLocation(Document doc, Element element, string paramName);
        bool IsParameterLockedByFormula(Parameter parameter);
        string GetParameterValue(Parameter parameter);
    }
}

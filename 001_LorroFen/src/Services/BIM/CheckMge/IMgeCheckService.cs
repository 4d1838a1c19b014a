using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Models.BIM.CheckMge;

namespace LorroFen.Services.BIM.CheckMge
{
    /// <summary>
    /// The check methods only read, while the Apply methods write and return how many elements
    /// changed.
    /// </summary>
    public interface IMgeCheckService
    {
        /// <summary>Compara el MGE de los elementos de la vista con el clasificador.</summary>
        List<MgeCheckResult> CheckIds(Document doc, View activeView, List<MgeClassifierEntry> classifier);

        /// <summary>Escribe el MGE en los elementos listados; devuelve los modificados.</summary>
        int ApplyMgeCodes(Document doc, List<MgeCheckResult> results);

        /// <summary>Comprueba los parámetros de la disciplina contra el modelo.</summary>
        List<ParamCheckResult> CheckParameters(Document doc, View activeView, DisciplineParameters discipline);

        /// <summary>Aplica los cambios de parámetros; devuelve los aplicados.</summary>
        int ApplyParameterChanges(Document doc, List<ParamCheckResult> results);
    }
}

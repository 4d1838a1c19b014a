#region Namespaces
using LorroFen.Models.GALVODOR;
using Autodesk.Revit.DB;
using System.Collections.Generic;
#endregion

namespace LorroFen.Services.GALVODOR
{
    /// <summary>
    /// The lookups chain from category to family to symbol to parameter names, each taking the
    /// previous id.
    /// </summary>
    public interface INonModeledElementsService
    {
        IEnumerable<CategoryInfo> GetLoadedFamilyCategories(Document doc);
        IEnumerable<FamilyInfo> GetFamiliesByCategory(Document doc, ElementId categoryId);
        IEnumerable<FamilySymbolInfo> GetFamilySymbols(Document doc, ElementId familyId);
        IEnumerable<string> GetParameterNames(Document doc, ElementId symbolId);

        /// <summary>
        /// Localiza en el modelo el símbolo elegido en la configuración.
        /// </summary>
        FamilySymbolInfo ResolveFamilySymbol(Document doc, NonModeledSettingsModel settings);

        /// <summary>
        /// Carga la familia indicada y devuelve el símbolo que se usará para colocar.
        /// </summary>
        FamilySymbolInfo LoadFamilyFromFile(Document doc, string filePath, NonModeledSettingsModel settings);

        /// <summary>
        /// Nombres de las opciones de configuración obligatorias que aún no tienen valor.
        /// </summary>
        IReadOnlyList<string> GetMissingRequiredSettings(NonModeledSettingsModel settings);

        /// <summary>
        /// Instancias artificiales ya colocadas en este documento con el símbolo indicado,
        /// leídas con los parámetros de la configuración.
        /// </summary>
        IEnumerable<ManualItemModel> GetExistingDummyInstances(Document doc, ElementId symbolId,
            NonModeledSettingsModel settings, string categoryIdentifierValue);

        /// <summary>
        /// Coloca una instancia del símbolo indicado con los valores del elemento.
        /// </summary>
        ElementId PlaceDummyInstance(Document doc, ElementId symbolId, NonModeledSettingsModel settings,
                                     ManualItemModel item);

        /// <summary>
        /// Rellena los parámetros de una instancia ya colocada con los valores del
        /// formulario, sin volver a crearla.
        /// </summary>
        void UpdateDummyInstance(Document doc, NonModeledSettingsModel settings, ManualItemModel item);

        /// <summary>
        /// Borra la instancia indicada.
        /// </summary>
        void DeleteDummyInstance(Document doc, ElementId elementId);

        /// <summary>
        /// Worksets de usuario del modelo anfitrión.
        /// </summary>
        IEnumerable<WorksetInfo> GetWorksets(Document doc);

        /// <summary>
        /// Crea un workset de usuario en el modelo anfitrión.
        /// </summary>
        WorksetInfo CreateWorkset(Document doc, string name);

        /// <summary>
        /// Valores distintos que ya usa el modelo en el parámetro indicado.
        /// </summary>
        IEnumerable<string> GetDistinctParameterValues(Document doc, string parameterName);
    }
}

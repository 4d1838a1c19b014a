/*
 * Finds a named parameter on an element, falling back to the element's type, and reads parameter
 * values as text. The returned result tells the caller which element holds the parameter and
 * whether it is a type parameter.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Services.GALVODOR.Grouping
{
    /// <summary>
    /// When no parameter is found, every property stays null or false, so callers test Parameter
    /// before using it.
    /// </summary>
    public class ParameterLocationResult
    {
        public Parameter Parameter { get; set; }
        public Element TargetElement { get; set; }
        public bool IsTypeParameter { get; set; }
    }

    public class ParameterProcessingService : IParameterProcessingService
    {
        public ParameterLocationResult FindParameterLocation(Document doc, Element element, string paramName)
        {
            // 1. Ищем параметр в экземпляре
            var instParam = element.LookupParameter(paramName);
            // An instance parameter wins over a type parameter with the same name.
            if (instParam != null)
            {
                return new ParameterLocationResult
                {
                    Parameter = instParam,
                    TargetElement = element,
                    IsTypeParameter = false
                };
            }

            // 2. Если не найден, ищем в типе элемента
            ElementId typeId = element.GetTypeId();
            // Elements without a type skip the type lookup and get the empty result.
            if (typeId != ElementId.InvalidElementId)
            {
                Element typeElement = doc.GetElement(typeId);
                if (typeElement != null)
                {
                    var typeParam = typeElement.LookupParameter(paramName);
                    if (typeParam != null)
                    {
                        return new ParameterLocationResult
                        {
                            Parameter = typeParam,
                            TargetElement = typeElement,
                            IsTypeParameter = true
                        };
                    }
                }
            }

            // Параметр не найден
            return new ParameterLocationResult();
        }

        /// <summary>
        /// Returns true for any read-only parameter, whatever makes it read-only.
        /// </summary>
        public bool IsParameterLockedByFormula(Parameter parameter)
        {
            // Проверяем, доступен ли параметр для записи
            return parameter.IsReadOnly;
        }

        public string GetParameterValue(Parameter parameter)
        {
            if (parameter.StorageType == StorageType.String)
            {
                return parameter.AsString() ?? string.Empty;
            }

            // Non-string parameters return the formatted display text, including units, rather
            // than the raw number; a null result becomes an empty string.
            return parameter.AsValueString() ?? string.Empty;
        }
    }
}

using Autodesk.Revit.DB;

namespace LorroFen.Services.GALVODOR.Grouping
{
    public class NestedElementService : INestedElementService
    {
        /// <summary>
        /// An element counts as nested if it has either a host or a SuperComponent; anything that
        /// is not a FamilyInstance is never nested.
        /// </summary>
        public bool IsNestedElement(Element element)
        {
            // Проверяем, является ли элемент FamilyInstance и имеет ли он хост
            if (element is FamilyInstance instance)
            {
                if (instance.Host != null)
                {
                    return true;
                }

                // Дополнительно проверяем SuperComponent (компоненты в составных семействах)
                if (instance.SuperComponent != null)
                {
                    return true;
                }
            }

            return false;
        }

        public Element GetParentElement(FamilyInstance nestedElement)
        {
            // Сначала пытаемся получить SuperComponent, если он отсутствует - берем Host
            return nestedElement.SuperComponent ?? nestedElement.Host;
        }
    }
}

using System.Collections.Generic;

using LorroFen.Models.GALVODOR.Grouping;

using Autodesk.Revit.DB;

namespace LorroFen.Services.GALVODOR.Grouping
{
    /// <summary>
    /// Сервис для сбора элементов Revit по категориям.
    /// Предоставляет методы для получения всех экземпляров элементов по заданным категориям.
    /// </summary>
    public class ElementCollectorService : IElementCollectorService
    {
        /// <summary>
        /// Сервис для работы с вложенными элементами.
        /// </summary>
        private readonly INestedElementService _nestedElementService;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ElementCollectorService"/>.
        /// </summary>
        /// <param name="nestedElementService">Сервис для работы с вложенными элементами.</param>
        public ElementCollectorService(INestedElementService nestedElementService)
        {
            _nestedElementService = nestedElementService;
        }

        /// <summary>
        /// Собирает все экземпляры элементов по указанным категориям.
        /// </summary>
        /// <param name="doc">Документ Revit.</param>
        /// <param name="categoryNames">Список имен категорий для сбора.</param>
        /// <param name="includeNested">Включать ли вложенные элементы.</param>
        /// <returns>Список найденных элементов.</returns>
        public List<Element> CollectElementsByCategories(Document doc, List<string> categoryNames, bool includeNested)
        {
            List<Element> elements = new List<Element>();
            HashSet<ElementId> categoryIds = new HashSet<ElementId>();
            // Names match regardless of case, and duplicate names collapse into one.
            HashSet<string> categoryNameSet = new HashSet<string>(categoryNames, System.StringComparer.OrdinalIgnoreCase);

            // Matching is by display name, so names must be as the current Revit language shows
            // them.
            foreach (Category category in doc.Settings.Categories)
            {
                if (categoryNameSet.Contains(category.Name))
                {
                    categoryIds.Add(category.Id);
                }
            }

            // Returns early because an ElementMulticategoryFilter cannot be built from an empty
            // set.
            if (categoryIds.Count == 0)
            {
                return elements;
            }

            using (ElementMulticategoryFilter filter = new ElementMulticategoryFilter(categoryIds))
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(filter);
                foreach (Element element in collector)
                {
                    // The nested check runs only when nested elements are to be left out.
                    if (includeNested || !_nestedElementService.IsNestedElement(element))
                    {
                        elements.Add(element);
                    }
                }
                return elements;
            }
        }
    }
}

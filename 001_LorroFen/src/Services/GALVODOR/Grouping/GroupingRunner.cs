using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Grouping;

namespace LorroFen.Services.GALVODOR.Grouping
{
    /// <summary>
    /// Прогон «Группировки»: собирает элементы сопоставленных категорий, определяет группу
    /// (исключения по семейству, правила вложенных, категория), нумерует группы по порядку
    /// сортировки и пишет «N. группа» в параметр группирования — или только проверяет.
    /// </summary>
    public static partial class GroupingRunner
    {
        internal static List<ElementProcessingResult> Run(Document doc, GroupingRulesConfig config, bool preview,
            Action<string, int, int> progress, IElementCollectorService collector, INestedElementService nested,
            IGroupingValueEngine engine, IParameterProcessingService parameters)
        {
            var categoryLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mapping in config.CategoryMappings.Where(m => !string.IsNullOrWhiteSpace(m.CategoryName)))
                if (!categoryLookup.ContainsKey(mapping.CategoryName.Trim()))
                    categoryLookup[mapping.CategoryName.Trim()] = mapping.Value ?? string.Empty;
            // Пустая подстрока совпала бы с любым семейством.
            var exceptions = config.FamilyExceptions.Where(e => !string.IsNullOrWhiteSpace(e.SearchSubstring)).ToList();

            progress("Сбор элементов", 0, 0);
            List<Element> elements = collector.CollectElementsByCategories(doc, categoryLookup.Keys.ToList(), true);
            // «Наследовать от родителя» читает группу родителя из модели: родители идут раньше вложенных и
            // получают свою новую группу во временной транзакции, которая затем откатывается.
            elements = elements.OrderBy(Depth).ToList();
            using var scratch = new Transaction(doc, "LorroFen: группирование (расчёт)");
            scratch.Start();

            var results = new List<ElementProcessingResult>();
            var found = new List<(Element Element, ElementProcessingResult Result, string Value)>();
            for (int i = 0; i < elements.Count; i++)
            {
                progress("Определение групп", i, elements.Count);
                Element element = elements[i];
                var type = doc.GetElement(element.GetTypeId()) as ElementType;
                var result = new ElementProcessingResult
                {
                    ElementId = element.Id,
                    CategoryName = element.Category?.Name ?? string.Empty,
                    FamilyName = type?.FamilyName ?? string.Empty,
                    TypeName = type?.Name ?? string.Empty
                };
                results.Add(result);
                if (element.Category == null)
                {
                    result.Status = ProcessingStatus.ElementWithoutCategory;
                    continue;
                }
                try
                {
                    string value = engine.DetermineValue(doc, element, result.FamilyName, nested.IsNestedElement(element),
                        categoryLookup, exceptions, config);
                    found.Add((element, result, value ?? string.Empty));
                    Parameter own = parameters.FindParameterLocation(doc, element, config.TargetParameterName).Parameter;
                    if (own != null && !parameters.IsParameterLockedByFormula(own) && !string.IsNullOrEmpty(value)) own.Set(value);
                }
                catch (Exception ex)
                {
                    result.Status = ProcessingStatus.Error;
                    result.ErrorMessage = ex.Message;
                }
            }
            scratch.RollBack();

            // Повтор в порядке сортировки сломал бы нумерацию.
            var numbered = engine.CreateNumberedValues(found.Select(f => f.Value).ToList(),
                config.SortOrder.Where(s => s != null).Distinct().ToList());

            using var transaction = preview ? null : new Transaction(doc, "LorroFen: группирование");
            transaction?.Start();
            for (int i = 0; i < found.Count; i++)
            {
                progress(preview ? "Проверка" : "Запись", i, found.Count);
                var (element, result, value) = found[i];
                result.NewValue = numbered.TryGetValue(value, out var text) ? text : string.Empty;
                try
                {
                    Write(doc, element, result, config.TargetParameterName, preview, parameters);
                }
                catch (Exception ex)
                {
                    result.Status = ProcessingStatus.Error;
                    result.ErrorMessage = ex.Message;
                }
            }
            transaction?.Commit();
            progress(preview ? "Проверка" : "Запись", found.Count, found.Count);
            return results;
        }

        private static int Depth(Element element) =>
            element is FamilyInstance instance && (instance.SuperComponent ?? instance.Host) is { } parent ? Depth(parent) + 1 : 0;

        private static void Write(Document doc, Element element, ElementProcessingResult result, string parameterName,
            bool preview, IParameterProcessingService parameters)
        {
            var location = parameters.FindParameterLocation(doc, element, parameterName);
            Parameter parameter = location.Parameter;
            if (parameter == null)
            {
                result.Status = ProcessingStatus.ParameterNotFound;
                return;
            }
            if (parameters.IsParameterLockedByFormula(parameter))
            {
                result.Status = preview ? ProcessingStatus.PreviewLocked : ProcessingStatus.ParameterLocked;
                return;
            }
            if (result.NewValue.Length == 0)
            {
                result.Status = preview ? ProcessingStatus.PreviewEmpty : ProcessingStatus.Error;
                if (!preview) result.ErrorMessage = "Группа не определена";
                return;
            }
            if (parameters.GetParameterValue(parameter) == result.NewValue)
            {
                result.Status = ProcessingStatus.AlreadySet;
                return;
            }
            if (preview)
            {
                result.Status = ProcessingStatus.PreviewFilled;
                return;
            }
            if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, location.TargetElement.Id, out string owner)
                == CheckoutStatus.OwnedByOtherUser)
            {
                result.Status = ProcessingStatus.ElementOwned;
                result.ErrorMessage = owner;
                return;
            }
            if (!parameter.Set(result.NewValue))
            {
                result.Status = ProcessingStatus.Error;
                result.ErrorMessage = "Значение не записано";
                return;
            }
            result.Status = ProcessingStatus.Success;
        }
    }
}

/*
 * Computes the grouping value for an element and numbers the distinct values. DetermineValue
 * starts from the category's lookup value. The first family-name exception overrides everything
 * else. For nested elements it then applies the category's nested rule, which may copy the
 * parent's value through the parameter service. CreateNumberedValues runs once values are
 * assigned: it orders them by a reference list and prefixes sequential numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Grouping;

namespace LorroFen.Services.GALVODOR.Grouping
{
    public class GroupingValueEngine : IGroupingValueEngine
    {
        private readonly IParameterProcessingService _parameterProcessingService;

        public GroupingValueEngine(IParameterProcessingService parameterProcessingService)
        {
            _parameterProcessingService = parameterProcessingService;
        }

        public string DetermineValue(Document doc, Element element, string familyName, bool isNested, Dictionary<string, string> categoryLookup, IReadOnlyList<FamilyException> activeFamilyExceptions, GroupingRulesConfig config)
        {
            // 1. Базовое значение по категории из словаря
            string category = element.Category?.Name ?? string.Empty;
            // A category missing from the lookup leaves baseValue null, which the next line turns
            // into an empty string.
            categoryLookup.TryGetValue(category, out string baseValue);
            baseValue ??= string.Empty;

            // 2. Проверка исключений по имени семейства (Приоритет 1)
            foreach (var exception in activeFamilyExceptions)
            {
                // Exceptions are checked in list order, and the first one whose substring appears
                // in the family name, ignoring case, wins; an empty substring matches every name.
                if (familyName.IndexOf(exception.SearchSubstring, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return exception.AlternativeValue; // Безусловное присвоение
                }
            }

            // 3. Проверка вложенных элементов (Приоритет 2)
            if (isNested && config.NestedElementRules.TryGetValue(category, out var nestedRule))
            {
                // Nested elements whose category has no rule fall through to the plain category
                // value, as do elements that are not nested.
                return ApplyNestedRule(doc, element, nestedRule, baseValue, config.TargetParameterName);
            }

            // 4. Возвращаем дефолтное значение категории
            return baseValue;
        }

        private string ApplyNestedRule(Document doc, Element element, NestedElementRule rule, string baseValue, string paramName)
        {
            switch (rule.Behavior)
            {
                case NestedBehavior.UseOwnCategory:
                    return baseValue;

                case NestedBehavior.InheritFromParent:
                    var nestedInstance = element as FamilyInstance;
                    if (nestedInstance == null) return baseValue;
                    
                    // The component that contains a nested family instance is preferred over the
                    // host the instance sits on.
                    Element parentElement = nestedInstance.SuperComponent ?? nestedInstance.Host;
                    if (parentElement == null) return baseValue;

                    var locationResult = _parameterProcessingService.FindParameterLocation(doc, parentElement, paramName);
                    
                    if (locationResult.Parameter != null)
                    {
                        string parentValue = _parameterProcessingService.GetParameterValue(locationResult.Parameter);
                        
                        // Очищаем нумерацию при наследовании, чтобы не было вида "1. 5. Название"
                        if (!string.IsNullOrEmpty(parentValue))
                        {
                            // Only one leading number is stripped. For "3. Doors", dotIndex is 1
                            // and "3" parses, leaving "Doors". "Type. A" fails the parse and
                            // "12345. X" has dotIndex 5, so both stay whole.
                            int dotIndex = parentValue.IndexOf(". ");
                            if (dotIndex >= 0 && dotIndex < 5 && int.TryParse(parentValue.Substring(0, dotIndex), out _))
                            {
                                parentValue = parentValue.Substring(dotIndex + 2);
                            }
                        }

                        // An empty parent value, or one that was only a number prefix, falls back
                        // to the own category value with no suffix.
                        if (!string.IsNullOrEmpty(parentValue))
                        {
                            return parentValue + rule.Suffix; // Наследуем + применяем суффикс
                        }
                    }

                    return baseValue;

                case NestedBehavior.FixedValue:
                    return rule.FixedValue;

                default:
                    return baseValue;
            }
        }

        /// <summary>
        /// sortOrderReference must not contain duplicates or null, or ToDictionary throws. Example:
        /// with reference [B, A] and assigned [A, C, B, A, ""], the distinct non-empty values A, C,
        /// B sort as B (0), A (1), C (unlisted, int.MaxValue), giving "1. B", "2. A", "3. C".
        /// </summary>
        public Dictionary<string, string> CreateNumberedValues(List<string> assignedValues, List<string> sortOrderReference)
        {
            // Создаем словарь для быстрого определения индекса сортировки основного проекта
            var sortIndex = sortOrderReference
                .Select((v, i) => new { Value = v, Index = i })
                .ToDictionary(x => x.Value, x => x.Index);

            // Сортируем назначенные значения так, чтобы совпадали с сортировкой основного проекта
            var sortedUniqueValues = assignedValues
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct()
                .OrderBy(v => sortIndex.TryGetValue(v, out var idx) ? idx : int.MaxValue)
                .ThenBy(v => v) // Если значение новое, сортируем по алфавиту
                .ToList();

            var numberedMap = new Dictionary<string, string>(sortedUniqueValues.Count);
            for (int i = 0; i < sortedUniqueValues.Count; i++)
            {
                // Keys are the unnumbered values, so each element's assigned value can be mapped
                // to its numbered form.
                numberedMap[sortedUniqueValues[i]] = $"{i + 1}. {sortedUniqueValues[i]}";
            }

            return numberedMap;
        }
    }
}

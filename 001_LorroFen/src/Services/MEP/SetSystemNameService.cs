/*
 * Collects MEP elements from the whole model, the active view or a selection, keeping only the
 * categories in Categories, and writes one string into a chosen text parameter of each. Execute
 * derives that string from the element's system names. Insulation follows its host, and a nested
 * family instance follows its outermost family, except nested parts of plumbing fixtures whose
 * names lack a keyword. The names come from the source parameter, are split at commas, and are
 * joined by SystemNameBuilder. Clear runs the same Write loop with no value function, which
 * empties the parameter instead. WritableTextParameters and CountWithParameter help choose the
 * target parameter before either runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.SystemName;
using LorroFen.Models.GALVODOR.Grouping;

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// «Имя системы»: собирает элементы ОВ и ВК области, узнаёт их системы (вложенные семейства и
    /// изоляция — по основе), строит одно имя по таблице систем и пишет его в параметр.
    /// </summary>
    public class SetSystemNameService : ISetSystemNameService
    {
        /// <summary>
        /// Shared by Execute and Clear, because both go through Write and therefore open the same
        /// kind of transaction.
        /// </summary>
        private const string TransactionName = "LorroFen: Имя системы";

        /// <summary>Категории элементов ОВ и ВК, которым пишется имя системы.</summary>
        private static readonly BuiltInCategory[] Categories =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctInsulations,
            BuiltInCategory.OST_DuctLinings
        };

        /// <summary>
        /// Returns the elements the chosen scope covers. The view and whole-model branches apply
        /// the same category filter and leave out element types. The selection branch checks each
        /// selected element's category itself.
        /// </summary>
        public IList<Element> Collect(Document doc, SystemNameScope scope, ElementId activeViewId,
                                      ICollection<ElementId> selection)
        {
            switch (scope)
            {
                case SystemNameScope.ActiveView:
                    // Without an active view there is nothing on screen to take.
                    if (activeViewId == null || activeViewId == ElementId.InvalidElementId) return new List<Element>();
                    return new FilteredElementCollector(doc, activeViewId)
                        .WherePasses(new ElementMulticategoryFilter(Categories))
                        .WhereElementIsNotElementType().ToElements();
                case SystemNameScope.Selection:
                    // A built-in category's id value equals its enum value, so the set holds those
                    // values as longs. Ids that resolve to no element, or to an element with no
                    // category, are dropped.
                    var wanted = new HashSet<long>(Categories.Select(c => (long)c));
                    return (selection ?? new List<ElementId>()).Select(doc.GetElement)
                        .Where(e => e?.Category != null && wanted.Contains(e.Category.Id.Value))
                        .ToList();
                // Covers the whole-model scope and any scope value not listed above.
                default:
                    return new FilteredElementCollector(doc)
                        .WherePasses(new ElementMulticategoryFilter(Categories))
                        .WhereElementIsNotElementType().ToElements();
            }
        }

        public List<string> WritableTextParameters(IList<Element> elements)
        {
            // The comparer ignores case in the current culture, so names that differ only in case
            // collapse into one entry (the first one seen is kept). The list comes out sorted.
            var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // This is a union over all elements: a name is listed if it is a writable string
            // parameter on at least one element, not on every one.
            foreach (var element in elements)
            foreach (Parameter p in element.Parameters)
                if (p.StorageType == StorageType.String && !p.IsReadOnly)
                    names.Add(p.Definition.Name);
            return names.ToList();
        }

        /// <summary>
        /// This matches by name only. It does not check storage type or read-only state, so Write
        /// may still report ParameterNotFound or ParameterLocked for some of the counted elements.
        /// </summary>
        public int CountWithParameter(IList<Element> elements, string parameterName) =>
            elements.Count(e => e.LookupParameter(parameterName) != null);

        public List<ElementProcessingResult> Execute(Document doc, SetSystemNameSettings settings, IList<Element> elements)
        {
            // Build assumes a normalised table.
            settings.Normalize();
            // For each element, the names from SystemNames go to SystemNameBuilder.Build, and its
            // Value is the text written. An empty result leaves the element at PreviewEmpty.
            return Write(doc, settings, elements, e => SystemNameBuilder.Build(SystemNames(doc, e, settings), settings).Value);
        }

        public List<ElementProcessingResult> Clear(Document doc, SetSystemNameSettings settings, IList<Element> elements)
        {
            // With no value function, every writable text target is set to an empty string. An
            // element that is already empty or null reports AlreadySet.
            return Write(doc, settings, elements, null);
        }

        /// <summary>Пишет значение каждому элементу; без функции значения — очищает параметр.</summary>
        private static List<ElementProcessingResult> Write(Document doc, SetSystemNameSettings settings,
                                                           IList<Element> elements, Func<Element, string> value)
        {
            // Results come one per element, in input order. Each result is added before any check
            // runs, so skipped and failed elements are listed too.
            var results = new List<ElementProcessingResult>();
            // All writes share one transaction, committed after the loop. An exception from one
            // element is caught into that element's result, and the loop moves on.
            using (var tx = new Transaction(doc, TransactionName))
            {
                tx.Start();
                foreach (var element in elements)
                {
                    var type = doc.GetElement(element.GetTypeId()) as ElementType;
                    var res = new ElementProcessingResult
                    {
                        ElementId = element.Id,
                        CategoryName = element.Category?.Name ?? "",
                        FamilyName = type?.FamilyName ?? "",
                        TypeName = type?.Name ?? ""
                    };
                    results.Add(res);
                    try
                    {
                        // The checks run in order: text parameter present, writable, not owned by
                        // another user. The value function runs only after all three pass, so
                        // skipped elements never have their system names looked up.
                        var parameter = element.LookupParameter(settings.TargetParameterName);
                        if (parameter == null || parameter.StorageType != StorageType.String)
                        {
                            res.Status = ProcessingStatus.ParameterNotFound;
                            continue;
                        }
                        if (parameter.IsReadOnly)
                        {
                            res.Status = ProcessingStatus.ParameterLocked;
                            continue;
                        }
                        // The checkout status is read only in a workshared document. The owner's
                        // name returned by the call is stored as the result's message.
                        if (doc.IsWorkshared
                            && WorksharingUtils.GetCheckoutStatus(doc, element.Id, out string owner) == CheckoutStatus.OwnedByOtherUser)
                        {
                            res.Status = ProcessingStatus.ElementOwned;
                            res.ErrorMessage = owner;
                            continue;
                        }

                        // In Clear mode the value is an empty string, and the PreviewEmpty test
                        // below is skipped, so the clearing write still happens.
                        var newValue = value == null ? "" : value(element);
                        res.NewValue = newValue;
                        // An element in no system gets nothing written: its parameter stays as it is.
                        if (value != null && newValue.Length == 0)
                        {
                            res.Status = ProcessingStatus.PreviewEmpty;
                            continue;
                        }
                        // A null current value counts as empty. A value that is already correct is
                        // not written again.
                        if ((parameter.AsString() ?? "") == newValue)
                        {
                            res.Status = ProcessingStatus.AlreadySet;
                            continue;
                        }
                        parameter.Set(newValue);
                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex)
                    {
                        res.Status = ProcessingStatus.Error;
                        res.ErrorMessage = ex.Message;
                    }
                }
                tx.Commit();
            }
            return results;
        }

        /// <summary>
        /// Имена систем элемента. Изоляция берёт системы своей основы; вложенное семейство — системы
        /// верхнего семейства, а в сантехническом приборе — только детали с ключевым словом в имени
        /// (смеситель, подводка...), остальные вложенные детали прибора остаются со своими.
        /// </summary>
        private static IEnumerable<string> SystemNames(Document doc, Element element, SetSystemNameSettings settings)
        {
            // Insulation and lining take the names of their host through recursion, so a nested
            // host still goes through the nested rules below. A host that no longer exists gives
            // no names.
            if (element is InsulationLiningBase insulation)
            {
                var host = doc.GetElement(insulation.HostElementId);
                return host == null ? Enumerable.Empty<string>() : SystemNames(doc, host, settings);
            }
            // The loop climbs the SuperComponent chain to the outermost family instance. For
            // example, a part nested two levels deep inside a fixture gets the fixture itself as
            // top.
            if (element is FamilyInstance { SuperComponent: FamilyInstance super } nested)
            {
                var top = super;
                while (top.SuperComponent is FamilyInstance higher) top = higher;
                // The fixture test looks at the top family's category, not the nested part's own.
                // Outside fixtures, every nested part takes the top's names. Inside a fixture,
                // only keyword matches do; the rest fall through to their own names below.
                var inFixture = top.Category?.Id.Value == (long)BuiltInCategory.OST_PlumbingFixtures;
                if (!inFixture || HasKeyword(doc, nested, settings.PlumbingNestedKeywords))
                    return OwnNames(top, settings);
            }
            return OwnNames(element, settings);
        }

        /// <summary>
        /// Searches the family name, type name and instance name, joined with spaces, as
        /// case-insensitive substrings. An empty keyword matches any text, because IndexOf of an
        /// empty string returns 0.
        /// </summary>
        private static bool HasKeyword(Document doc, FamilyInstance instance, List<string> keywords)
        {
            var type = doc.GetElement(instance.GetTypeId()) as ElementType;
            var text = (type?.FamilyName ?? "") + " " + (type?.Name ?? "") + " " + instance.Name;
            return keywords.Any(k => text.IndexOf(k, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>Имена из параметра источника; несколько систем в нём разделены запятыми.</summary>
        private static IEnumerable<string> OwnNames(Element element, SetSystemNameSettings settings)
        {
            // The default arm covers the system-name source and any source value not listed.
            var parameter = settings.Source switch
            {
                SystemNameSource.Abbreviation => element.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM),
                SystemNameSource.Parameter => element.LookupParameter(settings.SourceParameterName),
                _ => element.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)
            };
            // The split does not trim or drop empty parts. "A, B" gives "A" and " B", and a
            // missing or empty parameter gives a single empty string.
            return (parameter?.AsString() ?? "").Split(',');
        }
    }
}

/*
 * Reads ducts, pipes, their fittings, insulation and mechanical equipment from a Revit document
 * into ElementFacts records for a specification check, and writes parameters and values back.
 * Requirements turns the document's settings into parameter names. CategoriesInModel lists which
 * of the fixed categories are present. Collect then uses the chosen scope, categories and
 * requirements to build one record per element through Fact, Feet and Area. AddProjectParameter
 * and AddToFamilies add missing parameters from the shared parameter file, and Write sets values.
 * The only state these calls share is the application's shared parameter file path, which the two
 * adding methods swap temporarily and always restore.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using LorroFen.Core.SpecCheck;
using LorroFen.Models.GALVODOR;
using LorroFen.Services.Common;
using LorroFen.Services.GALVODOR.Specification3;
using Nice3point.Revit.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Services.SpecCheck;

// Inside the namespace, so that the host's Application wins over the add-in's LorroFen.Application.
using Application = Autodesk.Revit.ApplicationServices.Application;

/// <summary>
/// Holds no instance state: every member is static, and the nested options class only serves family
/// loading.
/// </summary>
public sealed class SpecCheckService
{

    /// <summary>
    /// Exact factors from Revit's internal feet: SqFeetToSqM is FeetToM squared (0.3048 × 0.3048 =
    /// 0.09290304).
    /// </summary>
    private const double FeetToM = 0.3048;
    private const double SqFeetToSqM = 0.09290304;

    /// <summary>Категории, по которым считаем спецификацию.</summary>
    public static readonly BuiltInCategory[] Categories =
    {
        BuiltInCategory.OST_DuctCurves,
        BuiltInCategory.OST_DuctFitting,
        BuiltInCategory.OST_DuctTerminal,
        BuiltInCategory.OST_DuctAccessory,
        BuiltInCategory.OST_DuctCurvesInsulation,
        BuiltInCategory.OST_DuctInsulations,
        BuiltInCategory.OST_FlexDuctCurves,
        BuiltInCategory.OST_DuctLinings,
        BuiltInCategory.OST_PipeCurves,
        BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_PipeInsulations,
        BuiltInCategory.OST_FlexPipeCurves,
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_MechanicalEquipmentSet,
    };

    /// <summary>
    ///     Требования к спецификации — параметры из настроек документа. Требования без имени параметра
    ///     пропускаются.
    /// </summary>
    public static List<SpecRequirement> Requirements(Document doc)
    {
        NonModeledSettingsModel settings = SpecParameters.Load(doc);

        // Six parameter names come from the settings, and requirements with a blank name are
        // dropped, so Fact and Write never look up an empty name; with the manufacturer name left
        // blank, five remain.
        return SpecRequirement.Defaults(settings.DescriptionParameter, settings.UnitParameter,
                settings.QuantityParameter, settings.GroupingParameter, settings.ManufacturerParameter,
                settings.MarkParameter)
            .Where(r => !string.IsNullOrWhiteSpace(r.Parameter))
            .ToList();
    }

    /// <summary>Какие категории встречаются в модели и сколько их — для списка в диалоге.</summary>
    public static List<SpecCheckCategory> CategoriesInModel(Document doc)
    {
        List<SpecCheckCategory> list = [];

        // The result keeps the order of Categories, and categories with no placed instances are
        // left out, so the dialog only offers what exists.
        foreach (BuiltInCategory category in Categories)
        {
            // Types are excluded, so only placed elements are counted; GetElementCount counts
            // without building an element list.
            int count = new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .GetElementCount();

            if (count == 0)
            {
                continue;
            }

            // When the document has no category object for the enum value, the enum's own name is
            // shown instead.
            string name = Category.GetCategory(doc, category)?.Name
                          ?? category.ToString();
            list.Add(new SpecCheckCategory(category, name, count));
        }

        return list;
    }

    /// <summary>Снимает с элементов данные, на которых считается спецификация.</summary>
    public static List<ElementFacts> Collect(Document doc, SpecScope scope, ElementId viewId,
        ICollection<ElementId> selection, IReadOnlyCollection<BuiltInCategory> categories,
        IReadOnlyList<SpecRequirement> requirements)
    {
        // An empty category choice yields no facts whatever the scope.
        if (categories.Count == 0)
        {
            return [];
        }

        ElementMulticategoryFilter filter = new(categories.ToList());
        // ActiveView takes elements visible in viewId, and Selection takes the given ids. Any
        // other scope scans the whole document. In the Selection branch, ids that resolve to
        // nothing or to an element outside the chosen categories are dropped.
        IEnumerable<Element> elements = scope switch
        {
            SpecScope.ActiveView =>
                new FilteredElementCollector(doc, viewId)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType(),
            SpecScope.Selection =>
                selection.Select(doc.GetElement)
                    .Where(e => e?.Category != null && categories.Contains(
                        (BuiltInCategory)LorroFen.Core.Extensions.ElementIdExtensions.ToInt(e.Category.Id))),
            _ =>
                new FilteredElementCollector(doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
        };

        // Caches types by id, so elements sharing a type resolve it once. A type id that resolves
        // to nothing is cached as null, and Fact then checks only the instance.
        Dictionary<ElementId, ElementType> types = new();
        List<ElementFacts> list = [];

        foreach (Element element in elements)
        {
            ElementId typeId = element.GetTypeId();
            if (!types.TryGetValue(typeId, out ElementType type))
            {
                types[typeId] = type = doc.GetElement(typeId) as ElementType;
            }

            string category = element.Category?.Name ?? "";
            string family = type?.FamilyName ?? "";
            // Without a type, the element's own name stands in as the type name.
            string kind = type?.Name ?? element.Name;

            // TypeKey joins category, family and type with '|'; an element with no type gives
            // "Category||ElementName". FamilyId stays 0 unless the type belongs to an editable,
            // loadable family, and it is the id AddToFamilies later resolves. A length of 10 ft
            // becomes 3.048 m.
            ElementFacts facts = new()
            {
                Id = element.Id.ToLong(),
                TypeId = typeId.ToLong(),
                TypeKey = $"{category}|{family}|{kind}",
                Category = category,
                Family = family,
                Type = kind,
                FamilyId = type is FamilySymbol { Family: { IsEditable: true, IsInPlace: false } f }
                    ? f.Id.ToLong()
                    : 0,
                IsCurve = element is MEPCurve,
                LengthM = Feet(element, BuiltInParameter.CURVE_ELEM_LENGTH, "Длина") is { } length
                    ? length * FeetToM
                    : null,
                AreaM2 = Area(element)
            };

            // Each requirement's role gets a fact, even a Missing one; a later requirement with
            // the same role overwrites an earlier one.
            foreach (SpecRequirement requirement in requirements)
            {
                facts.Params[requirement.Role] = Fact(element, type, requirement.Parameter);
            }

            list.Add(facts);
        }

        return list;
    }

    /// <summary>
    ///     Параметр ищется по имени — сначала у экземпляра, затем у типа. Не найден —
    ///     [ParamFact.Missing]; найден без значения — пустая запись.
    /// </summary>
    private static ParamFact Fact(Element element, ElementType type, string name)
    {
        // The instance is searched first, and the type only when the instance has no parameter of
        // that name.
        ParamPlace place = ParamPlace.Instance;
        Parameter param = element.LookupParameter(name);

        if (param is null && type is not null)
        {
            param = type.LookupParameter(name);
            place = ParamPlace.Type;
        }

        if (param is null)
        {
            return ParamFact.Missing;
        }

        // ReadOnly is kept so the caller can tell in advance that Write will refuse this
        // parameter.
        ParamFact fact = new() { Place = place, ReadOnly = param.IsReadOnly };

        // A parameter that exists without a value gives a fact with Place and ReadOnly but no Text
        // or Number, distinct from Missing.
        if (!param.HasValue)
        {
            return fact;
        }

        // Doubles are kept raw in internal units with no conversion. Integers become Number, and
        // other storage types, such as ElementId, fall back to their display string.
        switch (param.StorageType)
        {
            case StorageType.String:
                fact.Text = param.AsString();
                break;
            case StorageType.Double:
                fact.Number = param.AsDouble();
                break;
            case StorageType.Integer:
                fact.Number = param.AsInteger();
                break;
            default:
                fact.Text = param.AsValueString();
                break;
        }

        return fact;
    }

    /// <summary>Числовой параметр длины/площади — в футах (внутренние единицы Revit).</summary>
    private static double? Feet(Element e, BuiltInParameter bip, string name)
    {
        // The built-in parameter is tried first, then the given local name; only a double with a
        // value counts, so a text parameter gives null.
        Parameter p = e.get_Parameter(bip) ?? e.LookupParameter(name);
        return p is { StorageType: StorageType.Double } && p.HasValue ? p.AsDouble() : null;
    }

    /// <summary>Площадь в м² — у воздуховодов и элементов, не являющихся линейными; у труб не считается.</summary>
    private static double? Area(Element e)
    {
        // Pipes and any MEP curve other than a rigid duct get no area; fittings, terminals and
        // other non-curve elements go on to the lookup.
        if (e is MEPCurve and not Duct)
        {
            return null;
        }

        // The fallback chain is surface area, then host computed area, then a parameter found by
        // its local name.
        Parameter p = e.get_Parameter(BuiltInParameter.RBS_CURVE_SURFACE_AREA)
                      ?? e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)
                      ?? e.LookupParameter("Площадь");

        // Zero or negative is treated as absent; 10 sq ft becomes 0.9290304 m².
        return p is { StorageType: StorageType.Double } && p.HasValue && p.AsDouble() > 0
            ? p.AsDouble() * SqFeetToSqM
            : null;
    }

    /// <summary>Группа параметра берётся по ключу (TypeId); по умолчанию — «Данные».</summary>
    private static ForgeTypeId Group(string key)
    {
        // Linear search by TypeId string, so the keys from ParameterGroups round-trip here; a
        // blank or unknown key falls back to the Data group.
        if (!string.IsNullOrWhiteSpace(key))
        {
            foreach (ForgeTypeId group in ParameterUtils.GetAllBuiltInGroups())
            {
                if (group.TypeId == key)
                {
                    return group;
                }
            }
        }

        return GroupTypeId.Data;
    }

    /// <summary>
    ///     Стандартная группа параметров спецификации — «Данные».
    /// </summary>
    public static string DefaultGroupKey => GroupTypeId.Data.TypeId;

    /// <summary>
    ///     Группы параметров — для выбора, куда положить проверяемый параметр.
    ///     Ключ группы — TypeId, стабильный и на всех языках; надпись берётся в текущей культуре.
    ///     В самом начале — предпочтительные группы.
    /// </summary>
    public static List<ParamGroupOption> ParameterGroups()
    {
        List<ParamGroupOption> all = [];

        foreach (ForgeTypeId group in ParameterUtils.GetAllBuiltInGroups())
        {
            string label;
            // Groups whose label cannot be fetched, or whose label is blank, are left out of the
            // list.
            try
            {
                label = LabelUtils.GetLabelForGroup(group);
            }
            catch (Exception)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(label))
            {
                all.Add(new ParamGroupOption(group.TypeId, label));
            }
        }

        string[] preferred =
        {
            GroupTypeId.Data.TypeId, GroupTypeId.IdentityData.TypeId,
            GroupTypeId.Geometry.TypeId, GroupTypeId.General.TypeId,
        };
        // The rank follows the array order: Data 0, IdentityData 1, Geometry 2, General 3. Every
        // other group gets 100, so it follows these, sorted by label in the current culture
        // ignoring case.
        Dictionary<string, int> rank = preferred.Select((k, n) => (k, n))
            .ToDictionary(x => x.k, x => x.n);

        // Grouping by key keeps the first option for each TypeId, so duplicate keys never reach
        // the list.
        return all
            .GroupBy(o => o.Key)
            .Select(g => g.First())
            .OrderBy(o => rank.TryGetValue(o.Key, out int r) ? r : 100)
            .ThenBy(o => o.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    ///     Добавляет параметр проекта из файла общих параметров к указанным категориям. Если параметр
    ///     уже привязан — дополняет его категории.
    /// </summary>
    /// <returns>Причину отказа; null — добавлено или уже на месте.</returns>
    public static string AddProjectParameter(Document doc, string name, IEnumerable<BuiltInCategory> categories,
        string sharedFileOverride, bool isInstance = true, string groupKey = null)
    {
        Application app = doc.Application;
        // The current path is saved and restored in finally, so the override lasts only for this
        // call, including early returns and exceptions.
        string savedFile = app.SharedParametersFilename;

        try
        {
            if (!string.IsNullOrEmpty(sharedFileOverride))
            {
                app.SharedParametersFilename = sharedFileOverride;
            }

            // The definition must exist in the shared file even when a parameter of that name is
            // already bound.
            ExternalDefinition definition = SharedDefinition(app, name, out string error);
            if (definition is null)
            {
                return error;
            }

            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            // Existing bindings are matched by exact, case-sensitive name; the first match is the
            // only one handled.
            while (it.MoveNext())
            {
                if (it.Key is not { } bound || !string.Equals(bound.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }

                // Both instance and type bindings are ElementBindings, so the cast covers either
                // kind.
                ElementBinding ebinding = (ElementBinding)it.Current;
                foreach (BuiltInCategory category in categories)
                {
                    Category revit = Category.GetCategory(doc, category);
                    // Categories that refuse bound parameters, or that are already in the set, are
                    // skipped.
                    if (revit is { AllowsBoundParameters: true } && !ebinding.Categories.Contains(revit))
                    {
                        ebinding.Categories.Insert(revit);
                    }
                }

                // ReInsert writes back the widened set under the existing binding. Its kind and
                // group stay as they were, and isInstance and groupKey are ignored on this path.
                return doc.ParameterBindings.ReInsert(bound, ebinding)
                    ? null
                    : $"Не удалось добавить категории к параметру «{name}»";
            }

            // No binding exists yet, so a new one is built from the categories that accept bound
            // parameters.
            CategorySet set = app.Create.NewCategorySet();
            foreach (BuiltInCategory category in categories)
            {
                Category revit = Category.GetCategory(doc, category);
                if (revit is { AllowsBoundParameters: true })
                {
                    set.Insert(revit);
                }
            }

            // If no category qualifies, nothing is inserted and the refusal text is returned.
            if (set.IsEmpty)
            {
                return "К этим категориям нельзя привязать параметр проекта";
            }

            Binding binding = isInstance
                ? app.Create.NewInstanceBinding(set)
                : app.Create.NewTypeBinding(set);

            // Like the rebind above, this changes the document, so the caller must have a
            // transaction open on doc.
            return doc.ParameterBindings.Insert(definition, binding, Group(groupKey))
                ? null
                : $"Не удалось добавить параметр «{name}»";
        }
        finally
        {
            if (!string.IsNullOrEmpty(sharedFileOverride))
            {
                app.SharedParametersFilename = savedFile;
            }
        }
    }

    /// <summary>Записанный файл общих параметров — параметр находится по всем группам.</summary>
    private static ExternalDefinition SharedDefinition(Application app, string name, out string error)
    {
        error = null;

        // Returns null when no shared parameter file is set or it cannot be opened, which is
        // reported as an error.
        DefinitionFile file = app.OpenSharedParameterFile();
        if (file is null)
        {
            error = "Файл общих параметров не задан";
            return null;
        }

        // Every group is searched, and the first exact, case-sensitive name match wins if several
        // groups hold the name.
        ExternalDefinition definition = file.Groups
            .SelectMany(g => g.Definitions.Cast<ExternalDefinition>())
            .FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.Ordinal));

        if (definition is null)
        {
            error = $"В файле общих параметров «{System.IO.Path.GetFileName(app.SharedParametersFilename)}» нет параметра «{name}»";
        }

        return definition;
    }

    /// <summary>
    ///     Добавляет семействам параметры из файла общих параметров и загружает изменённые семейства
    ///     в проект с сохранением значений. Нередактируемые и занятые семейства, а также ошибки
    ///     попадают в список причин.
    /// </summary>
    public static FamilyAddResult AddToFamilies(Document doc, IReadOnlyList<FamilyParamRequest> requests,
        string sharedFileOverride, string groupKey, Action<string> progress)
    {
        FamilyAddResult result = new();
        // With no requests, the result is empty and the shared file is never touched.
        if (requests.Count == 0)
        {
            return result;
        }

        Application app = doc.Application;
        string savedFile = app.SharedParametersFilename;

        try
        {
            if (!string.IsNullOrEmpty(sharedFileOverride))
            {
                app.SharedParametersFilename = sharedFileOverride;
            }

            Dictionary<string, ExternalDefinition> definitions = [];
            // Each distinct name is resolved once. An unresolved name is reported once, and its
            // requests are dropped in the grouping below.
            foreach (string name in requests.Select(r => r.Parameter).Distinct())
            {
                ExternalDefinition definition = SharedDefinition(app, name, out string error);
                if (definition is not null)
                {
                    definitions[name] = definition;
                }
                else
                {
                    result.Problems.Add(error);
                }
            }

            // Grouping by FamilyId opens each family document once, however many parameters it
            // needs.
            List<IGrouping<long, FamilyParamRequest>> byFamily = requests
                .Where(r => definitions.ContainsKey(r.Parameter))
                .GroupBy(r => r.FamilyId)
                .ToList();

            int done = 0;
            foreach (IGrouping<long, FamilyParamRequest> group in byFamily)
            {
                // done also counts skipped families, so the progress text shows the family's
                // position among all groups.
                done++;
                if (doc.GetElement(group.Key.ToElementId()) is not Family family
                    || !family.IsEditable || family.IsInPlace)
                {
                    result.Problems.Add($"Семейство {group.Key} нельзя открыть в редакторе");
                    continue;
                }

                // Only in workshared documents is a family held by another user skipped with that
                // user's name.
                if (doc.IsWorkshared
                    && WorksharingUtils.GetCheckoutStatus(doc, family.Id, out string user) == CheckoutStatus.OwnedByOtherUser)
                {
                    result.Problems.Add($"«{family.Name}» — занято пользователем {user}");
                    continue;
                }

                progress?.Invoke($"Семейство {done} из {byFamily.Count}: {family.Name}");

                Autodesk.Revit.DB.Document fdoc = null;
                try
                {
                    // EditFamily yields a separate family document. It is closed without saving in
                    // finally, so only LoadFamily carries the edits back.
                    fdoc = doc.EditFamily(family);
                    FamilyManager manager = fdoc.FamilyManager;

                    int added = 0;
                    using (Transaction t = new(fdoc, "LorroFen: параметры спецификации"))
                    {
                        t.Start();

                        // Repeated names within one family collapse to their first request, whose
                        // IsInstance decides the kind.
                        foreach (FamilyParamRequest request in group
                                     .GroupBy(r => r.Parameter).Select(g => g.First()))
                        {
                            // An existing family parameter with that name is left as it is and not
                            // counted as added.
                            if (manager.get_Parameter(request.Parameter) is not null)
                            {
                                continue;
                            }

                            manager.AddParameter(definitions[request.Parameter], Group(groupKey),
                                request.IsInstance);
                            added++;
                        }

                        t.Commit();
                    }

                    // The family is reloaded only when something was added. The family is still
                    // marked done when every parameter already existed.
                    if (added > 0)
                    {
                        progress?.Invoke(
                            $"Семейство {done} из {byFamily.Count}: {family.Name} — загрузка в проект…");
                        fdoc.LoadFamily(doc, new KeepValuesLoadOptions());
                    }

                    result.Done.Add(group.Key);
                }
                catch (Exception e)
                {
                    // Failures in editing, the transaction or loading are recorded and the loop
                    // continues. A transaction disposed without Commit is rolled back.
                    result.Problems.Add($"«{family.Name}» — {e.Message}");
                }
                finally
                {
                    fdoc?.Close(false);
                }
            }
        }
        finally
        {
            if (!string.IsNullOrEmpty(sharedFileOverride))
            {
                app.SharedParametersFilename = savedFile;
            }
        }

        return result;
    }

    /// <summary>Есть ли параметр с таким именем в файле общих параметров.</summary>
    public static bool SharedFileHas(Document doc, string name)
    {
        // Uses whatever shared file is currently set, with no override. Any failure in reading it
        // answers false.
        try
        {
            DefinitionFile file = doc.Application.OpenSharedParameterFile();
            return file is not null
                   && file.Groups.SelectMany(g => g.Definitions.Cast<Definition>()).Any(d => d.Name == name);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    ///     Открывает семейство элемента в отдельном окне: копия семейства сохраняется во временную
    ///     папку и открывается. Элемент при этом выделяется в модели.
    /// </summary>
    /// <returns>Причину отказа; null — окно семейства открыто.</returns>
    public static string OpenFamily(UIApplication app, long elementId)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        Document doc = uidoc.Document;
        ElementId id = elementId.ToElementId();

        // The selection is set before any check, so the element stays selected even when the
        // method refuses.
        uidoc.Selection.SetElementIds(new List<ElementId> { id });

        if (doc.GetElement(id) is not FamilyInstance { Symbol: { Family: { IsEditable: true, IsInPlace: false } } } instance)
        {
            return "Это не загружаемое семейство. Элемент выделен в модели.";
        }

        Family family = instance.Symbol.Family;
        // Gets an editable copy of the loaded family; the project's family itself is not changed.
        Autodesk.Revit.DB.Document fdoc = doc.EditFamily(family);

        string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LorroFen", "Семейства");
        System.IO.Directory.CreateDirectory(temp);
        // The file is named after the family, so opening the same family again overwrites the
        // earlier copy.
        string file = System.IO.Path.Combine(temp, family.Name + ".rfa");

        // The copy is saved and closed first, so it can then be opened from disk as an ordinary
        // document window.
        fdoc.SaveAs(file, new SaveAsOptions { OverwriteExistingFile = true });
        fdoc.Close(false);

        app.OpenAndActivateDocument(file);
        return null;
    }

    /// <summary>
    ///     Семейство загружается в проект с сохранением значений параметров на экземплярах.
    /// </summary>
    private sealed class KeepValuesLoadOptions : IFamilyLoadOptions
    {
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            // Returning true continues the load; false for overwrite keeps the values already set
            // on instances in the project.
            overwriteParameterValues = false;
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
            out FamilySource source, out bool overwriteParameterValues)
        {
            // Nested shared families are taken from the family being loaded, again keeping
            // existing values.
            source = FamilySource.Family;
            overwriteParameterValues = false;
            return true;
        }
    }

    /// <summary>Записывает значения параметров экземплярам или типу («50» → 50).</summary>
    public static (int Done, List<string> Problems) Write(Document doc, IEnumerable<SpecValueWrite> writes)
    {
        int done = 0;
        List<string> problems = [];

        foreach (SpecValueWrite write in writes)
        {
            // ToType writes only to the type element; otherwise every listed instance is written.
            IEnumerable<ElementId> ids = write.ToType
                ? [write.TypeId.ToElementId()]
                : write.ElementIds.Select(id => id.ToElementId()).ToArray();

            foreach (ElementId id in ids)
            {
                Element element = doc.GetElement(id);
                // Ids that no longer resolve are skipped silently and appear neither in done nor
                // in problems.
                if (element is null)
                {
                    continue;
                }

                if (doc.IsWorkshared
                    && WorksharingUtils.GetCheckoutStatus(doc, id, out string user) == CheckoutStatus.OwnedByOtherUser)
                {
                    problems.Add($"{element.Name} ({id}) — занят пользователем {user}");
                    continue;
                }

                // The lookup is on the target element itself. A parameter that lives only on the
                // type is not found when writing to an instance, and is reported.
                Parameter param = element.LookupParameter(write.Parameter);
                if (param is null || param.IsReadOnly)
                {
                    problems.Add($"{element.Name} ({id}) — параметр «{write.Parameter}» недоступен");
                    continue;
                }

                // A per-element number, keyed by that element's id, takes precedence over the
                // shared Text.
                double? number = write.Numbers is not null
                                 && write.Numbers.TryGetValue(id.ToLong(), out double n)
                    ? n
                    : null;

                // For String, a number is formatted with at most three decimals in the current
                // culture, so 2.5 becomes "2.5" or "2,5". For Double, a number is stored raw in
                // internal units, and text has commas turned to dots before an invariant parse, so
                // "50,5" gives 50.5. For Integer, a number is rounded up, so 2.1 gives 3, and
                // trimmed text is parsed. Any other storage type reports failure.
                bool ok = param.StorageType switch
                {
                    StorageType.String => param.Set(number?.ToString("0.###",
                                                         System.Globalization.CultureInfo.CurrentCulture)
                                                     ?? write.Text ?? ""),
                    StorageType.Double => number is { } set
                        ? param.Set(set)
                        : double.TryParse((write.Text ?? "").Replace(',', '.'),
                              System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out double d)
                          && param.Set(d),
                    StorageType.Integer => number is { } set
                        ? param.Set((int)Math.Ceiling(set))
                        : int.TryParse((write.Text ?? "").Trim(), out int i) && param.Set(i),
                    _ => false
                };

                // done counts individual element writes, not requests. As with
                // AddProjectParameter, the caller must have a transaction open on doc.
                if (ok)
                {
                    done++;
                }
                else
                {
                    problems.Add($"{element.Name} ({id}) — значение не записано");
                }
            }
        }

        return (done, problems);
    }

}

/*
 * Drives the grouping run end to end on an in-memory document. Elements are placed with the
 * grouping parameter, and rules are set through the settings view model the window uses.
 * GroupingRunner is then called once as a preview and once for real. The view model turns category
 * mappings, family exceptions, nested rules and the dragged sort order into a GroupingRulesConfig.
 * The runner returns one ElementProcessingResult per element, and the tests check its Status and
 * NewValue against the parameter values left in the document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Services.GALVODOR.Grouping;
using LorroFen.ViewModels.GALVODOR.Grouping;

namespace LorroFen.Tests.Grouping;

/// <summary>The grouping run on a stand-in model, with the rules the window hands it.</summary>
public class GroupingRunnerTests
{
    /// <summary>
    /// Name of the string instance parameter that Place adds to each family it creates and that the
    /// runner writes; the view model receives it in its constructor and carries it into
    /// TargetParameterName.
    /// </summary>
    private const string Parameter = "ADSK_Группирование_Проект";

    /// <summary>
    /// Makes a new type of the given family and category, gives its family the grouping parameter
    /// as a string instance parameter, activates it and places one instance at the origin.
    /// Instances built without this helper have no such parameter, which is how the third test gets
    /// its ParameterNotFound case.
    /// </summary>
    private static FamilyInstance Place(Document doc, string family, BuiltInCategory category)
    {
        var symbol = FamilySymbol.Make(doc, family, "Тип 1", category);
        symbol.Family.InstanceParameters.Add((Parameter, StorageType.String));
        symbol.Activate();
        return doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
    }

    /// <summary>
    /// Calls the runner with a progress callback that ignores its three arguments and with the
    /// collector, nested-element, value-engine and parameter services taken from TestHost, so every
    /// run in these tests goes through the same services.
    /// </summary>
    private static List<ElementProcessingResult> Run(Document doc, GroupingRulesConfig config, bool preview) =>
        GroupingRunner.Run(doc, config, preview, (_, _, _) => { },
            TestHost.Get<IElementCollectorService>(), TestHost.Get<INestedElementService>(),
            TestHost.Get<IGroupingValueEngine>(), TestHost.Get<IParameterProcessingService>());

    [Fact]
    public void Grouping_writes_numbered_values_by_category_exceptions_and_nested_rules_and_a_preview_writes_nothing()
    {
        var doc = new Document();
        FamilyInstance pump = null, valve = null, bend = null, hose = null;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            pump = Place(doc, "Насос", BuiltInCategory.OST_MechanicalEquipment);
            valve = Place(doc, "Кран", BuiltInCategory.OST_PipeAccessory);
            bend = Place(doc, "Отвод", BuiltInCategory.OST_PipeFitting);
            hose = Place(doc, "Подводка гибкая", BuiltInCategory.OST_PipeFitting);
            t.Commit();
        }

        // The grouping parameter comes from the plugin settings, not from the grouping file. Host's
        // configuration service keeps the file of its first use; the rules loaded from it are all
        // replaced below.
        var vm = new GroupingSettingsViewModel(TestHost.Get<IConfigurationService>(), Parameter);
        vm.CategoryMappings.Clear();
        vm.CategoryMappings.Add(new CategoryMapping { CategoryName = "MechanicalEquipment", Value = "Оборудование" });
        vm.CategoryMappings.Add(new CategoryMapping { CategoryName = "PipeAccessory", Value = "Арматура" });
        vm.CategoryMappings.Add(new CategoryMapping { CategoryName = "PipeFitting", Value = "Фитинги" });
        vm.FamilyExceptions.Clear();
        vm.FamilyExceptions.Add(new FamilyException { SearchSubstring = "гибк", AlternativeValue = "Трубопроводы" });
        vm.FamilyExceptions.Add(new FamilyException { SearchSubstring = "", AlternativeValue = "Всё" });
        vm.NestedRules.Clear();
        vm.SortItems.Clear();
        vm.SyncSortItems();
        // Syncing after the clear rebuilds the sort list from the current rules: the three
        // category values in the order they were added, then the exception value Трубопроводы.
        Assert.Equal(new[] { "Оборудование", "Арматура", "Фитинги", "Трубопроводы" }, vm.SortItems.Select(s => s.Value));
        // Dragging "Фитинги" to the end.
        var fittings = vm.SortItems.Single(s => s.Value == "Фитинги");
        vm.SortItems.Remove(fittings);
        vm.SortItems.Add(fittings);
        // Renumbers after the move, giving Оборудование 1, Арматура 2, Трубопроводы 3 and Фитинги
        // 4; these numbers become the prefixes of the written values.
        vm.UpdateOrderNumbers();
        // The settings built here carry the parameter name given to the view model constructor.
        var config = vm.ApplyToConfig(false);
        Assert.Equal(Parameter, config.TargetParameterName);

        // The preview gives one result per placed element, all PreviewFilled, while the pump's
        // parameter still reads null.
        var preview = Run(doc, config, preview: true);
        Assert.Equal(4, preview.Count);
        Assert.All(preview, r => Assert.Equal(ProcessingStatus.PreviewFilled, r.Status));
        Assert.Null(pump.LookupParameter(Parameter).AsString());

        var results = Run(doc, config, preview: false);
        Assert.All(results, r => Assert.Equal(ProcessingStatus.Success, r.Status));
        string Value(Element e) => e.LookupParameter(Parameter).AsString();
        // The hose is a pipe fitting, but its family name contains гибк, so the exception gives it
        // Трубопроводы with number 3; the bend keeps its category value and gets 4 after the drag.
        Assert.Equal("1. Оборудование", Value(pump));
        Assert.Equal("2. Арматура", Value(valve));
        Assert.Equal("3. Трубопроводы", Value(hose));
        Assert.Equal("4. Фитинги", Value(bend));
    }

    [Fact]
    public void A_nested_element_inherits_its_parents_new_group_in_one_run_and_its_preview()
    {
        var doc = new Document();
        FamilyInstance pump, valve, kit;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            pump = Place(doc, "Насос", BuiltInCategory.OST_MechanicalEquipment);
            valve = Place(doc, "Кран", BuiltInCategory.OST_PipeAccessory);
            kit = Place(doc, "Кран встроенный", BuiltInCategory.OST_PipeAccessory);
            // Making the pump the kit's super component is what makes the kit a nested element for
            // the PipeAccessory nested rule.
            kit.SuperComponent = pump;
            t.Commit();
        }
        var vm = new GroupingSettingsViewModel(TestHost.Get<IConfigurationService>(), Parameter);
        vm.CategoryMappings.Clear();
        vm.CategoryMappings.Add(new CategoryMapping { CategoryName = "MechanicalEquipment", Value = "Оборудование" });
        vm.CategoryMappings.Add(new CategoryMapping { CategoryName = "PipeAccessory", Value = "Арматура" });
        vm.FamilyExceptions.Clear();
        vm.NestedRules.Clear();
        // With InheritFromParent the kit takes its parent's group value and appends the suffix
        // instead of using its own PipeAccessory mapping.
        vm.NestedRules.Add(new NestedRuleItem { CategoryName = "PipeAccessory", Behavior = NestedBehavior.InheritFromParent, Suffix = " (комплект)" });
        vm.SortItems.Clear();
        var config = vm.ApplyToConfig(false);

        // Neither element has a value yet, so both runs must derive the pump's new group within
        // the same pass; the equal NewValue lists show the preview computes the same inherited
        // value that the write produces.
        var preview = Run(doc, config, preview: true);
        var results = Run(doc, config, preview: false);

        Assert.Equal(preview.Select(r => r.NewValue), results.Select(r => r.NewValue));
        // The inherited value with its suffix is numbered 3, after the two category groups.
        Assert.Equal(("1. Оборудование", "2. Арматура", "3. Оборудование (комплект)"),
            (pump.LookupParameter(Parameter).AsString(), valve.LookupParameter(Parameter).AsString(), kit.LookupParameter(Parameter).AsString()));
        // A third run over values already written reports AlreadySet for every element.
        Assert.All(Run(doc, config, preview: false), r => Assert.Equal(ProcessingStatus.AlreadySet, r.Status));
    }

    [Fact]
    public void Elements_without_the_parameter_or_with_a_locked_one_are_reported()
    {
        var doc = new Document();
        FamilyInstance bare, locked;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            // This type is made without Place, so its family has no grouping parameter and the
            // bare instance reports ParameterNotFound.
            var symbol = FamilySymbol.Make(doc, "Бак", "1", BuiltInCategory.OST_MechanicalEquipment);
            symbol.Activate();
            bare = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
            locked = Place(doc, "Насос", BuiltInCategory.OST_MechanicalEquipment);
            locked.LookupParameter(Parameter).IsReadOnly = true;
            t.Commit();
        }
        // The config is built directly rather than through the view model; one mapping covers both
        // elements since both are mechanical equipment.
        var config = new GroupingRulesConfig
        {
            TargetParameterName = Parameter,
            CategoryMappings = { new CategoryMapping { CategoryName = "MechanicalEquipment", Value = "Оборудование" } }
        };

        var results = Run(doc, config, preview: false);
        Assert.Equal(ProcessingStatus.ParameterNotFound, results.Single(r => r.ElementId == bare.Id).Status);
        Assert.Equal(ProcessingStatus.ParameterLocked, results.Single(r => r.ElementId == locked.Id).Status);
        // In preview the read-only parameter is reported as PreviewLocked rather than
        // ParameterLocked.
        Assert.Equal(ProcessingStatus.PreviewLocked, Run(doc, config, preview: true).Single(r => r.ElementId == locked.Id).Status);
    }
}

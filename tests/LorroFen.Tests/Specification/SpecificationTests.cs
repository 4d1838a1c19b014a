/*
 * Drives version 3 of the naming-and-quantity tool end to end. Settings come from
 * SpecSettingsStore or are built in code, snapshots from SpecModelReader and plans from
 * SpecPlanner. SpecWriter writes, and SpecCleaner clears using the clear dialog's view model. The
 * model has a 10 m steel pipe, a 4.5 m plastic pipe, insulation on the steel pipe and a 3 m cable
 * tray. Several tests write and then plan again, expecting every plan to come back Same. The piece
 * tests also load the dummy family through the container and count the extra instances placed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Core.Specification;
using LorroFen.Models.GALVODOR;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.GALVODOR.Nonmodelable;
using LorroFen.Services.GALVODOR.Specification3;
using LorroFen.ViewModels.GALVODOR.Specification3;

namespace LorroFen.Tests.Specification;

/// <summary>
/// «Наименование и количество» (v3), as the window runs it: the store loads the settings, the reader
/// takes snapshots, the planner plans, the writer writes; on stand-in pipes, insulation and trays.
/// </summary>
public class SpecificationTests : IDisposable
{
    private const string Name = "ADSK_Наименование", Quantity = "ADSK_Количество";
    private readonly string _appData = Directory.CreateTempSubdirectory("spec").FullName;
    private readonly string _oldAppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly Document _doc = new();
    private readonly UIDocument _uidoc;
    private readonly Pipe _steel, _plastic;
    private readonly PipeInsulation _insulation;
    private readonly CableTray _tray;

    public SpecificationTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        _uidoc = new UIApplication(_doc).ActiveUIDocument;
        using var tx = new Transaction(_doc, "model");
        tx.Start();
        var level = Level.Create(_doc, 0);
        var steelType = ElementType.Make<PipeType>(_doc, "Сталь");
        var plasticType = ElementType.Make<PipeType>(_doc, "ПП");
        steelType.AddParameter("Материал", StorageType.String, "сталь");
        plasticType.AddParameter("Материал", StorageType.String, "полипропилен");
        // Coordinates are in feet, so these pipes are 10 m and 4.5 m long, and the insulation
        // below is 9 mm thick.
        _steel = Pipe.Create(_doc, null, steelType.Id, level.Id, XYZ.Zero, new XYZ(10 / 0.3048, 0, 0));
        _plastic = Pipe.Create(_doc, null, plasticType.Id, level.Id, new XYZ(0, 5, 0), new XYZ(4.5 / 0.3048, 5, 0));
        _insulation = PipeInsulation.Create(_doc, _steel.Id, ElementType.Make<PipeInsulationType>(_doc, "K-Flex").Id, 9 / 304.8);
        var trayType = ElementType.Make<CableTrayType>(_doc, "Лоток");
        trayType.AddParameter("Материал", StorageType.String, "перфорированный");
        // The tray runs 3 m along Y and takes its material from its own type.
        _tray = CableTray.Create(_doc, trayType.Id, XYZ.Zero, new XYZ(0, 3 / 0.3048, 0), level.Id);
        foreach (Element e in new Element[] { _steel, _plastic, _insulation, _tray })
        {
            e.AddParameter(Name, StorageType.String);
            // The quantity parameters are typed as lengths, so the writer has to convert a plain
            // number into internal units. The tests read the value back in millimetres.
            e.AddParameter(Quantity, StorageType.Double).Definition.DataType = SpecTypeId.Length;
        }
        tx.Commit();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldAppData);
        Directory.Delete(_appData, true);
    }

    /// <summary>Pipes named by material, one type with its own rule; insulation in metres of its pipe.</summary>
    private static SpecSettings MepRules()
    {
        var settings = SpecSettings.CreateDefault(SpecProfile.Mep);
        // Only pipes and their insulation are planned under these rules; the tray's category stays
        // off.
        foreach (var c in settings.Categories) c.Enabled = c.Category is SpecCategory.Pipe or SpecCategory.PipeInsulation;
        var pipe = settings.Get(SpecCategory.Pipe);
        pipe.Rule.Name.Rows = [new NameRow("Труба ", "Материал")];
        // DetachType gives the ПП type its own rule. That rule overrides the category name rule
        // for the plastic pipe and marks its plan with RuleSource.Type.
        pipe.DetachType("ПП").Name.Rows = [new NameRow("Труба PP-R, ", "Материал")];
        // The computed host name is the host pipe's planned name, so the insulation is named
        // «Изоляция для Труба сталь» before anything is written.
        settings.Get(SpecCategory.PipeInsulation).Rule.Name.Rows = [new NameRow("Изоляция для ", ComputedValues.HostName, computed: true)];
        return settings;
    }

    /// <summary>
    /// Reads snapshots first, then plans. An empty non-modelled settings model is used when the
    /// caller passes none.
    /// </summary>
    private List<ElementPlan> Plan(SpecSettings settings, NonModeledSettingsModel nm = null) =>
        SpecPlanner.Plan(settings, SpecModelReader.ReadSnapshots(_uidoc, settings, SpecScope.Project, nm ?? new NonModeledSettingsModel()));

    /// <summary>
    /// Plans carry the element id as a number, so it is compared with the Revit element's Id.Value.
    /// </summary>
    private ElementPlan Of(IEnumerable<ElementPlan> plans, Element e) => plans.Single(p => p.Element.Id == e.Id.Value);

    [Fact]
    public void CategoryAndTypeRules_GiveThePlannedNamesAndQuantities_AndWritingReadsBackAsSame()
    {
        var settings = MepRules();

        var plans = Plan(settings);

        Assert.Equal(("Труба сталь", 10.0), (Of(plans, _steel).NewName, Of(plans, _steel).NewQuantity!.Value));
        Assert.Equal(("Труба PP-R, полипропилен", RuleSource.Type), (Of(plans, _plastic).NewName, Of(plans, _plastic).RuleSource));
        Assert.Equal("Изоляция для Труба сталь", Of(plans, _insulation).NewName);
        // Every plan is Change because no target parameter has a value yet. There are three plans,
        // since the tray is not planned.
        Assert.All(plans, p => Assert.Equal(PlanStatus.Change, p.Status));

        var result = SpecWriter.Write(_doc, settings, plans, new NonModeledSettingsModel(), null);

        Assert.Equal((3, 0), (result.Written, result.Skipped.Count));
        Assert.Equal("Труба сталь", _steel.LookupParameter(Name).AsString());
        // The quantity goes in as the project shows the parameter (its display unit), so it reads back equal.
        Assert.Equal(10.0, UnitUtils.ConvertFromInternalUnits(_steel.LookupParameter(Quantity).AsDouble(), UnitTypeId.Millimeters), 6);
        // Planning again after the write yields Same for every element, so the written values
        // match what the planner computes.
        Assert.All(Plan(settings), p => Assert.Equal(PlanStatus.Same, p.Status));
    }

    [Fact]
    public void Preview_MarksAProblem_WhenTheNameParameterIsMissingOrReadOnly_AndTheWriterSkipsIt()
    {
        var settings = MepRules();
        using (var tx = new Transaction(_doc, "lock"))
        {
            tx.Start();
            // Locking only the plastic pipe's name parameter leaves the other two elements
            // writable.
            _plastic.LookupParameter(Name).IsReadOnly = true;
            tx.Commit();
        }

        var plans = Plan(settings);
        var result = SpecWriter.Write(_doc, settings, plans, new NonModeledSettingsModel(), null);

        Assert.Equal(PlanStatus.Problem, Of(plans, _plastic).Status);
        Assert.Contains("только для чтения", Of(plans, _plastic).Problems.Single());
        // Exactly one element is skipped, and its name stays unset.
        Assert.Equal(1, result.Skipped.Values.Sum());
        Assert.Null(_plastic.LookupParameter(Name).AsString());
    }

    [Fact]
    public void Trays_UseTheirOwnSettings_StoredInTheProjectAndLocally()
    {
        var trays = SpecSettingsStore.Load(_doc, SpecProfile.Electrical).Settings;
        trays.Get(SpecCategory.CableTray).Rule.Name.Rows = [new NameRow("Лоток ", "Материал")];
        // This points the tray settings at the same name parameter the elements carry.
        trays.TargetNameParameter = Name;
        SpecSettingsStore.Save(_doc, trays, SpecStorage.Project);
        var mep = MepRules();
        SpecSettingsStore.Save(_doc, mep, SpecStorage.Local);

        var loadedTrays = SpecSettingsStore.Load(_doc, SpecProfile.Electrical);
        var loadedMep = SpecSettingsStore.Load(_doc, SpecProfile.Mep);

        Assert.Equal(SpecStorage.Project, loadedTrays.Storage);
        Assert.Equal(SpecStorage.Local, loadedMep.Storage);
        // The type rule was detached as «ПП» but is found under «пп» after loading.
        Assert.Equal("Труба PP-R, ", loadedMep.Settings.Get(SpecCategory.Pipe).TypeRules["пп"].Name.Rows[0].Prefix);
        // The MEP profile has no cable tray category, so Get returns null for it.
        Assert.Null(loadedMep.Settings.Get(SpecCategory.CableTray));
        var trayPlan = Of(Plan(loadedTrays.Settings), _tray);
        Assert.Equal("Лоток перфорированный", trayPlan.NewName);
        Assert.Equal(3.0, trayPlan.NewQuantity!.Value, 6);
    }

    [Fact]
    public void A_profile_never_saved_loads_from_the_template_after_the_other_profile_is_saved_in_the_project()
    {
        SpecSettingsStore.SaveTemplate(MepRules());
        // The electrical profile is saved into the project and the MEP profile never is. Even so,
        // MEP reports project storage, and its content comes from the saved template, as its type
        // rule shows.
        SpecSettingsStore.Save(_doc, SpecSettingsStore.Load(_doc, SpecProfile.Electrical).Settings, SpecStorage.Project);

        var mep = SpecSettingsStore.Load(_doc, SpecProfile.Mep);

        Assert.Equal(SpecStorage.Project, mep.Storage);
        Assert.Equal("Труба PP-R, ", mep.Settings.Get(SpecCategory.Pipe).TypeRules["пп"].Name.Rows[0].Prefix);
    }

    [Fact]
    public void Clear_EmptiesNamesAndQuantities_InTheChosenCategories()
    {
        var settings = MepRules();
        SpecWriter.Write(_doc, settings, Plan(settings), new NonModeledSettingsModel(), null);

        // The dialog as the command fills it: pipes only, the rest unticked.
        var dialog = new SpecClearViewModel(SpecCleaner.Count(_doc), 0);
        foreach (var c in dialog.Categories) c.IsChecked = c.Category == SpecCategory.Pipe;

        // The lambda hands the cleaner the same settings for whichever profile it asks about.
        var result = SpecCleaner.Clear(_uidoc, dialog.BuildRequest(), p => settings, new NonModeledSettingsModel());

        // Two pipes are cleared and none was already empty. The insulation is outside the ticked
        // categories and keeps its name.
        Assert.Equal((2, 0), (result.Cleared, result.AlreadyEmpty));
        Assert.False(_steel.LookupParameter(Name).HasValue);
        Assert.False(_plastic.LookupParameter(Quantity).HasValue);
        Assert.Equal("Изоляция для Труба сталь", _insulation.LookupParameter(Name).AsString());
    }

    /// <summary>
    /// Pipes counted in stock lengths of 3 and 2 m, one name line per length; the dummy family loaded
    /// and chosen in the non-modelled settings, which the commands load from Host.
    /// </summary>
    private (SpecSettings, NonModeledSettingsModel) PieceRules()
    {
        var settings = MepRules();
        settings.Get(SpecCategory.PipeInsulation).Enabled = false;
        // Defines a sortament «test» for DN100 with stock lengths of 3000 and 2000 mm. The pipes
        // are given a 100 mm diameter below so that they match it.
        settings.References.Sortaments.Add(new PipeSortament
        {
            Id = "test",
            Diameters = [new SortamentDiameter { NominalDiameter = 100, LengthsMm = [3000, 2000] }]
        });
        var pipe = settings.Get(SpecCategory.Pipe);
        pipe.TypeRules.Clear();
        // The second name row appends the computed piece length, giving names such as «Труба сталь
        // L=3000».
        pipe.Rule.Name.Rows = [new NameRow("Труба ", "Материал"), new NameRow(" L=", ComputedValues.PieceLength, computed: true)];
        // Quantities are counted in pieces, by least waste, against the «test» sortament.
        pipe.Rule.Quantity = new QuantityRule { Method = QuantityMethod.Pieces, SortamentId = "test", PieceMode = PieceMode.LeastWaste };

        var nmService = TestHost.Get<INonModeledSettingsService>();
        var nm = nmService.LoadSettings(_doc);
        using (var tx = new Transaction(_doc, "family"))
        {
            tx.Start();
            foreach (var p in new[] { _steel, _plastic }) p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(100 / 304.8);
            // The bundled dummy family is loaded and recorded in nm. nm is then saved to the
            // project and loaded back, so the returned settings are the ones a command would load.
            TestHost.Get<INonModeledElementsService>().LoadFamilyFromFile(_doc, NmPlacement.BundledFamilyPath(), nm);
            tx.Commit();
        }
        nmService.SaveSettings(_doc, nm, NonModeledSettingsStorage.Project);
        return (settings, nmService.LoadSettings(_doc));
    }

    private SpecWriteResult WritePieces(SpecSettings settings, NonModeledSettingsModel nm) =>
        SpecWriter.Write(_doc, settings, Plan(settings, nm), nm, TestHost.Get<INonModeledElementsService>());

    private List<FamilyInstance> Dummies() =>
        new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

    [Fact]
    public void PieceLengths_AddExtraPositions_AsPlacedDummies_AndReadBackAsSame()
    {
        var (settings, nm) = PieceRules();

        var result = WritePieces(settings, nm);

        // 10 m = 2 × 3 m + 2 × 2 m, 4.5 m → 3 m + 2 m: the pipe takes the first length, a dummy the second.
        Assert.Equal((2, 2, 0), (result.Written, result.ExtrasCreated, result.Skipped.Count));
        Assert.Equal("Труба сталь L=3000", _steel.LookupParameter(Name).AsString());
        // The steel pipe's quantity is the count of its first length, 2 pieces, read in
        // millimetres like any length-typed value.
        Assert.Equal(2.0, UnitUtils.ConvertFromInternalUnits(_steel.LookupParameter(Quantity).AsDouble(), UnitTypeId.Millimeters), 6);
        var extra = Assert.Single(PieceExtras.FindAll(_doc, nm)[_steel.UniqueId]);
        var dummy = Assert.Single(Dummies(), d => d.Id == extra.Id);
        // The dummy's quantity is read as a raw double, unlike the pipe's length-typed one, and
        // its unit is set to «шт».
        Assert.Equal(("Труба сталь L=2000", 2.0, "шт"), (dummy.LookupParameter(Name).AsString(),
            dummy.LookupParameter(Quantity).AsDouble(), dummy.LookupParameter(nm.UnitParameter).AsString()));
        Assert.Equal(PieceExtras.CategoryIdentifier, dummy.LookupParameter(nm.CategoryIdentifierParameter).AsString());
        // There is one dummy per pipe: the steel pipe's 2 × 2 m and the plastic pipe's 1 × 2 m.
        Assert.Equal(2, Dummies().Count);
        Assert.All(Plan(settings, nm), p => Assert.Equal(PlanStatus.Same, p.Status));
    }

    [Fact]
    public void Clear_EmptiesNamesAndQuantities_AndDeletesTheExtras()
    {
        var (settings, nm) = PieceRules();
        WritePieces(settings, nm);

        var dialog = new SpecClearViewModel(SpecCleaner.Count(_doc), 0);
        foreach (var c in dialog.Categories) c.IsChecked = c.Category == SpecCategory.Pipe;
        var result = SpecCleaner.Clear(_uidoc, dialog.BuildRequest(), p => settings, nm);

        // Both pipes are cleared and both dummies deleted, leaving no extras recorded for any
        // pipe.
        Assert.Equal((2, 2), (result.Cleared, result.ExtrasDeleted));
        Assert.Empty(Dummies());
        Assert.False(_steel.LookupParameter(Name).HasValue);
        Assert.False(_steel.LookupParameter(Quantity).HasValue);
        Assert.Empty(PieceExtras.FindAll(_doc, nm));
    }
}

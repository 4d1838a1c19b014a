/*
 * Runs the two older naming-and-quantity services directly, building each with new instead of
 * through the container, over a model made inside a transaction. The v2 test gives one pipe a
 * system type that has its own naming formula, then checks the written name and the rounded
 * length. The v1 test checks that a formula keyed by the pipe type's name is found. Each test
 * points XDG_CONFIG_HOME at its own temporary folder and restores it on dispose.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Models.GALVODOR.Specification;
using LorroFen.Models.GALVODOR.Specification2;
using LorroFen.Services.GALVODOR.Specification;
using LorroFen.Services.GALVODOR.Specification2;

namespace LorroFen.Tests.Specification;

/// <summary>
/// The older «Наименование и количество» v1 and v2 (off the ribbon): their services run a config over
/// stand-in pipes. Host registers neither service, so the tests build them themselves.
/// </summary>
public class OlderSpecificationTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the folder exists and the previous
    /// value is captured before the constructor changes the variable.
    /// </summary>
    private readonly string _appData = Directory.CreateTempSubdirectory("spec2").FullName;
    private readonly string _oldAppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public OlderSpecificationTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);

    public void Dispose()
    {
        // If the captured value was null, setting it removes the variable again, as
        // SetEnvironmentVariable does with null.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldAppData);
        Directory.Delete(_appData, true);
    }

    [Fact]
    public void Execute_NamesPipesByTheirSystemFormula_AndWritesTheRoundedQuantity()
    {
        var doc = new Document();
        Pipe heating, other;
        using (var tx = new Transaction(doc, "model"))
        {
            tx.Start();
            var level = Level.Create(doc, 0);
            var steel = ElementType.Make<PipeType>(doc, "Сталь");
            steel.AddParameter("Материал", StorageType.String, "сталь");
            var plastic = ElementType.Make<PipeType>(doc, "ПП");
            // Revit lengths are in feet: 10.004 / 0.3048 makes a pipe 10.004 m long, which the 0.1
            // rounding below turns into 10.0.
            heating = Pipe.Create(doc, null, steel.Id, level.Id, XYZ.Zero, new XYZ(10.004 / 0.3048, 0, 0));
            // Only this pipe gets a system type, named В1, and the formula key below is built from
            // that name.
            heating.AddParameter("Тип системы", StorageType.ElementId, ElementType.Make<PipingSystemType>(doc, "В1").Id,
                builtIn: BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            other = Pipe.Create(doc, null, plastic.Id, level.Id, new XYZ(0, 5, 0), new XYZ(2 / 0.3048, 5, 0));
            foreach (var pipe in new[] { heating, other })
            {
                pipe.AddParameter("ADSK_Наименование", StorageType.String);
                pipe.AddParameter("ADSK_Количество", StorageType.Double);
            }
            tx.Commit();
        }
        // Every category except plain pipes is switched off, so only the two pipes are processed.
        var config = new Specification2Config
        {
            ProcessDucts = false, ProcessDuctFittings = false, ProcessPipeFittings = false,
            ProcessPipeInsulation = false, ProcessDuctInsulation = false,
        };
        // The key joins the category label and the system type name. The plastic pipe has no
        // system type, so it matches no entry.
        config.PipeSettings.NamingFormulas["Трубы: В1"] =
            new ObservableCollection<Spec2NamingEntry> { new() { Prefix = "Труба ", ParamName = "Материал" } };
        config.PipeSettings.QuantityFormula.Add(new Spec2QtyEntry { ParamName = "Length", UnitTypeId = UnitTypeId.Meters.TypeId, Rounding = 0.1 });

        var results = new Specification2Service().Execute(doc, config);

        Assert.All(results, r => Assert.Equal(ProcessingStatus.Success, r.Status));
        Assert.Equal("Труба сталь", heating.LookupParameter("ADSK_Наименование").AsString());
        Assert.Equal(10.0, heating.LookupParameter("ADSK_Количество").AsDouble(), 6);
        // A system without its own formula keeps its name but still gets a quantity.
        Assert.Null(other.LookupParameter("ADSK_Наименование").AsString());
        Assert.Equal(2.0, other.LookupParameter("ADSK_Количество").AsDouble(), 6);
    }

    [Fact]
    public void V1_ProcessPipes_FindsTheFormulaUnderTheTypeNameTheWindowListed()
    {
        var doc = new Document();
        Pipe pipe;
        using (var tx = new Transaction(doc, "model"))
        {
            tx.Start();
            var type = ElementType.Make<PipeType>(doc, "Сталь Днар х Стенка");
            // The type carries both a built-in type name and a different type mark. The config key
            // below uses the name.
            type.AddParameter("Имя типа", StorageType.String, "Сталь Днар х Стенка", builtIn: BuiltInParameter.ALL_MODEL_TYPE_NAME);
            type.AddParameter("Маркировка типа", StorageType.String, "СТ", builtIn: BuiltInParameter.ALL_MODEL_TYPE_MARK);
            type.AddParameter("Материал", StorageType.String, "сталь");
            pipe = Pipe.Create(doc, null, type.Id, Level.Create(doc, 0).Id, XYZ.Zero, new XYZ(4 / 0.3048, 0, 0));
            pipe.AddParameter("ADSK_Наименование", StorageType.String);
            pipe.AddParameter("ADSK_Количество", StorageType.Double);
            tx.Commit();
        }
        var config = new SpecificationConfig();
        config.PipeSettings.NamingFormulas["Трубы: Сталь Днар х Стенка"] =
            new ObservableCollection<NamingFormulaEntry> { new() { Prefix = "Труба ", ParamName = "Материал" } };

        new SpecificationService().ProcessPipes(doc, config);

        Assert.Equal("Труба сталь", pipe.LookupParameter("ADSK_Наименование").AsString());
    }
}

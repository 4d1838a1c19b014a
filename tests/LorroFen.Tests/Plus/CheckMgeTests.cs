/*
 * Tests the MGE check view model. Codes in the МГЭ_Код parameter are compared with the code the
 * classifier service expects, selected wrong codes are written on request, and then a discipline's
 * parameters are checked and filled. The elements are built in one transaction with their
 * parameters added directly. The view model gets a UIApplication over the document and the two
 * services from TestHost. Each command is awaited, so every step sees the results of the one
 * before it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Services.BIM.CheckMge;
using LorroFen.ViewModels.BIM.CheckMge;

namespace LorroFen.Tests.Plus;

public class CheckMgeTests
{
    [Fact]
    public async Task CodesAreCheckedAgainstTheClassifierFile_AndWritten_ThenParametersFilled()
    {
        var doc = new Document();
        Pipe wrong, right;
        Duct bare;
        using (var tx = new Transaction(doc, "модель"))
        {
            tx.Start();
            var level = Level.Create(doc, 0);
            var pipeType = ElementType.Make<PipeType>(doc, "Сталь", BuiltInCategory.OST_PipeCurves);
            var ductType = ElementType.Make<DuctType>(doc, "Прямоугольный", BuiltInCategory.OST_DuctCurves);
            // Two pipes and one duct: the first pipe holds an ОВ code, the second a ВК code, and
            // the duct has no code parameter.
            wrong = Pipe.Create(doc, ElementId.InvalidElementId, pipeType.Id, level.Id, XYZ.Zero, new XYZ(1, 0, 0));
            right = Pipe.Create(doc, ElementId.InvalidElementId, pipeType.Id, level.Id, XYZ.Zero, new XYZ(0, 1, 0));
            bare = Duct.Create(doc, ElementId.InvalidElementId, ductType.Id, level.Id, XYZ.Zero, new XYZ(0, 0, 1));
            wrong.AddParameter("МГЭ_Код", StorageType.String, "ИОС.ОВ.01");
            right.AddParameter("МГЭ_Код", StorageType.String, "ИОС.ВК.01");
            right.AddParameter("ADSK_Наименование", StorageType.String, "");
            tx.Commit();
        }
        var vm = new CheckMgeViewModel(new UIApplication(doc), TestHost.Get<IMgeClassifierService>(), TestHost.Get<IMgeCheckService>());

        await vm.CheckIdsCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.IdResults.Count);
        var first = vm.IdResults.Single(r => r.ElementId == wrong.Id.Value);
        // A row with an error comes selected, which is why applying writes exactly one code.
        Assert.True(first.HasError && first.IsSelected);
        Assert.Equal("ИОС.ВК.01", first.ExpectedCode);
        Assert.False(vm.IdResults.Single(r => r.ElementId == right.Id.Value).HasError);
        // No code parameter on the duct: nothing to write into.
        Assert.True(vm.IdResults.Single(r => r.ElementId == bare.Id.Value).ParameterMissing);

        await vm.ApplyMgeCodesCommand.ExecuteAsync(null);
        Assert.Equal("Записано кодов: 1", vm.Status);
        Assert.Equal("ИОС.ВК.01", wrong.LookupParameter("МГЭ_Код").AsString());

        // Parameter checks run for the ВК discipline only.
        vm.SelectedDiscipline = vm.Disciplines.Single(d => d.Discipline == "ВК");
        await vm.CheckParametersCommand.ExecuteAsync(null);
        var statuses = vm.ParamResults.Single(r => r.ElementId == right.Id.Value).Parameters;
        var name = statuses.Single(s => s.Name == "ADSK_Наименование");
        // The parameter exists but is empty, while ADSK_Марка is absent altogether.
        Assert.True(name.Exists && name.IsEmpty);
        Assert.False(statuses.Single(s => s.Name == "ADSK_Марка").Exists);
        // A new value on a status row is what ApplyParameterChanges writes, and one element
        // changes.
        name.NewValue = "Труба стальная";
        await vm.ApplyParameterChangesCommand.ExecuteAsync(null);
        Assert.Equal("Труба стальная", right.LookupParameter("ADSK_Наименование").AsString());
        Assert.Equal("Изменено элементов: 1", vm.Status);
    }

    [Fact]
    public async Task WrittenCode_RaisesItsChange_SoTheGridShowsIt()
    {
        // The second test checks notification. After codes are applied, the same row object must
        // raise PropertyChanged for CurrentCode and HasError, so that a bound grid refreshes.
        var doc = new Document();
        using (var tx = new Transaction(doc, "модель"))
        {
            tx.Start();
            var pipeType = ElementType.Make<PipeType>(doc, "Сталь", BuiltInCategory.OST_PipeCurves);
            Pipe.Create(doc, ElementId.InvalidElementId, pipeType.Id, Level.Create(doc, 0).Id, XYZ.Zero, new XYZ(1, 0, 0))
                .AddParameter("МГЭ_Код", StorageType.String, "ИОС.ОВ.01");
            tx.Commit();
        }
        var vm = new CheckMgeViewModel(new UIApplication(doc), TestHost.Get<IMgeClassifierService>(), TestHost.Get<IMgeCheckService>());
        await vm.CheckIdsCommand.ExecuteAsync(null);
        var row = Assert.Single(vm.IdResults);
        var changed = new List<string>();
        // The handler is attached after the check and before the apply, so only changes made by
        // applying are recorded.
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await vm.ApplyMgeCodesCommand.ExecuteAsync(null);

        Assert.Equal(("ИОС.ВК.01", false), (row.CurrentCode, row.HasError));
        Assert.Contains("CurrentCode", changed);
        Assert.Contains("HasError", changed);
    }
}

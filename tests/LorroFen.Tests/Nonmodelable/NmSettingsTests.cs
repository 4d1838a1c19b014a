/*
 * Drives the non-modelled settings view model as a user would. It starts with no family loaded,
 * loads the bundled family, edits parameter mappings, creates a workset and saves in the project.
 * It then opens a second view model on the same document to see the saved choices come back. Along
 * the way it checks that an unknown parameter name marks its row as missing, sets the problem text
 * and the dirty flag, and that Save clears the flag.
 */
using Autodesk.Revit.DB;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.ViewModels.GALVODOR.Nonmodelable;

namespace LorroFen.Tests.Nonmodelable;

/// <summary>The "Настройка" window's view model, built as its command builds it, on a workshared stand-in model.</summary>
public class NmSettingsTests
{
    [Fact]
    public void Settings_load_the_bundled_family_map_its_parameters_and_save_in_the_project()
    {
        var doc = new Document();
        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий");
        var service = TestHost.Get<INonModeledSettingsService>();
        var elements = TestHost.Get<INonModeledElementsService>();

        var vm = new NonmodelableSettingsViewModel(doc, service, elements);
        // Before the bundled family is loaded there is no symbol to choose.
        Assert.False(vm.HasSymbol);
        Assert.Contains("не загружено", vm.Problem);

        vm.LoadBundledCommand.Execute(null);
        Assert.True(vm.HasSymbol);
        Assert.Equal("LorroFen_Немоделируемые", vm.SelectedSymbol.FamilyName);
        Assert.Contains("ADSK_Количество", vm.FamilyParameters);
        Assert.Equal(string.Empty, vm.Problem);

        var quantity = vm.MappingRows.Single(r => r.Label == "Количество");
        // "Кол-во" is not a parameter of the family, so the row is flagged.
        quantity.Value = "Кол-во";
        Assert.True(quantity.IsMissing);
        Assert.Contains("Количество", vm.Problem);
        Assert.True(vm.IsDirty);
        quantity.Value = "ADSK_Количество";
        // The note is mapped to another existing parameter; this mapping is read back below.
        vm.MappingRows.Single(r => r.Label == "Примечание").Value = "ADSK_Марка";

        vm.NewWorksetName = "Немоделируемые";
        vm.CreateWorksetCommand.Execute(null);
        Assert.Equal("Немоделируемые", vm.SelectedWorkset.Name);
        // Project storage is chosen before Save, so the settings land in the document.
        vm.IsProjectStorage = true;
        Assert.True(vm.Save());
        Assert.False(vm.IsDirty);

        Assert.Equal(NonModeledSettingsStorage.Project, service.StorageOf(doc));
        var stored = service.LoadSettings(doc);
        Assert.Equal("Немоделируемые", stored.WorksetName);
        Assert.Equal("ADSK_Марка", stored.NoteParameter);
        Assert.Equal("LorroFen_Немоделируемые : Немоделируемый элемент", stored.SelectedFamilySymbol);

        // A fresh view model reads the stored settings and starts clean.
        var reopened = new NonmodelableSettingsViewModel(doc, service, elements);
        Assert.Equal(vm.SelectedSymbol.Id, reopened.SelectedSymbol.Id);
        Assert.Equal("Немоделируемые", reopened.SelectedWorkset.Name);
        Assert.False(reopened.IsDirty);
    }
}

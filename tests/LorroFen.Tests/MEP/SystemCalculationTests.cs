/*
 * Checks the system calculation service on a document with two piping system types, one duct
 * system type and a single pipe on the heating type. Collect lists the types with their kind,
 * instance count, current level and offered levels. Apply takes a list of changes and returns one
 * result per change, in the same order. Making the document workshared and giving the duct type
 * another owner drives the ElementOwned result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Models.MEP;
using LorroFen.Services.MEP;

namespace LorroFen.Tests.MEP;

public class SystemCalculationTests
{
    [Fact]
    public void SystemTypes_ListedWithTheirLevel_AndChanged_OneResultPerChangeInOrder()
    {
        var doc = new Document();
        PipingSystemType heating, sewer;
        MechanicalSystemType supply;
        using (var tx = new Transaction(doc, "model"))
        {
            tx.Start();
            heating = ElementType.Make<PipingSystemType>(doc, "Т1 Отопление");
            heating.SystemClassification = MEPSystemClassification.SupplyHydronic;
            sewer = ElementType.Make<PipingSystemType>(doc, "К1 Канализация");
            sewer.SystemClassification = MEPSystemClassification.Sanitary;
            sewer.CalculationLevel = SystemCalculationLevel.Flow;
            supply = ElementType.Make<MechanicalSystemType>(doc, "П1");
            supply.SystemClassification = MEPSystemClassification.SupplyAir;
            Pipe.Create(doc, heating.Id, ElementType.Make<PipeType>(doc, "Сталь").Id, Level.Create(doc, 0).Id, XYZ.Zero, XYZ.BasisX);
            tx.Commit();
        }
        var service = TestHost.Get<ISystemCalculationService>();

        var types = service.Collect(doc);
        // Both piping types, К1 before Т1, come ahead of the duct type П1, so the list is not one
        // plain sort by name.
        Assert.Equal(["К1 Канализация", "Т1 Отопление", "П1"], types.Select(t => t.Name));
        var t1 = types[1];
        // InstanceCount 1 is the one pipe on heating; its level was never set and reads as All.
        Assert.Equal((SystemKind.Pipe, 1, SystemCalcLevel.All), (t1.Kind, t1.InstanceCount, t1.Level));
        Assert.Equal((SystemKind.Duct, 0), (types[2].Kind, types[2].InstanceCount));
        Assert.Equal(SystemCalcLevel.Flow, types[0].Level);
        // Performance is offered for the heating type but not for the sanitary one.
        Assert.Contains(SystemCalcLevel.Performance, t1.AvailableLevels);
        Assert.DoesNotContain(SystemCalcLevel.Performance, types[0].AvailableLevels);

        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий набор 1");
        // The owner's name is what Apply returns as the message for the refused change.
        doc.Owners[supply.Id.Value] = "Иванов";
        var results = service.Apply(doc,
        [
            new SystemCalcChange { ElementIdValue = supply.Id.Value, Level = SystemCalcLevel.None },
            new SystemCalcChange { ElementIdValue = heating.Id.Value, Level = SystemCalcLevel.None },
            new SystemCalcChange { ElementIdValue = sewer.Id.Value, Level = SystemCalcLevel.Flow },
            new SystemCalcChange { ElementIdValue = 999999, Level = SystemCalcLevel.None },
        ]);

        // The results are, in order: the owned type refused, heating changed, sewer already at
        // Flow, and an id with no element as Error.
        Assert.Equal([ProcessingStatus.ElementOwned, ProcessingStatus.Success, ProcessingStatus.AlreadySet, ProcessingStatus.Error],
            results.Select(r => r.Status));
        Assert.Equal("Иванов", results[0].ErrorMessage);
        Assert.Equal(SystemCalculationLevel.None, heating.CalculationLevel);
        // The refused change left the duct type at All.
        Assert.Equal(SystemCalculationLevel.All, supply.CalculationLevel);
    }
}

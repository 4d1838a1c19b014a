/*
 * Tests shared infrastructure: the task queue's ordering, failure handling and closing;
 * ProjectInfoStorage writing and reading back, and refusing writes in the cases the host refuses;
 * the processing-results view model's summary and show-element command; and moving a settings
 * button onto a ribbon panel's dialog launcher arrow.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Services.Common;
using LorroFen.ViewModels.GALVODOR.Grouping;

namespace LorroFen.Tests.Common;

public class SharedPiecesTests
{
    [Fact]
    public async Task TaskQueue_RunsJobsInOrder_ThenItsCleanupAfterClose()
    {
        _ = new UIApplication(new Document());
        var queue = RevitTaskQueue.Create("Тест");
        var order = new List<string>();
        Task third = null, fourth = null;

        // Jobs queued from inside a running job run after it. That gives the order 1, 2, 3, 4,
        // because 2 is recorded before the first job ends.
        var first = queue.RunAsync(_ =>
        {
            order.Add("1");
            // Queued while the handler runs: the host runs them, in order, after this job.
            third = queue.RunAsync(_ => order.Add("3"));
            fourth = queue.RunAsync(_ => order.Add("4"));
            order.Add("2");
        });
        // A failing job's exception reaches only its own task. The queue keeps going, which the
        // cleanup entry in the final order shows.
        var failing = queue.RunAsync<int>(_ => throw new InvalidOperationException("сбой"));
        // Close runs the cleanup after the jobs already queued. A job queued after Close faults
        // with ObjectDisposedException and never runs, so "late" is absent from the order.
        queue.Close(_ => order.Add("cleanup"));
        var late = queue.RunAsync(_ => order.Add("late"));

        await first;
        await third;
        await fourth;
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => late);
        Assert.Equal(["1", "2", "3", "4", "cleanup"], order);
    }

    [Fact]
    public void ProjectInfoStorage_ReadsBackWhatItWrote_AndIsRefusedWhereTheHostRefuses()
    {
        var doc = new Document();
        var schema = Guid.NewGuid();
        // A fresh schema Guid per run means no earlier stored value can be read back. Every write
        // uses the same field, "Settings".
        void Write(string value) => ProjectInfoStorage.Write(doc, schema, "LorroFenTest", "Тест", "Settings", value, "Сохранить настройки", "настройки");

        Assert.Null(ProjectInfoStorage.Read(doc, schema, "Settings"));
        Write("{\"a\":1}");
        Assert.Equal("{\"a\":1}", ProjectInfoStorage.Read(doc, schema, "Settings"));

        doc.EnableWorksharing("Общие уровни и сетки", "Рабочий набор 1");
        // When the project information element is owned by another user, the write is refused and
        // the message names the owner.
        doc.Owners[doc.ProjectInformation.Id.Value] = "Иванов";
        var owned = Assert.Throws<InvalidOperationException>(() => Write("b"));
        Assert.Contains("Иванов", owned.Message);

        doc.Owners.Clear();
        // An element updated in central also refuses the write.
        doc.UpdatedInCentral.Add(doc.ProjectInformation.Id.Value);
        Assert.Throws<InvalidOperationException>(() => Write("b"));

        doc.UpdatedInCentral.Clear();
        using (var other = new Transaction(doc, "Чужая"))
        {
            other.Start();
            // With another transaction already open, the write fails with Revit's own
            // InvalidOperationException, a different type from System.InvalidOperationException.
            Assert.Throws<Autodesk.Revit.Exceptions.InvalidOperationException>(() => Write("b"));
        }
        // None of the refused writes changed the stored value.
        Assert.Equal("{\"a\":1}", ProjectInfoStorage.Read(doc, schema, "Settings"));
    }

    [Fact]
    public void ProcessingReport_CountsByStatus_AndShowsOnlyElementsStillInTheModel()
    {
        var doc = new Document();
        var app = new UIApplication(doc);
        var info = doc.ProjectInformation.Id;
        // Element 999999 does not exist in the model; the two success rows point at the project
        // information element.
        var vm = new ProcessingResultsViewModel(
        [
            new() { ElementId = new ElementId(999999), Status = ProcessingStatus.Error, ErrorMessage = "нет" },
            new() { ElementId = info, Status = ProcessingStatus.Success },
            new() { ElementId = info, Status = ProcessingStatus.Success },
        ], app, "Группировка");

        // The summary counts by status: two successes shown as "Записано" and one error.
        Assert.Equal("Записано: 2 · Ошибка: 1", vm.Summary);
        Assert.Equal("Ошибка", vm.Rows[0].Status);

        // Showing a row whose element is gone selects nothing. Showing a row whose element exists
        // selects it and shows it.
        vm.ShowElementCommand.Execute(vm.Rows[0]);
        Assert.Empty(app.ActiveUIDocument.Selection.GetElementIds());
        vm.ShowElementCommand.Execute(vm.Rows[1]);
        Assert.Equal([info], app.ActiveUIDocument.Selection.GetElementIds());
        Assert.Equal([info], app.ActiveUIDocument.Shown);
    }

    [Fact]
    public void DialogLauncher_MovesTheSettingsButtonToThePanelArrow()
    {
        // The ids follow the pattern CustomCtrl_%tab%panel%command, and Attach matches on the tab
        // title, the panel title and the command name.
        var settings = new RibbonCommandItem { Id = "CustomCtrl_%LorroFen%Сети%NetworkToolsSettingsCommand" };
        var other = new RibbonCommandItem { Id = "CustomCtrl_%LorroFen%Сети%DisconnectCommand" };
        var panel = new Autodesk.Windows.RibbonPanel { Source = new RibbonPanelSource { Title = "Сети" } };
        panel.Source.Items.Add(other);
        panel.Source.Items.Add(settings);
        var tab = new RibbonTab { Title = "LorroFen" };
        tab.Panels.Add(panel);
        ComponentManager.Ribbon = new RibbonControl();
        ComponentManager.Ribbon.Tabs.Add(tab);

        // A panel title that is not on the tab makes Attach return false.
        Assert.False(RibbonDialogLauncher.Attach("LorroFen", "Нет такой", "NetworkToolsSettingsCommand"));
        Assert.True(RibbonDialogLauncher.Attach("LorroFen", "Сети", "NetworkToolsSettingsCommand"));
        // The settings button becomes the panel's dialog launcher and is removed from the panel
        // items.
        Assert.Same(settings, panel.Source.DialogLauncher);
        Assert.Equal([other], panel.Source.Items);
    }
}

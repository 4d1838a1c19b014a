/*
 * Opens the grouping rules window as a modal dialog after a Specifications license check. The view
 * model receives the configuration service and the grouping parameter read from the document's
 * specification parameters. The window receives the document and the application, so rule runs
 * start from inside it.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using LorroFen.Services.Common;
using LorroFen.Services.GALVODOR.Grouping;
using LorroFen.ViewModels.GALVODOR.Grouping;
using LorroFen.Views.GALVODOR.Grouping;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.GALVODOR;

/// <summary>
/// «Группировка»: правила и прогон в модальном окне. Параметр группирования — общий, из
/// «Настройка» → «Параметры спецификации».
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FillGroupingParameterCommand : ExternalCommand
{
    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess("Specifications", Application.MainWindowHandle)) return;

        var doc = Application.ActiveUIDocument.Document;
        var viewModel = new GroupingSettingsViewModel(
            Host.GetService<IConfigurationService>(),
            SpecParameters.Load(doc).GroupingParameter);
        var window = new GroupingSettingsWindow(viewModel, doc, Application);
        new WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        window.ShowDialog();
    }
}

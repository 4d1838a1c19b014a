/*
 * Resolves the specification service and opens its window modally over Revit. It makes no licence
 * check and does nothing after the dialog closes, so the window and its view model handle the
 * work.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Services.GALVODOR.Specification;
using LorroFen.ViewModels.GALVODOR.Specification;
using LorroFen.Views.GALVODOR.Specification;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.GALVODOR;

[Transaction(TransactionMode.Manual)]
public class SpecificationCommand : ExternalCommand
{
    public override void Execute()
    {
        var service = Host.GetService<ISpecificationService>();
        var viewModel = new SpecificationViewModel(service, Application);
        var window = new SpecificationWindow(viewModel);
        new System.Windows.Interop.WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        window.ShowDialog();
    }
}

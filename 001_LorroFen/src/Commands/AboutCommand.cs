/*
 * Opens the About window as a modal dialog owned by the Revit main window. It returns Succeeded
 * once the dialog closes, without touching the model or checking a license.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Views.Common;

namespace LorroFen.Commands;

/// <summary>«О плагине»: версия, история изменений, загрузка обновлений. Без проверки лицензии.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var window = new AboutWindow();
        var helper = new WindowInteropHelper(window) { Owner = commandData.Application.MainWindowHandle };
        window.ShowDialog();
        return Result.Succeeded;
    }
}

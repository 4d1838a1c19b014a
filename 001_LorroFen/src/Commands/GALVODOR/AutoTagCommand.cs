/*
 * Runs automatic tag placement on the active plan or section. After the license and view checks,
 * the settings window is built from the stored config, its storage and the current selection, and
 * only an OK result continues. The settings are saved first, and a failed save only produces a
 * warning. Placement then runs, and its report opens in a modeless window. The last report window
 * is kept in a static field across runs and is replaced when a new report arrives.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.AutoTag;
using LorroFen.Services.GALVODOR.AutoTag;
using LorroFen.ViewModels.GALVODOR.AutoTag;
using LorroFen.Views.Common;
using LorroFen.Views.GALVODOR.AutoTag;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.GALVODOR;

/// <summary>
/// Авторасстановка марок на активном виде: окно настроек, расстановка, отчёт (немодальный).
/// </summary>
[Transaction(TransactionMode.Manual)]
public class AutoTagCommand : ExternalCommand
{
    private const string CommandTitle = "Авторасстановка марок";

    /// <summary>
    /// Shared by all runs of the command; holds the open report window, or null once that window
    /// has closed.
    /// </summary>
    private static AutoTagReportWindow? _reportWindow;

    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess(LicenseModules.Mark, Application.MainWindowHandle))
            return;

        var uiDoc = Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        View view = doc.ActiveView;
        // Марки ставятся на планах и разрезах, не на шаблонах, листах и спецификациях.
        if (view == null || view.IsTemplate || view is not (ViewPlan or ViewSection))
        {
            MessageDialog.Info(CommandTitle, "Команда работает на планах и разрезах",
                "Откройте план или разрез с элементами сетей.");
            return;
        }

        var configService = Host.GetService<IAutoTagConfigService>();
        var service = Host.GetService<ITagPlacementService>();

        var viewModel = new AutoTagViewModel(doc, view, configService.Load(doc), configService.StorageOf(doc),
            uiDoc.Selection.GetElementIds());
        var window = new AutoTagWindow(viewModel);
        new System.Windows.Interop.WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        if (window.ShowDialog() != true) return;

        AutoTagConfig config = viewModel.ToConfig();
        // A failed save does not stop placement, because the config built from the window is still
        // used below.
        try
        {
            configService.Save(doc, config, viewModel.Storage);
        }
        catch (Exception exception)
        {
            MessageDialog.Warning(CommandTitle, "Настройки не сохранены в проекте", exception.Message);
        }

        try
        {
            AutoTagReport report = service.PlaceTags(doc, view, config, null, viewModel.Scope);
            ShowReport(report);
        }
        catch (Exception exception)
        {
            MessageDialog.Error(CommandTitle, "Ошибка при расстановке марок", exception.Message, exception.ToString());
        }
    }

    private void ShowReport(AutoTagReport report)
    {
        // The earlier report is closed first, so a new run replaces it instead of stacking
        // windows.
        _reportWindow?.Close();

        var window = new AutoTagReportWindow
        {
            DataContext = new AutoTagReportViewModel(Application, report)
        };
        new System.Windows.Interop.WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        window.Closed += (_, _) =>
        {
            // Clear the field only while it still points to this window, so an older window that
            // closes late cannot null out a newer one.
            if (ReferenceEquals(_reportWindow, window)) _reportWindow = null;
        };
        _reportWindow = window;
        window.Show();
    }
}

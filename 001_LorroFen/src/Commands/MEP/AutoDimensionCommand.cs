/*
 * Dimensions pipes, ducts and trays on the active plan view after a Mark license check. The
 * service first describes the view and the current selection. A modal settings window then opens,
 * seeded from configuration stored in the document, and the chosen settings are saved back. The
 * work is then limited to a picked rectangle, to the pre-selected elements, or to neither, before
 * the service places the dimensions. The report opens in a modeless window, and a static field
 * keeps at most one report window alive across runs.
 */
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using LorroFen.Models.MEP.AutoDimension;
using LorroFen.Services.MEP.AutoDimension;
using LorroFen.ViewModels.MEP.AutoDimension;
using LorroFen.Views.Common;
using LorroFen.Views.MEP.AutoDimension;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Авторасстановка привязок на текущем плане.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class AutoDimensionCommand : ExternalCommand
{
    private const string CommandTitle = "Авторасстановка привязок";

    /// <summary>
    /// Shared by every run of the command, so a new report replaces the previous window instead of
    /// stacking. It is cleared when the window it refers to closes.
    /// </summary>
    private static AutoDimensionReportWindow? _reportWindow;

    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess(LicenseModules.Mark, Application.MainWindowHandle))
            return;

        var uiDoc = Application.ActiveUIDocument;
        Document doc = uiDoc.Document;

        // Размеры ставятся только на планах.
        if (doc.ActiveView is not ViewPlan view || view.IsTemplate)
        {
            MessageDialog.Info(CommandTitle,
                "Команда работает на планах",
                "Откройте план этажа или план потолка.");
            return;
        }

        var service = Host.GetService<IAutoDimensionService>();
        var configService = Host.GetService<IAutoDimensionConfigService>();

        AutoDimensionViewInfo info;
        try
        {
            info = service.Describe(doc, view, uiDoc.Selection.GetElementIds());
        }
        catch (Exception exception)
        {
            MessageDialog.Error(CommandTitle, "Не удалось прочитать вид", exception.Message, exception.ToString());
            return;
        }

        // With zero pipes, ducts and trays there is nothing to dimension, so the command ends
        // before any window opens.
        if (info.Pipes + info.Ducts + info.Trays == 0)
        {
            MessageDialog.Info(CommandTitle, "На виде нет труб, воздуховодов и лотков");
            return;
        }

        // The view model gets the loaded settings and StorageOf(doc); Save later receives the same
        // value back as viewModel.Storage.
        var viewModel = new AutoDimensionViewModel(info,
            configService.Load(doc), configService.StorageOf(doc));

        var window = new AutoDimensionWindow(viewModel);
        new System.Windows.Interop.WindowInteropHelper(window).Owner = Application.MainWindowHandle;

        // После «Расставить» окно закрывается; рамка выбирается уже в окне Revit.
        if (window.ShowDialog() != true) return;

        var config = viewModel.ToConfig();

        // Настройки хранятся в проекте, а не в Appdata: у коллег расстановка на том же виде даёт тот же результат.
        try
        {
            configService.Save(doc, config, viewModel.Storage);
        }
        catch (Exception exception)
        {
            // A failed save is only a warning. Placement still goes ahead with the settings chosen
            // in the window.
            MessageDialog.Warning(CommandTitle, "Настройки не сохранены в проекте", exception.Message);
        }

        // Both stay null for any scope other than Rectangle and Selection, so the service gets
        // neither an element filter nor a clip box.
        ICollection<ElementId>? elementIds = null;
        (XYZ Min, XYZ Max)? cropClip = null;

        switch (viewModel.Scope)
        {
            case AutoDimensionScope.Rectangle:
                try
                {
                    PickedBox box = uiDoc.Selection.PickBox(
                        PickBoxStyle.Enclosing, "Укажите рамку: размеры получат сети внутри неё");
                    cropClip = (box.Min, box.Max);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing Escape while picking the box ends the command silently, after the
                    // settings have already been saved.
                    return;
                }
                break;

            case AutoDimensionScope.Selection:
                // Uses the ids captured by Describe before the dialog opened, not whatever is
                // selected at this moment.
                elementIds = info.Selected;
                break;
        }

        try
        {
            AutoDimensionReport report = service.Run(doc, view, config, elementIds, cropClip);
            ShowReport(report);
        }
        catch (Exception exception)
        {
            MessageDialog.Error(CommandTitle, "Ошибка при расстановке размеров", exception.Message, exception.ToString());
        }
    }

    private void ShowReport(AutoDimensionReport report)
    {
        _reportWindow?.Close();

        var window = new AutoDimensionReportWindow
        {
            DataContext = new AutoDimensionReportViewModel(Application, report)
        };
        new System.Windows.Interop.WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        window.Closed += (_, _) =>
        {
            // The field is cleared only while it still refers to this window, so a closing window
            // never drops the reference to a different one.
            if (ReferenceEquals(_reportWindow, window)) _reportWindow = null;
        };
        _reportWindow = window;
        window.Show();
    }
}

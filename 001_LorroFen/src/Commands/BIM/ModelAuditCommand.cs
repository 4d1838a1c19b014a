/*
 * Opens one modeless model audit window for a project document after a "Plus" license check; a
 * repeat run only activates it. Before the view model is built, the audit profile stored for the
 * document is loaded. Each standard linked in its settings is read with the profile's stored
 * copies. The document's levels, instance text parameters, current selection count and a workset
 * template store are also collected. On close the view model's Close runs and the static reference
 * is cleared.
 */
using System.Windows.Interop;
using LorroFen.Core.ModelAudit;
using LorroFen.Services.BIM.ModelAudit;
using LorroFen.Services.BIM.Standards;
using LorroFen.Services.BIM.Worksets;
using LorroFen.ViewModels.BIM.ModelAudit;
using LorroFen.Views.BIM.ModelAudit;
using LorroFen.Views.Common;

namespace LorroFen.Commands.BIM;

[Transaction(TransactionMode.Manual)]
public class ModelAuditCommand : ExternalCommand
{
    /// <summary>Открытое окно: повторный запуск команды поднимает его, а не плодит дубликаты.</summary>
    private static ModelAuditWindow? _window;

    public override void Execute()
    {
        if (!LicenseGuard.CheckAccess("Plus", Application.MainWindowHandle)) return;

        var uiDoc = Application.ActiveUIDocument;
        var doc = uiDoc?.Document;
        // The document check runs before the reuse check, so with a family document active, a
        // repeat run shows this dialog instead of raising the open window.
        if (doc is null || doc.IsFamilyDocument)
        {
            MessageDialog.Info("Проверка модели", "Откройте проект",
                "Проверяется модель проекта, а не семейство.");
            return;
        }

        // Повторный запуск команды не плодит копии окна.
        if (_window is { IsLoaded: true })
        {
            _window.Activate();
            return;
        }

        var profile = ModelAuditSettingsStore.Load(doc);
        // The standards list keeps the order of Settings.Standards, one entry per link.
        var standards = profile.Settings.Standards
            .Select(link => StandardStore.Read(link, profile.StandardCopies)).ToList();

        var viewModel = new ModelAuditViewModel(doc, profile, standards,
            ModelAuditService.Levels(doc), ModelAuditService.InstanceTextParameters(doc),
            uiDoc.Selection.GetElementIds().Count, Host.GetService<IWorksetTemplateStore>());
        var window = new ModelAuditWindow(viewModel);
        new WindowInteropHelper(window).Owner = Application.MainWindowHandle;
        window.Closed += (_, _) =>
        {
            viewModel.Close();
            // ReferenceEquals stops a closing older window from clearing the field once it points
            // at a newer one.
            if (ReferenceEquals(_window, window)) _window = null;
        };
        _window = window;
        window.Show();
    }
}

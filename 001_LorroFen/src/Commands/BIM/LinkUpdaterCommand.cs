/*
 * Opens the modal window for updating and adding links in the active document after a "BIM"
 * license check. The Revit Server browser is set to the running Revit version number before the
 * view model is built. The dialog runs inside a LinkOperationSuppressor scope. Setup or dialog
 * failures are logged, shown with a pointer to the log folder, and returned as Result.Failed.
 */
using System.Windows.Interop;
using LorroFen.Services.BIM.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;
using LorroFen.ViewModels.BIM;
using LorroFen.Views.Common;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.BIM;

[Transaction(TransactionMode.Manual)]
public class LinkUpdaterCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		var log = Services.Common.Logging.Log.For<LinkUpdaterCommand>();
		log.LogInformation("Команда «Обновить/добавить связи» запущена");
		if (!LicenseGuard.CheckAccess("BIM", commandData.Application.MainWindowHandle))
			return Result.Cancelled;

		try
		{
			var uiApp = commandData.Application;
			var doc = uiApp.ActiveUIDocument.Document;
			var service = Host.GetService<ILinkUpdaterService>();
			ILinkUpdaterSettingsService settingsService =
				Host.GetService<ILinkUpdaterSettingsService>();
			// Браузер Revit-сервера настраивается под версию запущенного Revit.
			IRevitServerBrowser serverBrowser = Host.GetService<IRevitServerBrowser>();
			// Configured before it is handed to the view model, so the view model receives a
			// browser already set to this version.
			serverBrowser.Configure(uiApp.Application.VersionNumber);
			log.LogInformation("Чтение связей проекта…");
			var viewModel = new LinkUpdaterViewModel(doc, service, serverBrowser, settingsService);
			// The logged count comes from the view model's folder tab list, right after
			// construction.
			log.LogInformation("Связей загружено: {Count}. Открытие окна.", viewModel.FolderTab.Links.Count);
			var view = new LorroFen.Views.BIM.LinkUpdaterView { DataContext = viewModel };
			new WindowInteropHelper(view).Owner = uiApp.MainWindowHandle;
			// The using block ties the suppressor to the modal dialog: it is disposed once
			// ShowDialog returns or throws, before the catch below runs.
			using (new LinkOperationSuppressor(uiApp, log))
			{
				view.ShowDialog();
			}
			log.LogInformation("Окно «Обновить/добавить связи» закрыто");
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			log.LogError(ex, "Сбой в команде «Обновить/добавить связи»");
			MessageDialog.Error("Обновить/добавить связи",
				"Не удалось выполнить команду",
				ex.Message + "\n\nПодробности записаны в журнал: %AppData%\\LorroFen\\logs");
			message = ex.Message;
			return Result.Failed;
		}
	}
}

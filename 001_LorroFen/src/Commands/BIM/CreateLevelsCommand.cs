/*
 * Shows the modal levels window for the active document after a "BIM" license check. It logs the
 * start, the number of link level rows read by the view model, and the window close. After the
 * dialog returns, a flag on the view model decides whether Revit's built-in Copy/Monitor command
 * is posted. Setup or dialog failures are logged, shown in an error dialog that points at the log
 * folder, and returned as Result.Failed. A failure to find or post the built-in command only
 * warns, and the command still succeeds.
 */
using System.Windows.Interop;
using LorroFen.Services.BIM.Levels;
using LorroFen.ViewModels.BIM.Levels;
using LorroFen.Views.Common;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.BIM;

[Transaction(TransactionMode.Manual)]
public class CreateLevelsCommand : IExternalCommand
{
	/// <summary>
	/// The id is resolved with RevitCommandId.LookupCommandId, which yields null when the running
	/// Revit has no such command.
	/// </summary>
	private const string CopyMonitorCommandId = "ID_COPY_WATCH_LINK";

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		var log = Services.Common.Logging.Log.For<CreateLevelsCommand>();
		log.LogInformation("Команда «Создать уровни» запущена");
		if (!LicenseGuard.CheckAccess("BIM", commandData.Application.MainWindowHandle))
			return Result.Cancelled;

		try
		{
			var uiApp    = commandData.Application;
			var doc      = uiApp.ActiveUIDocument.Document;
			var service  = Host.GetService<ILevelsService>();
			LorroFen.Services.BIM.Levels.ILevelsSettingsService settingsService =
				Host.GetService<LorroFen.Services.BIM.Levels.ILevelsSettingsService>();
			var vm       = new LevelsViewModel(doc, service, settingsService);
			// The row count is taken right after construction, before the window opens.
			log.LogInformation("Уровней в связи прочитано: {Count}", vm.CopyTab.Rows.Count);

			var view     = new LorroFen.Views.BIM.LevelsView { DataContext = vm };
			new WindowInteropHelper(view).Owner = uiApp.MainWindowHandle;
			// ShowDialog blocks until the window closes, so CopyMonitorRequested is read only
			// after the user is done.
			view.ShowDialog();
			// Запрошенный в окне мониторинг открывается штатным «Копирование/Мониторинг».
			if (vm.CopyMonitorRequested)
				PostCopyMonitor(uiApp, log);
			log.LogInformation("Окно «Создать уровни» закрыто");
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			log.LogError(ex, "Сбой в команде «Создать уровни»");
			MessageDialog.Error("Создать уровни",
				"Не удалось выполнить команду",
				ex.Message + "\n\nПодробности записаны в журнал: %AppData%\\LorroFen\\logs");
			message = ex.Message;
			return Result.Failed;
		}
	}

	/// <summary>Открывает штатный «Копирование/Мониторинг» (ID_COPY_WATCH_LINK).</summary>
	private static void PostCopyMonitor(UIApplication uiApp, Microsoft.Extensions.Logging.ILogger log)
	{
		try
		{
			var revitCommand = RevitCommandId.LookupCommandId(CopyMonitorCommandId);
			// A null id produces a warning with manual instructions and no exception, and the
			// command still returns Succeeded.
			if (revitCommand is null)
			{
				log.LogWarning("Команда Revit '{Id}' не найдена в этой версии", CopyMonitorCommandId);
				MessageDialog.Warning("Создать уровни",
					"Не удалось открыть «Копирование/Мониторинг» этой версии Revit",
					"Запустите инструмент вручную: вкладка «Совместная работа» → «Копирование/Мониторинг».");
				return;
			}
			// PostCommand only queues the built-in command; Revit runs it after control returns
			// from this external command.
			uiApp.PostCommand(revitCommand);
			log.LogInformation("Запрошено открытие штатного «Копирование/Мониторинг»");
		}
		catch (Exception ex)
		{
			// A failure here becomes a warning, so the outer Execute still returns Succeeded.
			log.LogWarning(ex, "Не удалось открыть штатное «Копирование/Мониторинг»");
			MessageDialog.Warning("Создать уровни",
				"Не удалось открыть «Копирование/Мониторинг»",
				"Запустите инструмент вручную: вкладка «Совместная работа» → «Копирование/Мониторинг».");
		}
	}
}

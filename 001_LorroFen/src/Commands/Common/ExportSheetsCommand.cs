/*
 * Opens one modeless sheet export window and remembers the document it was opened for. A repeat
 * run for the same document brings the window forward. A run from another document closes the old
 * window and opens a new one for the active document. The view model gets the UI application, the
 * document, the current selection and the active view id, and its Close runs when the window
 * closes. A failure while building the window clears both statics and returns Result.Failed.
 */
using System.Windows.Interop;
using LorroFen.Services.Common.ExportSheets;
using LorroFen.ViewModels.Common;
using LorroFen.Views.Common;

namespace LorroFen.Commands.Common;

[Transaction(TransactionMode.Manual)]
public class ExportSheetsCommand : IExternalCommand
{
	private const string CommandTitle = "Экспорт листов";

	private static ExportSheetsView? _currentWindow;
	/// <summary>
	/// Paired with the window field: both are set together and cleared together.
	/// </summary>
	private static Document? _currentDocument;

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		if (!LicenseGuard.CheckAccess("Export", commandData.Application.MainWindowHandle))
			return Result.Cancelled;

		var uiApp = commandData.Application;
		var uiDoc = uiApp.ActiveUIDocument;

		if (uiDoc?.Document is null || uiDoc.Document.IsFamilyDocument)
		{
			MessageDialog.Info(CommandTitle, "Откройте проект", "Листы экспортируются из модели проекта.");
			return Result.Cancelled;
		}

		// Окно неблокирующее (модель и команды Revit остаются доступны), поэтому
		// при повторном запуске поднимаем его, а не открываем новое для той же модели.
		// Окно, открытое для другой модели, закрывается и заменяется на новое.
		if (_currentWindow is not null && _currentWindow.IsLoaded)
		{
			// A document that is no longer a valid object never counts as the same model, so its
			// window is replaced.
			if (_currentDocument is not null && _currentDocument.IsValidObject
				&& _currentDocument.Equals(uiDoc.Document))
			{
				_currentWindow.Activate();
				if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
					_currentWindow.WindowState = System.Windows.WindowState.Normal;
				return Result.Succeeded;
			}
			// Close runs the Closed handler, which nulls the field. If the field is still set
			// afterwards, Closed did not run, so the command cancels instead of opening a second
			// window.
			_currentWindow.Close();
			if (_currentWindow is not null)
				return Result.Cancelled;
		}

		try
		{
			var service = Host.GetService<IExportSheetsService>();

			var viewModel = new ExportSheetsViewModel(uiApp, uiDoc.Document, service,
				uiDoc.Selection.GetElementIds(),
				uiDoc.ActiveView?.Id ?? ElementId.InvalidElementId);

			_currentWindow = new ExportSheetsView { DataContext = viewModel };
			_currentDocument = uiDoc.Document;
			new WindowInteropHelper(_currentWindow).Owner = uiApp.MainWindowHandle;
			_currentWindow.Closed += (_, _) =>
			{
				viewModel.Close();
				_currentWindow = null;
				_currentDocument = null;
			};
			_currentWindow.Show();
			return Result.Succeeded;
		}
		catch (Exception error)
		{
			// Clearing both fields keeps a window that failed during setup from being treated as
			// open on the next run.
			_currentWindow = null;
			_currentDocument = null;
			MessageDialog.Error(CommandTitle, "Не удалось открыть окно экспорта листов", error.Message);
			message = error.Message;
			return Result.Failed;
		}
	}
}

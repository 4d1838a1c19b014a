/*
 * Opens one modeless MGE check window after a "Plus" license check. A repeat run while that window
 * is loaded only brings it forward and restores it from minimized. The view model gets the UI
 * application and two services resolved from Host. The static field is cleared when the window
 * closes, so the next run builds a fresh window.
 */
using System.Windows.Interop;
using LorroFen.Services.BIM.CheckMge;
using LorroFen.ViewModels.BIM.CheckMge;
using LorroFen.Views.BIM.CheckMge;

namespace LorroFen.Commands.BIM;

[Transaction(TransactionMode.Manual)]
public class CheckMgeCommand : IExternalCommand
{
	/// <summary>
	/// Holds the open window across command runs and is null when none is open.
	/// </summary>
	private static CheckMgeWindow? _currentWindow;

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		if (!LicenseGuard.CheckAccess("Plus", commandData.Application.MainWindowHandle))
			return Result.Cancelled;

		if (_currentWindow is not null && _currentWindow.IsLoaded)
		{
			_currentWindow.Activate();
			if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
				_currentWindow.WindowState = System.Windows.WindowState.Normal;
			return Result.Succeeded;
		}

		var uiApp = commandData.Application;
		var classifierService = Host.GetService<IMgeClassifierService>();
		var checkService = Host.GetService<IMgeCheckService>();
		var viewModel = new CheckMgeViewModel(uiApp, classifierService, checkService);

		_currentWindow = new CheckMgeWindow { DataContext = viewModel };

		// Makes the Revit main window the owner of the WPF window.
		new WindowInteropHelper(_currentWindow).Owner = uiApp.MainWindowHandle;

		// Clearing the field on close lets the IsLoaded check above fall through to building a new
		// window.
		_currentWindow.Closed += (s, e) => { _currentWindow = null; };
		_currentWindow.Show();

		return Result.Succeeded;
	}
}

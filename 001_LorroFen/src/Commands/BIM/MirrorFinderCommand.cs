/*
 * Opens one modeless mirror finder window after a "BIM" license check. A repeat run brings the
 * existing window forward and restores it from minimized instead of opening another. The view
 * model gets the UI application and a service from Host. The static reference is cleared when the
 * window closes.
 */
using System.Windows.Interop;
using LorroFen.Services;
using LorroFen.ViewModels.BIM;
using LorroFen.Views.BIM;

namespace LorroFen.Commands.BIM;

[Transaction(TransactionMode.Manual)]
public class MirrorFinderCommand : IExternalCommand
{
	/// <summary>
	/// Null whenever no window is open, so the next run builds a new one.
	/// </summary>
	private static MirrorFinderView? _currentWindow;

	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		if (!LicenseGuard.CheckAccess("BIM", commandData.Application.MainWindowHandle))
			return Result.Cancelled;

		if (_currentWindow is not null && _currentWindow.IsLoaded)
		{
			_currentWindow.Activate();
			if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
				_currentWindow.WindowState = System.Windows.WindowState.Normal;
			return Result.Succeeded;
		}

		var uiApp = commandData.Application;
		var service = Host.GetService<IMirrorFinderService>();
		var viewModel = new MirrorFinderViewModel(uiApp, service);

		_currentWindow = new MirrorFinderView { DataContext = viewModel };

		new WindowInteropHelper(_currentWindow).Owner = uiApp.MainWindowHandle;

		_currentWindow.Closed += (s, e) => { _currentWindow = null; };
		_currentWindow.Show();

		return Result.Succeeded;
	}
}

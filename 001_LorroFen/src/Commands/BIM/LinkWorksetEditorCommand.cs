/*
 * Opens a modal link workset editor only when a project document is active and holds at least one
 * link instance. A missing or family document cancels the command with an info dialog. A project
 * with no links shows an info dialog but returns Succeeded. The same service from Host is used for
 * the link check and passed to the view model.
 */
using System.Windows.Interop;
using LorroFen.Services;
using LorroFen.ViewModels.BIM;
using LorroFen.Views.Common;

namespace LorroFen.Commands.BIM;

[Transaction(TransactionMode.Manual)]
public class LinkWorksetEditorCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		if (!LicenseGuard.CheckAccess("BIM", commandData.Application.MainWindowHandle))
			return Result.Cancelled;

		var uidoc = commandData.Application.ActiveUIDocument;
		// ActiveUIDocument is null when no document is open, so both the null case and a family
		// document lead to the info dialog.
		var doc = uidoc?.Document;
		if (doc == null || doc.IsFamilyDocument)
		{
			MessageDialog.Info("Редактор РН связей", "Откройте проект",
				"Связи редактируются в модели проекта.");
			return Result.Cancelled;
		}

		var service = Host.GetService<ILinkWorksetService>();
		// No links is reported as information, not as a cancel.
		if (service.GetLinkInstances(doc).Count == 0)
		{
			MessageDialog.Info("Редактор РН связей", "В проекте отсутствуют связанные модели.");
			return Result.Succeeded;
		}

		var vm = new LinkWorksetEditorViewModel(doc, service);
		var view = new LorroFen.Views.BIM.LinkWorksetEditorView { DataContext = vm };
		new WindowInteropHelper(view).Owner = commandData.Application.MainWindowHandle;
		view.ShowDialog();

		return Result.Succeeded;
	}
}

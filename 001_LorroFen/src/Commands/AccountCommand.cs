/*
 * Opens the account window for a signed-in user and the sign-in window otherwise. Both dialogs are
 * owned by the Revit main window, and the command always reports success.
 */
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Services.Common;

namespace LorroFen.Commands;

[Transaction(TransactionMode.ReadOnly)]
public class AccountCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var ownerHandle = commandData.Application.MainWindowHandle;

        if (Host.GetService<AuthService>().IsLoggedIn())
        {
            LicenseGuard.ShowAccountWindow(ownerHandle);
        }
        else
        {
            LicenseGuard.ShowAuthWindow(ownerHandle);
        }

        return Result.Succeeded;
    }
}

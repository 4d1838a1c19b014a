/*
 * Gate that commands call before running a licensed module. It makes sure the user is signed in,
 * asks the license manager whether the module is allowed, handles trial consent, and applies the
 * update policy. The sign-in and account dialogs are modal and owned by the Revit window through
 * its handle. Denials cached in the license manager are cleared after a successful sign-in, after
 * consent, and after the account window closes. The next check is then worked out again instead of
 * repeating an earlier refusal.
 */
using System.Threading.Tasks;
using System.Windows.Interop;
using Autodesk.Revit;
using LorroFen.Services.Common;
using LorroFen.Views.Auth;
using LorroFen.Views.Common;

namespace LorroFen.Commands;

public static class LicenseGuard
{
    /// <returns>true, если модуль разрешён</returns>
    public static bool CheckAccess(string module, nint ownerHandle)
    {
        var auth = Host.GetService<AuthService>();
        if (!auth.IsLoggedIn())
        {
            ShowAuthWindow(ownerHandle);
            // The sign-in window is modal, so by now the user has either signed in or given up,
            // and this second check decides which.
            if (!auth.IsLoggedIn()) return false;
        }

        var licenseManager = Host.GetService<LicenseManager>();

        LicenseCheckResult result;
        try
        {
            // Task.Run moves the async call off the Revit UI thread before blocking on it.
            // Continuations inside the call then do not need the thread that is waiting.
            result = Task.Run(() => licenseManager.CheckAccessAsync(module, false, true)).GetAwaiter().GetResult();

            // Согласие с условиями пробного периода: без него команда не запускается.
            if (result.Consent != null)
            {
                var consent = ConsentWindow.Ask(auth, result.Consent, null, ownerHandle);

                if (consent != ConsentOutcome.Accepted)
                    return false;

                // Once consent is accepted, earlier denials are dropped and the check runs again
                // with its second argument set to true. Only this second result decides access.
                licenseManager.ClearDenials();
                result = Task.Run(() => licenseManager.CheckAccessAsync(module, true, true)).GetAwaiter().GetResult();
            }

            if (module == LicenseModules.Plus)
            {
                // The Plus tab is shown or hidden to match every Plus check, refusals included.
                PlusTab.SetVisible(result.IsAuthorized);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the check or the consent dialog denies access, so the command
            // does not run.
            MessageDialog.Error("Лицензия", "Не удалось проверить лицензию", ex.Message);
            return false;
        }

        if (result.IsAuthorized)
        {
            // Even an authorized module is refused while the update policy blocks. Otherwise the
            // one-time update notice gets its chance to appear before the command runs.
            if (UpdatePolicy.IsBlocked)
            {
                UpdatePolicy.ShowBlocking();
                return false;
            }
            UpdatePolicy.TryShowOnce();
            return true;
        }

        // ErrorMessage from the result is used when it is not null. The fallback text names the
        // module.
        var message = result.ErrorMessage
                      ?? $"Для модуля «{module}» требуется активная лицензия.\n\nОткройте личный кабинет для активации пробного периода или покупки.";

        if (MessageDialog.Ask("Лицензия", "Доступ ограничен", message, "Открыть личный кабинет", "Закрыть"))
        {
            ShowAccountWindow(ownerHandle);
        }

        return false;
    }

    public static void ShowAuthWindow(nint ownerHandle)
    {
        var window = new AuthWindow();
        var helper = new WindowInteropHelper(window) { Owner = ownerHandle };
        window.ShowDialog();

        if (Host.GetService<AuthService>().IsLoggedIn())
        {
            Host.GetService<LicenseManager>().ClearDenials();
            PlusTab.RefreshInBackground();
        }
    }

    public static void ShowAccountWindow(nint ownerHandle)
    {
        var auth = Host.GetService<AuthService>();
        if (!auth.IsLoggedIn())
        {
            ShowAuthWindow(ownerHandle);
            if (!auth.IsLoggedIn()) return;
        }

        var window = new AccountWindow();
        var helper = new WindowInteropHelper(window) { Owner = ownerHandle };
        window.ShowDialog();

        // Пользователь мог сменить тариф или обновить оплату — пересчитываем доступ.
        Host.GetService<LicenseManager>().ClearDenials();
    }
}

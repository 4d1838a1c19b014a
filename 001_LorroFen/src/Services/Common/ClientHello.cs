/*
 * Sends a single background POST to /client/hello with the auth token, machine hash and name, and
 * the ClientInfo payload, then passes a successful response's data to UpdatePolicy.Apply. A static
 * field guarded by a lock remembers the last token sent, so repeated calls with that token return
 * false without posting, while a new token starts another send. UpdatePolicy.HelloCompleted runs
 * after every scheduled attempt, whatever its outcome.
 */
using System;
using System.Threading.Tasks;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;

namespace LorroFen.Services.Common
{
    // Фоновая отправка telemetry hello (POST /client/hello) и разбор ответа:
    // рекомендации сервера применяются через UpdatePolicy.Apply.
    public static class ClientHello
    {
        /// <summary>Стартовать hello в фоне, не чаще одного раза на токен, и только при живой сессии. Идемпотентно.</summary>
        public static bool SendInBackground()
        {
            try
            {
                // With no token nothing is scheduled, so HelloCompleted is not called either.
                string token = Host.GetService<AuthService>().GetToken();
                if (string.IsNullOrEmpty(token))
                    return false;

                lock (_lock)
                {
                    // The check and the assignment share one lock so two concurrent callers with
                    // the same token cannot both send. The token is recorded before the request,
                    // so a failed send is not retried for it.
                    if (_sentForToken == token)
                        return false;
                    _sentForToken = token;
                }

                // Resolved on the calling thread; if this throws, the token stays recorded and the
                // outer catch returns false.
                var api = Host.GetService<ApiClient>();

                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var body = new
                        {
                            token = token,
                            machine_hash = HardwareInfoHelper.GetMachineHash(),
                            machine_name = HardwareInfoHelper.GetMachineName(),
                            client_info = ClientInfo.ToPayload(),
                        };

                        var response = await api.PostAsync<ClientHelloResponse>("/client/hello", body).ConfigureAwait(false);
                        // A 404 failure is not logged; other failed statuses are logged at
                        // information level.
                        if (response.Success)
                            UpdatePolicy.Apply(response.Data);
                        else if (response.StatusCode != 404)
                            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Log.For("ClientInfo"), "client/hello: {Status} {Error}", response.StatusCode, response.ErrorMessage);
                    }
                    catch (Exception e)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Log.For("ClientInfo"), e, "Не удалось отправить client/hello");
                    }
                    finally
                    {
                        // Runs after a success, a failed status or an exception alike.
                        UpdatePolicy.HelloCompleted();
                    }
                });
                // True only means the task was scheduled, not that the request finished.
                return true;
            }
            catch (Exception e)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Log.For("ClientInfo"), e, "Не удалось запустить client/hello");
                return false;
            }
        }

        private static readonly object _lock = new object();
        private static string _sentForToken;
    }
}

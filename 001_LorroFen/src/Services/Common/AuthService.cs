/*
 * Turns login, registration, password reset, consent and logout into calls on ApiClient, and maps
 * each ApiResponse to an AuthResult. Failures go through Failure, which separates consent-required
 * answers from plain errors. The login token is read from its file on the first GetToken and then
 * cached. GetToken, SaveToken and Logout each take _lock while reading or changing the cache and
 * the file. A reset request records which server answered, and the reset call passes that choice
 * to PostAsync before it is cleared on success.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LorroFen.Core.Licensing;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Вход, регистрация, сброс пароля, согласие на обработку ПД и выход. Токен входа хранится
    /// в <see cref="HardwareInfoHelper.AppDataDir"/> и переживает перезапуск Revit.
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// Stored in HardwareInfoHelper.AppDataDir(); see TokenPath.
        /// </summary>
        private const string TokenFileName = "auth_token.dat";

        /// <summary>
        /// Shown with every consent-needed result in place of the server's error text, which may be
        /// only a code.
        /// </summary>
        private const string ConsentMessage =
            "Нужно согласие на обработку персональных данных в актуальной редакции.";

        private readonly ApiClient _api;

        // Код сброса действует только на том сервере (основном или резервном), который его выслал.
        private readonly PasswordResetSite _resetSite = new PasswordResetSite();

        /// <summary>
        /// _lock guards _token and _loaded together. _loaded tells "not read yet" apart from "read,
        /// no token" (null), so a missing file is not read again on every call.
        /// </summary>
        private readonly object _lock = new object();
        private string _token;
        private bool _loaded;

        public AuthService(ApiClient api)
        {
            _api = api;
        }

        /// <summary>Cheap and synchronous: the token file is read once, then kept in memory.</summary>
        public bool IsLoggedIn() => !string.IsNullOrEmpty(GetToken());

        public string GetToken()
        {
            lock (_lock)
            {
                if (!_loaded)
                {
                    _token = ReadToken();
                    _loaded = true;
                }
                return _token;
            }
        }

        public async Task<AuthResult> LoginAsync(string email, string password)
        {
            // Sends the machine hash and name with the credentials. With the default reserve flag,
            // the reserve server is tried only when the primary gives no answer or a 5xx.
            var response = await _api.PostAsync<LoginResponse>("/auth/login", new
            {
                email = email,
                password = password,
                machine_hash = HardwareInfoHelper.GetMachineHash(),
                machine_name = HardwareInfoHelper.GetMachineName(),
            }).ConfigureAwait(false);

            // A success status without a token still counts as a failed login.
            if (!response.Success || string.IsNullOrEmpty(response.Data?.token))
                return Failure(response, "Не удалось войти.");

            // SaveToken writes the file before updating the cache, so a failed write throws and
            // leaves the in-memory state unchanged.
            SaveToken(response.Data.token);
            // The server can sign the user in and still ask for consent to a newer text.
            return AuthResult.Ok(response.Data.consent_required ? response.Data : null);
        }

        public async Task<AuthResult> RegisterAsync(string email, string password, string consentVersion)
        {
            var response = await _api.PostAsync<ConsentInfo>("/auth/register", new
            {
                email = email,
                password = password,
                consent_version = consentVersion,
            }).ConfigureAwait(false);

            // Registration stores no token.
            return response.Success ? AuthResult.Ok() : Failure(response, "Ошибка регистрации.");
        }

        public async Task<AuthResult> RequestPasswordResetAsync(string email)
        {
            var response = await _api.PostAsync<ConsentInfo>("/auth/password/request", new { email = email }).ConfigureAwait(false);
            if (!response.Success)
                return Failure(response, "Не удалось отправить код.");

            // FromReserve records which server sent the code.
            _resetSite.Remember(email, response.FromReserve);
            return AuthResult.Ok();
        }

        public async Task<AuthResult> ResetPasswordAsync(string email, string code, string newPassword)
        {
            // The third argument is PostAsync's reserve flag, taken from what _resetSite recorded
            // for this email.
            var response = await _api.PostAsync<ConsentInfo>("/auth/password/reset", new
            {
                email = email,
                code = code,
                new_password = newPassword,
            }, _resetSite.SiteFor(email)).ConfigureAwait(false);

            if (!response.Success)
                return Failure(response, "Не удалось сменить пароль.");

            // Cleared only after success, so a mistyped code can be retried against the same
            // server.
            _resetSite.Forget();
            return AuthResult.Ok();
        }

        public async Task<AuthResult> AcceptConsentAsync(string consentVersion)
        {
            // GetToken gives null when no one is logged in, and the body then carries a null
            // token.
            var response = await _api.PostAsync<ConsentInfo>("/auth/consent", new
            {
                token = GetToken(),
                consent_version = consentVersion,
            }).ConfigureAwait(false);

            return response.Success ? AuthResult.Ok() : Failure(response, "Не удалось сохранить согласие.");
        }

        /// <summary>Сообщает серверу о выходе и выходит локально при любом ответе.</summary>
        public async Task LogoutAsync()
        {
            // Without a token the server call is skipped and only the local logout runs.
            var token = GetToken();
            try
            {
                if (!string.IsNullOrEmpty(token))
                    await _api.PostAsync<ConsentInfo>("/auth/logout", new { token = token }).ConfigureAwait(false);
            }
            finally
            {
                // Runs in finally, so the local logout happens even when the request throws.
                Logout();
            }
        }

        /// <summary>Локальный выход: токен забывается и удаляется с диска.</summary>
        public void Logout()
        {
            lock (_lock)
            {
                _token = null;
                // Marking the cache as loaded keeps GetToken at null without reading the file
                // again, even if the delete below throws.
                _loaded = true;
                var path = TokenPath();
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// A 400/403 consent_required answer carries the current consent in its body; it becomes
        /// AuthResult.Consent so the window can show the new text.
        /// </summary>
        private static AuthResult Failure<T>(ApiResponse<T> response, string fallback) where T : ConsentInfo
        {
            // The consent check uses the status code and the error text. The parsed body carries
            // the consent details when it exists; otherwise a ConsentInfo with only
            // consent_required set stands in.
            if (PersonalData.IsConsentRequired(response.StatusCode, response.ErrorMessage))
                return AuthResult.NeedConsent(response.Data ?? new ConsentInfo { consent_required = true }, ConsentMessage);

            // The server's error text is used when present, else the caller's fallback message.
            return AuthResult.Fail(response.ErrorMessage ?? fallback);
        }

        private void SaveToken(string token)
        {
            lock (_lock)
            {
                File.WriteAllText(TokenPath(), token);
                _token = token;
                _loaded = true;
            }
        }

        /// <summary>
        /// Trim drops stray whitespace or newlines around the token, and any read error counts as
        /// "no token".
        /// </summary>
        private static string ReadToken()
        {
            try
            {
                var path = TokenPath();
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The path is rebuilt on each call from HardwareInfoHelper.AppDataDir().
        /// </summary>
        private static string TokenPath() => Path.Combine(HardwareInfoHelper.AppDataDir(), TokenFileName);
    }
}

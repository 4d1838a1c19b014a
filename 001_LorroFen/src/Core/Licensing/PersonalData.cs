using System;
using System.Net;

namespace LorroFen.Core.Licensing
{
    /// <summary>
    /// Персональные данные: текущая версия согласия и ссылки на страницы.
    /// Версия и ссылки приходят в ответе сервера; если их нет, берётся встроенный минимум.
    /// </summary>
    public static class PersonalData
    {
        /// <summary>Запасная версия согласия.</summary>
        public const string ConsentVersion = "2";

        /// <summary>Запасная ссылка на согласие с обработкой ПД.</summary>
        public const string ConsentUrl = "https://product-site.example/consent-lorrofen.html";

        /// <summary>
        /// Запасная ссылка на политику конфиденциальности.
        /// </summary>
        public const string PrivacyUrl = "https://product-site.example/privacy.html";

        /// <summary>
        /// Запасной адрес для запроса на удаление данных.
        /// </summary>
        public const string ContactEmail = "privacy@product-site.example";

        /// <summary>
        /// Код ошибки сервера, когда пользователь не отметил согласие.
        /// </summary>
        public const string ConsentRequiredError = "consent_required";

        /// <summary>
        /// Ссылка-запрос по персональным данным: тема уже заполнена, дальше человек пишет.
        /// </summary>
        public static string DataRequestMailto =>
            "mailto:" + ContactEmail + "?subject=" + Uri.EscapeDataString("LorroFen: запрос по персональным данным");

        /// <summary>
        /// Ответ 400 или 403 с кодом <see cref="ConsentRequiredError"/>.
        /// </summary>
        public static bool IsConsentRequired(int statusCode, string error) =>
            (statusCode == (int)HttpStatusCode.BadRequest
             || statusCode == (int)HttpStatusCode.Forbidden)
            && string.Equals(error, ConsentRequiredError, StringComparison.Ordinal);

        /// <summary>
        /// Непустая строка с сервера побеждает; встроенное значение — только запасной вариант.
        /// </summary>
        public static string OrDefault(string fromServer, string fallback) =>
            string.IsNullOrWhiteSpace(fromServer) ? fallback : fromServer.Trim();
    }

    /// <summary>
    /// Актуальное согласие и ссылки из ответа сервера.
    /// Имена свойств совпадают с именами полей JSON.
    /// </summary>
    public class ConsentInfo
    {
        /// <summary>
        /// Lower-case names match the JSON fields; renaming them breaks deserialization.
        /// </summary>
        public bool consent_required { get; set; }
        public string consent_version { get; set; }
        public string consent_url { get; set; }
        public string privacy_url { get; set; }

        /// <summary>
        /// Blank or missing server values fall back to the built-in constants; non-blank ones are
        /// trimmed, so these getters never return null.
        /// </summary>
        public string Version => PersonalData.OrDefault(consent_version, PersonalData.ConsentVersion);
        public string ConsentLink => PersonalData.OrDefault(consent_url, PersonalData.ConsentUrl);
        public string PrivacyLink => PersonalData.OrDefault(privacy_url, PersonalData.PrivacyUrl);
    }
}

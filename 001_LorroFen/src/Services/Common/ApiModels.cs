/*
 * Holds the data shapes exchanged with the licensing and update server: a generic response
 * wrapper, account licenses, authentication results, login and changelog payloads, and the client
 * hello version hints. Most types are plain property bags whose lower-case property names match
 * the payload fields directly. The main logic is in the changelog types. ChangelogEntry keeps the
 * raw change strings and, on first read of Lines, passes them to ChangelogChange.ParseAll.
 * ParseAll splits each line into a kind word, an optional bracketed command and the remaining
 * text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LorroFen.Core.Licensing;

namespace LorroFen.Services.Common
{
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int StatusCode { get; set; }
        public T Data { get; set; }
        public bool FromReserve { get; set; }
        public bool Emergency { get; set; }
    }

    public class AccountInfoResponse
    {
        public string email { get; set; }
        public List<LicenseDto> licenses { get; set; }
    }

    public class LicenseDto
    {
        public string plugin_name { get; set; }
        public string license_type { get; set; }
        public string expires_at_str { get; set; }
        public int max_devices { get; set; }
        public int used_devices { get; set; }
    }

    public class AuthResult
    {
        /// <summary>
        /// Setters are private, so an AuthResult can only be built through the three factory
        /// methods below.
        /// </summary>
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// This depends only on Consent, not on Success. Ok(consent) gives a successful result that
        /// still requires consent, while NeedConsent gives a failed one.
        /// </summary>
        public bool ConsentRequired => Consent != null;
        public ConsentInfo Consent { get; private set; }

        public static AuthResult Ok(ConsentInfo consentRequired = null) => new AuthResult { Success = true, Consent = consentRequired };
        public static AuthResult Fail(string msg) => new AuthResult { Success = false, ErrorMessage = msg };
        public static AuthResult NeedConsent(ConsentInfo consent, string msg) => new AuthResult { Success = false, ErrorMessage = msg, Consent = consent };
    }

    /// <summary>
    /// Inherits ConsentInfo, so a login reply can be passed directly to Ok or NeedConsent as the
    /// consent payload.
    /// </summary>
    public class LoginResponse : ConsentInfo
    {
        public string token { get; set; }
        public string user_id { get; set; }
        public string email { get; set; }
    }

    public class ChangelogInfo
    {
        public string plugin { get; set; }
        public string latest_version { get; set; }
        public string download_url_single { get; set; }
        public string download_url_multi { get; set; }
        public List<ChangelogEntry> versions { get; set; }
    }

    public class ChangelogEntry
    {
        private List<ChangelogChange> _lines;

        public string version { get; set; }
        public string date { get; set; }
        public List<string> changes { get; set; }

        /// <summary>
        /// Parsed once and cached, so later changes to the changes list are not reflected. A null
        /// list caches an empty result.
        /// </summary>
        public List<ChangelogChange> Lines => _lines ?? (_lines = ChangelogChange.ParseAll(changes));
    }

    // Одна строка changelog в виде: Вид + Команда + Текст
    public class ChangelogChange
    {
        /// <summary>
        /// The kind must be one of the four words followed by a colon, matched case-insensitively.
        /// An optional command in square brackets follows, and everything after it is the text.
        /// </summary>
        private static readonly Regex _pattern = new Regex(
            @"^\s*(?<kind>Добавлено|Изменено|Исправлено|Удалено)\s*:\s*(?:\[(?<command>[^\]]+)\]\s*)?(?<text>.*)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public ChangelogChange(string kind, string command, string text)
        {
            Kind = kind;
            Command = command;
            Text = text;
        }

        // "Добавлено" — пустая строка для orphan-строк без "Вид:"
        public string Kind { get; }
        /// <summary>
        /// Orphan lines have an empty Kind, so a bullet is shown in its place.
        /// </summary>
        public string KindDisplay => Kind.Length > 0 ? Kind : "•";

        // Имя команды в квадратных скобках; может быть пустым
        public string Command { get; }

        public string Text { get; }

        // Имя команды с разделителем; пусто для orphan-строк
        public string CommandDisplay => Command.Length > 0 ? Command + " — " : string.Empty;

        /// <summary>
        /// Null or whitespace-only entries are dropped, and a null sequence yields an empty list
        /// rather than null.
        /// </summary>
        public static List<ChangelogChange> ParseAll(IEnumerable<string> changes)
        {
            var result = new List<ChangelogChange>();
            if (changes == null)
                return result;

            foreach (var line in changes)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                result.Add(Parse(line));
            }

            return result;
        }

        /// <summary>
        /// For example, "исправлено : [Export] crash" gives Kind "Исправлено", Command "Export" and
        /// Text "crash". A line without a recognised kind becomes an orphan whose text is the whole
        /// trimmed line.
        /// </summary>
        public static ChangelogChange Parse(string line)
        {
            var match = _pattern.Match(line);
            if (!match.Success)
                return new ChangelogChange(string.Empty, string.Empty, line.Trim());

            var kind = Capitalize(match.Groups["kind"].Value);
            var command = match.Groups["command"].Value.Trim();
            var text = match.Groups["text"].Value.Trim();

            // Строка только из команды ("Добавлено: [A]") — выводим её как текст
            if (text.Length == 0 && command.Length > 0)
                return new ChangelogChange(kind, string.Empty, command);

            return new ChangelogChange(kind, command, text);
        }

        /// <summary>
        /// Normalises the kind to its case-insensitive match, e.g. "ДОБАВЛЕНО" becomes "Добавлено".
        /// </summary>
        private static string Capitalize(string value)
        {
            if (value.Length == 0)
                return value;

            return char.ToUpperInvariant(value[0]) + value.Substring(1).ToLowerInvariant();
        }
    }

    // Ответ client/hello: рекомендации сервера по версии плагина
    // (минимальная/последняя версия, сообщение, принудительное обновление) + ok.
    public class ServerVersionHints
    {
        public string min_supported_version { get; set; }

        public string latest_version { get; set; }

        public string update_message { get; set; }

        /// <summary>
        /// Nullable, so a reply that omits the flag can be told apart from an explicit false.
        /// </summary>
        public bool? force_update { get; set; }
    }

    public class ClientHelloResponse : ServerVersionHints
    {
        public bool ok { get; set; }
    }
}

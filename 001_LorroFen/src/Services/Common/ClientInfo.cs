/*
 * Gathers plugin, loader, Revit, OS, runtime and locale strings for the client_info telemetry
 * payload and the User-Agent header. Most values are computed once, on first access, through Lazy
 * fields and then cached for the process lifetime. The Revit values are plain static properties
 * filled by InitRevit, so until it runs they are null and UserAgent leaves out the Revit part.
 * Every read goes through Safe, which turns exceptions and blank strings into null, so each
 * payload field is either a non-blank string or null.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.ApplicationServices;
using LorroFen.Core.Telemetry;
using Microsoft.Win32;

namespace LorroFen.Services.Common
{
    // Версии и среда плагина для телеметрии; значения кэшируются статически.
    public static class ClientInfo
    {
        // Короткая версия из AssemblyInformationalVersion, иначе из AssemblyVersion.
        public static string PluginVersion => VersionUtil.ShortVersion(_informational.Value ?? AssemblyVersion());
        /// <summary>
        /// Falls back to the short PluginVersion when the informational attribute is absent or
        /// blank.
        /// </summary>
        public static string PluginVersionFull => _informational.Value ?? PluginVersion;
        public static string PluginEdition => "public";
        public static string LoaderVersion => _loaderVersion.Value;

        public static string RevitVersion { get; private set; }   // например "2025"
        public static string RevitBuild { get; private set; }     // VersionBuild, например "20240221_1045(x64)"
        public static string RevitSubversion { get; private set; }

        public static string Os => _os.Value;
        public static string Runtime => _runtime.Value;
        public static string Locale => _locale.Value;

        public static void InitRevit(ControlledApplication app)
        {
            // A null app leaves any earlier values unchanged.
            if (app == null) return;
            // Each property is read separately, so one failing read nulls only its own value.
            RevitVersion = Safe(() => app.VersionNumber);
            RevitBuild = Safe(() => app.VersionBuild);
            // SubVersionNumber есть не всегда; читаем рефлексией, падение игнорируем
            RevitSubversion = Safe(() => app.GetType().GetProperty("SubVersionNumber")?.GetValue(app) as string);
        }

        // полезная нагрузка client_info
        public static object ToPayload() => new
        {
            plugin_version = Safe(() => PluginVersion),
            plugin_version_full = Safe(() => PluginVersionFull),
            plugin_edition = PluginEdition,
            loader_version = LoaderVersion,
            revit_version = RevitVersion,
            revit_build = RevitBuild,
            revit_subversion = RevitSubversion,
            os = Os,
            runtime = Runtime,
            locale = Locale
        };

        // диагностический заголовок: «LorroFen-Revit/0.10.0 (Revit 2025)»
        public static string UserAgent()
        {
            // PluginVersionFull is null only when both version sources are null, and then this
            // fallback applies.
            string version = Safe(() => PluginVersionFull) ?? "0.0.0";
            string revit = RevitVersion;
            // For version "0.10.0" and Revit "2025" this gives "LorroFen-Revit/0.10.0 (Revit
            // 2025)"; a null or empty Revit version drops the bracketed part.
            return string.IsNullOrEmpty(revit)
                ? "LorroFen-Revit/" + version
                : "LorroFen-Revit/" + version + " (Revit " + revit + ")";
        }

        private static string AssemblyVersion()
        {
            return Safe(() => typeof(ClientInfo).Assembly.GetName().Version?.ToString(3));
        }

        // OS-строка из реестра, оформление — OsNameFormatter.
        private static string ReadOsName()
        {
            // The 64-bit registry view is opened explicitly, so the same key is read whatever the
            // process bitness.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key == null) return null;
                string product = key.GetValue("ProductName") as string;
                // DisplayVersion is preferred, with ReleaseId as the fallback; build uses the same
                // pattern.
                string release = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;
                string build = key.GetValue("CurrentBuild") as string ?? key.GetValue("CurrentBuildNumber") as string;
                object ubr = key.GetValue("UBR");
                // UBR is kept only when stored as a DWORD, which reads back as int; any other type
                // becomes null.
                int? ubrValue = ubr is int ? (int?)ubr : null;
                return OsNameFormatter.Format(product, release, build, ubrValue);
            }
        }

        private static string Safe(Func<string> read)
        {
            try
            {
                string value = read();
                // Whitespace-only results count as missing, so callers test only for null.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Read from the executing assembly, which is the one that defines this class.
        /// </summary>
        private static readonly Lazy<string> _informational = new Lazy<string>(() =>
            Safe(() => Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion));

        // loader_version — версия лоадера из AppDomain-assemblies (без жёсткой
        // ссылки на лоадерную сборку).
        private static readonly Lazy<string> _loaderVersion = new Lazy<string>(() =>
            Safe(() =>
            {
                // The first loaded assembly whose name matches, ignoring case, wins. If the loader
                // is not yet loaded at first access, null is cached for good.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AssemblyName name = assembly.GetName();
                    if (string.Equals(name.Name, "LorroFen.Loader", StringComparison.OrdinalIgnoreCase))
                        return name.Version?.ToString(3);
                }
                return null;
            }));

        // OS из реестра.
        private static readonly Lazy<string> _os = new Lazy<string>(() => Safe(ReadOsName));

        // Рантайм: FrameworkDescription, иначе Environment.Version.
        private static readonly Lazy<string> _runtime = new Lazy<string>(() =>
            Safe(() => RuntimeInformation.FrameworkDescription?.Trim()) ?? Safe(() => Environment.Version.ToString()));

        /// <summary>
        /// Captures the UI culture at first access; later culture changes are not seen.
        /// </summary>
        private static readonly Lazy<string> _locale = new Lazy<string>(() =>
            Safe(() => System.Globalization.CultureInfo.CurrentUICulture.Name));
    }
}

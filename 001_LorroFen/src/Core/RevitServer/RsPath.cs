using System;
using System.Linq;

namespace LorroFen.Core.RevitServer
{
    /// <summary>
    /// Пути папок Revit Server: канонический вид (прямые слэши, без ведущего, "" — корень),
    /// сегмент REST-запроса (разделитель "|") и путь модели RSN://сервер/папка/модель.rvt.
    /// </summary>
    public static class RsPath
    {
        private const string RsnPrefix = "RSN://";

        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            var parts = path.Trim().Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0);
            return string.Join("/", parts);
        }

        /// <summary>Путь в виде сегмента REST-службы: "A/B" → "A|B", корень → "|".</summary>
        public static string ToRestSegment(string path)
        {
            string normalized = Normalize(path);
            return normalized.Length == 0 ? "|" : normalized.Replace('/', '|');
        }

        public static string ToRsn(string host, string path) => RsnPrefix + host.Trim() + "/" + Normalize(path);

        /// <summary>Папка файла для показа: для RSN — путь без имени модели, для диска — каталог.</summary>
        public static string GetDirectoryDisplay(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return string.Empty;
            if (fullPath.StartsWith(RsnPrefix, StringComparison.OrdinalIgnoreCase))
            {
                int slash = fullPath.LastIndexOf('/');
                return slash > RsnPrefix.Length ? fullPath.Substring(0, slash) : fullPath;
            }
            return System.IO.Path.GetDirectoryName(fullPath) ?? string.Empty;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LorroFen.Core.RevitServer
{
    /// <summary>
    /// Разбор ответа REST-службы Revit Server на запрос содержимого папки:
    /// {"Folders":[{"Name":..}], "Models":[{"Name":.., "Size":.., "DateModified":..}]}.
    /// Путь вложенной папки или модели — путь папки + "/" + имя.
    /// </summary>
    public static class RsContentsParser
    {
        /// <summary>
        /// Missing or non-array "Folders"/"Models" yield empty lists, but an item without "Name"
        /// throws from GetProperty. A null name becomes an empty string.
        /// </summary>
        public static RsFolderContents Parse(string json, string path)
        {
            string folderPath = RsPath.Normalize(path);
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            var folders = new List<RsFolderInfo>();
            foreach (JsonElement folder in Items(root, "Folders"))
            {
                string name = folder.GetProperty("Name").GetString() ?? string.Empty;
                folders.Add(new RsFolderInfo(name, Child(folderPath, name)));
            }

            var models = new List<RsModelInfo>();
            foreach (JsonElement model in Items(root, "Models"))
            {
                string name = model.GetProperty("Name").GetString() ?? string.Empty;
                // A missing or non-numeric "Size" gives 0 rather than an error.
                long size = model.TryGetProperty("Size", out JsonElement s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
                // An absent or unparseable "DateModified" leaves default(DateTime), so callers
                // cannot tell a missing date from a real one.
                DateTime modified = model.TryGetProperty("DateModified", out JsonElement d) && d.TryGetDateTime(out DateTime date) ? date : default;
                models.Add(new RsModelInfo(name, Child(folderPath, name), size, modified));
            }

            return new RsFolderContents(folderPath, folders, models);
        }

        private static IEnumerable<JsonElement> Items(JsonElement root, string name) =>
            root.TryGetProperty(name, out JsonElement list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray()
                : Array.Empty<JsonElement>();

        /// <summary>
        /// An empty folder path means the root, so children get the bare name: "" + "A" gives "A",
        /// and "Projects" + "A" gives "Projects/A".
        /// </summary>
        private static string Child(string folderPath, string name) => folderPath.Length == 0 ? name : folderPath + "/" + name;
    }
}

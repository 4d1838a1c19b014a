using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorroFen.Core.ModelAudit;
using LorroFen.Core.Standards;

namespace LorroFen.Services.BIM.Standards
{
    /// <summary>
    /// Файлы стандартов: чтение подключённого стандарта, запись из редактора, импорт в папку стандартов.
    /// Копия стандарта лежит в папке стандартов; модель помнит её имя по ключу (StandardCopies).
    /// </summary>
    public static class StandardStore
    {
        /// <summary>Папка стандартов надстройки; пустое — %AppData%\LorroFen\Standards.</summary>
        internal static string FolderOverride { get; set; } = "";

        public static string Folder
        {
            get
            {
                string folder = FolderOverride.Length > 0 ? FolderOverride : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "Standards");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>Файл по пути из настроек, а если его нет — копия по ключу.</summary>
        public static LoadedStandard Read(StandardLink link, Dictionary<string, string> standardCopies)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(link.Path)) candidates.Add(link.Path);
            if (standardCopies != null && standardCopies.TryGetValue(link.Key, out string copy) && !string.IsNullOrWhiteSpace(copy))
                candidates.Add(Path.Combine(Folder, copy));
            string path = candidates.FirstOrDefault(File.Exists);
            if (path == null)
            {
                var missing = new StandardLoadResult();
                missing.Issues.Add(new StandardIssue
                {
                    Level = IssueLevel.Error,
                    Message = "файл стандарта не найден: " + (candidates.Count > 0 ? string.Join(" · ", candidates) : link.Key)
                });
                return new LoadedStandard(link, link.Path ?? "", "", missing);
            }
            string text = File.ReadAllText(path);
            return new LoadedStandard(link, path, text, StandardLoader.Load(text));
        }

        /// <summary>Запись стандарта с сохранением шапки «//» прежнего файла.</summary>
        public static void Save(StandardFile standard, string path, string header = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, StandardWriter.ToJson(standard, header));
        }

        /// <summary>
        /// Копирует файл в папку стандартов и подключает копию: ключ — имя файла (с номером, если занят),
        /// в standardCopies пишется имя копии.
        /// </summary>
        public static StandardLink Import(string sourcePath, IEnumerable<StandardLink> existing, Dictionary<string, string> standardCopies)
        {
            string stem = Path.GetFileNameWithoutExtension(sourcePath);
            var used = new HashSet<string>(existing.Select(l => l.Key), StringComparer.OrdinalIgnoreCase);
            string key = stem;
            for (int n = 2; used.Contains(key); n++) key = stem + "." + n;
            string name = key + ".json";
            string target = Path.Combine(Folder, name);
            if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(sourcePath, target, true);
            standardCopies[key] = name;
            return new StandardLink { Key = key, Path = target, Enabled = true };
        }
    }
}

/*
 * Reads and writes workset templates as JSON through WorksetTemplateSerializer, then records the
 * path of each template loaded or saved in a small state file that LastPath reads back. The root
 * folder and the state file path are both fixed under AppData\LorroFen when the store is
 * constructed. Errors on the state file are swallowed: reading it gives an empty string and a
 * failed write is skipped. Errors while reading or writing the template itself reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using LorroFen.Core.Worksets;

namespace LorroFen.Services.BIM.Worksets
{
    /// <summary>
    /// Шаблоны рабочих наборов в JSON-файлах; путь последнего открытого или сохранённого шаблона
    /// хранится в «%AppData%\LorroFen\worksets.json», чтобы «Обновить наборы» нашла его и после
    /// перезапуска Revit.
    /// </summary>
    public sealed class WorksetTemplateStore : IWorksetTemplateStore
    {
        private readonly string _root;
        private readonly string _statePath;

        public WorksetTemplateStore()
        {
            _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
            _statePath = Path.Combine(_root, "worksets.json");
        }

        /// <summary>
        /// This path is only computed here; it is created only when Save writes a file inside it.
        /// </summary>
        public string DefaultFolder => Path.Combine(_root, "Шаблоны рабочих наборов");

        public string LastPath
        {
            get
            {
                try
                {
                    // A missing state file, unreadable or invalid JSON and a null LastPath all
                    // give an empty string, so callers only need to test for emptiness.
                    if (!File.Exists(_statePath)) return string.Empty;
                    return JsonSerializer.Deserialize<StoreState>(File.ReadAllText(_statePath))?.LastPath ?? string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public WorksetTemplate Load(string path)
        {
            // Remember runs only after parsing succeeds, so a file that fails to parse does not
            // become the last path.
            WorksetTemplate template = WorksetTemplateSerializer.FromJson(File.ReadAllText(path));
            Remember(path);
            return template;
        }

        public void Save(string path, WorksetTemplate template)
        {
            string folder = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so no folder is created and the file is
            // written relative to the current directory.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(path, WorksetTemplateSerializer.ToJson(template));
            Remember(path);
        }

        /// <summary>
        /// A null path is stored as an empty string, which LastPath then reports as "no template".
        /// </summary>
        public void Remember(string path)
        {
            try
            {
                // The state file lives in _root, which may not exist yet on first use.
                Directory.CreateDirectory(_root);
                File.WriteAllText(_statePath, JsonSerializer.Serialize(new StoreState { LastPath = path ?? string.Empty }));
            }
            catch (Exception)
            {
                // Путь не запомнился — «Обновить наборы» попросит выбрать шаблон заново.
            }
        }

        private sealed class StoreState
        {
            public string LastPath { get; set; } = string.Empty;
        }
    }
}

/*
 * Loads the MGE classifier and the discipline parameter lists from a JSON resource embedded in the
 * assembly, parsing it once per service instance. Data reads and caches the file on first use.
 * Both public methods return new lists over the cached entries, so the entry objects themselves
 * are shared between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LorroFen.Models.BIM.CheckMge;

namespace LorroFen.Services.BIM.CheckMge
{
    /// <summary>
    /// Классификатор МГЭ и параметры разделов из файла данных надстройки (Resources/Mge/mge-classifier.json,
    /// вложен в сборку).
    /// </summary>
    public class MgeClassifierService : IMgeClassifierService
    {
        public const string FileName = "mge-classifier.json";

        /// <summary>
        /// Lenient reading: property names ignore case, and comments and trailing commas are
        /// accepted.
        /// </summary>
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        sealed class DataFile
        {
            public string CodeParameter { get; set; } = "";
            public List<MgeClassifierEntry> Classifier { get; set; } = new();
            public List<DisciplineParameters> Disciplines { get; set; } = new();
        }

        DataFile _data;

        public List<MgeClassifierEntry> LoadClassifier() => Data().Classifier.ToList();

        public List<DisciplineParameters> LoadDisciplineParams() => Data().Disciplines.ToList();

        DataFile Data()
        {
            // A missing resource throws FileNotFoundException.
            if (_data != null) return _data;
            using Stream stream = typeof(MgeClassifierService).Assembly.GetManifestResourceStream("LorroFen.Resources.Mge." + FileName)
                ?? throw new FileNotFoundException("Нет файла классификатора МГЭ", FileName);
            using var reader = new StreamReader(stream);
            // A JSON literal null yields an empty DataFile rather than a null one.
            var data = JsonSerializer.Deserialize<DataFile>(reader.ReadToEnd(), Json) ?? new DataFile();
            // Параметр кода задан в файле один на весь классификатор.
            foreach (MgeClassifierEntry entry in data.Classifier.Where(e => e.Parameter.Length == 0))
                entry.Parameter = data.CodeParameter;
            // The cache is set only after parsing succeeds and entries are filled in, so a failed
            // parse is tried again on the next call.
            return _data = data;
        }
    }
}

using System;
using System.IO;
using Autodesk.Revit.DB;
using LorroFen.Core.ModelAudit;
using LorroFen.Services.Common;

namespace LorroFen.Services.BIM.ModelAudit
{
    /// <summary>
    /// Профиль проверки модели: слепок настроек и путь к файлу профиля хранятся в «Сведениях о проекте»
    /// (ExtensibleStorage), сам профиль можно выгрузить в файл и загрузить из файла.
    /// </summary>
    public static class ModelAuditSettingsStore
    {
        static readonly Guid SchemaGuid = new Guid("6b1d3c2e-5a47-4f0e-9c1b-2f8a7d4e6c10");
        const string Field = "Profile";

        /// <summary>Никогда не возвращает пустые Settings: нет слепка — профиль из файла, нет файла — по умолчанию.</summary>
        public static ModelAuditModelLink Load(Document doc)
        {
            var link = ModelAuditModelLink.FromJson(ProjectInfoStorage.Read(doc, SchemaGuid, Field)) ?? new ModelAuditModelLink();
            if (link.Settings == null && link.ProfilePath.Length > 0)
                link.Settings = LoadFile(link.ProfilePath);
            link.Settings ??= new ModelAuditSettings();
            return link;
        }

        /// <summary>Запись в модель — своей транзакцией, в контексте Revit API.</summary>
        public static void Save(Document doc, ModelAuditModelLink link)
            => ProjectInfoStorage.Write(doc, SchemaGuid, "LorroFenModelAudit", "Профиль проверки модели LorroFen",
                Field, link.ToJson(), "Сохранить настройки проверки", "настройки проверки модели");

        /// <summary>null — файла нет или это не профиль.</summary>
        public static ModelAuditSettings? LoadFile(string path)
            => File.Exists(path) ? ModelAuditSettings.FromJson(File.ReadAllText(path)) : null;

        public static void SaveFile(string path, ModelAuditSettings settings)
            => File.WriteAllText(path, settings.ToJson());
    }
}

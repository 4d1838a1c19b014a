using LorroFen.Core.ModelAudit;
using LorroFen.Core.Standards;

namespace LorroFen.Services.BIM.Standards
{
    /// <summary>Подключённый стандарт после чтения: файл, результат разбора и включён ли он.</summary>
    public sealed class LoadedStandard
    {
        public LoadedStandard(StandardLink link, string path, string text, StandardLoadResult load)
        {
            Link = link;
            Path = path;
            Text = text;
            Load = load;
        }

        public StandardLink Link { get; }
        /// <summary>Откуда стандарт прочитан: путь из настроек или копия в папке стандартов.</summary>
        public string Path { get; }
        /// <summary>Текст файла — из него берётся шапка «//» при обратной записи.</summary>
        public string Text { get; }
        public StandardLoadResult Load { get; }
        /// <summary>null — файл не прочитан; причина в Load.Issues.</summary>
        public StandardFile? Standard => Load.Standard;

        public bool Enabled
        {
            get => Link.Enabled;
            set => Link.Enabled = value;
        }

        public string Title => Standard != null && Standard.Name.Length > 0 ? Standard.Name
            : System.IO.Path.GetFileNameWithoutExtension(Path.Length > 0 ? Path : Link.Key);

        /// <summary>
        /// Идентификатор проверки стандарта в общем списке и в настройках: «std:ключ:код».
        /// Двоеточия не дают ему разобраться как имя AuditKind.
        /// </summary>
        public string CheckId(StandardCheck check) => "std:" + Link.Key + ":" + check.Id;
    }
}

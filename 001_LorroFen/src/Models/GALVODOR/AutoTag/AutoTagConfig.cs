#region Namespaces
#endregion

namespace LorroFen.Models.GALVODOR.AutoTag
{
    /// <summary>
    /// Конфигурация авторасстановки марок (JSON). Режим «Совместить марки» принадлежит компьютеру:
    /// AutoTagConfigService переносит его из файла поверх проектной копии.
    /// </summary>
    public sealed class AutoTagConfig
    {
        /// <summary>Совмещать за один шаг несколько марок (выбор рамкой), а не по одной.</summary>
        public bool MergeMultiple { get; set; }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models.BIM.ClashResolver
{
    /// <summary>
    /// Одна команда исправления коллизии из выгрузки Navisworks: какой элемент, что с ним сделать
    /// (сдвинуть, удалить, обойти), куда и на сколько, и точка коллизии.
    /// </summary>
    public sealed partial class ClashCommand : ObservableObject
    {
        /// <summary>Имя коллизии в Navisworks.</summary>
        public string ClashName { get; set; } = "";
        /// <summary>Имя проверки (Clash Test).</summary>
        public string TestName { get; set; } = "";
        /// <summary>Элемент этой модели, который исправляется.</summary>
        public long ElementId { get; set; }
        /// <summary>Элемент, с которым он пересекается (может быть в связи).</summary>
        public long OtherElementId { get; set; }
        public ClashAction Action { get; set; }
        public BypassDirection Direction { get; set; }
        /// <summary>Сдвиг или высота обхода, мм.</summary>
        public double OffsetMm { get; set; }
        /// <summary>Точка коллизии в координатах модели, мм.</summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>Элемент найден в открытой модели.</summary>
        public bool Found { get; set; }

        /// <summary>Что вышло при выполнении: пусто — ещё не выполнялась.</summary>
        [ObservableProperty]
        private string _status = "";

        [ObservableProperty]
        private bool _isDone;
    }
}

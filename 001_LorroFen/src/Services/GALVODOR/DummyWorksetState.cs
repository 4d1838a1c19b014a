using Autodesk.Revit.DB;

namespace LorroFen.Services.GALVODOR {
    
    /// <summary>
    /// Состояние рабочего набора заглушки.
    /// </summary>
    public sealed class DummyWorksetState {

        public bool Workshared { get; set; }
        
        /// <summary>Имя набора из «Настройки».</summary>
        public string Name { get; set; } = string.Empty;
        
        /// <summary>Набор, в котором стоит элемент; null, если его нет в проекте / не задан.</summary>
        public WorksetId? Id { get; set; }

        public string ActiveName { get; set; } = string.Empty;
        
        /// <summary>Набор задан, но его нет в проекте.</summary>
        public bool Missing => Workshared && Name.Length > 0 && Id is null;
        /// <summary>
        /// No name configured and no workset found: new elements go to the active workset, which is
        /// a warning rather than an error.
        /// </summary>
        public bool NotSet  => Workshared && Name.Length == 0 && Id is null;

        /// <summary>Текст ошибки, если набора нет в проекте.</summary>
        public string Problem => Missing
            ? $"Рабочего набора «{Name}» из «Настройки» нет в этом проекте — выберите или создайте набор в команде «Настройка»."
            : string.Empty;

        public string Warning => NotSet
            ? $"Рабочий набор в «Настройке» не выбран — элементы попадут в активный набор «{ActiveName}»."
            : string.Empty;
    }
}

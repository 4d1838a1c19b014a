namespace LorroFen.ViewModels.MEP.AutoDimension
{
    /// <summary>Вариант расстановки размеров в строке выпадающего меню кнопки.</summary>
    public sealed class AutoDimensionPresetItem
    {
        public AutoDimensionPresetItem(string name, bool isActive)
        {
            Name = name;
            IsActive = isActive;
        }

        public string Name { get; }

        /// <summary>Отмечен ли пункт: таким же образом расставляют размеры сейчас.</summary>
        public bool IsActive { get; }

        /// <summary>Галочка у отмеченного пункта.</summary>
        public string Check => IsActive ? "\uE73E" : "";
    }
}

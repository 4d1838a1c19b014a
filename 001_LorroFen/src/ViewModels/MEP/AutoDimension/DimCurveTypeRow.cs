using LorroFen.Core.AutoDimension;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.MEP.AutoDimension
{
    /// <summary>Строка вкладки «Не размерировать»: тип труб, воздуховода или лотка.</summary>
    public sealed partial class DimCurveTypeRow : ObservableObject
    {
        [ObservableProperty]
        private bool _excluded;

        public DimCurveTypeRow(CurveKind kind, string name, int count)
        {
            // The key is built from the raw name, so an empty type name keeps its own key even
            // though it is displayed as "(без типа)".
            Key = DimSettings.TypeKey(kind, name);
            Name = name.Length > 0 ? name : "(без типа)";
            // Any kind other than Pipe or Duct falls into the trays group.
            Group = kind == CurveKind.Pipe ? "Трубы" : kind == CurveKind.Duct ? "Воздуховоды" : "Лотки";
            Count = $"{count} шт.";
        }

        public string Key { get; }

        public string Name { get; }

        /// <summary>Группа строки: трубы, воздуховоды или лотки.</summary>
        public string Group { get; }

        public string Count { get; }

        /// <summary>Снять признак исключения с типа.</summary>
        [RelayCommand]
        private void Include() => Excluded = false;
    }
}

using System.Collections.Generic;
using LorroFen.Services.MEP.AutoDimension;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.MEP.AutoDimension
{
    /// <summary>Строка выбора связанной модели в окне авторасстановки размеров.</summary>
    public sealed partial class DimModelRow : ObservableObject
    {
        [ObservableProperty]
        private bool _structures;

        [ObservableProperty]
        private bool _grids;

        public DimModelRow(DimModelInfo info, bool isHost)
        {
            Key = info.Key;
            Title = isHost ? "Текущая модель" : info.Title;

            var parts = new List<string>();
            if (isHost)
            {
                // Для текущей модели впереди идёт её собственное имя.
                parts.Add(info.Title);
            }

            parts.Add(info.Walls > 0 ? $"стен {info.Walls}" : "стен нет");
            // Columns are listed only when present, unlike walls and grids which always show a
            // count or "нет".
            if (info.Columns > 0)
            {
                parts.Add($"колонн {info.Columns}");
            }

            parts.Add(info.Grids > 0 ? $"осей {info.Grids}" : "осей нет");
            Meta = string.Join(" · ", parts);

            // Structures can be chosen when there is at least one wall or column, e.g. 0 walls and
            // 2 columns still allows it.
            CanStructures = info.Walls + info.Columns > 0;
            CanGrids = info.Grids > 0;
        }

        /// <summary>Ключ модели.</summary>
        public string Key { get; }

        /// <summary>Имя модели; для текущей модели — «Текущая модель».</summary>
        public string Title { get; }

        /// <summary>Что есть в модели, через «·». Для текущей модели впереди идёт её имя.</summary>
        public string Meta { get; }

        /// <summary>В модели есть стены или колонны, к которым можно привязать размеры.</summary>
        public bool CanStructures { get; }

        /// <summary>В модели есть оси.</summary>
        public bool CanGrids { get; }
    }
}

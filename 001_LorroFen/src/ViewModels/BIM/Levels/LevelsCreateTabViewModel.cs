using System.Linq;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.Levels;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.BIM.Levels
{
    /// <summary>
    /// Вкладка «Создать»: новые уровни вводятся строками — имя и отметка.
    /// </summary>
    public partial class LevelsCreateTabViewModel : LevelsTabViewModelBase
    {
        private const double DefaultStepMeters = 3.0;

        public LevelsCreateTabViewModel(Autodesk.Revit.DB.Document doc, ILevelsService service,
            ILevelsSettingsService settingsService, LevelsSettings settings)
            : base(doc, service, settingsService, settings)
        {
            // Сразу добавляется первая строка для ввода уровня.
            AddRow();
        }

        public override string ColumnsKey => "create";

        /// <summary>
        /// Добавляет строку со следующей по высоте отметкой и свободным именем:
        /// старшая отметка строк или существующих уровней сдвигается на шаг, в пустой
        /// модели первый уровень встаёт в нулевую.
        /// </summary>
        [RelayCommand]
        private void AddRow()
        {
            var elevation = NextElevation();

            var occupied = Rows.Select(r => r.Name).Concat(ExistingLevels.Select(l => l.Name)).ToList();

            var row = new LevelRowViewModel(
                LevelPlanner.MakeUniqueName(SuggestName(), occupied),
                elevation,
                Settings.DefaultWorkset,
                Settings.BuildingStoryByDefault,
                Settings.PinLevels);

            Rows.Add(row);
            Revalidate();
        }

        public void RemoveRows(System.Collections.Generic.IReadOnlyList<LevelRowViewModel> rows)
        {
            foreach (var row in rows)
            {
                Rows.Remove(row);
            }

            // Validation runs once after all removals rather than per row.
            Revalidate();
        }

        private double NextElevation()
        {
            // Рабочие строки, а не только существующие уровни: иначе две подряд добавленные
            // строки получили бы одну и ту же отметку и дубль пришлось бы разбирать вручную.
            if (Rows.Count > 0)
            {
                // For example, rows at 0 and 3.5 give 6.5 for the next row; the highest row counts
                // even if rows above it were removed earlier.
                return Rows.Max(r => r.ElevationMeters) + DefaultStepMeters;
            }

            // Existing levels are used only when there are no rows, so the first row lands one
            // step above the highest level, or at 0 in a model without levels.
            return ExistingLevels.Count > 0 ? ExistingLevels.Max(l => l.ElevationMeters) + DefaultStepMeters : 0;
        }

        private string SuggestName()
        {
            // The index counts rows and existing levels together, for example 2 rows and 3 levels
            // give "Уровень 6"; a name already taken is then made unique against both lists.
            int index = Rows.Count + ExistingLevels.Count + 1;

            return $"Уровень {index}";
        }
    }
}

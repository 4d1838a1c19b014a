/*
 * Window-level model that builds a Create tab and a Copy tab over one settings object loaded once,
 * so changes saved from either tab or from here share the same data. PinLevels is persisted and
 * pushed to every current row of both tabs whenever it changes. IsBusy and CopyMonitorRequested
 * read through to the tabs, and the Copy tab is selected when the window opens.
 */
using Autodesk.Revit.DB;
using LorroFen.Services.BIM.Levels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.BIM.Levels
{
    /// <summary>
    /// Родитель двух вкладок окна уровней: общие настройки (закрепление) и две
    /// вкладки "Создания"/"Копирования".
    /// </summary>
    public partial class LevelsViewModel : ObservableObject
    {
        // индекс вкладки "Копирование" в окне
        private const int CopyTabIndex = 1;

        private readonly ILevelsSettingsService _settingsService;
        private readonly LevelsSettings _settings;

        [ObservableProperty] private int _selectedTabIndex;
        [ObservableProperty] private bool _pinLevels;

        public LevelsViewModel(Document doc, ILevelsService service, ILevelsSettingsService settingsService)
        {
            _settingsService = settingsService;
            // The same instance goes to both tabs and is kept here for saving PinLevels.
            _settings = settingsService.Load();

            CreateTab = new LevelsCreateTabViewModel(doc, service, settingsService, _settings);
            CopyTab = new LevelsCopyTabViewModel(doc, service, settingsService, _settings);

            // Backing fields are set directly, so OnPinLevelsChanged does not run during
            // construction: nothing is saved and no rows are touched.
            _pinLevels = _settings.PinLevels;
            // при открытии окна активна вкладка "Копирование"
            _selectedTabIndex = CopyTabIndex;
        }

        public LevelsCreateTabViewModel CreateTab { get; }

        public LevelsCopyTabViewModel CopyTab { get; }

        /// <summary>Идёт работа в одной из вкладок.</summary>
        public bool IsBusy => CreateTab.IsBusy || CopyTab.IsBusy;

        /// <summary>Вкладка "Копирования" запросила монитор копирования.</summary>
        public bool CopyMonitorRequested => CopyTab.CopyMonitorRequested;

        /// <summary>
        /// Runs after PinLevels changes. It saves first, then updates only the rows present in each
        /// tab at that moment.
        /// </summary>
        partial void OnPinLevelsChanged(bool value)
        {
            _settings.PinLevels = value;
            _settingsService.Save(_settings);
            foreach (LevelRowViewModel row in CreateTab.Rows)
            {
                row.IsPinned = value;
            }
            foreach (LevelRowViewModel row in CopyTab.Rows)
            {
                row.IsPinned = value;
            }
        }
    }
}

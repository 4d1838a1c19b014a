using LorroFen.Services.BIM.Levels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.BIM.Levels;

/// <summary>
/// Корневая модель окна «Уровни»: две вкладки над общим сервисом и проверкой.
/// </summary>
public partial class LevelsViewModel : ObservableObject
{
    private readonly ILevelsSettingsService _settingsService;
    private readonly LevelsSettings _settings;

    public LevelsCreateTabViewModel CreateTab { get; }

    public LevelsCopyTabViewModel CopyTab { get; }

    public LevelsViewModel(Autodesk.Revit.DB.Document doc, ILevelsService service,
        ILevelsSettingsService settingsService)
    {
        _settingsService = settingsService;
        // Loaded once and passed to both tabs, so they change and save the same instance.
        _settings = settingsService.Load();

        CreateTab = new LevelsCreateTabViewModel(doc, service, settingsService, _settings);
        CopyTab = new LevelsCopyTabViewModel(doc, service, settingsService, _settings);

        // Общая настройка закрепления
        _pinLevels = _settings.PinLevels;

        // The window opens on the copy tab (index 1).
        _selectedTabIndex = 1;
    }

    /// <summary>Идёт выполнение на любой вкладке — окно блокирует закрытие.</summary>
    public bool IsBusy => CreateTab.IsBusy || CopyTab.IsBusy;

    /// <summary>Запрошен мониторинг Revit (только вкладка копирования).</summary>
    public bool CopyMonitorRequested => CopyTab.CopyMonitorRequested;

    /// <summary>Общая настройка: создавать уровни закреплёнными.</summary>
    [ObservableProperty]
    private bool _pinLevels;

    /// <summary>
    /// The setting is saved on every toggle. Rows added later do not receive this value from here.
    /// </summary>
    partial void OnPinLevelsChanged(bool value)
    {
        _settings.PinLevels = value;
        _settingsService.Save(_settings);

        // Обе вкладки читают закрепление из своих строк — переношу настройку в них.
        foreach (LevelRowViewModel row in CreateTab.Rows)
            row.IsPinned = value;
        foreach (LevelRowViewModel row in CopyTab.Rows)
            row.IsPinned = value;
    }

    [ObservableProperty]
    private int _selectedTabIndex; // 0 — создание, 1 — копирование
}

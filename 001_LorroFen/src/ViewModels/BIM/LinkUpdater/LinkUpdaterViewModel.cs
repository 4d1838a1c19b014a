/*
 * Holds the state shared by both tabs of the link update window. It loads the saved settings and
 * reads from the document whether it is workshared, its own model info and the user workset names.
 * It then builds the folder tab and the server tab, giving each this instance so they can reach
 * the document, service and settings. The "continue on Revit errors" flag is copied into the
 * settings object and saved on every change. IsBusy is true while either tab is working.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using LorroFen.Core.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;

namespace LorroFen.ViewModels.BIM;

/// <summary>
/// Окно «Обновить/добавить связи»: вкладка папки и вкладка Revit Server, общие настройки.
/// Связи читаются в конструкторе (окно модальное, контекст Revit API есть).
/// </summary>
public sealed partial class LinkUpdaterViewModel : ObservableObject
{
    private readonly ILinkUpdaterSettingsService _settingsService;

    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _continueOnRevitErrors;

    public LinkUpdaterViewModel(Document doc, ILinkUpdaterService service, IRevitServerBrowser browser,
        ILinkUpdaterSettingsService settingsService)
    {
        Doc = doc;
        Service = service;
        _settingsService = settingsService;
        Settings = settingsService.Load();
        // The backing field is assigned, not the property, so the change handler does not fire and
        // save the settings a second time during construction.
        _continueOnRevitErrors = Settings.ContinueOnRevitErrors;
        IsWorkshared = service.IsWorkshared(doc);
        SelfModel = service.GetSelfModelInfo(doc);
        WorksetNames = new ObservableCollection<string>(service.GetUserWorksetNames(doc));

        // The tabs are created last, when every shared property they can reach through this
        // instance is already set.
        FolderTab = new LinkUpdaterFolderTabViewModel(this);
        ServerTab = new LinkUpdaterServerTabViewModel(this, browser);
    }

    internal Document Doc { get; }

    internal ILinkUpdaterService Service { get; }

    internal LinkUpdaterSettings Settings { get; }

    public bool IsWorkshared { get; }

    public SelfModelInfo SelfModel { get; }

    public ObservableCollection<string> WorksetNames { get; }

    public LinkUpdaterFolderTabViewModel FolderTab { get; }

    public LinkUpdaterServerTabViewModel ServerTab { get; }

    public string Title => "Обновить/добавить связи — " + SelfModel.Title;

    /// <summary>Идёт работа в одной из вкладок — окно не закрывается.</summary>
    public bool IsBusy => FolderTab.IsBusy || ServerTab.IsBusy;

    internal void SaveSettings() => _settingsService.Save(Settings);

    partial void OnContinueOnRevitErrorsChanged(bool value)
    {
        Settings.ContinueOnRevitErrors = value;
        SaveSettings();
    }
}

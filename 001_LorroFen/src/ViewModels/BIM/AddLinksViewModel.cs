/*
 * Backs a dialog for choosing model files to link. Each scanned file becomes a row with selection,
 * workset and pin flags. Confirm turns the chosen rows into PendingLinkRequest items, stores them
 * in Selection and closes the window with a true result, while Cancel closes it with a false
 * result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using LorroFen.Core.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.BIM;

public partial class AddLinksViewModel : ObservableObject
{
    [ObservableProperty] private ObservableCollection<AddLinkRowViewModel> _files = new();
    [ObservableProperty] private LinkPlacementOption _selectedPlacement;
    [ObservableProperty] private ObservableCollection<string> _worksetNames = new();
    [ObservableProperty] private bool _isWorkshared;
    [ObservableProperty] private string _statusText = string.Empty;

    [RelayCommand]
    private void Confirm(System.Windows.Window window)
    {
        // Rows marked as the open model are dropped even when selected, so a model is never linked
        // to itself.
        var chosen = Files.Where(f => f.IsSelected && !f.IsSelfModel).ToList();
        if (chosen.Count == 0)
        {
            StatusText = "Не выбрано ни одного файла.";
            return;
        }

        // The workset is passed only when the document is workshared, trimmed and with null turned
        // into empty. Otherwise it is empty. Every request gets the same dialog-wide placement.
        Selection = chosen.Select(row => new PendingLinkRequest(
                row.File,
                IsWorkshared ? (row.SelectedWorkset ?? string.Empty).Trim() : string.Empty,
                row.IsPinned,
                SelectedPlacement.Placement))
            .ToList();

        // DialogResult is set before Close so the ShowDialog caller sees true, or false in Cancel.
        window.DialogResult = true;
        window.Close();
    }

    [RelayCommand]
    private static void Cancel(System.Windows.Window window)
    {
        window.DialogResult = false;
        window.Close();
    }
}

public partial class AddLinkRowViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _alreadyLinked;
    [ObservableProperty] private bool _isSelfModel;
    [ObservableProperty] private string _selectedWorkset = string.Empty;
    [ObservableProperty] private bool _isPinned = true;
    [ObservableProperty] private LinkRowState _rowState;

    public AddLinkRowViewModel(ScannedFile file)
    {
        File = file;
    }

    public string FileName => File.NameWithoutExtension;
    public string FullPath => File.FullPath;
    public string Location => LorroFen.Core.RevitServer.RsPath.GetDirectoryDisplay(File.FullPath);
    public bool CanSelect => !IsSelfModel;

    public string Note => IsSelfModel
        ? "Это открытая модель — связь сама на себя"
        : (AlreadyLinked ? "Уже подключена или отобрана" : string.Empty);

    /// <summary>
    /// Note is computed, so bindings would keep a stale value without this notification.
    /// </summary>
    partial void OnAlreadyLinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(Note));
    }

    /// <summary>
    /// CanSelect and Note both read IsSelfModel, so both are re-announced.
    /// </summary>
    partial void OnIsSelfModelChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(Note));
    }
}

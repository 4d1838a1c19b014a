/*
 * Folder tab of the link updater. The chosen folder, with or without its subfolders, is scanned
 * for model files, and the base class matches them against the model's links. The search folder
 * and the folder for adding links are kept as two separate pairs of settings. Each pair is saved
 * as soon as a dialog confirms it, so both dialogs reopen where they were last left.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.LinkUpdater;
using LorroFen.Views.BIM;

namespace LorroFen.ViewModels.BIM;

/// <summary>Вкладка «Папка»: новые файлы связей ищутся в локальной или сетевой папке.</summary>
public sealed partial class LinkUpdaterFolderTabViewModel : LinkUpdaterTabViewModelBase
{
    [ObservableProperty] private string _folder;
    [ObservableProperty] private bool _includeSubfolders;

    public LinkUpdaterFolderTabViewModel(LinkUpdaterViewModel owner) : base(owner)
    {
        _folder = owner.Settings.FolderForUpdate;
        _includeSubfolders = owner.Settings.FolderForUpdateRecursive;
    }

    public override string ColumnsKey => "folder";

    /// <summary>Ищет файлы моделей в папке, запоминает её и сопоставляет файлы со связями.</summary>
    public void ScanFolder(string folder, bool includeSubfolders)
    {
        // Folder and flag are stored and saved before the scan runs, so they persist even when it
        // finds nothing.
        Folder = folder;
        IncludeSubfolders = includeSubfolders;
        Owner.Settings.FolderForUpdate = folder;
        Owner.Settings.FolderForUpdateRecursive = includeSubfolders;
        Owner.SaveSettings();
        ApplyScan(Service.ScanFolder(folder, includeSubfolders));
    }

    [RelayCommand]
    private void ChooseFolder(Window owner)
    {
        var dialog = new FolderPickDialog("Папка с новыми файлами связей", Folder, IncludeSubfolders) { Owner = owner };
        if (dialog.ShowDialog() == true)
        {
            ScanFolder(dialog.SelectedFolder, dialog.IncludeSubfolders);
        }
    }

    [RelayCommand]
    private void AddLinks(Window owner)
    {
        var dialog = new FolderPickDialog("Папка с файлами для добавления",
            Owner.Settings.FolderForAdd, Owner.Settings.FolderForAddRecursive) { Owner = owner };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Owner.Settings.FolderForAdd = dialog.SelectedFolder;
        Owner.Settings.FolderForAddRecursive = dialog.IncludeSubfolders;
        Owner.SaveSettings();
        // These files go only to the add dialog. ScannedFiles and the table's matches keep the
        // result of the last search.
        IReadOnlyList<ScannedFile> files = Service.ScanFolder(dialog.SelectedFolder, dialog.IncludeSubfolders);
        ShowAddLinks(owner, files);
    }
}

/*
 * Three view models for a settings window. The main one lists a configuration's types and passes
 * either the selected type or the whole configuration to a dialog through two delegates that the
 * host assigns. The type editor receives the same NonmodelableType instance, not a copy. Both
 * dialog models report closing through CloseRequested: true for Ok, false for Cancel.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.GALVODOR.Nonmodelable;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// Прежнее окно немоделируемых (вторая версия): список типов настроек с редактором типа и
/// общими исключениями. Ни одна команда его не открывает.
/// </summary>
public sealed partial class NonmodelableWindowViewModel : ObservableObject {
    public NonmodelableWindowViewModel(NonmodelableConfig config) {
        Config = config;
        // ObservableCollection copies the item references, so adding or removing rows here leaves
        // config.Types unchanged, while edits made to an item do reach the config.
        Types = new ObservableCollection<NonmodelableType>(config.Types);
    }

    public NonmodelableConfig Config { get; }

    public ObservableCollection<NonmodelableType> Types { get; }

    [ObservableProperty]
    private NonmodelableType? _selectedType;

    /// <summary>
    /// The defaults return false without showing anything, so both commands have no visible effect
    /// until the host replaces these delegates.
    /// </summary>
    public Func<NonmodelableTypeEditorViewModel, bool> ShowEditorDialog { get; set; } = _ => false;

    public Func<NonmodelableExceptionsViewModel, bool> ShowExceptionsDialog { get; set; } = _ => false;

    [RelayCommand]
    private void EditType() {
        if (SelectedType != null) {
            ShowEditorDialog(new NonmodelableTypeEditorViewModel(SelectedType));
        }
    }

    [RelayCommand]
    private void EditExceptions() => ShowExceptionsDialog(new NonmodelableExceptionsViewModel(Config));
}

/// <summary>Редактор одного типа второй версии.</summary>
public sealed partial class NonmodelableTypeEditorViewModel : ObservableObject {
    public NonmodelableTypeEditorViewModel(NonmodelableType type) => Type = type;

    public NonmodelableType Type { get; }

    public event Action<bool> CloseRequested;

    [RelayCommand]
    private void Ok() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}

/// <summary>Общие исключения второй версии.</summary>
public sealed partial class NonmodelableExceptionsViewModel : ObservableObject {
    public NonmodelableExceptionsViewModel(NonmodelableConfig config) =>
        Exceptions = new ObservableCollection<NonmodelableExceptionRule>(config.Exceptions);

    public ObservableCollection<NonmodelableExceptionRule> Exceptions { get; }

    public event Action<bool> CloseRequested;

    [RelayCommand]
    private void Ok() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}

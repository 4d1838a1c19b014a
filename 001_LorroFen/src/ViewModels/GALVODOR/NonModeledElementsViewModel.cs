/*
 * Edits the placed dummy instances of one family type as a list of rows. The constructor loads the
 * existing instances of the type resolved from the settings. Add and Remove change only the
 * in-memory list, and removed placed rows are queued in _deleted. Apply writes everything to the
 * model in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models.GALVODOR;
using LorroFen.Services;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.GALVODOR.Nonmodelable;

namespace LorroFen.ViewModels.GALVODOR;

/// <summary>
/// Первая версия немоделируемых: строки пустышек выбранного семейства — добавить, изменить,
/// удалить и применить к модели.
/// </summary>
public sealed partial class NonModeledElementsViewModel : ObservableObject {
    private readonly Document _doc;
    private readonly INonModeledElementsService _elements;
    private readonly NonModeledSettingsModel _settings;
    private readonly List<ElementId> _deleted = new();

    public NonModeledElementsViewModel(Document doc, INonModeledSettingsService settingsService, INonModeledElementsService elements) {
        _doc = doc;
        _elements = elements;
        _settings = settingsService.LoadSettings(doc);
        // When no type resolves, the list starts empty.
        FamilySymbolInfo? symbol = NmPlacement.ResolveSymbol(doc, elements, _settings);
        if (symbol != null) {
            foreach (ManualItemModel item in elements.GetExistingDummyInstances(doc, symbol.Id, _settings, null)) {
                Items.Add(item);
            }
        }
    }

    public ObservableCollection<ManualItemModel> Items { get; } = new();

    [ObservableProperty]
    private ManualItemModel? _selectedItem;

    [ObservableProperty]
    private string _message = string.Empty;

    [RelayCommand]
    private void Add() => Items.Add(new ManualItemModel());

    [RelayCommand]
    private void Remove() {
        if (SelectedItem == null) {
            return;
        }

        // Only rows already in the model need deleting there; unplaced rows are just dropped from
        // the list.
        if (SelectedItem.IsPlaced) {
            _deleted.Add(SelectedItem.RevitElementId);
        }

        Items.Remove(SelectedItem);
    }

    /// <summary>Удаляет убранные строки, обновляет размещённые и размещает новые непустые.</summary>
    [RelayCommand]
    private void Apply() {
        // With no usable type, the reason is shown and the model is not touched.
        FamilySymbolInfo? symbol = NmPlacement.EnsureSymbol(_doc, _elements, _settings, out string? problem);
        if (symbol == null) {
            Message = problem ?? string.Empty;
            return;
        }

        using Transaction transaction = new(_doc, "LorroFen: немоделируемые элементы");
        transaction.Start();
        try {
            // Order inside the transaction: queued deletions, then updates of placed rows, then
            // placement of new rows. New rows that are empty are skipped.
            foreach (ElementId id in _deleted) {
                _elements.DeleteDummyInstance(_doc, id);
            }

            foreach (ManualItemModel item in Items) {
                if (item.IsPlaced) {
                    _elements.UpdateDummyInstance(_doc, _settings, item);
                } else if (!item.IsEmpty) {
                    _elements.PlaceDummyInstance(_doc, symbol.Id, _settings, item);
                }
            }

            transaction.Commit();
            // Cleared only after commit, so a failed apply keeps the queued deletions for the next
            // attempt.
            _deleted.Clear();
            Message = "Изменения применены.";
        } catch (Exception ex) {
            // Rolling back undoes every deletion, update and placement of this apply together.
            transaction.RollBack();
            Message = "Не применено: " + ex.Message;
        }
    }
}

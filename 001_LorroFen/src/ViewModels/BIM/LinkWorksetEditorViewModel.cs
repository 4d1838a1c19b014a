/*
 * Edits, for each Revit link instance, the workset of the instance, the workset of its type and
 * its pin state, then writes all edits through one service call. LinkWorksetEditorViewModel lists
 * the user worksets once and builds a LinkRowViewModel for each link instance with its current
 * values. Each row keeps those original values to report which of its three values differ.
 * ApplyChanges collects only the changed values into three maps and sends them to the service. It
 * shows the updated count and the skipped items, then reloads the rows so that the applied values
 * become the new originals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Services;
using LorroFen.Services.Common.Logging;
using Microsoft.Extensions.Logging;

namespace LorroFen.ViewModels.BIM;

/// <summary>Рабочий набор в выпадающем списке строки; равен другому с тем же Id.</summary>
public sealed record WorksetItem(WorksetId Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>Строка связи: РН экземпляра, РН типа и закрепление, с исходными значениями.</summary>
public sealed partial class LinkRowViewModel : ObservableObject
{
    private readonly WorksetItem _instanceWorkset;
    private readonly WorksetItem _typeWorkset;
    private readonly bool _pinned;

    public LinkRowViewModel(ElementId instanceId, ElementId typeId, string name,
        WorksetItem instanceWorkset, WorksetItem typeWorkset, bool pinned)
    {
        InstanceId = instanceId;
        TypeId = typeId;
        Name = name;
        // The original values go into readonly fields next to the editable ones. The backing
        // fields are set directly, so the constructor raises no change notifications.
        _instanceWorkset = _selectedInstanceWorkset = instanceWorkset;
        _typeWorkset = _selectedTypeWorkset = typeWorkset;
        _pinned = _isPinned = pinned;
    }

    public ElementId InstanceId { get; }

    public ElementId TypeId { get; }

    public string Name { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChanged))]
    private WorksetItem _selectedInstanceWorkset;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChanged))]
    private WorksetItem _selectedTypeWorkset;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChanged))]
    private bool _isPinned;

    /// <summary>
    /// The static Equals handles null. A link whose workset is not a user workset gets null from
    /// Find, and it stays unchanged as long as the selection stays null.
    /// </summary>
    public bool InstanceWorksetChanged => !Equals(SelectedInstanceWorkset, _instanceWorkset);

    public bool TypeWorksetChanged => !Equals(SelectedTypeWorkset, _typeWorkset);

    public bool PinChanged => IsPinned != _pinned;

    public bool IsChanged => InstanceWorksetChanged || TypeWorksetChanged || PinChanged;
}

/// <summary>Окно «Редактор РН связей»: правки копятся в строках и применяются одной транзакцией.</summary>
public sealed partial class LinkWorksetEditorViewModel : ObservableObject
{
    private readonly Document _doc;
    private readonly ILinkWorksetService _service;

    public LinkWorksetEditorViewModel(Document doc, ILinkWorksetService service)
    {
        _doc = doc;
        _service = service;
        // Worksets are read only here, so a workset created later appears only when the window is
        // reopened.
        Worksets = service.GetUserWorksets(doc).Select(w => new WorksetItem(w.Id, w.Name)).ToList();
        Load();
    }

    public IReadOnlyList<WorksetItem> Worksets { get; }

    public ObservableCollection<LinkRowViewModel> Links { get; } = new();

    [ObservableProperty]
    private string _statusText = "";

    public bool HasPendingChanges => ChangedCount > 0;

    /// <summary>Число связей с неприменёнными правками.</summary>
    public int ChangedCount => Links.Count(r => r.IsChanged);

    private void Load()
    {
        Links.Clear();
        foreach (var link in _service.GetLinkInstances(_doc))
        {
            // If the type element is not found, type?.WorksetId is null, Find matches nothing, and
            // the row shows no type workset.
            var type = _doc.GetElement(link.GetTypeId());
            Links.Add(new LinkRowViewModel(link.Id, link.GetTypeId(), link.Name,
                Find(link.WorksetId), Find(type?.WorksetId), link.Pinned));
        }
    }

    /// <summary>
    /// Returns null when no listed user workset has this id.
    /// </summary>
    private WorksetItem Find(WorksetId id) => Worksets.FirstOrDefault(w => w.Id == id);

    [RelayCommand]
    private void Apply() => ApplyChanges();

    /// <summary>Применить правки; false — сбой, окно остаётся открытым.</summary>
    public bool ApplyChanges()
    {
        // Only changed rows are used. A changed value whose selection is null is dropped, so a
        // cleared drop-down list sends nothing.
        var changed = Links.Where(r => r.IsChanged).ToList();
        var instances = changed.Where(r => r.InstanceWorksetChanged && r.SelectedInstanceWorkset != null)
            .ToDictionary(r => r.InstanceId, r => r.SelectedInstanceWorkset.Id);
        var types = new Dictionary<ElementId, WorksetId>();
        foreach (var r in changed.Where(r => r.TypeWorksetChanged && r.SelectedTypeWorkset != null))
            types[r.TypeId] = r.SelectedTypeWorkset.Id;
        // Pin changes are keyed by instance id and carry the new pin state.
        var pins = changed.Where(r => r.PinChanged).ToDictionary(r => r.InstanceId, r => r.IsPinned);

        try
        {
            var result = _service.UpdateWorksets(_doc, instances, types, pins);
            StatusText = result.Skipped.Count == 0
                ? $"Применено изменений: {result.Updated}"
                : $"Применено изменений: {result.Updated}. Пропущено: {string.Join("; ", result.Skipped)}";
        }
        catch (Exception ex)
        {
            Log.For<LinkWorksetEditorViewModel>().LogError(ex, "Не удалось применить РН связей");
            StatusText = "Ошибка: " + ex.Message;
            // On failure the rows keep their edits and the status shows the error message.
            return false;
        }

        // The rows are read back from the model: what was applied becomes the new original state.
        Load();
        return true;
    }
}

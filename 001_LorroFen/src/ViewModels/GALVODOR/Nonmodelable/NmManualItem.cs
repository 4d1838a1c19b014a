using System;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR;
using LorroFen.ViewModels.GALVODOR.Specification3;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// A manual specification row: which category it is placed into, what
/// it holds, and whether it is in the model or waiting to be applied.
/// </summary>
public sealed partial class NmManualItem : ObservableObject {
    private readonly Action _changed;

    public NmManualItem(ManualItemModel item, string typeId, bool placed, Action changed) {
        Item = item;
        TypeId = typeId;
        _changed = changed;
        // A row starts as "Placed" or "New"; "Changed" appears only after an edit to a placed row.
        State = placed ? "Placed" : "New";
    }

    /// <summary>The wrapped model row.</summary>
    public ManualItemModel Item { get; }

    /// <summary>
    /// The key of the type the row is placed into.
    /// </summary>
    public string TypeId { get; set; }

    /// <summary>
    /// Grouping system.
    /// </summary>
    public string SystemName {
        get => Item.SystemName;
        set => Set(() => Item.SystemName = value ?? string.Empty);
    }

    /// <summary>
    /// The position value.
    /// </summary>
    public string Position {
        get => Item.Position;
        set => Set(() => Item.Position = value ?? string.Empty);
    }

    public string Description {
        get => Item.Description;
        set => Set(() => Item.Description = value ?? string.Empty);
    }

    public string Mark {
        get => Item.Mark;
        set => Set(() => Item.Mark = value ?? string.Empty);
    }

    public string Article {
        get => Item.Article;
        set => Set(() => Item.Article = value ?? string.Empty);
    }

    public string Manufacturer {
        get => Item.Manufacturer;
        set => Set(() => Item.Manufacturer = value ?? string.Empty);
    }

    /// <summary>
    /// The unit, as a plain text column.
    /// </summary>
    public string Unit {
        get => Item.Unit;
        set => Set(() => Item.Unit = value ?? string.Empty);
    }

    public string Note {
        get => Item.Note;
        set => Set(() => Item.Note = value ?? string.Empty);
    }

    /// <summary>
    /// Blank writes 0.
    /// </summary>
    public string Quantity {
        // Zero shows as blank, matching a blank entry being stored as zero.
        get => Item.Quantity > 0 ? Numbers.Format(Item.Quantity) : string.Empty;
        // Bad or negative input also writes zero, so the previous quantity is lost rather than
        // kept.
        set => Set(() => Item.Quantity =
            Numbers.TryParse(value, out double v) && v >= 0 ? v : 0);
    }

    /// <summary>
    /// Blank writes 0.
    /// </summary>
    public string Mass {
        get => Item.Mass > 0 ? Numbers.Format(Item.Mass) : string.Empty;
        set => Set(() => Item.Mass = Numbers.TryParse(value, out double v) && v >= 0 ? v : 0);
    }

    /// <summary>
    /// The element already in the model, if any.
    /// </summary>
    public ElementId ElementId => Item.RevitElementId;

    /// <summary>
    /// Whether the model row is placed.
    /// </summary>
    public bool IsPlaced => Item.IsPlaced;

    public bool IsPending => State != "Placed";

    public string StatusText => State switch {
        "Placed" => "В модели",
        "Changed" => "Изменено",
        _ => "Не применено"
    };

    /// <summary>
    /// The badge kind the theme styles.
    /// </summary>
    public string StatusKind => State == "Placed" ? "Success" : "Accent";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusKind), nameof(IsPending))]
    private string _state;

    private void Set(Action apply) {
        apply();
        // Only a placed row moves to "Changed"; a new row stays not applied, which reads the same
        // in the status.
        if (State == "Placed") {
            State = "Changed";
        }

        // Every property is refreshed, since one field edit also changes the status, badge and
        // pending flag.
        OnPropertyChanged(string.Empty);
        _changed();
    }

    /// <summary>
    /// Called by the table after a successful apply.
    /// </summary>
    public void MarkPlaced() {
        // Setting the state already notifies status, badge and pending; IsPlaced reads the model,
        // so it is raised separately.
        State = "Placed";
        OnPropertyChanged(nameof(IsPlaced));
    }
}

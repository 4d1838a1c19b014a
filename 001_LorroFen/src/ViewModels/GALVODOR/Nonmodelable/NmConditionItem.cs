/*
 * Wraps one NmCondition for binding in a rule or exclusion list. Each setter writes straight into
 * the wrapped model and raises its own change notice. It then calls the owner's changed callback,
 * and it does nothing when the value is the same. The Remove command hands the item back to the
 * owner's remove callback, which takes it out of both the model and the owner's list.
 */
using System;
using System.Collections.Generic;
using LorroFen.Core.Nonmodelable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// One condition of a rule: parameter, comparison and value.
/// </summary>
public sealed partial class NmConditionItem : ObservableObject {
    /// <summary>
    /// The owner's callback after every real edit; the window view model passes its Invalidate, so
    /// an edit recalculates once a calculation has run.
    /// </summary>
    private readonly Action _changed;
    private readonly Action<NmConditionItem> _remove;

    public NmConditionItem(NmCondition model, Action changed, Action<NmConditionItem> remove) {
        Model = model;
        _changed = changed;
        _remove = remove;
    }

    /// <summary>The wrapped model condition.</summary>
    public NmCondition Model { get; }

    /// <summary>
    /// One static list shared by every item, so all combo boxes bind to the same LabeledValue
    /// instances that the Op getter returns.
    /// </summary>
    public static IReadOnlyList<LabeledValue<NmOp>> Ops { get; } = new[] {
        new LabeledValue<NmOp>(NmOp.Contains, "содержит"),
        new LabeledValue<NmOp>(NmOp.Equals, "равно"),
        new LabeledValue<NmOp>(NmOp.StartsWith, "начинается с"),
        new LabeledValue<NmOp>(NmOp.NotContains, "не содержит")
    };

    public string Parameter {
        get => Model.Parameter;
        set {
            // A null from the binding is ignored, so the condition keeps its last parameter name.
            if (value == null || Model.Parameter == value) {
                return;
            }

            Model.Parameter = value;
            OnPropertyChanged();
            _changed();
        }
    }

    public LabeledValue<NmOp> Op {
        // Finds the entry whose value equals the model's operator; an operator absent from Ops
        // shows as the first entry without changing the model.
        get => Array.Find((LabeledValue<NmOp>[])Ops, o => o.Value == Model.Op) ?? Ops[0];
        set {
            if (value == null || Model.Op == value.Value) {
                return;
            }

            Model.Op = value.Value;
            OnPropertyChanged();
            _changed();
        }
    }

    public string Value {
        get => Model.Value;
        set {
            if (Model.Value == value) {
                return;
            }

            // A null value is stored as an empty string.
            Model.Value = value ?? string.Empty;
            OnPropertyChanged();
            _changed();
        }
    }

    [RelayCommand]
    private void Remove() {
        _remove(this);
    }
}

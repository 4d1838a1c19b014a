/*
 * Wraps one NmBasis line for editing. Tag and Text edits go straight into the model, raise a
 * property change and then call the owner's change callback. The Remove command passes this item
 * to the owner's remove callback.
 */
using System;
using System.Collections.Generic;
using LorroFen.Core.Nonmodelable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// One basis line of the type window - a code and its quoted text.
/// </summary>
public sealed partial class NmBasisItem : ObservableObject {
    private readonly Action _changed;
    private readonly Action<NmBasisItem> _remove;

    public NmBasisItem(NmBasis model, Action changed, Action<NmBasisItem> remove) {
        Model = model;
        _changed = changed;
        _remove = remove;
    }

    /// <summary>The wrapped model line.</summary>
    public NmBasis Model { get; }

    /// <summary>The codes the code box offers.</summary>
    public IReadOnlyList<string> Tags => NmLabels.BasisTags;

    public string Tag {
        get => Model.Tag;
        set {
            // A null tag is ignored rather than stored. Setting the same tag again raises no
            // change and skips the callback.
            if (value == null || Model.Tag == value) {
                return;
            }

            Model.Tag = value;
            OnPropertyChanged();
            _changed();
        }
    }

    public string Text {
        get => Model.Text;
        set {
            if (Model.Text == value) {
                return;
            }

            // Unlike Tag, a null text is stored as an empty string. The check above compares the
            // raw value, so null against a non-empty text reaches this line.
            Model.Text = value ?? string.Empty;
            OnPropertyChanged();
            _changed();
        }
    }

    [RelayCommand]
    private void Remove() {
        _remove(this);
    }
}

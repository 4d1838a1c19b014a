/*
 * Wraps one NmPipeFixtureStep for grid editing. Each of the three text properties parses the typed
 * value and writes it into the model only if it is a non-negative number, then notifies the owner
 * through the change callback. Remove passes the item to the owner's remove callback.
 */
using System;
using LorroFen.Core.Nonmodelable;
using LorroFen.ViewModels.GALVODOR.Specification3;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// One row of the pipe fixtures step table - диаметр сверху и масса.
/// </summary>
public sealed partial class NmPipeStepItem : ObservableObject {
    private readonly Action _changed;
    private readonly Action<NmPipeStepItem> _remove;

    public NmPipeStepItem(NmPipeFixtureStep model, Action changed, Action<NmPipeStepItem> remove) {
        Model = model;
        _changed = changed;
        _remove = remove;
    }

    /// <summary>The wrapped model step.</summary>
    public NmPipeFixtureStep Model { get; }

    public string Diameter {
        get => Numbers.Format(Model.DiameterUpToMm);
        set {
            // Text that fails to parse, or a negative number, leaves the model untouched and skips
            // the callback, so "-5" keeps the old diameter.
            if (Numbers.TryParse(value, out double v) && v >= 0) {
                Model.DiameterUpToMm = v;
                _changed();
            }

            // This is raised even when the input was rejected, so the box re-reads the getter and
            // shows the stored value instead of the rejected text.
            OnPropertyChanged();
        }
    }

    public string Bare {
        get => Numbers.Format(Model.MassBare);
        set {
            if (Numbers.TryParse(value, out double v) && v >= 0) {
                Model.MassBare = v;
                _changed();
            }

            OnPropertyChanged();
        }
    }

    public string Insulated {
        get => Numbers.Format(Model.MassInsulated);
        set {
            if (Numbers.TryParse(value, out double v) && v >= 0) {
                Model.MassInsulated = v;
                _changed();
            }

            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private void Remove() {
        _remove(this);
    }
}

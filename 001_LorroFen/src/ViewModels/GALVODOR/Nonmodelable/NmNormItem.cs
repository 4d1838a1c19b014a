using System;
using System.Collections.Generic;
using System.Linq;
using LorroFen.Core.Nonmodelable;
using LorroFen.ViewModels.GALVODOR.Specification3;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// One norm of the table - where it counts, from what, by what.
/// </summary>
public sealed partial class NmNormItem : ObservableObject {
    private readonly NmType _type;
    private readonly Action _changed;
    private readonly Action<NmNormItem> _remove;

    public NmNormItem(NmType type, NmNorm model, Action changed, Action<NmNormItem> remove)
    {
        _type = type;
        Model = model;
        _changed = changed;
        _remove = remove;
    }

    /// <summary>The wrapped model norm.</summary>
    public NmNorm Model { get; }

    /// <summary>The counting places.</summary>
    public IReadOnlyList<LabeledValue<NmWhere>> Targets => NmLabels.Targets;

    /// <summary>The sources.</summary>
    public IReadOnlyList<LabeledValue<NmBase>> Bases => NmLabels.Bases;

    /// <summary>The ways of measuring.</summary>
    public IReadOnlyList<LabeledValue<NmNormKind>> Kinds => NmLabels.Kinds;

    public LabeledValue<NmWhere> Target {
        // An unknown stored target falls back to the first listed target instead of showing an
        // empty box.
        get => NmLabels.Targets.FirstOrDefault(t => t.Value == Model.Target) ?? NmLabels.Targets[0];
        set {
            if (value == null || Model.Target == value.Value) {
                return;
            }

            Model.Target = value.Value;
            Refresh();
        }
    }

    /// <summary>
    /// Picking glue or tape switches a norm over to a formula: the kind
    /// becomes constant, the target becomes pipes, and a default
    /// coefficient is set when none is given.
    /// </summary>
    public LabeledValue<NmBase> Base {
        // First throws if the stored base has no label, unlike Target, which falls back.
        get => NmLabels.Bases.First(b => b.Value == Model.Base);
        set {
            if (value == null || Model.Base == value.Value) {
                return;
            }

            Model.Base = value.Value;
            // The switch to a formula runs only on a change of base; moving back off a formula
            // keeps the constant kind, pipes target and coefficient.
            if (IsFormula) {
                Model.Kind = NmNormKind.Constant;
                Model.Target = NmWhere.Pipes;
                if (Model.Value <= 0) {
                    // Only a missing or zero coefficient is replaced: 0.3 for glue, 1.1 for tape;
                    // a typed value survives the switch.
                    Model.Value = Model.Base == NmBase.GlueFormula ? 0.3 : 1.1;
                }
            }

            Refresh();
        }
    }

    public LabeledValue<NmNormKind> Kind {
        get => NmLabels.Kinds.First(k => k.Value == Model.Kind);
        set {
            if (value == null || Model.Kind == value.Value) {
                return;
            }

            Model.Kind = value.Value;
            Refresh();
        }
    }

    public string Value {
        get => Numbers.Format(Model.Value);
        set {
            if (Numbers.TryParse(value, out double v) && v >= 0) {
                Model.Value = v;
                _changed();
            }

            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Glue and tape: a ratio written into the rule instead of read
    /// from a table.
    /// </summary>
    public bool IsFormula => Model.Base is NmBase.GlueFormula or NmBase.TapeFormula;

    public bool ShowKind => !IsFormula;

    /// <summary>
    /// A constant is typed right away, and so is a formula's coefficient.
    /// </summary>
    public bool ShowValue => ShowKind ? Model.Kind == NmNormKind.Constant : IsFormula;

    public bool ShowTableHint => !ShowValue;

    /// <summary>
    /// The label in front of a formula's coefficient.
    /// </summary>
    public string Coefficient {
        get {
            switch (Model.Base) {
                case NmBase.GlueFormula:
                    return "z =";
                default:
                    return "k =";
            }
        }
    }

    public string UnitText {
        get {
            switch (Model.Base) {
                case NmBase.GlueFormula:
                    return "л/м² швов";
                case NmBase.TapeFormula:
                    return "× [1 + π·Dиз/ℓ]";
                default:
                    // For a table-based norm the unit reads as the type's unit per unit of the
                    // base, for example "m/m".
                    return $"{_type.Unit}/{NmLabels.BaseUnit(Model.Base)}";
            }
        }
    }

    /// <summary>
    /// Change the control values shown after a field switches over.
    /// </summary>
    public void Refresh() {
        // An empty name tells WPF that every property changed, because one field switch alters
        // visibility, labels and units together.
        OnPropertyChanged(string.Empty);
        _changed();
    }

    [RelayCommand]
    private void Remove() {
        _remove(this);
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorroFen.Core.Nonmodelable;
using LorroFen.ViewModels.GALVODOR.Specification3;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// The conditions of a rule and what the rule catches in the model.
/// </summary>
public sealed partial class NmRuleEditor : ObservableObject {
    private readonly Action _changed;
    private readonly Func<NmRule, IEnumerable<NmFoundType>> _find;
    private readonly NmCatalog _catalog;

    /// <summary>
    /// The rule's conditions, each in its own editor item.
    /// </summary>
    public ObservableCollection<NmConditionItem> Conditions { get; } = new();

    /// <summary>
    /// Refreshed on every change, because the counting runs over the
    /// actual model.
    /// </summary>
    public ObservableCollection<NmFoundType> Found { get; } = new();

    public NmRuleEditor(NmCatalog catalog, NmRule rule, bool showTube, Action changed,
        Func<NmRule, IEnumerable<NmFoundType>> find, IEnumerable<string> parameters) {
        _catalog = catalog;
        Rule = rule;
        ShowTube = showTube;
        _changed = changed;
        _find = find;
        Parameters = parameters.ToList();
        // Each option callback writes the rule, moves the mark to the picked option and recounts
        // what the rule catches.
        WhereOptions = SpecOptions.Create(NmLabels.Where, rule.Where, w => {
            Rule.Where = w;
            SpecOptions.Mark(WhereOptions, w);
            Changed();
        });
        MatchOptions = SpecOptions.Create(NmLabels.Match, rule.Match, m => {
            Rule.Match = m;
            SpecOptions.Mark(MatchOptions, m);
            Changed();
        });
        foreach (NmCondition c in rule.Conditions) {
            Conditions.Add(Item(c));
        }

        // The found list is filled at once, so the editor opens with the current catch rather than
        // an empty list.
        RefreshFound();
    }

    /// <summary>The wrapped model rule.</summary>
    public NmRule Rule { get; }

    /// <summary>
    /// Whether the tube length box is shown.
    /// </summary>
    public bool ShowTube { get; }

    /// <summary>The parameter names offered for the conditions.</summary>
    public IReadOnlyList<string> Parameters { get; }

    public ObservableCollection<SpecOption<NmWhere>> WhereOptions { get; }

    public ObservableCollection<SpecOption<NmMatch>> MatchOptions { get; }

    public bool HasNoFound => Found.Count == 0;

    public string MinThickness {
        // Null, zero or negative shows as a blank box, meaning no bound.
        get => Rule.MinThicknessMm is > 0 ? Numbers.Format(Rule.MinThicknessMm.Value) : string.Empty;
        set {
            // A blank, unparsable or non-positive entry clears the bound to null rather than
            // keeping the old one.
            Rule.MinThicknessMm = Numbers.TryParse(value, out double v) && v > 0 ? v : null;
            OnPropertyChanged();
            Changed();
        }
    }

    public string MaxThickness {
        get => Rule.MaxThicknessMm is > 0 ? Numbers.Format(Rule.MaxThicknessMm.Value) : string.Empty;
        set {
            Rule.MaxThicknessMm = Numbers.TryParse(value, out double v) && v > 0 ? v : null;
            OnPropertyChanged();
            Changed();
        }
    }

    public string TubeLength {
        get => Numbers.Format(Rule.TubeLengthM);
        set {
            // Tube length must stay positive; bad input keeps the old length. Only the outer
            // change callback runs here, so the found list is not recounted.
            if (Numbers.TryParse(value, out double v) && v > 0) {
                Rule.TubeLengthM = v;
                _changed();
            }

            OnPropertyChanged();
        }
    }

    public bool SmokeOnly {
        get => Rule.SmokeOnly;
        set {
            if (Rule.SmokeOnly == value) {
                return;
            }

            Rule.SmokeOnly = value;
            OnPropertyChanged();
            Changed();
        }
    }

    /// <summary>
    /// The catalog's smoke system prefixes as one string; a blank value
    /// restores the defaults.
    /// </summary>
    public string SmokePrefixes {
        get => string.Join("; ", _catalog.SmokeSystemPrefixes);
        set {
            List<string> l = Numbers.ParseWords(value);
            // A blank or wordless entry restores the catalog defaults, so the prefix list is never
            // left empty. This writes to the shared catalog, not only this rule.
            _catalog.SmokeSystemPrefixes = l.Count > 0 ? l : NmCatalog.DefaultSmokePrefixes();
            OnPropertyChanged();
            Changed();
        }
    }

    /// <summary>
    /// A new condition on the manufacturer, with a blank value.
    /// </summary>
    [RelayCommand]
    private void AddCondition() {
        // The condition is added to the model rule and the item list together, so both stay in the
        // same order.
        NmCondition c = new("Изготовитель", NmOp.Contains, string.Empty);
        Rule.Conditions.Add(c);
        Conditions.Add(Item(c));
        Changed();
    }

    private NmConditionItem Item(NmCondition c) {
        // Removal also updates both lists, then recounts, so the catch follows the shown
        // conditions.
        return new NmConditionItem(c, Changed, item => {
            Rule.Conditions.Remove(item.Model);
            Conditions.Remove(item);
            Changed();
        });
    }

    /// <summary>
    /// Every edit that can change the catch recounts before telling the owner.
    /// </summary>
    private void Changed() {
        RefreshFound();
        _changed();
    }

    /// <summary>
    /// Fill the list of what the current rule catches.
    /// </summary>
    public void RefreshFound() {
        // The list is rebuilt in place so bindings keep the same collection instance.
        Found.Clear();
        foreach (NmFoundType f in _find(Rule)) {
            Found.Add(f);
        }

        OnPropertyChanged(nameof(HasNoFound));
    }
}

/// <summary>
/// What the rule catches in its current state, and what it counts
/// for.
/// </summary>
public sealed class NmFoundType {
    /// <summary>
    /// True when another norm takes the part before this one.
    /// </summary>
    public bool IsTaken => TakenBy.Length > 0;

    /// <summary>
    /// A part not taken by an earlier norm is counted by this one.
    /// </summary>
    public bool IsOurs => !IsTaken;

    public string Name { get; set; } = string.Empty;

    public string Amount { get; set; } = string.Empty;

    public string TakenBy { get; set; } = string.Empty;
}

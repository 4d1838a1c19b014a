/*
 * Supplies the fixed lists that combo boxes and option lists bind to: each enum choice paired with
 * its Russian label, tuple lists that add an optional hint, and a lookup of the unit for each
 * base. The lists are static properties, so every view shares one instance of each. LabeledValue
 * returns its label from ToString, so a control that prints the item directly shows the label and
 * not the type name.
 */
using System.Collections.Generic;
using LorroFen.Core.Nonmodelable;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// A value with its label for a combo box; ToString gives the label.
/// </summary>
public sealed class LabeledValue<T> {
    public LabeledValue(T value, string label) {
        Value = value;
        Label = label;
    }

    public T Value { get; }

    public string Label { get; }

    public override string ToString() => Label;
}

/// <summary>
/// The Russian labels of the calculation's choices.
/// </summary>
public static class NmLabels {
    /// <summary>
    /// Order here is the order shown; the same three targets appear again in Where with different
    /// labels and hints.
    /// </summary>
    public static IReadOnlyList<LabeledValue<NmWhere>> Targets { get; } = new[] {
        new LabeledValue<NmWhere>(NmWhere.Pipes, "Трубы"),
        new LabeledValue<NmWhere>(NmWhere.Ducts, "Воздуховоды"),
        new LabeledValue<NmWhere>(NmWhere.All, "Трубы и воздуховоды")
    };

    /// <summary>
    /// GlueFormula and TapeFormula are not named in BaseUnit, so they fall through to its default
    /// of metres.
    /// </summary>
    public static IReadOnlyList<LabeledValue<NmBase>> Bases { get; } = new[] {
        new LabeledValue<NmBase>(NmBase.Length, "Длина"),
        new LabeledValue<NmBase>(NmBase.Area, "Площадь"),
        new LabeledValue<NmBase>(NmBase.Joints, "Стыки трубок"),
        new LabeledValue<NmBase>(NmBase.Fittings, "Фитинги"),
        new LabeledValue<NmBase>(NmBase.GlueFormula, "Клей — формула"),
        new LabeledValue<NmBase>(NmBase.TapeFormula, "Лента — формула"),
        new LabeledValue<NmBase>(NmBase.InsulationQuantity, "Количество изоляции")
    };

    public static IReadOnlyList<LabeledValue<NmNormKind>> Kinds { get; } = new[] {
        new LabeledValue<NmNormKind>(NmNormKind.Constant, "Постоянная"),
        new LabeledValue<NmNormKind>(NmNormKind.ByThickness, "По толщине"),
        new LabeledValue<NmNormKind>(NmNormKind.ByFireRating, "По огнестойкости")
    };

    /// <summary>
    /// Plain strings, not labeled values: the tags from NmBasisTags are shown just as they are
    /// stored.
    /// </summary>
    public static IReadOnlyList<string> BasisTags { get; } = new[] {
        NmBasisTags.Norm, NmBasisTags.Maker, NmBasisTags.Source, NmBasisTags.Fix
    };

    /// <summary>
    /// Tuples of label, value and hint for option lists; Match has no hints and passes null for
    /// each.
    /// </summary>
    public static IEnumerable<(string Label, NmWhere Value, string? Hint)> Where { get; } = new (string, NmWhere, string?)[] {
        ("Трубы", NmWhere.Pipes, "Изоляция трубопроводов"),
        ("Воздуховоды", NmWhere.Ducts, "Изоляция воздуховодов"),
        ("Всё", NmWhere.All, "Изоляция труб и воздуховодов")
    };

    public static IEnumerable<(string Label, NmMatch Value, string? Hint)> Match { get; } = new (string, NmMatch, string?)[] {
        ("Любое условие", NmMatch.Any, null),
        ("Все условия", NmMatch.All, null)
    };

    /// <summary>The unit of one base, for "unit per base" labels.</summary>
    public static string BaseUnit(NmBase @base) => @base switch {
        NmBase.Length => "м",
        NmBase.Area => "м²",
        NmBase.Joints => "стык",
        NmBase.Fittings => "шт",
        NmBase.InsulationQuantity => "ед. изоляции",
        _ => "м"
    };
}

using System.Linq;
using LorroFen.Core.Nonmodelable;
using LorroFen.ViewModels.GALVODOR.Specification3;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// One row of the count preview: a planned change with its catalog type.
/// </summary>
public sealed class NmResultRow {
    public NmResultRow(NmPlanRow plan, NmType? type) {
        Plan = plan;
        // The name comes from the catalog type first, then from the placed element; a row with
        // neither is marked as removed from the catalog.
        string? name = type?.Name ?? plan.Placed?.Name;
        Name = name ?? "(позиция удалена из каталога)";
        Unit = type?.Unit ?? string.Empty;
        Basis = type == null
            ? string.Empty
            : string.Join("\n", type.Basis.Select(b => $"{b.Tag}: {b.Text}"));
    }

    /// <summary>The wrapped plan row.</summary>
    public NmPlanRow Plan { get; }

    public string Name { get; }

    public string Unit { get; }

    /// <summary>
    /// The type's basis lines, one per line.
    /// </summary>
    public string Basis { get; }

    /// <summary>
    /// The system the row belongs to.
    /// </summary>
    public string System => Plan.System;

    /// <summary>
    /// The plan's note, blank for a row to be deleted.
    /// </summary>
    public string Note => Plan.Change == NmChange.Delete ? string.Empty : Plan.Note;

    /// <summary>
    /// The id of the element already in the model; null for a new row.
    /// </summary>
    public long? ElementId => Plan.Placed?.ElementId;

    /// <summary>
    /// A new row has no element, so a dash is shown in place of an id.
    /// </summary>
    public string IdText => Plan.Placed?.ElementId.ToString() ?? "—";

    /// <summary>
    /// False for a new row.
    /// </summary>
    public bool IsPlaced => Plan.Placed != null;

    /// <summary>
    /// A row to be deleted always reports zero; a missing result also counts as zero.
    /// </summary>
    public string NewQuantity =>
        Plan.Change == NmChange.Delete ? "0" : Numbers.Format(Plan.Result?.Quantity ?? 0);

    /// <summary>
    /// The old quantity shows only for a placed row that changes or is deleted; an unchanged row
    /// shows one number.
    /// </summary>
    public string OldQuantity =>
        Plan.Placed != null && Plan.Change != NmChange.Same
            ? Numbers.Format(Plan.Placed.Quantity)
            : string.Empty;

    public bool HasOld => OldQuantity.Length > 0;

    public bool IsPending => Plan.Change != NmChange.Same;

    public string Status => Plan.Change switch {
        NmChange.New => "Новая",
        NmChange.Changed => "Изменится",
        NmChange.Delete => "Будет удалена",
        _ => "Совпадает"
    };

    /// <summary>
    /// The badge kind the theme styles.
    /// </summary>
    public string StatusKind => Plan.Change switch {
        NmChange.New or NmChange.Changed => "Accent",
        NmChange.Delete => "Warning",
        _ => "Neutral"
    };
}

using System.Collections.Generic;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>Outcome of a write run — what changed, what was left alone, and why entries were skipped.</summary>
public sealed class SpecWriteResult
{
    public int Written { get; set; }
    public int Unchanged { get; set; }
    public int ExtrasCreated { get; set; }
    public int ExtrasUpdated { get; set; }
    public int ExtrasDeleted { get; set; }
    /// <summary>Skips bucketed by reason.</summary>
    public Dictionary<string, int> Skipped { get; } = new();

    /// <summary>
    /// A missing reason starts at count and an existing one adds to it, so repeated skips of one
    /// reason add up under a single key.
    /// </summary>
    public void Skip(string reason, int count = 1)
        => Skipped[reason] = Skipped.TryGetValue(reason, out var n) ? n + count : count;
}

/*
 * Collects the output of a layout run: placed tags, element ids left unplaced or dropped, and
 * named timing values. ConflictCount counts placements with at least one collision, so it is zero
 * when there are none.
 */
using System.Collections.Generic;

namespace LorroFen.Core.AutoTag;

public sealed class TagLayoutResult
{
    public List<TagPlacement> Placements { get; set; } = new();
    public List<long> Unplaced { get; set; } = new();
    public List<long> Dropped { get; set; } = new();

    public int ConflictCount
    {
        get
        {
            int count = 0;
            foreach (var placement in Placements)
            {
                if (placement.Collisions > 0)
                    count++;
            }
            return count;
        }
    }

    public List<System.Collections.Generic.KeyValuePair<string, long>> Timings { get; set; } = new();
}

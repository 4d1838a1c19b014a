using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Standards;

/// <summary>One opening as the host reports it.</summary>
public sealed class OpeningFact
{
    public long Id { get; set; }
    public string System { get; set; } = "";
    public int? Number { get; set; }
    public bool Deleted { get; set; }
}

public sealed class OpeningIssue
{
    public long Id { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>For a repair: a number that is both free and inside the registry's range — never one already taken.</summary>
    public int? NewNumber { get; set; }
}

public static class OpeningNumbering
{
    /// <summary>
    /// Every opening's number against the registry.
    ///
    /// A repair assigns the first FREE number of the opening's range; one already in use in that
    /// range is never chosen, so the fix cannot create the very fault it repairs.  When every
    /// number in the range is taken, there is nothing safe to give: the opening is reported
    /// and left alone rather than numbered out of range.
    /// </summary>
    public static List<OpeningIssue> Check(
        IEnumerable<OpeningFact> openings, IEnumerable<NumberRange> ranges)
    {
        // The first range whose system matches wins, ignoring case and surrounding spaces.
        var rangeList = ranges.ToList();
        var issues = new List<OpeningIssue>();

        var taken = new Dictionary<NumberRange, HashSet<int>>();
        var problems = new List<(OpeningFact o, NumberRange? range, string reason)>();

        // Ordered by id, so the element that keeps a duplicated number, and the free numbers
        // handed out, come out the same on every run. Deleted openings neither hold nor block a
        // number.
        foreach (var o in openings.Where(o => !o.Deleted).OrderBy(o => o.Id))
        {
            var range = rangeList.FirstOrDefault(r =>
                string.Equals(r.System.Trim(), (o.System ?? "").Trim(), System.StringComparison.CurrentCultureIgnoreCase));
            if (range is null)
            {
                problems.Add((o, null, $"система «{o.System}» без диапазона номеров"));
                continue;
            }

            // The used set is filled with every valid number in a first pass before any repair is
            // chosen, so a repair can never take a number that a later opening already holds.
            if (!taken.TryGetValue(range, out var set))
                taken[range] = set = new HashSet<int>();

            if (o.Number is null)
                problems.Add((o, range, "нет номера"));
            else if (o.Number < range.From || o.Number > range.To)
                problems.Add((o, range, $"номер {o.Number} вне {range.From}–{range.To} ({range.System})"));
            else if (!set.Add(o.Number.Value))
                problems.Add((o, range, $"номер {o.Number} повторяется"));
        }

        foreach (var (o, range, reason) in problems)
        {
            int? next = null;
            if (range is not null)
            {
                var set = taken[range];
                for (var n = range.From; n <= range.To; n++)
                    if (set.Add(n)) { next = n; break; }
            }

            issues.Add(new OpeningIssue
            {
                Id = o.Id,
                Reason = reason + (range is not null && next is null ? " — диапазон заполнен" : ""),
                NewNumber = next,
            });
        }

        return issues;
    }

    /// <summary>The value taken up to the next multiple.</summary>
    public static double RoundUp(double value, double multiple)
    {
        // A zero or negative multiple leaves the value as it is. Example: 1700 with a multiple of
        // 500 becomes 2000.
        if (multiple <= 0)
            return value;
        // Rounding the ratio first keeps 1600.0000001 from being taken up to the next multiple.
        return System.Math.Ceiling(System.Math.Round(value / multiple, 6)) * multiple;
    }
}

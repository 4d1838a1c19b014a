using System;
using System.Collections.Generic;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry;

/// <summary>Shelf-pack elevations onto a sheet below its placed views.</summary>
public sealed class ShelfPacker
{
    /// <summary>Free sheet region, top edge at the viewports' bottom.</summary>
    public Rect2 Field { get; }

    /// <summary>Gap between viewports and rows; feet.</summary>
    public double Gap { get; }

    /// <summary>Avoid rectangles (existing viewports on the sheet).</summary>
    public IReadOnlyList<Rect2> Occupied { get; }

    public ShelfPacker(Rect2 field, double gap, IReadOnlyList<Rect2>? occupied = null)
    {
        Field = field;
        Gap = gap;
        Occupied = occupied ?? Array.Empty<Rect2>();
    }

    /// <summary>
    /// Fills rows left to right and stacks them downward from Field.MaxY
    /// (Width x Height as given; the caller rotates slots first if needed).
    /// Every slot's Center is set to its placed viewport's center; slots are
    /// returned in placement order.
    /// </summary>
    public List<ViewportSlot> Pack(IReadOnlyList<ViewportSlot>? items)
    {
        var result = new List<ViewportSlot>();
        // Null and empty input both return an empty list, never null.
        if (items == null || items.Count == 0) return result;

        var rows = new List<List<ViewportSlot>>();
        var row = new List<ViewportSlot>();
        double rowLeft = Field.MinX;

        foreach (var slot in items)
        {
            // The row.Count check lets an item wider than the field still take a row of its own
            // instead of looping or being dropped.
            if (row.Count > 0 &&
                rowLeft + slot.Width > Field.MaxX + 1e-9)
            {
                // Rows are decided before any vertical placement because a row's height is its
                // tallest slot, known only once the row is complete.
                rows.Add(row);
                row = new List<ViewportSlot>();
                rowLeft = Field.MinX;
            }
            row.Add(slot);
            // The trailing Gap counts toward the next fit test, so a slot that fits only by eating
            // the gap wraps to a new row.
            rowLeft += slot.Width + Gap;
        }
        if (row.Count > 0) rows.Add(row);

        double rowTop = Field.MaxY;
        foreach (var r in rows)
        {
            double height = 0;
            foreach (var s in r) if (s.Height > height) height = s.Height;
            double bottom = rowTop - height;

            double x = Field.MinX;
            foreach (var s in r)
            {
                // Pushing right past an occupied viewport can run past Field.MaxX; the row split
                // above does not account for that shift.
                double left = AvoidOccupied(x, bottom, s.Width, s.Height);
                // Shorter slots are bottom-aligned to the row: a 2 ft slot in a 3 ft row sits 1 ft
                // below rowTop.
                s.Center = new Vec2(left + s.Width / 2, bottom + s.Height / 2);
                result.Add(s);
                // Continues from the pushed position, so later slots in the row never fall back
                // behind a blocker.
                x = left + s.Width + Gap;
            }
            // Example: Field.MaxY 20, a row 3 tall and Gap 0.25 put the next row's top at 16.75.
            rowTop = bottom - Gap;
        }

        return result;
    }

    // A sheet has few viewports; iterate so a push past one blocker re-checks
    // the next instead of overlapping it. Bounded so it always terminates.
    private double AvoidOccupied(double x, double bottom, double w, double h)
    {
        if (Occupied.Count == 0) return x;
        for (int guard = 0; guard <= 10000; guard++)
        {
            var candidate = new Rect2(x, bottom, x + w, bottom + h);
            bool hit = false;
            foreach (var occ in Occupied)
            {
                if (!candidate.IntersectsWith(occ, Gap)) continue;
                // Only x moves; the slot stays on its row's bottom, so a blocker is escaped
                // sideways only.
                x = occ.MaxX + Gap;       // push right past this blocker
                hit = true;
                break;
            }
            if (!hit) break;
        }
        return x;
    }
}

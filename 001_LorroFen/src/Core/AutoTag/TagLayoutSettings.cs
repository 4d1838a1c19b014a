/*
 * Holds the tunable inputs of tag layout: distances in millimetres, candidate leader angles and
 * lengths, slide stops, pass counts, stacking and alignment limits, and a PlacementWeights set of
 * cost factors. LeaderLengthCost is the one method, turning a leader length into a cost from those
 * weights.
 */
using System.Collections.Generic;

namespace LorroFen.Core.AutoTag;

public sealed class TagLayoutSettings
{
    public LeaderMode LeaderMode { get; set; }
    public bool AutoLeaderAngle { get; set; }
    public double GapMm { get; set; } = 1.0;
    public double ClearanceMm { get; set; } = 1.0;
    public double LeaderAngleDeg { get; set; } = 45.0;
    /// <summary>
    /// Alternatives to LeaderAngleDeg, kept separate from the primary angle.
    /// </summary>
    public List<double> LeaderAngleAlternativesDeg { get; set; } = new() { 60.0, 30.0, 90.0 };
    public double ComfortLeaderMm { get; set; }
    /// <summary>
    /// Candidate leader lengths, listed in ascending order.
    /// </summary>
    public List<double> LeaderLengthsMm { get; set; } = new() { 4, 7, 10, 14, 19, 25 };
    public double ShelfMm { get; set; } = 1.0;
    /// <summary>
    /// Fractions listed outward from the middle: 0.5 first, then pairs that mirror each other about
    /// it, such as 0.4 and 0.6.
    /// </summary>
    public List<double> SlideStops { get; set; } = new() { 0.5, 0.4, 0.6, 0.3, 0.7, 0.2, 0.8, 0.12, 0.88 };
    public double MinLeaderToPipeAngleDeg { get; set; } = 30.0;
    public int RepairPasses { get; set; } = 4;
    public double StackMaxGapMm { get; set; } = 2.5;
    public int StackMaxSize { get; set; } = 6;
    public bool AllowTextOverlap { get; set; }
    public double CrowdingCellMm { get; set; } = 4.0;
    public double CrowdingRadiusMm { get; set; } = 5.0;
    public bool StackBundles { get; set; }
    public bool AlignColumns { get; set; } = true;
    public double AlignDxMm { get; set; } = 12.0;
    public double AlignGapMm { get; set; } = 1.0;
    public int UntanglePasses { get; set; } = 3;

    public PlacementWeights Weights { get; set; } = new();

    /// <summary>
    /// Cost grows at PerLeaderMm per millimetre, and each millimetre past ComfortLeaderMm also adds
    /// PerLeaderMmBeyondComfort. With the defaults (comfort 0) only the linear term applies, so 10
    /// mm costs 15. With comfort 7, 10 mm costs 15 + 15 × 3 = 60.
    /// </summary>
    internal double LeaderLengthCost(double length)
    {
        double cost = Weights.PerLeaderMm * length;
        // A comfort length of zero or less turns the extra term off.
        if (ComfortLeaderMm > 0 && length > ComfortLeaderMm)
            cost += Weights.PerLeaderMmBeyondComfort * (length - ComfortLeaderMm);
        return cost;
    }
}

/// <summary>
/// Cost factors for layout; PerLeaderMm and PerLeaderMmBeyondComfort feed LeaderLengthCost.
/// </summary>
public sealed class PlacementWeights
{
    public double TagOverTag { get; set; } = 1000;
    public double TagOverAnnotation { get; set; } = 800;
    public double TagOverLeader { get; set; } = 300;
    public double TagOverSolid { get; set; } = 250;
    public double TagOverLinear { get; set; } = 150;
    public double LeaderOverTag { get; set; } = 300;
    public double LeaderOverAnnotation { get; set; } = 100;
    public double LeaderOverLeader { get; set; } = 500;
    public double LeaderOverSolid { get; set; } = 60;
    public double LeaderOverLinear { get; set; } = 40;
    public double OutsideCrop { get; set; } = 5000;
    public double LeaderModePenalty { get; set; } = 20;
    public double AdjacentModePenalty { get; set; } = 6;
    public double PerLeaderMm { get; set; } = 1.5;
    public double PerLeaderMmBeyondComfort { get; set; } = 15.0;
    public double SlideFromCenter { get; set; } = 25;
    public double PerPreferenceRank { get; set; } = 2;
    public double AlternativeLeaderAngle { get; set; } = 8;
    public double PointQuadrantRank { get; set; } = 10;
    public double StackPreference { get; set; } = 20.0;
    public double Crowding { get; set; } = 1.0;
    public double AlignmentBonus { get; set; } = 6.0;
}

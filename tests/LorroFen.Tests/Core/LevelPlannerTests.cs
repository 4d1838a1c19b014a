/*
 * Tests the level planner: matching source levels to existing ones by elevation, deciding whether
 * a level is updated, created or blocked, and making a level name unique.
 */
using LorroFen.Core.Levels;

namespace LorroFen.Tests.Core;

public class LevelPlannerTests
{
    [Fact]
    public void MatchByElevation_TakesEachExistingLevelOnce_PreferringTheSameName()
    {
        var existing = new[] { new LevelSnapshot(10, "Этаж 1", 0.0), new LevelSnapshot(11, "Уровень 1", 0.0) };
        var source = new[] { new LevelSnapshot(1, " уровень 1", 0.0), new LevelSnapshot(2, "Другой", 0.0), new LevelSnapshot(3, "Кровля", 9.0) };

        // The result has one entry per source level. Source 1 (" уровень 1" at 0) takes level 11
        // because the names match once trimmed and case is ignored. Source 2 at 0 takes the
        // remaining level 10. Source 3 at 9 finds no match and gets null.
        var match = LevelPlanner.MatchByElevation(source, existing);

        Assert.Equal(new long?[] { 11, 10, null }, match);
    }

    [Fact]
    public void Decide_UpdatesASelection_BlocksAnOccupiedOrPlannedElevation_CreatesOtherwise()
    {
        var existing = new[] { new LevelSnapshot(10, "Уровень 1", 3.0) };

        // A selected level is updated. With no selection, 3.0 is blocked because it is occupied
        // and 6.0 is blocked because it is already planned. 6.0 with only 9.0 planned is created.
        Assert.Equal(LevelPlanAction.Update, LevelPlanner.Decide(3.0, 10, existing, []));
        Assert.Equal(LevelPlanAction.Blocked, LevelPlanner.Decide(3.0, null, existing, []));
        Assert.Equal(LevelPlanAction.Blocked, LevelPlanner.Decide(6.0, null, existing, [6.0]));
        Assert.Equal(LevelPlanAction.Create, LevelPlanner.Decide(6.0, null, existing, [9.0]));
    }

    [Fact]
    public void MakeUniqueName_NumbersATakenName_AndFallsBackForABlankOne()
    {
        // "уровень 1" counts as taken when case is ignored, and "(2)" is also taken, so the name
        // becomes "(3)". A blank name falls back to "Уровень".
        Assert.Equal("Уровень 1 (3)", LevelPlanner.MakeUniqueName("Уровень 1", ["уровень 1", "Уровень 1 (2)"]));
        Assert.Equal("Уровень", LevelPlanner.MakeUniqueName("  ", ["Уровень 1"]));
    }
}

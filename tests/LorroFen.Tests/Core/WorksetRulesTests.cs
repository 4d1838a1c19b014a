/*
 * Tests the workset name matcher, the planner that proposes one workset per linked file, and the
 * auditor that reports empty worksets and the use of the default workset.
 */
using LorroFen.Core.LinkUpdater;
using LorroFen.Core.Worksets;

namespace LorroFen.Tests.Core;

public class WorksetRulesTests
{
    [Fact]
    public void NameMatcher_PrefersASubstring_ThenTheSameDisciplineAcrossAlphabets()
    {
        var matcher = new WorksetNameMatcher();
        string[] names = ["02_Связь_AR_Корпус", "1.1_КО_АСОУЭ v.2", "05_ОВ"];

        // A substring match ignores case.
        Assert.Equal("1.1_КО_АСОУЭ v.2", matcher.Match("1.1_ко_асоуэ", names));
        // "АР_новый" has no substring match, yet it picks the name containing "AR" in Latin
        // letters. "ВК" and a blank name match nothing.
        Assert.Equal("02_Связь_AR_Корпус", matcher.Match("АР_новый", names));
        Assert.Null(matcher.Match("ВК", names));
        Assert.Null(matcher.Match(" ", names));
    }

    [Fact]
    public void LinkPlanner_GivesOneWorksetPerLinkedFile_AndLeavesCadOutUnlessAsked()
    {
        var elements = new[]
        {
            new WorksetElementSnapshot(1, "АР_Корпус1.rvt : 2 : позиция", "Связи RVT", WorksetContentKind.RevitLink, 0),
            new WorksetElementSnapshot(2, "АР_Корпус1.rvt : 3 : позиция", "Связи RVT", WorksetContentKind.RevitLink, 0),
            new WorksetElementSnapshot(3, "Стена", "Стены", WorksetContentKind.Model, 0),
            new WorksetElementSnapshot(4, "x", "Подложка.dwg", WorksetContentKind.CadLink, 0),
        };

        // The two instances of the same .rvt file become one proposal, and the model element is
        // ignored. By default the name is "00_Связи_" plus the file name without extension and
        // instance suffix, and CAD links are left out.
        var plain = LinkWorksetPlanner.Propose(elements, new LinkWorksetNamingSettings());
        var withCad = LinkWorksetPlanner.Propose(elements, new LinkWorksetNamingSettings { Mask = "Связь {name}", IncludeCad = true });

        var only = Assert.Single(plain);
        Assert.Equal("00_Связи_АР_Корпус1", only.WorksetName);
        Assert.Equal(new long[] { 1, 2 }, only.ElementIds);
        // With IncludeCad and the mask "Связь {name}", the .dwg link gets its own proposal with
        // the extension dropped.
        Assert.Equal(["Связь АР_Корпус1", "Связь Подложка"], withCad.Select(p => p.WorksetName));
    }

    [Fact]
    public void Auditor_ReportsEmptyAndDefaultWorksets_ProposingOnlyMovableElements()
    {
        var worksets = new[] { new WorksetRef(1, "Рабочий набор 1"), new WorksetRef(2, "Пустой") };
        var elements = new[]
        {
            new WorksetElementSnapshot(100, "Стена", "Стены", WorksetContentKind.Model, 1),
            new WorksetElementSnapshot(101, "Дверь", "Двери", WorksetContentKind.Model, 1, canMove: false),
        };

        // Workset 2 holds no elements, so it is reported empty with no ids. Of the two elements on
        // workset 1, the door cannot move, so only wall 100 is proposed.
        var findings = WorksetAuditor.Run(worksets, elements, id => 1);

        var empty = Assert.Single(findings, f => f.Code == AuditCode.EmptyWorkset);
        Assert.Equal(2, empty.Workset.Id);
        Assert.Empty(empty.ElementIds);
        var used = Assert.Single(findings, f => f.Code == AuditCode.DefaultWorksetUsed);
        Assert.Equal(new long[] { 100 }, used.ElementIds);
    }
}

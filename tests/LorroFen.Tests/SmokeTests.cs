using LorroFen.Core.Worksets;

namespace LorroFen.Tests;

public class SmokeTests
{
    [Fact]
    public void Title() => Assert.Equal("Модель", WorksetContentKinds.Title(WorksetContentKind.Model));
}

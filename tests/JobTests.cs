using Xunit;
using static RepoSaveOrganizer.Tests.Game;

namespace RepoSaveOrganizer.Tests;

public class JobTests
{
    [Fact]
    public void PluginStartsAndTheSavesPageShowsTheOrganizer()
    {
        var saves = WithSaves(2);
        string screen = Show();
        Assert.Equal(new[] { saves[1], saves[0] }, Rows(screen));
        Assert.Equal("TabAll: ALL (2)", Line(screen, "TabAll"));
        Assert.Equal("BtnSort: SORT: NEWEST", Line(screen, "BtnSort"));
        Assert.Equal("PinBtn: ☆", Line(screen, "PinBtn"));
        Assert.Equal("MoveUpBtn: ▲", Line(screen, "MoveUpBtn"));
        Assert.Equal("CheckBtn", Line(screen, "CheckBtn"));
    }
}

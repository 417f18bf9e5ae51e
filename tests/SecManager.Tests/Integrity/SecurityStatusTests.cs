using SecManager.Core.Security;

namespace SecManager.Tests.Integrity;

/// <summary>The status tiles and the rules of their Windows side.</summary>
public sealed class SecurityStatusTests
{
    [Fact]
    public async Task StatusGivesTheFiveTilesTheDashboardReads()
    {
        var items = await new SecurityStatusService().GetStatusAsync();
        // The order is part of what the dashboard reads, so reordering or adding a tile fails here
        // as well as renaming one.
        Assert.Equal(["Virenschutz", "Firewall", "Laufwerksverschlüsselung", "Updates", "Netzwerk"], items.Select(i => i.Area));
        Assert.All(items, i => Assert.True(Enum.IsDefined(i.Health) && i.Summary.Length > 0));
    }

    /// <summary>
    /// Empty output gives Unknown. An open or WEP network is a Problem, WPA-Personal a Warning, and
    /// WPA2 Ok. The authentication line is read under its German label and its English one.
    /// </summary>
    [Theory]
    [InlineData("", Health.Unknown)]
    [InlineData("NET|Ethernet|Private", Health.Ok)]
    [InlineData("NET|WLAN|Public\n    Authentifizierung      : WPA2-Personal", Health.Ok)]
    [InlineData("NET|WLAN|Public\n    Authentication : Open", Health.Problem)]
    [InlineData("NET|WLAN|Public\n    Authentication : WEP", Health.Problem)]
    [InlineData("NET|WLAN|Public\n    Authentication : WPA-Personal", Health.Warning)]
    public void ParseNetwork(string output, Health expected) => Assert.Equal(expected, SecurityStatusService.ParseNetwork(output).Health);

    /// <summary>
    /// Both checks read the same state value; these cases pin which values count as active and
    /// which as up to date.
    /// </summary>
    [Theory]
    [InlineData(0x61100, true, true)]
    [InlineData(0x62110, true, false)]
    [InlineData(0x60100, false, true)]
    [InlineData(0x63100, false, true)]
    public void ProductState(int state, bool active, bool upToDate)
        => Assert.Equal((active, upToDate), (SecurityStatusService.IsProductActive(state), SecurityStatusService.IsProductUpToDate(state)));
}

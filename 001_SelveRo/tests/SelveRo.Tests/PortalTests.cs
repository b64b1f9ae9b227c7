using SelveRo.Services;

namespace SelveRo.Tests;

public sealed class PortalTests : IDisposable
{
    const string Accounts = """
        {"accounts": [
          {"login": "ayla", "password": "pw", "testHost": "127.0.0.1", "characters": [
            {"charid": 1, "name": "Ayla", "mainJob": "WHM", "mainLvl": 75, "zone": "Port Jeuno", "online": true},
            {"charid": 2, "name": "Borin", "mainJob": "WAR", "mainLvl": 42, "zone": "Pashhow Marshlands", "home": "Bastok Markets"},
            {"charid": 3, "name": "Cid", "mainJob": "THF", "mainLvl": 10, "zone": "Mordion Gaol", "jailed": true}]},
          {"login": "dara", "password": "pw2", "characters": [
            {"charid": 4, "name": "Dara", "mainJob": "BLM", "mainLvl": 60, "zone": "Windurst Woods", "online": true}]}]}
        """;

    readonly PortalStandIn _portal = new(Accounts);
    readonly PortalClient _client = new();

    public void Dispose() => _portal.Dispose();

    async Task<string> ZoneOf(int charId)
        => (await _client.SignInAndListAsync(_portal.Url, "ayla", "pw")).Single(r => r.CharId == charId).Zone;

    [Fact]
    public async Task Status_counts_the_characters_online()
    {
        var status = await _client.GetStatusAsync(_portal.Url);

        Assert.True(status.Reachable);
        Assert.Equal(2, status.Online);
        Assert.Equal("2 adventurers online", status.Headline);
    }

    [Fact]
    public async Task Sign_in_lists_the_characters_with_zones_from_status_and_char()
    {
        var rows = await _client.SignInAndListAsync(_portal.Url, "ayla", "pw");

        Assert.Equal(["Port Jeuno", "Pashhow Marshlands", "Mordion Gaol"], rows.Select(r => r.Zone));
        Assert.Equal("THF 10  ·  Jailed  ·  Mordion Gaol", rows[2].Detail);
    }

    [Fact]
    public async Task Wrong_password_reports_the_portal_detail()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _client.SignInAndListAsync(_portal.Url, "ayla", "wrong"));

        Assert.Equal("Wrong login or password.", ex.Message);
        Assert.False(_client.HasSession);
    }

    [Fact]
    public async Task Unstick_moves_the_character_to_Lower_Jeuno_but_not_a_jailed_or_foreign_one()
    {
        Assert.Equal("Pashhow Marshlands", await ZoneOf(2));

        await _client.RescueAsync(_portal.Url, 2);
        var jailed = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.RescueAsync(_portal.Url, 3));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _client.RescueAsync(_portal.Url, 4));

        Assert.Equal("Cid is jailed and cannot be moved.", jailed.Message);
        Assert.Equal("Lower Jeuno", await ZoneOf(2));
    }

    [Fact]
    public async Task Warp_moves_an_offline_character_to_the_destination_or_its_home()
    {
        await _client.SignInAndListAsync(_portal.Url, "ayla", "pw");

        await _client.WarpAsync(_portal.Url, 2, "whitegate");
        Assert.Equal("Aht Urhgan Whitegate", await ZoneOf(2));
        await _client.WarpAsync(_portal.Url, 2, "home");
        Assert.Equal("Bastok Markets", await ZoneOf(2));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _client.WarpAsync(_portal.Url, 1, "bastok"));
    }

    [Fact]
    public async Task Test_server_decision_refuses_the_stand_in_because_it_is_not_the_trusted_origin()
    {
        var decision = await _client.TestServerDecisionAsync(_portal.Url, "ayla", "pw");

        Assert.Equal(new PortalClient.TestServerDecision(false, false, null), decision);
    }
}

public sealed class SupportReportTests
{
    [Fact]
    public void Redact_removes_password_lines_and_user_paths()
    {
        string text = SupportReport.Redact("Client: Ashita\npassword: hunter2\nLog: C:\\Users\\ayla\\crash.log\n");

        Assert.Equal("Client: Ashita\n[private login data removed]\nLog: [local path]\n", text);
    }
}

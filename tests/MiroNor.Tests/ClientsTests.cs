using System.ComponentModel;
using MiroNor.App;
using MiroNor.App.Services;
using Xunit;
using static MiroNor.Tests.StandIn;

namespace MiroNor.Tests;

public class ClientsTests
{
    /// <summary>
    /// Gives each client's failure result: ping returns -1, download throws and upload returns 0.
    /// </summary>
    private const string Dead = "http://127.0.0.1:9";   // discard port: nothing listens

    [Fact]
    public async Task Public_ip_reports_the_callers_address_and_location()
    {
        var ip = await PublicIp.GetAsync();
        // Loc must be two signed decimal numbers joined by a comma, such as "52.5,13.4".
        Assert.Equal("127.0.0.1", ip!.Ip);
        Assert.Matches(@"^-?[\d.]+,-?[\d.]+$", ip.Loc);
    }

    [Fact]
    public async Task Speed_test_measures_the_server_and_fails_when_it_is_down()
    {
        Assert.True(await SpeedTester.PingAsync(Url) >= 0);
        Assert.True(await SpeedTester.DownloadAsync(Url, 2_000_000) > 0);
        Assert.True(await SpeedTester.UploadAsync(Url, 1_000_000) > 0);

        Assert.Equal(-1, await SpeedTester.PingAsync(Dead));
        await Assert.ThrowsAnyAsync<Exception>(() => SpeedTester.DownloadAsync(Dead, 1000));
        Assert.Equal(0, await SpeedTester.UploadAsync(Dead, 1000));
    }

    [Fact]
    public async Task Update_check_offers_only_a_newer_version()
    {
        // The first argument is compared against the second. Equal versions are not newer, and
        // neither is an unparsable string.
        Assert.True(Updater.IsNewer("1.2.0", "1.1.9"));
        Assert.False(Updater.IsNewer("1.2.0", "1.2.0"));
        Assert.False(Updater.IsNewer("garbage", "1.0.0"));

        var old = State.LatestVersion;
        try
        {
            State.LatestVersion = "0.0.1";
            // With the backend advertising 0.0.1 there is nothing to offer, so the result is null.
            // With 999.0.0, the result carries that version.
            Assert.Null(await Updater.CheckAsync());
            State.LatestVersion = "999.0.0";
            Assert.Equal("999.0.0", (await Updater.CheckAsync())!.Version);
        }
        finally { State.LatestVersion = old; }
    }

    [Fact]
    public void Server_ping_text_and_active_rules()
    {
        var s = new ServerInfo { Status = "active" };
        var changed = new List<string?>();
        ((INotifyPropertyChanged)s).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Before any ping is set, PingText shows a dash.
        Assert.Equal("—", s.PingText);
        s.Ping = 42;
        Assert.Equal("42 ms", s.PingText);
        Assert.Contains("PingText", changed);
        Assert.Contains("PingBrush", changed);
        Assert.True(s.IsActive);
        // Only the status "active" makes IsActive true; "soon" does not.
        Assert.False(new ServerInfo { Status = "soon" }.IsActive);
    }
}

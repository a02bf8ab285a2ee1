/*
 * Builds sing-box JSON configs from a fixed Reality parameter set and checks how AppPrefs and the
 * whitelist shape them. It covers the inbound type, strict routing, route rules for ads, split
 * tunnelling and whitelisted domains, DNS servers and the TLS fingerprint. Each Config() call
 * reflects the preference changes made just before it. Params is static and ApplyVariant changes
 * it, so the chosen fingerprint persists after the test.
 */
using System.Text.Json.Nodes;
using MiroNor.App.Services;
using Xunit;

namespace MiroNor.Tests;

public class SingBoxConfigTests
{
    /// <summary>
    /// Two fingerprints are listed, so ApplyVariant(1) selects firefox.
    /// </summary>
    private static readonly Reality Params = new()
    {
        Server = "de1.mironor.example", Uuid = "u", PublicKey = "pk", ShortId = "ab", ServerName = "www.microsoft.com",
        Fingerprints = { "chrome", "firefox" }
    };

    private static JsonNode Config() => JsonNode.Parse(SingBoxManager.BuildConfig(Params))!;

    private static List<JsonNode> Rules(JsonNode c) => c["route"]!["rules"]!.AsArray().Select(r => r!).ToList();

    [Fact]
    public void Tun_mode_with_kill_switch_against_system_proxy()
    {
        AppPrefs.TunMode = true;
        AppPrefs.KillSwitch = true;
        // In TUN mode the TUN inbound comes first, and its strict_route follows KillSwitch.
        var tun = Config()["inbounds"]!.AsArray();
        Assert.Equal("tun", (string?)tun[0]!["type"]);
        Assert.True((bool)tun[0]!["strict_route"]!);

        AppPrefs.KillSwitch = false;
        Assert.False((bool)Config()["inbounds"]![0]!["strict_route"]!);

        AppPrefs.TunMode = false;
        // Without TUN mode, the only inbound is a mixed proxy listening on
        // SingBoxManager.ProxyPort.
        var proxy = Assert.Single(Config()["inbounds"]!.AsArray())!;
        Assert.Equal("mixed", (string?)proxy["type"]);
        Assert.Equal(SingBoxManager.ProxyPort, (int)proxy["listen_port"]!);
    }

    [Fact]
    public void Ad_block_reverse_split_whitelist_and_fingerprint()
    {
        AppPrefs.AdBlock = true;
        AppPrefs.ReverseSplit = false;
        SingBoxManager.SaveWhitelist(new List<string> { "bank.example" });
        var c = Config();
        // Ad blocking adds a reject rule for rule set "ads" and registers that set first under
        // route.rule_set.
        Assert.Contains(Rules(c), r => (string?)r["rule_set"] == "ads" && (string?)r["action"] == "reject");
        Assert.Equal("ads", (string?)c["route"]!["rule_set"]![0]!["tag"]);
        // Whitelisted domains go direct by suffix, and all other traffic falls through to the
        // final proxy outbound. Without reverse split there are no per-process rules.
        Assert.Contains(Rules(c), r => (string?)r["domain_suffix"]?[0] == "bank.example" && (string?)r["outbound"] == "direct");
        Assert.Equal("proxy", (string?)c["route"]!["final"]);
        Assert.DoesNotContain(Rules(c), r => r["process_name"] != null);
        // DNS in sing-box 1.12+ typed form; the vless server's domain resolves locally
        var dns = c["dns"]!["servers"]!.AsArray();
        // No DNS server uses the old address field. The types are https first, then local.
        Assert.All(dns, d => Assert.Null(d!["address"]));
        Assert.Equal(["https", "local"], dns.Select(d => (string?)d!["type"]));
        Assert.Equal("local", (string?)c["route"]!["default_domain_resolver"]);

        AppPrefs.AdBlock = false;
        AppPrefs.ReverseSplit = true;
        AppPrefs.SetSplitApps(new[] { "Telegram.exe" });
        Params.ApplyVariant(1);
        c = Config();
        Assert.DoesNotContain(Rules(c), r => (string?)r["rule_set"] == "ads");
        // Reverse split flips the default: final becomes direct, and only listed processes such as
        // Telegram.exe go through the proxy.
        Assert.Equal("direct", (string?)c["route"]!["final"]);
        Assert.Contains(Rules(c), r => (string?)r["process_name"]?[0] == "Telegram.exe" && (string?)r["outbound"] == "proxy");
        // the watchdog's probe still goes through the server
        Assert.Contains(Rules(c), r => (string?)r["domain"]?[0] == "www.gstatic.com" && (string?)r["outbound"] == "proxy");
        // The variant picked above shows up in the first outbound's uTLS fingerprint.
        Assert.Equal("firefox", (string?)c["outbounds"]![0]!["tls"]!["utls"]!["fingerprint"]);

        // кэш whitelist переживает перезапуск
        SingBoxManager.SaveWhitelist(new List<string>());
        // Saving an empty list first clears the whitelist in memory, so a cached.example rule can
        // only come from the file that LoadCachedWhitelist reads.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "MiroNor", "whitelist.json"), "[\"cached.example\"]");
        SingBoxManager.LoadCachedWhitelist();
        Assert.Contains(Rules(Config()), r => (string?)r["domain_suffix"]?[0] == "cached.example");
        // ReverseSplit is reset, but AdBlock stays off and the split app list stays set for later
        // builds.
        AppPrefs.ReverseSplit = false;
    }
}

/*
 * Runs the Reality tunnel. It writes a sing-box config from the connection parameters and
 * AppPrefs, then starts sing-box.exe from the app folder. In proxy mode it also points the
 * per-user Windows proxy at the local mixed listener. ConnectAsync calls Disconnect first, and
 * Disconnect calls RestoreSystemProxy, so restarts never stack processes. The original proxy
 * values live in a marker file, which lets ClearStaleKillSwitch restore them after a crash.
 * _whitelist is shared by BuildConfig and SetSystemProxy.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace MiroNor.App.Services;

/// <summary>Reality через sing-box.exe (рядом с приложением): конфиг, запуск, системный прокси, проверка.</summary>
public static class SingBoxManager
{
    /// <summary>
    /// CheckAsync and the system proxy both point at this local mixed inbound.
    /// </summary>
    public const int ProxyPort = 2080;
    // адрес проверки CheckAsync: всегда через proxy, иначе в обратном сплите она уйдёт мимо сервера
    private const string ProbeHost = "www.gstatic.com";
    private const string InetKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroNor");
    private static readonly string ConfigPath = Path.Combine(Dir, "sing-box.json");
    private static readonly string WhitelistPath = Path.Combine(Dir, "whitelist.json");
    // прежние настройки прокси Windows, пока наш прокси включён
    private static readonly string ProxyMarkPath = Path.Combine(Dir, "proxy-saved.json");
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "sing-box.exe");
    private static Process? _proc;
    private static bool _tun;
    /// <summary>
    /// Bypass domains. They are sent direct by config rules and listed in the proxy override.
    /// </summary>
    private static List<string> _whitelist = new();

    /// <summary>
    /// True only while a started process has not exited. After Disconnect, _proc is null.
    /// </summary>
    public static bool IsRunning => _proc is { HasExited: false };
    public static bool IsTunActive => IsRunning && _tun;

    /// <summary>Конфиг sing-box: TUN или прокси, kill switch, блокировка рекламы, обратный сплит, whitelist.</summary>
    public static string BuildConfig(Reality r)
    {
        var inbounds = new JsonArray();
        if (AppPrefs.TunMode)
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "MiroNor",
                ["address"] = new JsonArray("172.19.0.1/30"), ["auto_route"] = true,
                ["strict_route"] = AppPrefs.KillSwitch, ["stack"] = "mixed"
            });
        // Added in both modes, so CheckAsync can probe through it even with TUN on.
        inbounds.Add(new JsonObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = ProxyPort });

        // Order matters: sing-box applies the first matching rule. The probe host is forced
        // through the proxy before any whitelist or split rule could send it direct.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" },
            new JsonObject { ["domain"] = new JsonArray(ProbeHost), ["outbound"] = "proxy" }
        };
        var ruleSets = new JsonArray();
        if (AppPrefs.AdBlock)
        {
            rules.Add(new JsonObject { ["rule_set"] = "ads", ["action"] = "reject" });
            ruleSets.Add(new JsonObject
            {
                ["tag"] = "ads", ["type"] = "remote", ["format"] = "binary", ["download_detour"] = "proxy",
                ["url"] = "https://raw.githubusercontent.com/SagerNet/sing-geosite/rule-set/geosite-category-ads-all.srs"
            });
        }
        // Suffix matching, so each entry also covers its subdomains.
        if (_whitelist.Count > 0)
            rules.Add(new JsonObject { ["domain_suffix"] = Array(_whitelist), ["outbound"] = "direct" });
        bool reverse = AppPrefs.ReverseSplit;
        // In reverse mode with no apps chosen, no proxy rule is added. The direct final route then
        // sends everything except the probe outside the tunnel.
        if (reverse && AppPrefs.SplitAppsCount > 0)
            rules.Add(new JsonObject { ["process_name"] = Array(AppPrefs.SplitApps), ["outbound"] = "proxy" });

        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "https", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" },
                    new JsonObject { ["type"] = "local", ["tag"] = "local" }),
                ["final"] = reverse ? "local" : "remote"
            },
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "vless", ["tag"] = "proxy", ["server"] = r.Server, ["server_port"] = r.Port,
                    ["uuid"] = r.Uuid, ["flow"] = r.Flow,
                    ["tls"] = new JsonObject
                    {
                        ["enabled"] = true, ["server_name"] = r.ServerName,
                        ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = r.Fingerprint },
                        ["reality"] = new JsonObject { ["enabled"] = true, ["public_key"] = r.PublicKey, ["short_id"] = r.ShortId }
                    }
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["rules"] = rules, ["rule_set"] = ruleSets, ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "local",   // адрес сервера vless
                // обратный сплит: через VPN только выбранные программы
                ["final"] = reverse ? "direct" : "proxy"
            }
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonArray Array(IEnumerable<string> items) => new(items.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray());

    /// <summary>(Пере)запуск sing-box с конфигом этих параметров.</summary>
    public static async Task ConnectAsync(Reality r)
    {
        // Stops any earlier process and restores the proxy before the config is overwritten.
        Disconnect();
        Directory.CreateDirectory(Dir);
        File.WriteAllText(ConfigPath, BuildConfig(r));
        if (!File.Exists(Exe)) throw new FileNotFoundException("sing-box.exe не найден рядом с приложением", Exe);
        // Records the mode of this process, so IsTunActive stays correct if the preference changes
        // later.
        _tun = AppPrefs.TunMode;
        _proc = Process.Start(new ProcessStartInfo(Exe, $"run -c \"{ConfigPath}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Dir
        });
        await Task.Delay(_tun ? 1500 : 700);   // поднимается TUN / слушатель
        // A process that exits during the wait, for example on a config error, is reported with
        // its exit code, and the proxy is left untouched.
        if (!IsRunning) throw new InvalidOperationException("sing-box завершился с кодом " + _proc?.ExitCode);
        // In TUN mode traffic is captured at the interface, so the Windows proxy is not set.
        if (!_tun) SetSystemProxy();
    }

    /// <summary>Живо ли соединение: запрос через локальный прокси sing-box.</summary>
    public static async Task<bool> CheckAsync()
    {
        // Uses a fresh client with an explicit proxy, so the probe goes through sing-box whether
        // or not the system proxy is set.
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{ProxyPort}"), UseProxy = true })
        { Timeout = TimeSpan.FromSeconds(8) };
        try
        {
            using var resp = await http.GetAsync($"https://{ProbeHost}/generate_204");
            // The 204 reply is a 2xx code, so it counts as success.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public static void Disconnect()
    {
        try
        {
            // Kill(true) also ends child processes. The wait of up to 3 seconds lets the process
            // exit before the proxy is restored.
            if (_proc is { HasExited: false }) { _proc.Kill(true); _proc.WaitForExit(3000); }
        }
        catch { }
        _proc = null;
        // Runs even without a process, so a marker left by an earlier run is applied too.
        RestoreSystemProxy();
    }

    /// <summary>Остатки прошлого запуска: sing-box из папки приложения.</summary>
    public static void Cleanup()
    {
        foreach (var p in Process.GetProcessesByName("sing-box"))
        {
            // Kills only processes whose executable path matches this app's sing-box.exe, never
            // the current one. Access errors are ignored.
            try { if (p.Id != _proc?.Id && string.Equals(p.MainModule?.FileName, Exe, StringComparison.OrdinalIgnoreCase)) p.Kill(true); }
            catch { }
        }
    }

    /// <summary>Прокси, оставленный упавшим запуском (kill switch), снимается при старте.</summary>
    public static void ClearStaleKillSwitch()
    {
        // Restores only when no tunnel is running here, so a live proxy is not undone.
        if (!IsRunning) RestoreSystemProxy();
    }

    public static void LoadCachedWhitelist()
    {
        // A missing or unreadable cache keeps the current list, and a JSON null becomes an empty
        // list.
        try { if (File.Exists(WhitelistPath)) _whitelist = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(WhitelistPath)) ?? new(); }
        catch { }
    }

    public static void SaveWhitelist(List<string> domains)
    {
        // The list changes even if writing the cache fails. It takes effect when the config is
        // next built.
        _whitelist = domains;
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(WhitelistPath, JsonSerializer.Serialize(domains));
        }
        catch { }
    }

    private static void SetSystemProxy()
    {
        using var key = Registry.CurrentUser.CreateSubKey(InetKey);
        // Saves the original values only once. An existing marker keeps the pre-app settings
        // instead of recording this app's own proxy.
        if (!File.Exists(ProxyMarkPath))
            File.WriteAllText(ProxyMarkPath, JsonSerializer.Serialize(new SavedProxy(
                key.GetValue("ProxyEnable") as int? ?? 0, key.GetValue("ProxyServer") as string, key.GetValue("ProxyOverride") as string)));
        key.SetValue("ProxyEnable", 1);
        key.SetValue("ProxyServer", $"127.0.0.1:{ProxyPort}");
        // Local names, loopback and each whitelist entry d, written as *.d, bypass the proxy.
        key.SetValue("ProxyOverride", string.Join(";", new[] { "<local>", "localhost", "127.*" }.Concat(_whitelist.Select(d => "*." + d))));
        NotifyProxyChanged();
    }

    private static void RestoreSystemProxy()
    {
        try
        {
            // No marker means the proxy was never changed, so there is nothing to restore.
            if (!File.Exists(ProxyMarkPath)) return;
            var saved = JsonSerializer.Deserialize<SavedProxy>(File.ReadAllText(ProxyMarkPath));
            using (var key = Registry.CurrentUser.CreateSubKey(InetKey))
            {
                key.SetValue("ProxyEnable", saved?.Enable ?? 0);
                // Values that were absent before are deleted rather than left pointing at the
                // local port.
                if (saved?.Server != null) key.SetValue("ProxyServer", saved.Server); else key.DeleteValue("ProxyServer", false);
                if (saved?.Override != null) key.SetValue("ProxyOverride", saved.Override); else key.DeleteValue("ProxyOverride", false);
            }
            // Deleted only after the registry is restored, so a failure keeps the marker for a
            // later retry.
            File.Delete(ProxyMarkPath);
            NotifyProxyChanged();
        }
        catch { }
    }

    /// <summary>
    /// Shape of the marker file: the three registry values as read before the first change.
    /// </summary>
    private sealed record SavedProxy(int Enable, string? Server, string? Override);

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int length);

    private static void NotifyProxyChanged()
    {
        InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0); // INTERNET_OPTION_SETTINGS_CHANGED
        InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0); // INTERNET_OPTION_REFRESH
    }
}

using System.IO;
using System.Text.Json;

namespace MiroNor.App.Services;

/// <summary>Small persisted preferences (e.g. that the account banner was dismissed).</summary>
public static class AppPrefs
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroNor");
    private static readonly string FilePath = Path.Combine(Dir, "prefs.json");

    // Cached once: one disk read at startup, then writes update the cached object and save.
    private static readonly Data _d = LoadData();

    private static Data LoadData()
    {
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new(); }
        catch { }
        return new();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_d));
        }
        catch { }
    }

    /// <summary>Notification dedup — one mark per key per day; persisted across launches.</summary>
    public static bool NotifDoneToday(string key) =>
        _d.Notif.TryGetValue(key, out var v) && v == DateTime.Now.ToString("yyyy-MM-dd");

    public static void MarkNotif(string key)
    {
        _d.Notif[key] = DateTime.Now.ToString("yyyy-MM-dd");
        Save();
    }

    public static bool AccountBannerDismissed
    {
        get => _d.AccountBannerDismissed;
        set { _d.AccountBannerDismissed = value; Save(); }
    }

    /// <summary>First-launch Welcome screen (language picker) — not shown yet by default.</summary>
    public static bool WelcomeShown
    {
        get => _d.WelcomeShown;
        set { _d.WelcomeShown = value; Save(); }
    }

    /// <summary>UI language code ("ru"/"en"). Defaults to Russian regardless of the PC locale.</summary>
    public static string Language
    {
        get => !string.IsNullOrWhiteSpace(_d.Language) ? _d.Language : "ru";
        set { _d.Language = value; Save(); }
    }

    /// <summary>VPN mode: TUN (true) or System proxy (false). On by default.</summary>
    public static bool TunMode
    {
        get => _d.TunMode;
        set { _d.TunMode = value; Save(); }
    }

    /// <summary>Automatic connection at system start.</summary>
    public static bool AutoConnect
    {
        get => _d.AutoConnect;
        set { _d.AutoConnect = value; Save(); }
    }

    /// <summary>Completed VPN sessions and their total duration in seconds.</summary>
    public static int Sessions
    {
        get => _d.Sessions;
        set { _d.Sessions = value; Save(); }
    }

    public static long TotalSeconds
    {
        get => _d.TotalSeconds;
        set { _d.TotalSeconds = value; Save(); }
    }

    /// <summary>Ad blocking. On by default.</summary>
    public static bool AdBlock
    {
        get => _d.AdBlock;
        set { _d.AdBlock = value; Save(); }
    }

    /// <summary>Theme id; "violet" by default.</summary>
    public static string Theme
    {
        get => !string.IsNullOrWhiteSpace(_d.Theme) ? _d.Theme : "violet";
        set { _d.Theme = value; Save(); }
    }

    /// <summary>Connect / disconnect / error UI sounds. On by default.</summary>
    public static bool Sound
    {
        get => _d.Sound;
        set { _d.Sound = value; Save(); }
    }

    /// <summary>Split tunneling in reverse: only the chosen traffic goes via the VPN.</summary>
    public static bool ReverseSplit
    {
        get => _d.ReverseSplit;
        set { _d.ReverseSplit = value; Save(); }
    }

    /// <summary>Kill switch: cut traffic if the VPN drops.</summary>
    public static bool KillSwitch
    {
        get => _d.KillSwitch;
        set { _d.KillSwitch = value; Save(); }
    }

    /// <summary>"Lite mode" — saves CPU/battery.</summary>
    public static bool LiteMode
    {
        get => _d.LiteMode;
        set { _d.LiteMode = value; Save(); }
    }

    /// <summary>True once the user manually flipped LiteMode — pins it across launches.</summary>
    public static bool LiteModeSet
    {
        get => _d.LiteModeSet;
        set { _d.LiteModeSet = value; Save(); }
    }

    /// <summary>Variants-page position — restored on the next launch.</summary>
    public static int VariantIndex
    {
        get => _d.VariantIndex;
        set { _d.VariantIndex = value; Save(); }
    }

    /// <summary>Favorite server IDs.</summary>
    public static IReadOnlyList<string> Favorites => _d.Favorites;

    public static bool IsFavorite(string id) => _d.Favorites.Contains(id);

    /// <summary>Toggle a server in the favorites list.</summary>
    public static void ToggleFavorite(string id)
    {
        if (!_d.Favorites.Remove(id)) _d.Favorites.Add(id);
        Save();
    }

    /// <summary>Recent server IDs, most-recent-first, capped at 5.</summary>
    public static IReadOnlyList<string> Recents => _d.Recents;

    /// <summary>Lift an id to the head of <see cref="Recents"/>, cap at 5, dedupe.</summary>
    public static void PushRecent(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _d.Recents.Remove(id);
        _d.Recents.Insert(0, id);
        if (_d.Recents.Count > 5) _d.Recents.RemoveRange(5, _d.Recents.Count - 5);
        Save();
    }

    /// <summary>App routing: exe names that go through MiroNor when «VPN apps» is on.</summary>
    public static IReadOnlyList<string> SplitApps => _d.SplitApps;
    public static int    SplitAppsCount => _d.SplitApps.Count;
    public static bool   IsSplitApp(string exe) => _d.SplitApps.Any(a => string.Equals(a, exe, StringComparison.OrdinalIgnoreCase));
    public static void   SetSplitApps(IEnumerable<string> exes)
    {
        _d.SplitApps = exes.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Save();
    }

    private class Data
    {
        public bool    AccountBannerDismissed { get; set; }
        public bool    WelcomeShown { get; set; }
        public string  Language { get; set; } = "ru";
        public bool    TunMode { get; set; } = true;
        public bool    AutoConnect { get; set; }
        public int     Sessions { get; set; }
        public long    TotalSeconds { get; set; }
        public string  Theme { get; set; } = "violet";
        public bool    Sound { get; set; } = true;
        public bool    ReverseSplit { get; set; }
        public bool    KillSwitch { get; set; }
        public bool    AdBlock { get; set; } = true;
        public bool    LiteMode { get; set; }
        public bool    LiteModeSet { get; set; }
        public int     VariantIndex { get; set; }
        public List<string> Favorites  { get; set; } = new();
        public List<string> Recents    { get; set; } = new();
        public List<string> SplitApps  { get; set; } = new();
        public Dictionary<string, string> Notif { get; set; } = new();
    }
}

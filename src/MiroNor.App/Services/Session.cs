/*
 * Keeps the app's sign-in state in static members: tokens held in memory and in a JSON file under
 * local app data, plus the account, subscription, level, coins and billing status, all fetched
 * through one AuthApiClient. SignInAsync or TryRestoreAsync load the tokens. Later server calls
 * get their token from GetValidAccessTokenAsync, which refreshes a token that is near expiry under
 * a one-slot lock, so parallel callers share one refresh. A refresh rejected with AuthException,
 * or SignOutAsync, calls Clear, which wipes the state and deletes the file. Changed is raised
 * after most state changes so the UI can re-read the properties.
 */
using System.IO;
using System.Text.Json;

namespace MiroNor.App.Services;

/// <summary>Вход в аккаунт: токены на диске, аккаунт, подписка, уровень и монеты.</summary>
public static class Session
{
    /// <summary>
    /// Save writes the tokens and the last known account here, and TryRestoreAsync reads them back.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroNor", "session.json");
    private static readonly AuthApiClient Api = new("https://mironor.example");
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);
    /// <summary>
    /// Null means signed out, and SignedIn reads only this field.
    /// </summary>
    private static Tokens? _tokens;

    public static event Action? Changed;

    public static bool SignedIn => _tokens != null;
    public static AccountInfo? Account { get; private set; }
    public static SubscriptionInfo? Subscription { get; private set; }
    public static LevelInfo? Level { get; private set; }
    public static int Coins { get; private set; }
    /// <summary>Действующая подписка (аккаунт или устройство) из /api/billing/status.</summary>
    public static SubscriptionInfo Effective { get; private set; } = new();
    public static IntroInfo Intro { get; private set; } = new();
    public static bool HasAccess => Effective.Active;

    /// <summary>Завершить вход ответом /auth/login, /auth/verify или /auth/2fa-verify.</summary>
    public static async Task SignInAsync(AuthResult r)
    {
        // ExpiresAt is set from the local UTC clock, so an ExpiresIn of 900 gives now plus 15
        // minutes.
        _tokens = new Tokens(r.AccessToken, r.RefreshToken, DateTime.UtcNow.AddSeconds(r.ExpiresIn));
        Account = r.Account;
        // Saving before the network calls keeps the tokens on disk even if the follow-up calls
        // fail.
        Save();
        // Failures here are swallowed, so sign-in still completes and Changed still fires.
        try { await RefreshMeAsync(); } catch { }
        try { await LinkCurrentDeviceAsync(); } catch { }
        Changed?.Invoke();
    }

    /// <summary>Токен доступа; истёкший (или forceRefresh) обновляется через /auth/refresh. null — не вошли.</summary>
    public static async Task<string?> GetValidAccessTokenAsync(bool forceRefresh = false)
    {
        var t = _tokens;
        if (t == null) return null;
        // The 30 second margin means a token that expires in 20 seconds is refreshed before use.
        if (!forceRefresh && t.ExpiresAt > DateTime.UtcNow.AddSeconds(30)) return t.AccessToken;
        // Callers that found the token stale wait here. The check below uses record value
        // equality, so it catches a token that another caller replaced, or that Clear set to null.
        await RefreshLock.WaitAsync();
        try
        {
            // другой вызов уже обновил токен
            if (_tokens != t) return _tokens?.AccessToken;
            var r = await Api.RefreshAsync(t.RefreshToken);
            _tokens = new Tokens(r.AccessToken, r.RefreshToken, DateTime.UtcNow.AddSeconds(r.ExpiresIn));
            Save();
            return _tokens.AccessToken;
        }
        catch (AuthException) { Clear(); return null; }   // refresh отозван — выходим
        catch { return null; }                            // нет сети
        finally { RefreshLock.Release(); }
    }

    /// <summary>Восстановить вход с диска при старте.</summary>
    public static async Task<bool> TryRestoreAsync()
    {
        // A missing, unreadable or malformed file leaves _tokens null, and the method returns
        // false.
        try { if (File.Exists(FilePath)) _tokens = JsonSerializer.Deserialize<Tokens>(File.ReadAllText(FilePath)); }
        catch { _tokens = null; }
        if (_tokens == null) return false;
        Account = _tokens.Account;   // аккаунт известен и без сети
        // This is raised before any network call, so the stored account shows even offline.
        Changed?.Invoke();
        // If the network fails, the tokens stay in memory, so SignedIn stays true even though
        // false is returned here.
        if (await GetValidAccessTokenAsync() == null) return false;
        try { await RefreshMeAsync(); } catch (AuthException) { Clear(); } catch { }   // нет сети — вход остаётся
        return SignedIn;
    }

    public static async Task SignOutAsync()
    {
        var t = _tokens;
        if (t != null)
        {
            // Server errors are ignored, so the local Clear runs and sign-out works offline.
            try { await Api.LogoutAsync(t.RefreshToken); } catch { }
        }
        Clear();
    }

    /// <summary>/api/me: аккаунт, подписка, уровень, монеты.</summary>
    public static async Task RefreshMeAsync()
    {
        var token = await GetValidAccessTokenAsync();
        // This returns quietly, without raising Changed, when signed out or when the refresh
        // failed. Errors from GetMeAsync reach the caller.
        if (token == null) return;
        var me = await Api.GetMeAsync(token);
        Account = me.Account;
        Subscription = me.Subscription;
        Level = me.Level;
        Coins = me.Coins;
        Changed?.Invoke();
    }

    /// <summary>/api/billing/status для аккаунта (если вошли) и устройства; false — сервер не ответил.</summary>
    public static async Task<bool> RefreshEffectiveAsync(string deviceId)
    {
        try
        {
            // An empty string is sent as the token when no valid access token is available.
            var r = await Api.GetStatusAsync(await GetValidAccessTokenAsync() ?? "", deviceId);
            // Null parts are replaced with new defaults, so Effective and Intro are never null.
            Effective = r.Subscription ?? new();
            Intro = r.Intro ?? new();
        }
        catch { return false; }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Привязать сохранённое устройство к аккаунту.</summary>
    public static async Task LinkCurrentDeviceAsync()
    {
        var deviceId = DeviceStore.Load()?.DeviceId;
        var token = await GetValidAccessTokenAsync();
        // The link is skipped silently when there is no stored device id or no usable token.
        if (token == null || string.IsNullOrEmpty(deviceId)) return;
        await Api.LinkDeviceAsync(token, deviceId);
    }

    public static void SetCoins(int coins)
    {
        Coins = coins;
        Changed?.Invoke();
    }

    private static void Clear()
    {
        _tokens = null;
        Account = null;
        Subscription = null;
        Level = null;
        Coins = 0;
        Effective = new();
        // A failed delete is ignored, so the in-memory state is still cleared.
        try { File.Delete(FilePath); } catch { }
        Changed?.Invoke();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The null-forgiving operator relies on each caller assigning _tokens first. The
            // account is copied into the saved record so TryRestoreAsync can show it without the
            // network. Write errors are swallowed, which leaves the session working in memory
            // only.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_tokens! with { Account = Account }));
        }
        catch { }
    }

    /// <summary>
    /// Account is filled only in the copy that Save writes. Tokens built from server replies leave
    /// it null.
    /// </summary>
    private sealed record Tokens(string AccessToken, string RefreshToken, DateTime ExpiresAt, AccountInfo? Account = null);
}

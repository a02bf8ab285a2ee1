/*
 * Wraps the account, billing, game-reward and Telegram-binding HTTP endpoints of one backend in a
 * single client. Each public method sends one request and maps the JSON reply onto the plain
 * result classes declared after it. Most calls go through a private helper: PostAsync for
 * anonymous posts, GetAuthAsync and PostAuthAsync for Bearer-token calls, and BillingPostAsync for
 * posts where the token may be empty. The rest repeat the same pattern inline: send, hand a
 * non-success status to ThrowApiAsync, then deserialize with the shared case-insensitive options.
 * The client holds no token state, so callers pass the access or refresh token on every call and
 * receive HTTP error statuses as AuthException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
namespace MiroNor.App.Services;

/// <summary>Клиент к MiroNor Auth API (auth/billing/me/wheel).</summary>
public class AuthApiClient
{
    /// <summary>
    /// Used for every response read, so camelCase JSON such as accessToken fills AccessToken.
    /// Request bodies never use it: JsonContent.Create and PostAsJsonAsync serialize with the web
    /// defaults, which already write camelCase names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One HttpClient per instance, reused for all calls. Its base address lets the relative paths
    /// below resolve against the API root.
    /// </summary>
    private readonly HttpClient _http;

    public AuthApiClient(string baseUrl)
    {
        // The Uri constructor throws if the resolved base string is not an absolute URI. A request
        // that runs past the 35-second timeout is cancelled by HttpClient and surfaces as a
        // cancellation exception, not as AuthException.
        _http = new HttpClient { BaseAddress = new Uri(ApiBase.Or(baseUrl)), Timeout = TimeSpan.FromSeconds(35) };
    }

    public async Task<RegisterResult> RegisterAsync(string email, string password)
        => await PostAsync<RegisterResult>("/auth/register", new { email, password });

    /// <summary>
    /// The verify reply has the same AuthResult shape as a login reply, so callers can treat a
    /// verified registration like a login.
    /// </summary>
    public async Task<AuthResult> VerifyAsync(string email, string code)
        => await PostAsync<AuthResult>("/auth/verify", new { email, code });

    /// <summary>Второй фактор после входа (Telegram-код).</summary>
    public async Task<AuthResult> TwofaVerifyAsync(string email, string code)
        => await PostAsync<AuthResult>("/auth/2fa-verify", new { email, code });

    /// <summary>Вкл/выкл вход через Telegram.</summary>
    public async Task Set2faAsync(string accessToken, bool enable)
        => await PostAuthAsync<object?>("/api/auth/2fa", new { enable }, accessToken);

    /// <summary>
    /// T is object here, so PostAsync never reads the body and the task completes with no result
    /// once the status is a success.
    /// </summary>
    public async Task ResendAsync(string email)
        => await PostAsync<object?>("/auth/resend", new { email });

    /// <summary>
    /// The client does not inspect Twofa or the returned tokens; the caller decides whether to
    /// continue with TwofaVerifyAsync before using them.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string email, string password)
        => await PostAsync<AuthResult>("/auth/login", new { email, password });

    /// <summary>
    /// An expired or rejected refresh token arrives as AuthException whose Status holds the HTTP
    /// code, for example 401, which callers can test to force a new login.
    /// </summary>
    public async Task<AuthResult> RefreshAsync(string refreshToken)
        => await PostAsync<AuthResult>("/auth/refresh", new { refreshToken });

    public async Task LogoutAsync(string refreshToken)
        => await PostAsync<object?>("/auth/logout", new { refreshToken });

    public async Task RequestResetAsync(string email)
        => await PostAsync<object?>("/auth/request-reset", new { email });

    public async Task ResetAsync(string email, string code, string newPassword)
        => await PostAsync<object?>("/auth/reset", new { email, code, newPassword });

    public async Task<MeResult> GetMeAsync(string accessToken)
    {
        // The Authorization header is set on each request message rather than on the shared
        // client, which has no default headers. Concurrent calls with different tokens therefore
        // do not interfere.
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/me");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        // Properties missing from the reply keep their initializer values, for example an empty
        // Devices list and a fresh SubscriptionInfo whose Status is none.
        return (await resp.Content.ReadFromJsonAsync<MeResult>(Json))!;
    }

    /// <summary>Колесо фортуны: призы по шансам и баланс монет.</summary>
    public async Task<WheelInfo> GetWheelAsync(string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/wheel");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<WheelInfo>(Json))!;
    }

    /// <summary>Крутить колесо: выигрыш начислен при ответе.</summary>
    public async Task<WheelSpinResult> SpinWheelAsync(string accessToken)
    {
        // The POST is sent with no content; only the bearer token identifies whose wheel is spun.
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/wheel/spin");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<WheelSpinResult>(Json))!;
    }

    /// <summary>Достижения/значки и баланс монет.</summary>
    public async Task<AchievementsResult> GetAchievementsAsync(string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/achievements");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<AchievementsResult>(Json))!;
    }

    // ========== ИГРОВАЯ ЧАСТЬ: уровень/ранг ==========
    private async Task<T> GetAuthAsync<T>(string path, string accessToken)
    {
        // This is the generic form of the inline GET-with-token pattern above; the level, quest,
        // chest and season reads go through it.
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>
    /// A null body sends a POST with no content, as OpenChestAsync does. Unlike PostAsync and
    /// BillingPostAsync, this helper reads the response body even when T is object, and Set2faAsync
    /// then discards the value.
    /// </summary>
    private async Task<T> PostAuthAsync<T>(string path, object? body, string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path);
        if (body != null) req.Content = JsonContent.Create(body);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<T>(Json))!;
    }

    public Task<LevelInfo> GetLevelAsync(string accessToken)
        => GetAuthAsync<LevelInfo>("/api/level", accessToken);

    // ========== ЗАДАНИЯ ==========
    public Task<QuestsResult> GetQuestsAsync(string accessToken)
        => GetAuthAsync<QuestsResult>("/api/quests", accessToken);

    /// <summary>
    /// QuestClaimResult carries its own Ok and Error. A success status can therefore still report a
    /// refused claim, so callers check Ok as well as catching AuthException.
    /// </summary>
    public Task<QuestClaimResult> ClaimQuestAsync(string accessToken, string key)
        => PostAuthAsync<QuestClaimResult>("/api/quests/claim", new { key }, accessToken);

    // ========== СУНДУК ==========
    public Task<ChestResult> GetChestAsync(string accessToken)
        => GetAuthAsync<ChestResult>("/api/chest", accessToken);

    public Task<ChestOpenResult> OpenChestAsync(string accessToken)
        => PostAuthAsync<ChestOpenResult>("/api/chest/open", null, accessToken);

    // ========== СЕЗОН ==========
    public Task<SeasonResult> GetSeasonAsync(string accessToken)
        => GetAuthAsync<SeasonResult>("/api/season", accessToken);

    /// <summary>
    /// Tier and track are sent exactly as given; nothing on the client side checks them against
    /// SeasonResult.Tiers or MaxTier.
    /// </summary>
    public Task<SeasonClaimResult> ClaimSeasonTierAsync(string accessToken, int tier, string track)
        => PostAuthAsync<SeasonClaimResult>("/api/season/claim", new { tier, track }, accessToken);

    // ========== ПОДАРОК ==========
    public Task<GiftResult> GiftCoinsAsync(string accessToken, string toEmail, int amount)
        => PostAuthAsync<GiftResult>("/api/gift/coins", new { toEmail, amount }, accessToken);

    /// <summary>Лента последних выигрышей (публичная, анонимная).</summary>
    public async Task<WinsResult> GetWinsAsync()
    {
        // No Authorization header is attached here or in GetPlansAsync, so these two reads need no
        // login state.
        var resp = await _http.GetAsync("/api/wins");
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<WinsResult>(Json))!;
    }

    /// <summary>Тарифы из billing /api/billing/plans.</summary>
    public async Task<PlansResult> GetPlansAsync()
    {
        var resp = await _http.GetAsync("/api/billing/plans");
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<PlansResult>(Json))!;
    }

    /// <summary>Глобальное объявление (баннер).</summary>
    public async Task<AnnouncementResult> GetAnnouncementAsync(string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/announcement");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<AnnouncementResult>(Json))!;
    }

    // ========== BILLING ==========
    public async Task<StatusResult> GetStatusAsync(string accessToken, string deviceId)
        => await BillingPostAsync<StatusResult>("/api/billing/status", new { deviceId }, accessToken);

    /// <summary>
    /// The token may be empty. In that case BillingPostAsync omits the Authorization header, and
    /// the body still carries plan and deviceId.
    /// </summary>
    public async Task<CheckoutResult> CheckoutAsync(string plan, string accessToken, string deviceId)
        => await BillingPostAsync<CheckoutResult>("/api/billing/checkout", new { plan, deviceId }, accessToken);

    public async Task<TrialResult> ClaimTrialAsync(string accessToken, string deviceId)
        => await BillingPostAsync<TrialResult>("/api/billing/claim-trial", new { deviceId }, accessToken);

    public async Task LinkDeviceAsync(string accessToken, string deviceId)
        => await BillingPostAsync<object?>("/api/billing/link", new { deviceId }, accessToken);

    public async Task<TgLinkResult> TgLinkAsync(string accessToken, string deviceId)
        => await BillingPostAsync<TgLinkResult>("/api/tg/link-token", new { deviceId }, accessToken);

    /// <summary>Общий код привязки Telegram (без устройства). AccessToken необязателен.</summary>
    public async Task<BindCodeResult> BindCodeAsync(string accessToken)
    {
        // The header is added only for a non-empty token, so passing null or an empty string
        // requests a code with no account attached.
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/tg/bind-code");
        if (!string.IsNullOrEmpty(accessToken))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        return (await resp.Content.ReadFromJsonAsync<BindCodeResult>(Json))!;
    }

    /// <summary>
    /// Serves the device-bound billing calls. Unlike PostAuthAsync, the body is mandatory and the
    /// token is optional. For T equal to object it returns null without touching the response body.
    /// </summary>
    private async Task<T> BillingPostAsync<T>(string path, object body, string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        { Content = JsonContent.Create(body) };
        if (!string.IsNullOrEmpty(accessToken))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        if (typeof(T) == typeof(object)) return default(T)!;
        return (await resp.Content.ReadFromJsonAsync<T>(Json))!;
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        // No Authorization header is sent, which fits the anonymous account flows that use this
        // helper (register, login, refresh, reset).
        var resp = await _http.PostAsJsonAsync(path, body);
        if (!resp.IsSuccessStatusCode) await ThrowApiAsync(resp);
        // Для void-ответов (T = object) тело не читаем и возвращаем null
        if (typeof(T) == typeof(object)) return default(T)!;
        return (await resp.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>
    /// Always throws, so the status checks in callers never fall through to deserialization. An
    /// empty or non-JSON error body makes the read throw inside the try; the bare catch swallows
    /// that and leaves the default message with needVerify false. For example, a 403 with error
    /// text and needVerify true becomes AuthException(text, 403, true), while a 502 HTML page
    /// becomes the default message with status 502.
    /// </summary>
    private static async Task ThrowApiAsync(HttpResponseMessage resp)
    {
        var msg = "Ошибка сервера";
        bool needVerify = false;
        try
        {
            var err = await resp.Content.ReadFromJsonAsync<ErrorResp>(Json);
            // Whitespace-only error text is ignored, so the exception never carries a blank
            // message.
            if (!string.IsNullOrWhiteSpace(err?.Error)) msg = err!.Error!;
            needVerify = err?.NeedVerify ?? false;
        }
        catch { }
        throw new AuthException(msg, (int)resp.StatusCode, needVerify);
    }
}

public class AccountInfo
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public bool EmailVerified { get; set; }
}

/// <summary>
/// Active and Status arrive as separate fields, and nothing here derives one from the other.
/// </summary>
public class SubscriptionInfo
{
    public string? Plan { get; set; }
    public string? ExpiresAt { get; set; }
    public bool Active { get; set; }
    /// <summary>none / active / cancelling / expired.</summary>
    public string Status { get; set; } = "none";
}

public class AuthResult
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public int ExpiresIn { get; set; }
    /// <summary>true — аккаунт запрашивает код второго фактора (Telegram).</summary>
    public bool Twofa { get; set; }
    public AccountInfo Account { get; set; } = new();
}

public class RegisterResult
{
    public bool Ok { get; set; }
    public bool NeedVerify { get; set; }
}

/// <summary>
/// Level stays null when the reply omits it, unlike Account and Subscription, which start as new
/// instances.
/// </summary>
public class MeResult
{
    public AccountInfo Account { get; set; } = new();
    public SubscriptionInfo Subscription { get; set; } = new();
    public List<AccountDevice> Devices { get; set; } = new();
    public int Coins { get; set; }
    /// <summary>Уровень/ранг аккаунта (игровая часть).</summary>
    public LevelInfo? Level { get; set; }
    /// <summary>Кешбэк при следующей покупке (процент).</summary>
    public int Cashback { get; set; }
}

/// <summary>Приз колеса: label выигрыша, процент шанса, тип.</summary>
public class WheelPrize
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public int Amount { get; set; }
    public string Type { get; set; } = "";
    public string Rarity { get; set; } = "common";
    public double Percent { get; set; }
}

public class WheelInfo
{
    public List<WheelPrize> Prizes { get; set; } = new();
    public int Balance { get; set; }
    /// <summary>
    /// The default of 10 applies only when the reply omits cost; an explicit 0 from the server
    /// overrides it.
    /// </summary>
    public int Cost { get; set; } = 10;
    public int Jackpot { get; set; }
}

public class WheelSpinResult
{
    public bool Ok { get; set; }
    public WheelPrize Prize { get; set; } = new();
    public int Index { get; set; }
    public int Balance { get; set; }
    public string? ExpiresAt { get; set; }
    /// <summary>Скидка (%) на следующую оплату при выигрыше скидочного приза.</summary>
    public int Discount { get; set; }
    /// <summary>Бонус-дни нового устройства до этой даты (ISO).</summary>
    public string? BonusDeviceUntil { get; set; }
    /// <summary>
    /// Error and Ok come from a success response body. A non-success status never reaches this
    /// object because the request methods throw first.
    /// </summary>
    public string? Error { get; set; }
    public int Cost { get; set; }
    public int Jackpot { get; set; }
    public int JackpotPool { get; set; }
}

public class AchUnlocked
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "🏆";
    public string Tier { get; set; } = "easy";
    public int Coins { get; set; }
}

public class AchBadge
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Tier { get; set; } = "easy";
    public bool Earned { get; set; }
    public int Coins { get; set; }
}

public class AchievementsResult
{
    public int Streak { get; set; }
    public List<AchBadge> Badges { get; set; } = new();
    public List<AchUnlocked> JustUnlocked { get; set; } = new();
    public int Coins { get; set; }
    public int EarnedCount { get; set; }
    public int Total { get; set; }
}

public class AccountDevice
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? CreatedAt { get; set; }
}

// ========== ИГРОВАЯ ЧАСТЬ: уровень и ранги ==========

/// <summary>Ранг аккаунта (ключ + название + иконка + цвет).</summary>
public class RankInfo
{
    /// <summary>
    /// These initial values apply to any field the reply omits, and to LevelInfo.Rank before any
    /// reply has been read.
    /// </summary>
    public string Key { get; set; } = "novice";
    public string Title { get; set; } = "Новичок";
    public string Icon { get; set; } = "🌱";
    public string Color { get; set; } = "#9CA3AF";
}

/// <summary>Уровень: опыт, ранг и прогресс до следующего уровня.</summary>
public class LevelInfo
{
    public int Xp { get; set; }
    /// <summary>
    /// Starts at 1 rather than 0, so a LevelInfo built without server data shows level 1.
    /// </summary>
    public int Level { get; set; } = 1;
    public RankInfo Rank { get; set; } = new();
    public int InLevel { get; set; }
    public int ForNext { get; set; }
    /// <summary>Осталось XP до следующего уровня (ToNext).</summary>
    public int ToNext { get; set; }
    /// <summary>Доля прогресса до следующего уровня.</summary>
    public double Progress { get; set; }
}

// ========== ЗАДАНИЯ (квесты) ==========

/// <summary>Задание: ключ/период, прогресс, цель, награда и статус.</summary>
public class QuestItem
{
    public string Key { get; set; } = "";
    public string Period { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Desc { get; set; } = "";
    public int Target { get; set; }
    public int Progress { get; set; }
    public bool Done { get; set; }
    public bool Claimed { get; set; }
    public int Coins { get; set; }
    public int Xp { get; set; }
}

public class QuestsResult
{
    public List<QuestItem> Quests { get; set; } = new();
    public int Coins { get; set; }
    public int Claimable { get; set; }
}

public class QuestClaimResult
{
    public bool Ok { get; set; }
    public int Coins { get; set; }
    public int Balance { get; set; }
    /// <summary>
    /// Like the other Ok/Error result types, this reports a refusal inside a successful response;
    /// transport and HTTP failures arrive as AuthException instead.
    /// </summary>
    public string? Error { get; set; }
}

// ========== СУНДУК (daily-reward) ==========

/// <summary>Награда сундука: монеты, дни подписки и признак «большой день».</summary>
public class ChestReward
{
    public int Coins { get; set; }
    public int Days { get; set; }
    public bool Big { get; set; }
}

public class ChestResult
{
    public bool CanOpen { get; set; }
    public bool OpenedToday { get; set; }
    public int Day { get; set; }
    public ChestReward Reward { get; set; } = new();
    public int Streak { get; set; }
    public int Coins { get; set; }
    public List<ChestReward> Rewards { get; set; } = new();
}

public class ChestOpenResult
{
    public bool Ok { get; set; }
    public int Day { get; set; }
    public int Coins { get; set; }
    public int Days { get; set; }
    public string? ExpiresAt { get; set; }
    public int Balance { get; set; }
    public string? Error { get; set; }
    public string? Code { get; set; }
}

// ========== СЕЗОН ==========

/// <summary>Награда на ступени сезона (монеты и/или дни подписки).</summary>
public class SeasonReward
{
    public int Coins { get; set; }
    public int Days { get; set; }
}

public class SeasonTier
{
    public int Tier { get; set; }
    public int NeedXp { get; set; }
    /// <summary>
    /// Each tier has two reward slots. FreeClaimed and PremiumClaimed track them separately, which
    /// is why a season claim names a track as well as a tier.
    /// </summary>
    public SeasonReward Free { get; set; } = new();
    public SeasonReward Premium { get; set; } = new();
    public bool Unlocked { get; set; }
    public bool FreeClaimed { get; set; }
    public bool PremiumClaimed { get; set; }
}

public class SeasonResult
{
    public string SeasonId { get; set; } = "";
    public int SeasonXp { get; set; }
    public int Level { get; set; }
    public int TierXp { get; set; }
    public int MaxTier { get; set; }
    public List<SeasonTier> Tiers { get; set; } = new();
    public bool PremiumUnlocked { get; set; }
    public int Claimable { get; set; }
    public int Coins { get; set; }
}

public class SeasonClaimResult
{
    public bool Ok { get; set; }
    public int Coins { get; set; }
    public int Days { get; set; }
    public int Balance { get; set; }
    public string? Error { get; set; }
    public string? Code { get; set; }
}

// ========== ЛЕНТА ВЫИГРЫШЕЙ и ПОДАРОК ==========

public class WinItem
{
    public string Nick { get; set; } = "";
    public string Type { get; set; } = "";
    public int Amount { get; set; }
    public string Label { get; set; } = "";
    public string Rarity { get; set; } = "common";
    public string? At { get; set; }
}

public class WinsResult
{
    public List<WinItem> Wins { get; set; } = new();
}

public class GiftResult
{
    public bool Ok { get; set; }
    public int Sent { get; set; }
    public int Balance { get; set; }
    public string? To { get; set; }
    public string? Error { get; set; }
}

public class PlanInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Days { get; set; }
    /// <summary>
    /// Amount is kept as a string. Rub parses it with the invariant culture and NumberStyles.Any,
    /// so "1490.00" and "1,490" both give 1490, and an unparseable value gives 0. Math.Round uses
    /// banker's rounding by default, so "990.5" gives 990.
    /// </summary>
    public string Amount { get; set; } = "0";
    public string Currency { get; set; } = "RUB";
    public string? Badge { get; set; }
    public bool Best { get; set; }
    public int Devices { get; set; }

    /// <summary>Цена в рублях int (Amount строкой).</summary>
    public int Rub => (int)Math.Round(double.TryParse(Amount, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0);
    /// <summary>
    /// Normalizes the price to a 30-day month. Days 90 with Rub 2990 gives 2990 / 3 = 996.67,
    /// rounded to 997. Days of 0 or below falls back to the full price.
    /// </summary>
    public int PerMonth => Days > 0 ? (int)Math.Round(Rub / (Days / 30.0)) : Rub;
}

public class PlansResult
{
    public List<PlanInfo> Plans { get; set; } = new();
}

public class CheckoutResult
{
    public string? ConfirmationUrl { get; set; }
    public string PaymentId { get; set; } = "";
}

public class TrialResult
{
    public bool Ok { get; set; }
    public string? ExpiresAt { get; set; }
    public int Days { get; set; }
}

public class IntroInfo
{
    public int Percent { get; set; }
    public bool Eligible { get; set; }
}

public class StatusResult
{
    public SubscriptionInfo Subscription { get; set; } = new();
    public IntroInfo Intro { get; set; } = new();
}

public class TgLinkResult
{
    public string Token { get; set; } = "";
    public string Url { get; set; } = "";
}

public class BindCodeResult
{
    public bool Bound { get; set; }
    public string Code { get; set; } = "";
    public string Bot { get; set; } = "";
    public string BotUrl { get; set; } = "";
    public string DeepLink { get; set; } = "";
    public string Channel { get; set; } = "";
}

/// <summary>
/// Read only by ThrowApiAsync. Its JSON keys error and needVerify match through the
/// case-insensitive options.
/// </summary>
internal class ErrorResp
{
    public string? Error { get; set; }
    public bool NeedVerify { get; set; }
}

/// <summary>Глобальное объявление (текст баннера главной).</summary>
public class AnnouncementResult
{
    public string? Message { get; set; }
}

public class AuthException : Exception
{
    /// <summary>
    /// Status is the HTTP status code of the failed response, not a server-side error code.
    /// NeedVerify is true only when the error body said so.
    /// </summary>
    public int Status { get; }
    public bool NeedVerify { get; }
    public AuthException(string message, int status, bool needVerify = false) : base(message)
    {
        Status = status;
        NeedVerify = needVerify;
    }
}

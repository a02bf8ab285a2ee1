// Plain stand-in for the MiroNor server: in-memory state. The public members beside the HTTP
// paths (Grant, Ban, RevokeAccess, Outbox, AccessTtl) are for the tests' own in-process calls.
using System.Security.Cryptography;
using System.Text;

namespace MiroNor.Backend;

public class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Email { get; init; } = "";
    public bool Verified { get; set; }
    public bool Twofa { get; set; }
    public bool Banned { get; set; }
    public string? Plan { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int Coins { get; set; }
    public int Xp { get; set; }
    public int Spins { get; set; }
    public int Connects { get; set; }
    public int Discount { get; set; }
    public DateTime? BonusDeviceUntil { get; set; }
    public int ChestStreak { get; set; }
    public DateOnly? LastChest { get; set; }
    public HashSet<string> SeasonClaims { get; } = new();
    public HashSet<string> AchReported { get; } = new();
    private byte[] _salt = [], _hash = [];
    private (DateOnly Day, DayStats Stats) _day;

    public void SetPassword(string pw)
    {
        _salt = RandomNumberGenerator.GetBytes(16);
        _hash = Rfc2898DeriveBytes.Pbkdf2(pw, _salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    public bool CheckPassword(string pw) =>
        CryptographicOperations.FixedTimeEquals(_hash, Rfc2898DeriveBytes.Pbkdf2(pw, _salt, 100_000, HashAlgorithmName.SHA256, 32));

    /// <summary>Счётчики дня для ежедневных заданий.</summary>
    public DayStats Today()
    {
        if (_day.Day != Game.Today) _day = (Game.Today, new DayStats());
        return _day.Stats;
    }
}

public class DayStats
{
    public int Spins { get; set; }
    public int Connects { get; set; }
    public HashSet<string> Claimed { get; } = new();
}

public class Device
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string PublicKey { get; init; } = "";
    public string? Name { get; init; }
    public int Index { get; init; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public string? AccountId { get; set; }
    public string? Plan { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? ConnectedTo { get; set; }
}

public record Node(string Id, string Host, string CountryCode, string CountryName, string Status, int Load, string Protocol)
{
    public string Key { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    /// <summary>The same key as sing-box reads a Reality key: unpadded base64url.</summary>
    public string RealityKey => Key.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public string ShortId { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
}

public record Mail(string Email, string Kind, string Code);

public class State
{
    public static State Instance { get; } = new();

    public Dictionary<string, Account> Accounts { get; } = new();
    public Dictionary<string, Device> Devices { get; } = new();
    public Dictionary<string, (Account Acc, DateTime Until)> Access { get; } = new();
    public Dictionary<string, (Account Acc, DateTime Until)> Refresh { get; } = new();
    private readonly Dictionary<(string, string), string> _codes = new();
    /// <summary>Письма с кодами для тестов; человеку они печатаются в консоль (SendCode).</summary>
    public List<Mail> Outbox { get; } = new();
    public List<object> Wins { get; } = new();
    public int JackpotPool { get; set; } = Game.JackpotStart;
    public string? Announcement { get; set; } = "MiroNor: стенд сервера";
    public string LatestVersion { get; set; } = "1.0.0";
    public TimeSpan AccessTtl { get; set; } = TimeSpan.FromMinutes(15);

    public List<Node> Servers { get; } = new()
    {
        new("de-1", "de1.mironor.example", "DE", "Германия", "active", 35, "reality"),
        new("nl-1", "nl1.mironor.example", "NL", "Нидерланды", "active", 62, "wireguard"),
        new("us-1", "us1.mironor.example", "US", "США", "active", 100, "reality"),
        new("ru-1", "ru1.mironor.example", "RU", "Россия", "soon", 0, "reality"),
    };

    // ---------- вызовы тестов ----------
    /// <summary>Выдать тариф аккаунту (по e-mail) или устройству (по id).</summary>
    public void Grant(string emailOrDeviceId, string plan, int days = 30)
    {
        lock (this)
        {
            if (Find(emailOrDeviceId) is { } acc) { acc.Plan = plan; acc.ExpiresAt = DateTime.UtcNow.AddDays(days); }
            else { var d = Devices[emailOrDeviceId]; d.Plan = plan; d.ExpiresAt = DateTime.UtcNow.AddDays(days); }
        }
    }

    public void Ban(string email) { lock (this) Find(email)!.Banned = true; }

    /// <summary>Отозвать токены доступа аккаунта (refresh остаётся).</summary>
    public void RevokeAccess(string email)
    {
        lock (this) foreach (var k in Access.Where(p => p.Value.Acc.Email == email).Select(p => p.Key).ToList()) Access.Remove(k);
    }

    public string LastCode(string email, string kind)
    {
        lock (this) return Outbox.Last(m => m.Email == email.ToLowerInvariant() && m.Kind == kind).Code;
    }

    // ---------- внутреннее ----------
    public Account? Find(string? email) =>
        Accounts.TryGetValue((email ?? "").Trim().ToLowerInvariant(), out var a) ? a : null;

    public Account? ByAccess(string token) =>
        Access.TryGetValue(token, out var t) && t.Until > DateTime.UtcNow ? t.Acc : null;

    public object Issue(Account acc)
    {
        string access = NewToken(), refresh = NewToken();
        Access[access] = (acc, DateTime.UtcNow + AccessTtl);
        Refresh[refresh] = (acc, DateTime.UtcNow.AddDays(30));
        return new
        {
            accessToken = access, refreshToken = refresh, expiresIn = (int)AccessTtl.TotalSeconds, twofa = false,
            account = new { id = acc.Id, email = acc.Email, emailVerified = acc.Verified }
        };
    }

    public void SendCode(string email, string kind)
    {
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        _codes[(email, kind)] = code;
        Outbox.Add(new Mail(email, kind, code));
        Console.WriteLine($"mail to {email}: {kind} code {code}");   // the stand-in's mail service
    }

    public bool TakeCode(string email, string kind, string? code) =>
        _codes.TryGetValue((email, kind), out var c) && c == code && _codes.Remove((email, kind));

    public bool Active(string? plan, DateTime? expiresAt) => plan != null && expiresAt > DateTime.UtcNow;

    public object Sub(string? plan, DateTime? expiresAt) => new
    {
        plan, expiresAt = expiresAt?.ToString("o"), active = Active(plan, expiresAt),
        status = plan == null ? "none" : Active(plan, expiresAt) ? "active" : "expired"
    };

    /// <summary>Бонусные дни продлевают только уже оплаченную подписку.</summary>
    public void AddDays(Account acc, int days)
    {
        if (days > 0 && Active(acc.Plan, acc.ExpiresAt)) acc.ExpiresAt = acc.ExpiresAt!.Value.AddDays(days);
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string Uuid(string deviceId) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(deviceId))).ToString();
}

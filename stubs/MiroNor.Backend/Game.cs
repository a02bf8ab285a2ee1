// Plain stand-in for the MiroNor server: the game and billing tables it serves.
namespace MiroNor.Backend;

public record Prize(string Id, string Label, int Amount, string Type, string Rarity, double Percent);
public record Badge(string Id, string Icon, string Title, string Desc, string Tier, bool Earned, int Coins);
public record Quest(string Key, string Period, string Icon, string Title, string Desc, int Target, int Progress, bool Done, bool Claimed, int Coins, int Xp);
public record Reward(int Coins, int Days, bool Big = false);
public record TierReward(int Coins, int Days);
public record SeasonTier(int Tier, TierReward Free, TierReward Premium, bool Unlocked, bool FreeClaimed, bool PremiumClaimed, int NeedXp);
public record Plan(string Id, string Title, int Days, string Amount, string Currency, string? Badge, bool Best, int Devices);

public static class Game
{
    public const int SpinCost = 10, JackpotStart = 500, TierXp = 50;
    public const string SeasonId = "S1", BotUrl = "https://t.me/MiroNorBot";
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    public static readonly List<Prize> Prizes = new()
    {
        new("c5", "5 монет", 5, "coins", "common", 40),
        new("c10", "10 монет", 10, "coins", "uncommon", 25),
        new("c25", "25 монет", 25, "coins", "rare", 15),
        new("d1", "1 день", 1, "days", "rare", 10),
        new("disc10", "Скидка 10%", 10, "discount", "epic", 6),
        new("dev7", "+1 устройство на 7 дней", 7, "device", "epic", 3),
        new("jackpot", "Джекпот", 0, "jackpot", "legendary", 1),
    };

    public static readonly List<Plan> Plans = new()
    {
        new("month", "Месяц", 30, "249.00", "RUB", null, false, 1),
        new("quarter", "3 месяца", 90, "649.00", "RUB", "−13%", false, 3),
        new("year", "Год", 365, "1990.00", "RUB", "−33%", true, 5),
    };

    public static readonly List<Reward> ChestRewards = new()
    {
        new(5, 0), new(10, 0), new(15, 0), new(20, 0), new(25, 0), new(30, 0), new(50, 1, true)
    };

    public static readonly List<string> Whitelist = new() { "gosuslugi.ru", "sberbank.ru", "yandex.ru", "vk.com" };

    /// <summary>Приз по броску 0..100 с учётом шансов.</summary>
    public static int Pick(double roll)
    {
        double acc = 0;
        for (int i = 0; i < Prizes.Count; i++)
            if (roll < (acc += Prizes[i].Percent)) return i;
        return Prizes.Count - 1;
    }

    public static string Nick(string email) => email[..Math.Min(2, email.IndexOf('@'))] + "***";

    public static int ChestDay(Account a) =>
        a.LastChest == Today ? (a.ChestStreak - 1) % 7 + 1
        : a.LastChest == Today.AddDays(-1) ? a.ChestStreak % 7 + 1 : 1;

    public static object Level(int xp)
    {
        int level = 1, need = 100, rest = xp;
        while (rest >= need) { rest -= need; level++; need += 50; }
        var rank = level >= 10 ? ("legend", "Легенда", "👑", "#F59E0B")
            : level >= 6 ? ("pro", "Профи", "💎", "#8B5CF6")
            : level >= 3 ? ("explorer", "Исследователь", "🧭", "#34D399")
            : ("novice", "Новичок", "🌱", "#9CA3AF");
        return new
        {
            xp, level, rank = new { key = rank.Item1, title = rank.Item2, icon = rank.Item3, color = rank.Item4 },
            inLevel = rest, forNext = need, toNext = need - rest, progress = (double)rest / need
        };
    }

    public static List<Quest> Quests(Account a)
    {
        var d = a.Today();
        Quest Q(string key, string icon, string title, string desc, int progress, int coins, int xp) =>
            new(key, "daily", icon, title, desc, 1, Math.Min(1, progress), progress >= 1, d.Claimed.Contains(key), coins, xp);
        return new()
        {
            Q("login", "👋", "Зайти в приложение", "Войдите в аккаунт сегодня", 1, 5, 10),
            Q("spin", "🎰", "Крутить колесо", "Сделайте один спин", d.Spins, 10, 15),
            Q("connect", "🔌", "Подключиться", "Подключитесь к VPN", d.Connects, 10, 20),
        };
    }

    public static List<Badge> Badges(Account a) => new()
    {
        new("first_login", "🚪", "Первый вход", "Войти в аккаунт", "easy", true, 10),
        new("first_spin", "🎰", "Первый спин", "Крутить колесо", "easy", a.Spins > 0, 15),
        new("first_connect", "🔌", "Первое подключение", "Подключиться к VPN", "easy", a.Connects > 0, 20),
        new("streak_3", "🔥", "Три дня подряд", "Открывать сундук 3 дня", "medium", a.ChestStreak >= 3, 30),
    };

    public static List<SeasonTier> Tiers(Account a) => Enumerable.Range(1, 5).Select(t => new SeasonTier(
        t, new TierReward(10 * t, 0), new TierReward(20 * t, t == 5 ? 3 : 0), a.Xp >= t * TierXp,
        a.SeasonClaims.Contains($"{t}:free"), a.SeasonClaims.Contains($"{t}:premium"), t * TierXp)).ToList();
}

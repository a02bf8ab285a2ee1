// Plain stand-in for the MiroNor server: see Program.cs. In-memory state, loopback only.
using System.Security.Cryptography;
using System.Text.Json;

namespace MiroNor.Backend;

public static class Backend
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var s = State.Instance;
        s.LatestVersion = app.Configuration["LatestVersion"] ?? s.LatestVersion;

        IResult Err(int status, string error, bool needVerify = false, string? code = null) =>
            Results.Json(new { error, needVerify, code }, statusCode: status);

        // Bearer: (есть ли заголовок, аккаунт по действующему токену)
        (bool Given, Account? Acc) Bearer(HttpContext ctx)
        {
            var h = ctx.Request.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ")) return (false, null);
            return (true, s.ByAccess(h[7..]));
        }

        IResult WithAccount(HttpContext ctx, Func<Account, IResult> f)
        {
            lock (s)
            {
                var (_, acc) = Bearer(ctx);
                return acc == null ? Err(401, "Войдите в аккаунт") : f(acc);
            }
        }

        // ---------- auth ----------
        app.MapPost("/auth/register", (Creds b) =>
        {
            lock (s)
            {
                var email = (b.Email ?? "").Trim().ToLowerInvariant();
                if (!email.Contains('@') || (b.Password ?? "").Length < 6)
                    return Err(400, "Укажите e-mail и пароль не короче 6 символов");
                if (s.Accounts.TryGetValue(email, out var old) && old.Verified) return Err(409, "Аккаунт уже существует");
                var acc = new Account { Email = email };
                acc.SetPassword(b.Password!);
                s.Accounts[email] = acc;
                s.SendCode(email, "verify");
                return Results.Json(new { ok = true, needVerify = true });
            }
        });
        app.MapPost("/auth/verify", (CodeReq b) =>
        {
            lock (s)
            {
                var acc = s.Find(b.Email);
                if (acc == null || !s.TakeCode(acc.Email, "verify", b.Code)) return Err(400, "Неверный код");
                acc.Verified = true;
                return Results.Json(s.Issue(acc));
            }
        });
        app.MapPost("/auth/resend", (EmailReq b) =>
        {
            lock (s)
            {
                var acc = s.Find(b.Email);
                if (acc is { Verified: false }) s.SendCode(acc.Email, "verify");
                return Results.Ok();
            }
        });
        app.MapPost("/auth/login", (Creds b) =>
        {
            lock (s)
            {
                var acc = s.Find(b.Email);
                if (acc == null || !acc.CheckPassword(b.Password ?? "")) return Err(401, "Неверный e-mail или пароль");
                if (!acc.Verified)
                {
                    s.SendCode(acc.Email, "verify");
                    return Err(403, "Подтвердите e-mail: код отправлен", needVerify: true);
                }
                if (acc.Twofa)
                {
                    s.SendCode(acc.Email, "2fa");
                    return Results.Json(new { twofa = true });
                }
                return Results.Json(s.Issue(acc));
            }
        });
        app.MapPost("/auth/2fa-verify", (CodeReq b) =>
        {
            lock (s)
            {
                var acc = s.Find(b.Email);
                if (acc == null || !s.TakeCode(acc.Email, "2fa", b.Code)) return Err(400, "Неверный код");
                return Results.Json(s.Issue(acc));
            }
        });
        app.MapPost("/api/auth/2fa", (HttpContext ctx, EnableReq b) => WithAccount(ctx, acc =>
        {
            acc.Twofa = b.Enable;
            return Results.Json(new { ok = true });
        }));
        app.MapPost("/auth/refresh", (RefreshReq b) =>
        {
            lock (s)
            {
                if (b.RefreshToken == null || !s.Refresh.Remove(b.RefreshToken, out var r) || r.Until < DateTime.UtcNow)
                    return Err(401, "Сессия истекла, войдите снова");
                return Results.Json(s.Issue(r.Acc));
            }
        });
        app.MapPost("/auth/logout", (RefreshReq b) =>
        {
            lock (s)
            {
                if (b.RefreshToken != null) s.Refresh.Remove(b.RefreshToken);
                return Results.Ok();
            }
        });
        app.MapPost("/auth/request-reset", (EmailReq b) =>
        {
            lock (s)
            {
                var acc = s.Find(b.Email);
                if (acc != null) s.SendCode(acc.Email, "reset");
                return Results.Ok();
            }
        });
        app.MapPost("/auth/reset", (ResetReq b) =>
        {
            lock (s)
            {
                var acc = s.Find(b.Email);
                if (acc == null || !s.TakeCode(acc.Email, "reset", b.Code)) return Err(400, "Неверный код");
                if ((b.NewPassword ?? "").Length < 6) return Err(400, "Пароль не короче 6 символов");
                acc.SetPassword(b.NewPassword!);
                acc.Verified = true;
                return Results.Ok();
            }
        });

        // ---------- аккаунт и игровая часть ----------
        app.MapGet("/api/me", (HttpContext ctx) => WithAccount(ctx, acc => Results.Json(new
        {
            account = new { id = acc.Id, email = acc.Email, emailVerified = acc.Verified },
            subscription = s.Sub(acc.Plan, acc.ExpiresAt),
            devices = s.Devices.Values.Where(d => d.AccountId == acc.Id)
                .Select(d => new { id = d.Id, name = d.Name, createdAt = d.CreatedAt.ToString("o") }),
            coins = acc.Coins,
            level = Game.Level(acc.Xp),
            cashback = 0
        })));
        app.MapGet("/api/level", (HttpContext ctx) => WithAccount(ctx, acc => Results.Json(Game.Level(acc.Xp))));
        app.MapGet("/api/wheel", (HttpContext ctx) => WithAccount(ctx, acc =>
            Results.Json(new { prizes = Game.Prizes, balance = acc.Coins, cost = Game.SpinCost, jackpot = s.JackpotPool })));
        app.MapPost("/api/wheel/spin", (HttpContext ctx) => WithAccount(ctx, acc =>
        {
            if (acc.Coins < Game.SpinCost) return Err(400, "Недостаточно монет");
            acc.Coins -= Game.SpinCost;
            s.JackpotPool += Game.SpinCost / 2;
            int index = Game.Pick(RandomNumberGenerator.GetInt32(10000) / 100.0);
            var prize = Game.Prizes[index];
            int amount = prize.Type == "jackpot" ? s.JackpotPool : prize.Amount;
            switch (prize.Type)
            {
                case "coins": acc.Coins += amount; break;
                case "jackpot": acc.Coins += amount; s.JackpotPool = Game.JackpotStart; break;
                case "days": s.AddDays(acc, amount); break;
                case "discount": acc.Discount = amount; break;
                case "device": acc.BonusDeviceUntil = DateTime.UtcNow.AddDays(amount); break;
            }
            acc.Spins++;
            acc.Today().Spins++;
            acc.Xp += 5;
            s.Wins.Insert(0, new { nick = Game.Nick(acc.Email), type = prize.Type, amount, label = prize.Label, rarity = prize.Rarity, at = DateTime.UtcNow.ToString("o") });
            return Results.Json(new
            {
                ok = true, prize, index, balance = acc.Coins, expiresAt = acc.ExpiresAt?.ToString("o"), discount = acc.Discount,
                bonusDeviceUntil = acc.BonusDeviceUntil?.ToString("o"), cost = Game.SpinCost, jackpot = s.JackpotPool, jackpotPool = s.JackpotPool
            });
        }));
        app.MapGet("/api/achievements", (HttpContext ctx) => WithAccount(ctx, acc =>
        {
            var badges = Game.Badges(acc);
            var fresh = badges.Where(b => b.Earned && acc.AchReported.Add(b.Id)).ToList();
            acc.Coins += fresh.Sum(b => b.Coins);
            return Results.Json(new
            {
                streak = acc.ChestStreak, badges,
                justUnlocked = fresh.Select(b => new { id = b.Id, title = b.Title, icon = b.Icon, tier = b.Tier, coins = b.Coins }),
                coins = acc.Coins, earnedCount = badges.Count(b => b.Earned), total = badges.Count
            });
        }));
        app.MapGet("/api/quests", (HttpContext ctx) => WithAccount(ctx, acc =>
        {
            var quests = Game.Quests(acc);
            return Results.Json(new { quests, coins = acc.Coins, claimable = quests.Count(q => q.Done && !q.Claimed) });
        }));
        app.MapPost("/api/quests/claim", (HttpContext ctx, KeyReq b) => WithAccount(ctx, acc =>
        {
            var q = Game.Quests(acc).FirstOrDefault(x => x.Key == b.Key);
            if (q == null) return Err(404, "Задание не найдено");
            if (q.Claimed) return Err(409, "Награда уже получена");
            if (!q.Done) return Err(400, "Задание ещё не выполнено");
            acc.Today().Claimed.Add(q.Key);
            acc.Coins += q.Coins;
            acc.Xp += q.Xp;
            return Results.Json(new { ok = true, coins = q.Coins, balance = acc.Coins });
        }));
        app.MapGet("/api/chest", (HttpContext ctx) => WithAccount(ctx, acc =>
        {
            int day = Game.ChestDay(acc);
            bool opened = acc.LastChest == Game.Today;
            return Results.Json(new
            {
                canOpen = !opened, openedToday = opened, day, reward = Game.ChestRewards[day - 1],
                streak = acc.ChestStreak, coins = acc.Coins, rewards = Game.ChestRewards
            });
        }));
        app.MapPost("/api/chest/open", (HttpContext ctx) => WithAccount(ctx, acc =>
        {
            if (acc.LastChest == Game.Today) return Err(409, "Сундук уже открыт сегодня", code: "already_opened");
            int day = Game.ChestDay(acc);
            acc.ChestStreak = acc.LastChest == Game.Today.AddDays(-1) ? acc.ChestStreak + 1 : 1;
            acc.LastChest = Game.Today;
            var r = Game.ChestRewards[day - 1];
            acc.Coins += r.Coins;
            s.AddDays(acc, r.Days);
            return Results.Json(new { ok = true, day, coins = r.Coins, days = r.Days, expiresAt = acc.ExpiresAt?.ToString("o"), balance = acc.Coins });
        }));
        app.MapGet("/api/season", (HttpContext ctx) => WithAccount(ctx, acc =>
        {
            var tiers = Game.Tiers(acc);
            bool paid = s.Active(acc.Plan, acc.ExpiresAt);
            return Results.Json(new
            {
                seasonId = Game.SeasonId, seasonXp = acc.Xp, level = tiers.Count(t => t.Unlocked), tierXp = Game.TierXp,
                maxTier = tiers.Count, tiers, premiumUnlocked = paid,
                claimable = tiers.Count(t => t.Unlocked && (!t.FreeClaimed || (paid && !t.PremiumClaimed))),
                coins = acc.Coins
            });
        }));
        app.MapPost("/api/season/claim", (HttpContext ctx, TierReq b) => WithAccount(ctx, acc =>
        {
            bool premium = b.Track == "premium";
            var t = Game.Tiers(acc).FirstOrDefault(x => x.Tier == b.Tier);
            if (t == null || !t.Unlocked) return Err(400, "Ступень ещё не открыта", code: "locked");
            if (premium && !s.Active(acc.Plan, acc.ExpiresAt)) return Err(403, "Премиум-дорожка только с подпиской", code: "premium_required");
            if (!acc.SeasonClaims.Add($"{b.Tier}:{(premium ? "premium" : "free")}")) return Err(409, "Награда уже получена", code: "claimed");
            var r = premium ? t.Premium : t.Free;
            acc.Coins += r.Coins;
            s.AddDays(acc, r.Days);
            return Results.Json(new { ok = true, coins = r.Coins, days = r.Days, balance = acc.Coins });
        }));
        app.MapPost("/api/gift/coins", (HttpContext ctx, GiftReq b) => WithAccount(ctx, acc =>
        {
            if (b.Amount <= 0) return Err(400, "Укажите количество монет");
            var to = s.Find(b.ToEmail);
            if (to == null) return Err(404, "Получатель не найден");
            if (to == acc) return Err(400, "Нельзя подарить себе");
            if (acc.Coins < b.Amount) return Err(400, "Недостаточно монет");
            acc.Coins -= b.Amount;
            to.Coins += b.Amount;
            return Results.Json(new { ok = true, sent = b.Amount, balance = acc.Coins, to = to.Email });
        }));
        app.MapGet("/api/wins", () => { lock (s) return Results.Json(new { wins = s.Wins.Take(20).ToList() }); });
        app.MapGet("/api/announcement", (HttpContext ctx) => WithAccount(ctx, _ => Results.Json(new { message = s.Announcement })));

        // ---------- billing ----------
        app.MapGet("/api/billing/plans", () => Results.Json(new { plans = Game.Plans }));
        app.MapPost("/api/billing/status", (HttpContext ctx, DeviceReq b) =>
        {
            lock (s)
            {
                var (given, acc) = Bearer(ctx);
                if (given && acc == null) return Err(401, "Сессия истекла");
                s.Devices.TryGetValue(b.DeviceId ?? "", out var dev);
                object sub = acc != null && s.Active(acc.Plan, acc.ExpiresAt) || dev == null
                    ? s.Sub(acc?.Plan, acc?.ExpiresAt) : s.Sub(dev.Plan, dev.ExpiresAt);
                bool paid = acc?.Plan != null || dev?.Plan != null;
                return Results.Json(new { subscription = sub, intro = new { percent = paid ? 0 : 20, eligible = !paid } });
            }
        });
        app.MapPost("/api/billing/checkout", (HttpContext ctx, CheckoutReq b) => WithAccount(ctx, acc =>
        {
            if (Game.Plans.All(p => p.Id != b.Plan)) return Err(400, "Неизвестный тариф");
            // Платёж не проводится: стенд отвечает «не оплачено».
            var id = Guid.NewGuid().ToString("N");
            return Results.Json(new { confirmationUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/pay/{id}", paymentId = id });
        }));
        app.MapGet("/pay/{id}", (string id) => Results.Content(
            $"<html><body><h1>MiroNor stand-in</h1><p>Payment {id}: this stand-in takes no payment and grants nothing.</p></body></html>",
            "text/html; charset=utf-8"));
        app.MapPost("/api/billing/claim-trial", (HttpContext ctx, DeviceReq b) =>
            Err(403, "Пробный период выдаёт Telegram-бот", code: "trial_via_telegram"));
        app.MapPost("/api/billing/link", (HttpContext ctx, DeviceReq b) => WithAccount(ctx, acc =>
        {
            if (!s.Devices.TryGetValue(b.DeviceId ?? "", out var dev)) return Err(404, "Устройство не найдено");
            dev.AccountId = acc.Id;
            return Results.Ok();
        }));
        app.MapPost("/api/tg/link-token", (HttpContext ctx, DeviceReq b) =>
        {
            var token = State.NewToken();
            return Results.Json(new { token, url = Game.BotUrl + "?start=" + token });
        });
        app.MapGet("/api/tg/bind-code", (HttpContext ctx) =>
        {
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            return Results.Json(new { bound = false, code, bot = "MiroNorBot", botUrl = Game.BotUrl, deepLink = Game.BotUrl + "?start=bind_" + code, channel = "https://t.me/mironor" });
        });

        // ---------- устройства, серверы, подключение ----------
        app.MapPost("/api/devices", (DeviceReg b) =>
        {
            lock (s)
            {
                byte[]? key = null;
                try { key = Convert.FromBase64String(b.PublicKey ?? ""); } catch { }
                if (key is not { Length: 32 }) return Err(400, "Неверный публичный ключ");
                var dev = s.Devices.Values.FirstOrDefault(d => d.PublicKey == b.PublicKey);
                if (dev == null)
                {
                    dev = new Device { PublicKey = b.PublicKey!, Name = b.Name, Index = s.Devices.Count + 2 };
                    s.Devices[dev.Id] = dev;
                }
                return Results.Json(new { id = dev.Id });
            }
        });
        app.MapGet("/api/servers", () => Results.Json(new { servers = s.Servers.Select(v => new { v.Id, v.Host, v.CountryCode, v.CountryName, v.Status, v.Load }) }));
        app.MapGet("/api/whitelist", () => Results.Json(new { bypass = Game.Whitelist }));
        app.MapPost("/api/assistant", (AssistantReq b) =>
        {
            var user = (b.Messages ?? new()).Where(m => m.Role == "user").ToList();
            if (user.Count == 0) return Err(400, "Пустое сообщение");
            var last = user[^1].Content;
            return Results.Json(new
            {
                reply = b.Lang == "en"
                    ? $"(stand-in assistant, message {user.Count}) You wrote: {last}"
                    : $"(ассистент-заглушка, сообщение {user.Count}) Вы написали: {last}"
            });
        });
        app.MapPost("/api/connect", (HttpContext ctx, ConnectReq b) =>
        {
            lock (s)
            {
                if (!s.Devices.TryGetValue(b.DeviceId ?? "", out var dev)) return Err(404, "device_not_found");
                var (given, acc) = Bearer(ctx);
                if (given && acc == null) return Err(401, "token_expired");
                acc ??= s.Accounts.Values.FirstOrDefault(a => a.Id == dev.AccountId);
                if (acc is { Banned: true }) return Err(403, "banned", code: "banned");
                var srv = s.Servers.FirstOrDefault(v => v.Id == b.ServerId);
                if (srv == null) return Err(400, "unknown_server");
                bool accActive = acc != null && s.Active(acc.Plan, acc.ExpiresAt);
                if (!accActive && !s.Active(dev.Plan, dev.ExpiresAt)) return Err(402, "subscription_required");
                if (accActive)
                {
                    int limit = Game.Plans.FirstOrDefault(p => p.Id == acc!.Plan)?.Devices ?? 1;
                    int busy = s.Devices.Values.Count(d => d != dev && d.AccountId == acc!.Id && d.ConnectedTo != null);
                    if (busy >= limit) return Err(403, "device_limit", code: "device_limit");
                }
                if (srv.Status != "active") return Err(503, "server_unavailable");
                if (srv.Load >= 100) return Err(503, "server_overloaded");
                dev.ConnectedTo = srv.Id;
                if (acc != null) { acc.Connects++; acc.Today().Connects++; acc.Xp += 10; }
                return Results.Json(srv.Protocol == "wireguard"
                    ? new
                    {
                        protocol = "wireguard", reality = (object?)null,
                        wireGuard = (object?)new { address = $"10.8.0.{dev.Index}/32", dns = "1.1.1.1", publicKey = srv.Key, endpoint = srv.Host + ":51820", allowedIps = "0.0.0.0/0, ::/0" }
                    }
                    : new
                    {
                        protocol = "reality",
                        reality = (object?)new
                        {
                            server = srv.Host, port = 443, uuid = State.Uuid(dev.Id), publicKey = srv.RealityKey, shortId = srv.ShortId,
                            serverName = "www.microsoft.com", flow = "xtls-rprx-vision", fingerprint = "chrome",
                            fingerprints = new[] { "chrome", "firefox", "safari", "edge" }
                        },
                        wireGuard = (object?)null
                    });
            }
        });
        app.MapPost("/api/disconnect", (ConnectReq b) =>
        {
            lock (s)
            {
                if (!s.Devices.TryGetValue(b.DeviceId ?? "", out var dev)) return Err(404, "device_not_found");
                dev.ConnectedTo = null;
                return Results.Json(new { ok = true });
            }
        });

        // ---------- IP, скорость, обновления ----------
        app.MapGet("/json", (HttpContext ctx) => Results.Json(new
        {
            ip = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString(), city = "Localhost", loc = "0.0000,0.0000"
        }));
        app.MapGet("/speed/ping", () => Results.Ok());
        app.MapGet("/speed/down", (long bytes) =>
        {
            var data = new byte[Math.Clamp(bytes, 0, 64L << 20)];
            Random.Shared.NextBytes(data);
            return Results.Bytes(data, "application/octet-stream");
        });
        app.MapPost("/speed/up", async (HttpRequest req) =>
        {
            long n = 0;
            var buf = new byte[81920];
            int r;
            while ((r = await req.Body.ReadAsync(buf)) > 0) n += r;
            return Results.Json(new { bytes = n });
        });
        app.MapGet("/api/update", () => Results.Json(new { version = s.LatestVersion, url = "https://mironor.example/download" }));
        return app;
    }

    record Creds(string? Email, string? Password);
    record CodeReq(string? Email, string? Code);
    record EmailReq(string? Email);
    record EnableReq(bool Enable);
    record RefreshReq(string? RefreshToken);
    record ResetReq(string? Email, string? Code, string? NewPassword);
    record KeyReq(string? Key);
    record TierReq(int Tier, string? Track);
    record GiftReq(string? ToEmail, int Amount);
    record DeviceReq(string? DeviceId);
    record CheckoutReq(string? Plan, string? DeviceId);
    record DeviceReg(string? PublicKey, string? Name);
    record ConnectReq(string? DeviceId, string? ServerId);
    record Msg(string Role, string Content);
    record AssistantReq(List<Msg>? Messages, string? Lang);
}

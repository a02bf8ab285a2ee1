using MiroNor.App.Services;
using Xunit;
using static MiroNor.Tests.StandIn;

namespace MiroNor.Tests;

public class AuthApiTests
{
    [Fact]
    public async Task Register_needs_the_mailed_code_then_signs_in()
    {
        var email = $"r{Guid.NewGuid():N}@t.example";
        var reg = await Auth.RegisterAsync(email, "secret1");
        Assert.True(reg.NeedVerify);

        // ThrowApiAsync: the error body becomes AuthException with status and NeedVerify
        var ex = await Assert.ThrowsAsync<AuthException>(() => Auth.LoginAsync(email, "secret1"));
        // An unverified account is refused with 403 and NeedVerify set, unlike a wrong password,
        // which gives 401.
        Assert.Equal(403, ex.Status);
        Assert.True(ex.NeedVerify);
        // Codes are drawn from 100000 to 999999, so "000000" can never match a real code.
        await Assert.ThrowsAsync<AuthException>(() => Auth.VerifyAsync(email, "000000"));

        await Auth.ResendAsync(email);   // void call: the empty body is not read
        // The resend overwrites the stored code for this e-mail and kind, and LastCode returns the
        // newest mail of that kind, so the resent code is the one that works.
        var ok = await Auth.VerifyAsync(email, State.LastCode(email, "verify"));
        Assert.Equal(email, ok.Account.Email);
        Assert.NotEmpty((await Auth.LoginAsync(email, "secret1")).AccessToken);

        var wrong = await Assert.ThrowsAsync<AuthException>(() => Auth.LoginAsync(email, "wrong-pass"));
        Assert.Equal(401, wrong.Status);
        Assert.False(wrong.NeedVerify);
        Assert.Equal("Неверный e-mail или пароль", wrong.Message);
    }

    [Fact]
    public async Task Refresh_rotates_and_logout_revokes()
    {
        var (_, a) = await NewAccountAsync();
        var b = await Auth.RefreshAsync(a.RefreshToken);
        Assert.NotEqual(a.AccessToken, b.AccessToken);
        // The refresh token used once is no longer accepted, so each refresh hands out a new pair.
        Assert.Equal(401, (await Assert.ThrowsAsync<AuthException>(() => Auth.RefreshAsync(a.RefreshToken))).Status);

        await Auth.LogoutAsync(b.RefreshToken);
        await Assert.ThrowsAsync<AuthException>(() => Auth.RefreshAsync(b.RefreshToken));
    }

    [Fact]
    public async Task Password_reset_replaces_the_password()
    {
        var (email, _) = await NewAccountAsync("old-pass");
        await Auth.RequestResetAsync(email);
        await Assert.ThrowsAsync<AuthException>(() => Auth.ResetAsync(email, "000000", "new-pass"));
        await Auth.ResetAsync(email, State.LastCode(email, "reset"), "new-pass");

        // After the reset only the new password signs in.
        await Assert.ThrowsAsync<AuthException>(() => Auth.LoginAsync(email, "old-pass"));
        await Session.SignInAsync(await Auth.LoginAsync(email, "new-pass"));
        Assert.Equal(email, Session.Account!.Email);
        await Session.SignOutAsync();
    }

    [Fact]
    public async Task Me_reports_account_without_subscription()
    {
        var (email, a) = await NewAccountAsync();
        var me = await Auth.GetMeAsync(a.AccessToken);
        Assert.Equal(email, me.Account.Email);
        Assert.False(me.Subscription.Active);
        Assert.Equal("none", me.Subscription.Status);
        // With 0 XP the first level needs 100, so the account is level 1.
        Assert.Equal(1, me.Level!.Level);
        Assert.Equal(401, (await Assert.ThrowsAsync<AuthException>(() => Auth.GetMeAsync("bad-token"))).Status);
    }

    [Fact]
    public async Task Quests_claim_once_and_only_when_done()
    {
        var (_, a) = await NewAccountAsync();
        var q = await Auth.GetQuestsAsync(a.AccessToken);
        // On a new account only the "login" quest is done (its progress is fixed at 1); "spin" and
        // "connect" have no progress yet.
        Assert.Equal(1, q.Claimable);
        var claim = await Auth.ClaimQuestAsync(a.AccessToken, "login");
        Assert.True(claim.Ok);
        // The balance equals the reward because a new account starts with 0 coins; "login" pays 5
        // coins and 10 XP.
        Assert.Equal(claim.Coins, claim.Balance);
        await Assert.ThrowsAsync<AuthException>(() => Auth.ClaimQuestAsync(a.AccessToken, "login"));
        // "spin" is not done yet, so it can't be claimed.
        await Assert.ThrowsAsync<AuthException>(() => Auth.ClaimQuestAsync(a.AccessToken, "spin"));
        Assert.Equal(10, (await Auth.GetLevelAsync(a.AccessToken)).Xp);
    }

    [Fact]
    public async Task Chest_opens_once_a_day()
    {
        var (_, a) = await NewAccountAsync();
        var ch = await Auth.GetChestAsync(a.AccessToken);
        Assert.True(ch.CanOpen);
        // LastChest is empty on a new account, matching neither today nor yesterday, so the streak
        // starts at day 1.
        Assert.Equal(1, ch.Day);
        var open = await Auth.OpenChestAsync(a.AccessToken);
        Assert.Equal(ch.Reward.Coins, open.Balance);
        Assert.False((await Auth.GetChestAsync(a.AccessToken)).CanOpen);
        // A second open on the same day is a conflict, 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<AuthException>(() => Auth.OpenChestAsync(a.AccessToken))).Status);
    }

    [Fact]
    public async Task Wheel_spin_takes_the_cost_pays_the_prize_and_refuses_when_short()
    {
        var (email, a) = await NewAccountAsync();
        await Auth.ClaimQuestAsync(a.AccessToken, "login");
        await Auth.OpenChestAsync(a.AccessToken);
        var wheel = await Auth.GetWheelAsync(a.AccessToken);
        // The 5 coins from the login quest plus the day-one chest bring the balance to exactly the
        // spin cost of 10.
        Assert.Equal(wheel.Cost, wheel.Balance);
        Assert.Equal(100, wheel.Prizes.Sum(p => p.Percent), 3);

        var spin = await Auth.SpinWheelAsync(a.AccessToken);
        Assert.Equal(wheel.Prizes[spin.Index].Id, spin.Prize.Id);
        // The cost takes the balance to 0, so it then holds only the payout: a coin prize's
        // Amount, or for the jackpot the pool read before the spin plus half the cost (10 / 2 =
        // 5); other prize types pay no coins.
        int paid = spin.Prize.Type == "coins" ? spin.Prize.Amount : spin.Prize.Type == "jackpot" ? wheel.Jackpot + wheel.Cost / 2 : 0;
        Assert.Equal(paid, spin.Balance);
        // Nine coins is one short of the cost of 10.
        State.Find(email)!.Coins = wheel.Cost - 1;
        var refused = await Assert.ThrowsAsync<AuthException>(() => Auth.SpinWheelAsync(a.AccessToken));
        Assert.Equal("Недостаточно монет", refused.Message);
        // A refused spin must leave the balance untouched.
        Assert.Equal(wheel.Cost - 1, (await Auth.GetWheelAsync(a.AccessToken)).Balance);

        var wins = await Auth.GetWinsAsync();
        Assert.Contains(wins.Wins, w => w.Label == spin.Prize.Label);
    }

    [Fact]
    public async Task Achievements_pay_each_badge_once()
    {
        var (_, a) = await NewAccountAsync();
        var first = await Auth.GetAchievementsAsync(a.AccessToken);
        // A new account has only the first-login badge earned (spins, connects and chest streak
        // are all 0), worth 10 coins; a second call must not pay it again.
        var badge = Assert.Single(first.JustUnlocked);
        Assert.Equal(badge.Coins, first.Coins);
        Assert.Empty((await Auth.GetAchievementsAsync(a.AccessToken)).JustUnlocked);
    }

    [Fact]
    public async Task Season_tier_claims_once_and_premium_needs_a_plan()
    {
        var (email, a) = await NewAccountAsync();
        // With 0 XP tier 1, which needs 50, is still locked.
        await Assert.ThrowsAsync<AuthException>(() => Auth.ClaimSeasonTierAsync(a.AccessToken, 1, "free"));
        // 50 XP is exactly tier 1 times 50, so only tier 1 unlocks; tier 2 needs 100.
        State.Find(email)!.Xp = 50;
        var sn = await Auth.GetSeasonAsync(a.AccessToken);
        Assert.Equal(1, sn.Claimable);
        Assert.False(sn.PremiumUnlocked);
        var r = await Auth.ClaimSeasonTierAsync(a.AccessToken, 1, "free");
        // The free reward of tier 1 is 10 × 1 = 10 coins, and the balance was 0.
        Assert.Equal(sn.Tiers[0].Free.Coins, r.Balance);
        await Assert.ThrowsAsync<AuthException>(() => Auth.ClaimSeasonTierAsync(a.AccessToken, 1, "free"));
        // The premium track needs a paid plan, which this account lacks, so the claim is refused
        // with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<AuthException>(() => Auth.ClaimSeasonTierAsync(a.AccessToken, 1, "premium"))).Status);
    }

    [Fact]
    public async Task Gift_moves_coins_to_another_account()
    {
        var (_, a) = await NewAccountAsync();
        var (to, b) = await NewAccountAsync();
        await Auth.ClaimQuestAsync(a.AccessToken, "login");
        var g = await Auth.GiftCoinsAsync(a.AccessToken, to, 3);
        // The login quest paid 5 coins; gifting 3 leaves 2.
        Assert.Equal(2, g.Balance);
        Assert.Equal(3, (await Auth.GetMeAsync(b.AccessToken)).Coins);
        Assert.Equal(404, (await Assert.ThrowsAsync<AuthException>(() => Auth.GiftCoinsAsync(a.AccessToken, "nobody@t.example", 1))).Status);
        // Only 2 coins remain, so a gift of 5 is refused.
        await Assert.ThrowsAsync<AuthException>(() => Auth.GiftCoinsAsync(a.AccessToken, to, 5));
    }

    [Fact]
    public async Task Plans_price_per_month()
    {
        var plans = (await Auth.GetPlansAsync()).Plans;
        var year = plans.Single(p => p.Id == "year");
        Assert.Equal(1990, year.Rub);
        // 164 matches the year price spread over 365 / 30 months: 1990 × 30 / 365 ≈ 163.6,
        // rounded.
        Assert.Equal(164, year.PerMonth);
        Assert.Equal(249, plans.Single(p => p.Id == "month").PerMonth);
        // An amount that is not a number gives 0 rubles.
        Assert.Equal(0, new PlanInfo { Amount = "n/a" }.Rub);
        // With Days 0 the expected per-month value is the amount itself, 99.5 rounded to 100.
        Assert.Equal(100, new PlanInfo { Amount = "99.5", Days = 0 }.PerMonth);
    }

    [Fact]
    public async Task Billing_stays_unpaid_through_checkout_and_trial()
    {
        var (_, a) = await NewAccountAsync();
        var device = await NewDeviceAsync();
        var st = await Auth.GetStatusAsync(a.AccessToken, device);
        Assert.False(st.Subscription.Active);
        Assert.True(st.Intro.Eligible);

        var co = await Auth.CheckoutAsync("year", a.AccessToken, device);
        Assert.Contains(co.PaymentId, co.ConfirmationUrl);
        // Checkout without an access token is refused with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<AuthException>(() => Auth.CheckoutAsync("year", "", device))).Status);
        await Assert.ThrowsAsync<AuthException>(() => Auth.ClaimTrialAsync(a.AccessToken, device));
        Assert.False((await Auth.GetStatusAsync(a.AccessToken, device)).Subscription.Active);

        await Auth.LinkDeviceAsync(a.AccessToken, device);   // void call
        // Linking attaches the device to the account, so the profile lists exactly one device.
        Assert.Single((await Auth.GetMeAsync(a.AccessToken)).Devices);
    }

    [Fact]
    public async Task Telegram_codes_and_announcement()
    {
        var bind = await Auth.BindCodeAsync("");
        // The bind code is six digits and the deep link carries it.
        Assert.Matches("^[0-9]{6}$", bind.Code);
        Assert.Contains(bind.Code, bind.DeepLink);
        var link = await Auth.TgLinkAsync("", "dev");
        Assert.EndsWith(link.Token, link.Url);

        var (_, a) = await NewAccountAsync();
        Assert.Equal(State.Announcement, (await Auth.GetAnnouncementAsync(a.AccessToken)).Message);
    }

    [Fact]
    public async Task Second_factor_is_asked_after_password()
    {
        var (email, a) = await NewAccountAsync();
        await Auth.Set2faAsync(a.AccessToken, true);
        var step = await Auth.LoginAsync(email, "secret1");
        // With two-factor on, the password step returns no access token and asks for the second
        // step.
        Assert.True(step.Twofa);
        Assert.Empty(step.AccessToken);
        await Assert.ThrowsAsync<AuthException>(() => Auth.TwofaVerifyAsync(email, "000000"));
        // The code for this step is the latest mail of kind "2fa".
        await Session.SignInAsync(await Auth.TwofaVerifyAsync(email, State.LastCode(email, "2fa")));
        Assert.True(Session.SignedIn);
        await Session.SignOutAsync();
    }
}

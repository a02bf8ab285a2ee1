/*
 * Shows a subscription paywall with three plan cards (month, quarter, year). The cards are filled
 * first from built-in placeholder plans, then redrawn from the server's plan list, with prices
 * reduced by the session's intro percentage. Refresh runs on every Loaded event and reloads the
 * effective session; the status box, trial button, login hint and coupon banner follow
 * Session.Effective and Session.Intro. The trial button requests a bind code and opens a Telegram
 * link, and the buy button requests a checkout for the selected plan. Both then poll the session
 * every 3 seconds until it turns active or the attempt limit runs out, and SubscriptionChanged
 * fires on success. _selectedPlan and _plans are shared by the card, button and checkout code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MiroNor.App.Services;

namespace MiroNor.App;

/// <summary>
/// Paywall / white-screen.
/// Два пути: 🎁 Триал (привязка через Telegram-бот) и 💳 Купить (checkout).
/// Показываем тарифы с числом устройств из /api/plans (без пользовательского выбора
/// количества устройств). После триала или checkout → poll session/me каждые 3 с до active.
/// </summary>
public partial class PaywallView : UserControl
{
    /// <summary>
    /// Raised only by the two poll loops, after the refreshed session reports active.
    /// </summary>
    public event Action? SubscriptionChanged;   // session now active → MainWindow hides paywall
    /// <summary>
    /// Raised from the login hint button and when checkout answers with status 401.
    /// </summary>
    public event Action? LoginRequested;        // user tapped "Войти"

    // Вызывается перед открытием страницы оплаты.
    public event Action? CheckoutStarted;

    /// <summary>
    /// One client per view, used for the plans, bind-code and checkout requests.
    /// </summary>
    private readonly AuthApiClient _api = new("https://billing.example");
    /// <summary>
    /// Starts on the year plan, so the year card is highlighted and the button shows its price
    /// before any click.
    /// </summary>
    private string _selectedPlan = "year";
    /// <summary>
    /// Stays empty until the server returns at least one plan; while empty, PlanById falls back to
    /// DefaultPlans.
    /// </summary>
    private List<PlanInfo> _plans = new();

    public PaywallView()
    {
        InitializeComponent();
        // Every Loaded event runs Refresh again, so re-adding the control to the visual tree
        // reloads status and prices.
        Loaded += (_, _) => Refresh();
    }

    /// <summary>
    /// Empty string when no device record is stored or its id is null; passed on as-is to session
    /// refresh and checkout.
    /// </summary>
    private static string DeviceId() => DeviceStore.Load()?.DeviceId ?? "";

    /// <summary>Обновить статус + карточки планов с актуальной скидкой.</summary>
    public async void Refresh()
    {
        // Clears any message left over from an earlier trial or checkout attempt.
        Hide(PaywallError);
        FillCards();                              // сразу плейсхолдеры (из DefaultPlans)
        SelectPlan(_selectedPlan);
        // Not awaited, so plan loading runs alongside the session refresh; whichever finishes
        // later redraws the cards, and both orders end with current prices.
        _ = LoadPlansAsync();                     // подтянет реальные цены с сервера
        // The intro discount and active state come from this refresh, so the cards are filled
        // again afterwards with the new prices and visibility.
        await Session.RefreshEffectiveAsync(DeviceId());
        FillCards();
        SelectPlan(_selectedPlan);
        UpdateSubStatus();
    }

    /// <summary>Плейсхолдеры карточек (если сервер недоступен).</summary>
    private static List<PlanInfo> DefaultPlans() => new()
    {
        new PlanInfo { Id = "month",   Days = 30,  Amount = "249.00",  Currency = "RUB", Devices = 1 },
        new PlanInfo { Id = "quarter", Days = 90,  Amount = "649.00",  Currency = "RUB", Badge = "−13%", Devices = 3 },
        new PlanInfo { Id = "year",    Days = 365, Amount = "1990.00", Currency = "RUB", Badge = "−33%", Best = true, Devices = 5 },
    };

    /// <summary>
    /// Uses server plans when any are loaded, otherwise fresh placeholders; an unknown id gives
    /// null, which makes FillCards skip that card and the button show no price.
    /// </summary>
    private PlanInfo? PlanById(string id) =>
        (_plans.Count > 0 ? _plans : DefaultPlans()).FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Price multiplier: 1 unless the intro offer is eligible with a positive percent; for example,
    /// Percent 20 gives 0.8.
    /// </summary>
    private static double IntroFactor() =>
        (Session.Intro.Eligible && Session.Intro.Percent > 0) ? (1 - Session.Intro.Percent / 100.0) : 1;
    /// <summary>
    /// Rounds the discounted price to whole rubles; for example, 1990 with factor 0.8 gives 1592.
    /// </summary>
    private static int Disc(int rub) => (int)Math.Round(rub * IntroFactor());

    private void FillCards()
    {
        // True only when a discount applies; SetOld then also shows each card's undiscounted price
        // next to the reduced one.
        bool off = IntroFactor() < 1;
        var m = PlanById("month");
        var q = PlanById("quarter");
        var y = PlanById("year");

        if (m != null)
        {
            PlanMonthTitle.Text = Loc.T("plan_month");
            PlanMonthPer.Text = Loc.T("paywall_no_commit");
            PlanMonthPrice.Text = $"{Disc(m.Rub)} ₽";
            PlanMonthUnit.Text = Loc.T("paywall_unit_mo");
            SetOld(PlanMonthOld, m.Rub, off);
            PlanMonthDevices.Text = Devices(m);
        }
        if (q != null)
        {
            PlanQuarterTitle.Text = Loc.T("plan_quarter");
            PlanQuarterPer.Text = string.Format(Loc.T("paywall_permo"), q.PerMonth);
            PlanQuarterPrice.Text = $"{Disc(q.Rub)} ₽";
            PlanQuarterUnit.Text = Loc.T("paywall_unit_3mo");
            SetOld(PlanQuarterOld, q.Rub, off);
            PlanQuarterDevices.Text = Devices(q);
        }
        if (y != null)
        {
            PlanYearTitle.Text = Loc.T("plan_year");
            PlanYearPer.Text = string.Format(Loc.T("paywall_permo_total"), y.PerMonth);
            PlanYearPrice.Text = $"{Disc(y.Rub)} ₽";
            PlanYearUnit.Text = Loc.T("paywall_unit_yr");
            SetOld(PlanYearOld, y.Rub, off);
            PlanYearBadgeText.Text = "🔥 " + Loc.T("paywall_best")
                + (string.IsNullOrEmpty(y.Badge) ? "" : " · " + y.Badge);
            PlanYearDevices.Text = Devices(y);
        }
        UpdateCta();
        UpdateTrialBtn();
    }

    private static void SetOld(TextBlock t, int rub, bool show)
    {
        t.Text = $"{rub} ₽";
        t.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Строка «📱 до N устройств» (N из /api/plans, fallback по id).</summary>
    private static string Devices(PlanInfo p)
    {
        // A positive server value wins; otherwise quarter gets 3, year gets 5 and any other id
        // gets 1, the same counts as the placeholders.
        int n = p.Devices > 0 ? p.Devices : p.Id switch { "quarter" => 3, "year" => 5, _ => 1 };
        return "📱 " + string.Format(Loc.T("paywall_devices"), n);
    }

    private async Task LoadPlansAsync()
    {
        try
        {
            var result = await _api.GetPlansAsync();
            // A null or empty list keeps the current cards, so the placeholders stay when the
            // server returns no plans.
            if (result.Plans is { Count: > 0 })
            {
                // The continuation resumes on the UI context captured from Refresh, so the cards
                // can be redrawn directly here.
                _plans = result.Plans;
                FillCards();
                SelectPlan(_selectedPlan);
            }
        }
        catch { /* не блокируем */ }
    }

    private void PlanCard_Click(object sender, MouseButtonEventArgs e)
    {
        // The card's Tag holds the plan id; a sender without a string Tag is ignored.
        if (sender is FrameworkElement fe && fe.Tag is string id) SelectPlan(id);
    }

    private void SelectPlan(string id)
    {
        // Stored before styling so that UpdateCta and a later checkout both use the new id.
        _selectedPlan = id;
        StylePlanCard(PlanMonthCard, PlanMonthDot, id == "month");
        StylePlanCard(PlanQuarterCard, PlanQuarterDot, id == "quarter");
        StylePlanCard(PlanYearCard, PlanYearDot, id == "year");
        UpdateCta();
    }

    /// <summary>Выбранная — Accent-рамка + свечение + полная точка; невыбранная — стекло.</summary>
    private void StylePlanCard(Border card, System.Windows.Shapes.Ellipse dot, bool selected)
    {
        if (selected)
        {
            card.BorderBrush = (Brush)FindResource("Accent");
            card.BorderThickness = new Thickness(1.5);
            card.Background = (Brush)FindResource("GlassFillStrong");
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#7C6CFF"),
                BlurRadius = 22, ShadowDepth = 0, Opacity = 0.45,
            };
            // Fades in from the dot's current opacity rather than from zero, with ease-out over
            // 180 ms.
            dot.BeginAnimation(OpacityProperty, new DoubleAnimation(dot.Opacity, 1, Ms(180))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        else
        {
            card.BorderBrush = (Brush)FindResource("GlassBorder");
            card.BorderThickness = new Thickness(1);
            card.Background = (Brush)FindResource("GlassFill");
            card.Effect = null;
            // The animation is removed first because, while it holds OpacityProperty, the local
            // value set on the next line would be masked by the animated value.
            dot.BeginAnimation(OpacityProperty, null);
            dot.Opacity = 0;
        }
    }

    private void UpdateCta()
    {
        var sel = PlanById(_selectedPlan);
        // The label carries the discounted price of the selected plan, or no price if that plan is
        // not found.
        PaywallBtn.Content = sel != null
            ? $"{Loc.T("paywall_cta")} — {Disc(sel.Rub)} ₽"
            : Loc.T("paywall_cta");
    }

    private void UpdateTrialBtn()
    {
        // Hidden while the subscription is active; the label is reset each time because Busy
        // replaces it during a claim.
        TrialBtn.Content = "🎁  " + Loc.T("paywall_trial_btn");
        // Подписка уже активна — триал не показываем
        TrialBtn.Visibility = Session.Effective.Active ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateSubStatus()
    {
        var info = Session.Effective;
        bool active = info.Active;
        // An active subscription shows the status box in place of the paywall subtitle.
        SubStatusBox.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        PaywallSub.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        if (active)
        {
            // No expiry date, or the admin plan, counts as unlimited and shows the infinity sign
            // instead of days left.
            bool lifetime = string.IsNullOrEmpty(info.ExpiresAt) || info.Plan == "admin";
            SubStatusText.Text = lifetime
                ? Loc.T("paywall_active") + " · ∞"
                : Loc.T("paywall_active") + " · " + string.Format(Loc.T("paywall_days"), DaysLeft(info.ExpiresAt));
        }
        UpdateTrialBtn();
        LoginHintBtn.Visibility = Session.SignedIn ? Visibility.Collapsed : Visibility.Visible;
        UpdateCoupon();
    }

    /// <summary>Баннер со скидкой на первое оформление (пока подписка не активна).</summary>
    private void UpdateCoupon()
    {
        // The banner hides once the subscription is active, even while the offer is still
        // eligible; its text is set either way.
        bool show = Session.Intro.Eligible && Session.Intro.Percent > 0 && !Session.Effective.Active;
        CouponBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        CouponText.Text = $"🎟  −{Session.Intro.Percent}% {Loc.T("intro_first")}";
    }

    // ---------- Микро-анимации ----------

    private void Card_Enter(object sender, MouseEventArgs e)
    {
        // Only cards whose RenderTransform is a ScaleTransform react; others are left unchanged.
        if (sender is Border b && b.RenderTransform is ScaleTransform s) Scale(s, 1.025);
    }
    private void Card_Leave(object sender, MouseEventArgs e)
    {
        if (sender is Border b && b.RenderTransform is ScaleTransform s) Scale(s, 1.0);
    }
    private static void Scale(ScaleTransform s, double to)
    {
        // One animation with no From drives both axes, so they scale together from the current
        // value to the target over 150 ms.
        var a = new DoubleAnimation(to, Ms(150)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }

    private static int DaysLeft(string? iso)
    {
        // A missing or unparseable date gives 0 days.
        if (string.IsNullOrEmpty(iso) ||
            !DateTime.TryParse(iso, null,
                DateTimeStyles.RoundtripKind, out var dt)) return 0;
        // RoundtripKind keeps the UTC or offset kind, so ToUniversalTime compares correctly;
        // partial days round up, so 1.2 days left shows 2, and past dates show 0.
        double days = (dt.ToUniversalTime() - DateTime.UtcNow).TotalDays;
        return days > 0 ? (int)Math.Ceiling(days) : 0;
    }

    // ---------- 🎁 Триал ----------

    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        Hide(PaywallError);
        // No trial is claimed while a subscription is already active.
        if (Session.Effective.Active) return;
        Busy(TrialBtn, Loc.T("paywall_claiming"));
        try
        {
            // Открываем Telegram-бот со ссылкой привязки + показываем код
            var resp = await _api.BindCodeAsync(await Session.GetValidAccessTokenAsync(false));
            // Prefers the deep link over the plain bot URL; if both are empty, no browser opens
            // but the hint is still shown.
            var url = !string.IsNullOrEmpty(resp.DeepLink) ? resp.DeepLink : resp.BotUrl;
            if (!string.IsNullOrEmpty(url)) OpenUrl(url);
            // The message line is reused for neutral hints, so its color is set to secondary text
            // here and to red on errors.
            PaywallError.Foreground = (Brush)FindResource("TextSecondary");
            Err(PaywallError, Loc.T("paywall_tg_hint") +
                (string.IsNullOrEmpty(resp.Code) ? "" : "\n📋  /bind " + resp.Code));
            // Not awaited, so the finally block re-enables the button right away while polling
            // runs on.
            _ = PollTrialAsync();
        }
        catch
        {
            PaywallError.Foreground = Brush("#F87171");
            Err(PaywallError, Loc.T("err_no_server"));
        }
        finally { Unbusy(TrialBtn, "🎁  " + Loc.T("paywall_trial_btn")); }
    }

    private async Task PollTrialAsync()
    {
        // poll session/me 20×3с = 60с ждём effective.active (триал)
        for (int i = 0; i < 20 && !Session.Effective.Active; i++)
        {
            // The delay comes before each refresh, so the first check happens 3 seconds after the
            // link opens.
            await Task.Delay(3000);
            await Session.RefreshEffectiveAsync(DeviceId());
        }
        // Redraws whether or not the session turned active, so a timeout still leaves the view
        // showing the current state.
        FillCards();
        UpdateSubStatus();
        if (Session.Effective.Active)
        {
            Hide(PaywallError);
            SubscriptionChanged?.Invoke();
        }
    }

    // ---------- 💳 Купить ----------

    /// <summary>После checkout — poll session/me каждые 3с до active.</summary>
    private async Task PollPaymentAsync()
    {
        // Up to 40 rounds of 3 seconds, about two minutes, twice the trial window; the loop stops
        // early once the session is active.
        for (int i = 0; i < 40 && !Session.Effective.Active; i++)
        {
            await Task.Delay(3000);
            await Session.RefreshEffectiveAsync(DeviceId());
        }
        FillCards();
        UpdateSubStatus();
        if (Session.Effective.Active)
        {
            Hide(PaywallError);
            SubscriptionChanged?.Invoke();
        }
    }

    private async void Checkout_Click(object sender, RoutedEventArgs e)
    {
        Hide(PaywallError);
        Busy(PaywallBtn, Loc.T("paywall_loading"));
        try
        {
            // The access token is awaited first, then checkout is sent for the current
            // _selectedPlan with the device id.
            var resp = await _api.CheckoutAsync(_selectedPlan, await Session.GetValidAccessTokenAsync(false), DeviceId());
            if (!string.IsNullOrEmpty(resp.ConfirmationUrl))
            {
                // Raised only when a confirmation URL came back, just before the browser opens it.
                CheckoutStarted?.Invoke();
                OpenUrl(resp.ConfirmationUrl);
            }
            PaywallError.Foreground = (Brush)FindResource("TextSecondary");
            Err(PaywallError, Loc.T("paywall_after_pay"));
            // Polling starts even when no confirmation URL was returned.
            _ = PollPaymentAsync();
        }
        catch (AuthException ex) when (ex.Status == 503)
        {
            PaywallError.Foreground = (Brush)FindResource("TextSecondary");
            Err(PaywallError, Loc.T("paywall_soon"));
        }
        catch (AuthException ex) when (ex.Status == 401)
        {
            // Нет/просрочен токен → просим войти.
            PaywallError.Foreground = (Brush)FindResource("TextSecondary");
            Err(PaywallError, Loc.T("paywall_login_required"));
            LoginRequested?.Invoke();
        }
        catch (AuthException ex)
        {
            PaywallError.Foreground = Brush("#F87171");
            // Other server errors show the exception's own message in red.
            Err(PaywallError, ex.Message);
        }
        catch (Exception)
        {
            PaywallError.Foreground = Brush("#F87171");
            Err(PaywallError, Loc.T("err_no_server"));
        }
        finally { UpdateCta(); PaywallBtn.IsEnabled = true; }
    }

    private void LoginHint_Click(object sender, RoutedEventArgs e)
    {
        LoginRequested?.Invoke();
    }

    // ---------- helpers ----------

    internal static void OpenUrl(string url)
    {
        // With UseShellExecute the operating system opens the URL with its default handler; any
        // failure to start is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser */ }
    }

    private static void Err(TextBlock t, string msg)
    {
        t.Text = msg;
        t.Visibility = Visibility.Visible;
    }

    private static void Hide(TextBlock t)
    {
        t.Visibility = Visibility.Collapsed;
    }

    private static void Busy(Button b, string text)
    {
        b.IsEnabled = false;
        b.Content = text;
    }

    private static void Unbusy(Button b, string text)
    {
        b.IsEnabled = true;
        b.Content = text;
    }

    /// <summary>
    /// Used for the red error color, which has no resource key in this view.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    private static Duration Ms(double ms) => new(TimeSpan.FromMilliseconds(ms));
}

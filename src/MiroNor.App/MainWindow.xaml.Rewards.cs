/*
 * Runs the window's overlay host, the theme and sound settings, the rewards tab (level, daily
 * chest, quests, season tiers, recent wins), periodic tray notifications, a connect hook and the
 * speed test. LoadRewardsAsync gets a fresh access token and passes each server result to an
 * Update or Build method, which rewrites the matching controls. The chest, quest and season click
 * handlers call the API, push the new coin balance through Session.SetCoins and then call
 * LoadRewardsAsync to redraw the tab. Shared fields pair calls together: _rewardsBusy blocks
 * re-entry into the chest and season claims, _ovResized with the saved width and left links
 * ShowOverlay to HideOverlay, and _themeInit mutes the theme handler while InitRewards fills the
 * combo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MiroNor.App.Services;

namespace MiroNor.App;

public partial class MainWindow
{
    // ---------------- Оверлейный роутер (рулетка/достижения/автомир/помощь) ----------------

    /// <summary>
    /// "Шик-reveal" секции: fade-in + всплывание снизу для видимых элементов первой StackPanel внутри панели,
    /// каждый со своим таймингом (лесенка stagger 45мс, не больше 9 шагов).
    /// </summary>
    private void StaggerReveal(Grid panel)
    {
        // The search is depth-first over the visual tree; if no StackPanel with at least two
        // children turns up, nothing animates.
        var card = FirstStackPanel(panel);
        if (card == null) return;
        double delay = 0;
        foreach (UIElement child in card.Children)
        {
            // Children that are not FrameworkElements, and hidden or collapsed ones, are skipped
            // without advancing the delay, so the stagger counts only visible children.
            if (child is not FrameworkElement el) continue;
            if (el.Visibility != Visibility.Visible) continue;
            // Opacity 0→1
            var fade = new DoubleAnimation(0, 1, Ms(280))
            {
                BeginTime = TimeSpan.FromMilliseconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // With the default hold-at-end behaviour the element keeps opacity 1 after the
            // animation finishes.
            el.BeginAnimation(UIElement.OpacityProperty, fade);
            // Slide Y 14→0 (только если у элемента нет своего transform; иначе просто fade)
            if (el.RenderTransform == null || el.RenderTransform == Transform.Identity)
            {
                // A fresh TranslateTransform replaces only a null or identity transform, so an
                // element with its own transform just fades and keeps that transform.
                var tt = new TranslateTransform();
                el.RenderTransform = tt;
                el.RenderTransformOrigin = new Point(0.5, 0.5);
                // The element starts 14 pixels below its place and rises into it.
                var slide = new DoubleAnimation(14, 0, Ms(360))
                {
                    BeginTime = TimeSpan.FromMilliseconds(delay),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                tt.BeginAnimation(TranslateTransform.YProperty, slide);
            }
            // Trace: starts are 0, 45, 90 … 360 ms; after the ninth element the delay reaches 405
            // and the loop stops, so later children get no animation.
            delay += 45; // лесенка
            if (delay > 360) break;
        }
    }

    /// <summary>
    /// Returns the first StackPanel in visual-tree order that has at least two children; one with a
    /// single child is descended into instead. Returns null if none matches or if the tree has not
    /// been built yet.
    /// </summary>
    private static StackPanel? FirstStackPanel(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is StackPanel sp && sp.Children.Count > 1) return sp;
            var nested = FirstStackPanel(child);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>Показать оверлей-вид. Опционально расширить окно до growToWidth,
    /// сохранив его центр.</summary>
    private void ShowOverlay(FrameworkElement view, double growToWidth = 0)
    {
        // Grows only, never shrinks, and only once until HideOverlay restores the size. A second
        // call while already grown keeps the first saved size. Example: Width 800, Left 100 gives
        // centre 500; growing to 1000 moves Left to 0.
        if (growToWidth > Width && !_ovResized)
        {
            _ovSavedW = Width; _ovSavedLeft = Left;
            double center = Left + Width / 2;
            Width = growToWidth;
            Left = center - Width / 2;
            _ovResized = true;
        }
        // Each call replaces the previous overlay view.
        OverlayBody.Content = view;
        AppOverlay.Visibility = Visibility.Visible;
        AppOverlay.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, Ms(170)));
    }
    private void HideOverlay()
    {
        // The content is cleared and the size restored only when the fade-out completes, so the
        // view stays visible while it fades.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, Ms(150));
        anim.Completed += (_, _) =>
        {
            AppOverlay.Visibility = Visibility.Collapsed;
            OverlayBody.Content = null;
            // Restores the size only if ShowOverlay actually widened the window.
            if (_ovResized)
            {
                Width = _ovSavedW;
                Left = _ovSavedLeft;
                _ovResized = false;
            }
        };
        AppOverlay.BeginAnimation(OpacityProperty, anim);
    }

    // ---------------- Наборы / звук / настройки ----------------
    private void InitRewards()
    {
        // While this flag is set, ThemeCombo_SelectionChanged ignores the item changes and
        // SelectedIndex assignment below, so startup neither reapplies the theme nor plays a
        // sound.
        _themeInit = true;
        ThemeCombo.Items.Clear();
        // Falls back to the first theme when the saved key is not among ThemeManager.Keys.
        int sel = 0;
        for (int i = 0; i < ThemeManager.Keys.Length; i++)
        {
            // Combo index i matches ThemeManager.Keys[i]; the selection handler depends on this
            // order.
            ThemeCombo.Items.Add(Loc.T("theme_" + ThemeManager.Keys[i]));
            if (ThemeManager.Keys[i] == AppPrefs.Theme) sel = i;
        }
        ThemeCombo.SelectedIndex = sel;
        _themeInit = false;

        SetToggle(SoundTrack, SoundThumb, AppPrefs.Sound);
        SoundState.Text = AppPrefs.Sound ? Loc.T("state_on") : Loc.T("state_off");

        // Периодическая проверка уведомлений (щедрый тик; само-спам гасят AppPrefs.NotifDoneToday)
        var notifTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // The first tick comes after a full 30-minute interval, not when the timer starts.
        notifTimer.Tick += async (_, _) => await CheckNotificationsAsync();
        notifTimer.Start();
    }

    private void ThemeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_themeInit) return;
        int i = ThemeCombo.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected; that case and any out-of-range index are
        // ignored.
        if (i < 0 || i >= ThemeManager.Keys.Length) return;
        string key = ThemeManager.Keys[i];
        ThemeManager.Apply(key);
        AppPrefs.Theme = key;
        MiroNor.App.Services.SoundManager.Play("reward");
    }
    private void SoundBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The confirmation sound plays only when sound has just been switched on.
        AppPrefs.Sound = !AppPrefs.Sound;
        SetToggle(SoundTrack, SoundThumb, AppPrefs.Sound);
        SoundState.Text = AppPrefs.Sound ? Loc.T("state_on") : Loc.T("state_off");
        if (AppPrefs.Sound) MiroNor.App.Services.SoundManager.Play("reward");
    }


    // ---------------- Вкладка «Награды»: уровень · казна · сезон · квесты · исполнение ----------------
    private async Task LoadRewardsAsync()
    {
        // When signed out, only the quests list shows the login hint; the other panels keep
        // whatever they showed before.
        if (!Session.SignedIn)
        {
            QuestsList.Children.Clear();
            var need = new TextBlock { Text = Loc.T("rewards_need_login"), FontSize = 13, Margin = new Thickness(2, 4, 0, 0) };
            Themed(need, TextBlock.ForegroundProperty, "TextMuted");
            QuestsList.Children.Add(need);
            return;
        }
        var token = await Session.GetValidAccessTokenAsync();
        // With no valid token the tab is left unchanged, with no message.
        if (token is null) return;

        // Each section has its own try, so a failed call leaves only that panel stale. The calls
        // run one after another, and the wins call needs no token.
        try { UpdateLevelPanel(await _authApi.GetLevelAsync(token)); } catch { }
        try { UpdateChestUi(await _authApi.GetChestAsync(token)); } catch { }
        try { BuildQuestsUi(await _authApi.GetQuestsAsync(token)); } catch { }
        try { UpdateSeasonUi(await _authApi.GetSeasonAsync(token)); } catch { }
        try { BuildWinsUi(await _authApi.GetWinsAsync()); } catch { }
    }

    private void UpdateLevelPanel(LevelInfo lv)
    {
        LvlRankIcon.Text = lv.Rank.Icon;
        LvlRankTitle.Text = lv.Rank.Title;
        // If the rank colour cannot be parsed, the title keeps its previous brush.
        try { LvlRankTitle.Foreground = Hex(lv.Rank.Color); } catch { }
        LvlLevelText.Text = string.Format(Loc.T("level_full"), lv.Level);
        // Progress is clamped to 0..1 and scaled to a 360-pixel bar: 0.42 gives 151.2 px, 1.3
        // gives 360.
        LvlXpFill.Width = Math.Max(0, Math.Min(1, lv.Progress)) * 360;
        // The second format receives the XP still needed and the next level number.
        LvlXpText.Text = $"{lv.Xp} XP · {string.Format(Loc.T("level_tonext"), lv.ToNext, lv.Level + 1)}";
    }

    private void UpdateChestUi(ChestResult ch)
    {
        // A missing reward counts as empty. Days 1 and Coins 50 give "+1 <day> +50 <coins>"; both
        // zero leave only the day label.
        var r = ch.Reward ?? new ChestReward();
        string rw = (r.Days > 0 ? $"+{r.Days} {Loc.T("day_short")} " : "") + (r.Coins > 0 ? $"+{r.Coins} {Loc.T("coins_short")}" : "");
        ChestDayText.Text = string.Format(Loc.T("chest_day"), ch.Day) + " · " + rw;
        // Exactly one of the open button and the done text is visible.
        ChestBtn.Visibility = ch.CanOpen ? Visibility.Visible : Visibility.Collapsed;
        ChestDoneText.Visibility = ch.CanOpen ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void ChestBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // This flag is shared with SeasonClaim_Click, so only one of these claims runs at a time.
        if (_rewardsBusy) return;
        _rewardsBusy = true;
        ChestBtn.IsEnabled = false;
        try
        {
            var token = await Session.GetValidAccessTokenAsync();
            if (token is not null)
            {
                var res = await _authApi.OpenChestAsync(token);
                // A response that is not Ok gives no message; the reload in finally still updates
                // the panel.
                if (res.Ok)
                {
                    Session.SetCoins(res.Balance);
                    // The louder sound plays when the chest also granted days.
                    MiroNor.App.Services.SoundManager.Play(res.Days > 0 ? "win" : "reward");
                    // Unlike UpdateChestUi, the coin part is always shown here, even when it is
                    // zero.
                    string prize = (res.Days > 0 ? $"+{res.Days} {Loc.T("day_short")} " : "") + $"+{res.Coins} {Loc.T("coins_short")}";
                    Notify("🎁 " + Loc.T("chest_title") + ": " + prize, System.Windows.Forms.ToolTipIcon.Info);
                    if (!_lite) { try { SpawnConfetti(40); } catch { } }
                }
            }
        }
        catch (AuthException ex) { Notify(ex.Message, System.Windows.Forms.ToolTipIcon.Warning); }
        catch { }
        finally
        {
            // The finally block runs on every path, including a missing token, and reloads the
            // whole tab.
            _rewardsBusy = false;
            ChestBtn.IsEnabled = true;
            await LoadRewardsAsync();
            // The wheel endpoint is queried here only for its Balance, to resync the coin count;
            // any failure is ignored.
            try { var tk = await Session.GetValidAccessTokenAsync(); if (tk is not null) Session.SetCoins((await _authApi.GetWheelAsync(tk)).Balance); } catch { }
        }
    }

    private void BuildQuestsUi(QuestsResult qr)
    {
        QuestsList.Children.Clear();
        // A zero coin field never overwrites the session balance.
        if (qr.Coins > 0) Session.SetCoins(qr.Coins);
        foreach (var q in qr.Quests) QuestsList.Children.Add(MakeQuestRow(q));
    }

    /// <summary>
    /// A resource reference makes the property follow the resource under that key, so these rows
    /// recolour when the theme changes.
    /// </summary>
    private static void Themed(FrameworkElement el, System.Windows.DependencyProperty prop, string key)
        => el.SetResourceReference(prop, key);

    private Border MakeQuestRow(QuestItem q)
    {
        var row = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(12),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(13, 11, 13, 11),
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        Themed(row, Border.BackgroundProperty, "GlassFill");
        Themed(row, Border.BorderBrushProperty, "GlassBorder");
        // Three columns: icon, text with progress bar, and the action cell.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock { Text = q.Icon, FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(icon, 0); g.Children.Add(icon);

        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = q.Title, FontSize = 13.5, FontWeight = FontWeights.Bold };
        Themed(title, TextBlock.ForegroundProperty, "TextPrimary");
        var desc = new TextBlock { Text = q.Desc, FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        Themed(desc, TextBlock.ForegroundProperty, "TextSecondary");
        mid.Children.Add(title); mid.Children.Add(desc);
        // мини-прогресс
        double frac = q.Target > 0 ? Math.Min(1.0, (double)q.Progress / q.Target) : 0;
        var barTrack = new Border { Height = 6, CornerRadius = new System.Windows.CornerRadius(3), Background = Hex("#22FFFFFF"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 240, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        // frac is clamped to 1 and is 0 when Target is 0. Progress 3 of Target 5 gives 0.6, so 144
        // of 240 px.
        var barFill = new Border { Width = frac * 240, CornerRadius = new System.Windows.CornerRadius(3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        Themed(barFill, Border.BackgroundProperty, "Accent");
        barTrack.Child = barFill;
        mid.Children.Add(barTrack);
        Grid.SetColumn(mid, 1); g.Children.Add(mid);

        FrameworkElement action;
        // Claimed is checked before Done: claimed shows a tick, done but unclaimed shows a claim
        // button, anything else shows the progress count.
        if (q.Claimed)
        {
            var done = new TextBlock { Text = "✓", FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
            Themed(done, TextBlock.ForegroundProperty, "SuccessBrush");
            action = done;
        }
        else if (q.Done)
        {
            // FindResource throws if the PrimaryBtn style cannot be found.
            var btn = new Button { Style = (System.Windows.Style)FindResource("PrimaryBtn"), Height = 32, Padding = new Thickness(14, 0, 14, 0), Content = $"+{q.Coins}🪙", VerticalAlignment = VerticalAlignment.Center, Tag = q.Key };
            // The handler captures the quest key; the claim reloads the tab, which rebuilds every
            // row including this button.
            btn.Click += async (_, _) => await ClaimQuestAsync(q.Key);
            action = btn;
        }
        else
        {
            var prog = new TextBlock { Text = $"{q.Progress}/{q.Target}", FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            Themed(prog, TextBlock.ForegroundProperty, "TextMuted");
            action = prog;
        }
        Grid.SetColumn(action, 2); g.Children.Add(action);
        row.Child = g;
        return row;
    }

    private async Task ClaimQuestAsync(string key)
    {
        try
        {
            var token = await Session.GetValidAccessTokenAsync();
            // Returning here skips the reload at the end, so a missing token leaves the list as it
            // was.
            if (token is null) return;
            var res = await _authApi.ClaimQuestAsync(token, key);
            if (res.Ok)
            {
                Session.SetCoins(res.Balance);
                MiroNor.App.Services.SoundManager.Play("reward");
                Notify($"🎯 +{res.Coins} {Loc.T("coins_short")}", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (AuthException ex) { Notify(ex.Message, System.Windows.Forms.ToolTipIcon.Warning); }
        catch { }
        // Runs after success, after a failed claim and after a swallowed error alike.
        await LoadRewardsAsync();
    }

    private void UpdateSeasonUi(SeasonResult sn)
    {
        // The result is cached because SeasonClaim_Click walks the tiers of this snapshot.
        _season = sn;
        SeasonProgText.Text = string.Format(Loc.T("season_prog"), sn.SeasonId, sn.Level, sn.MaxTier, sn.SeasonXp) + (sn.PremiumUnlocked ? " · 💎" : "");
        // The claim button is enabled only when the server reports claimable tiers.
        SeasonClaimBtn.IsEnabled = sn.Claimable > 0;
        SeasonClaimBtn.Content = sn.Claimable > 0 ? string.Format(Loc.T("season_claim_n"), sn.Claimable) : Loc.T("season_claim");
    }

    private async void SeasonClaim_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing happens before the first season load or while another claim is running.
        if (_season is null || _rewardsBusy) return;
        _rewardsBusy = true;
        SeasonClaimBtn.IsEnabled = false;
        int got = 0;
        try
        {
            var token = await Session.GetValidAccessTokenAsync();
            // Restores the button from the cached data before leaving; finally still clears the
            // busy flag.
            if (token is null) { UpdateSeasonUi(_season); return; }
            // Each unlocked tier can give up to two claims, free and, if premium is unlocked,
            // premium. Each claim has its own try, so one failure does not stop the rest. Three
            // open tiers with premium give up to 6 successes counted in got.
            foreach (var t in _season.Tiers.Where(t => t.Unlocked))
            {
                if (!t.FreeClaimed)
                {
                    try { var r = await _authApi.ClaimSeasonTierAsync(token, t.Tier, "free"); if (r.Ok) { Session.SetCoins(r.Balance); got++; } } catch (AuthException ex) { Notify(ex.Message, System.Windows.Forms.ToolTipIcon.Warning); } catch { }
                }
                if (_season.PremiumUnlocked && !t.PremiumClaimed)
                {
                    try { var r = await _authApi.ClaimSeasonTierAsync(token, t.Tier, "premium"); if (r.Ok) { Session.SetCoins(r.Balance); got++; } } catch (AuthException ex) { Notify(ex.Message, System.Windows.Forms.ToolTipIcon.Warning); } catch { }
                }
            }
        }
        finally { _rewardsBusy = false; }
        // Sound and message only when at least one claim succeeded.
        if (got > 0)
        {
            MiroNor.App.Services.SoundManager.Play("win");
            Notify("🏆 " + string.Format(Loc.T("season_got"), got), System.Windows.Forms.ToolTipIcon.Info);
        }
        // The reload refreshes _season and the button state, but only if the season request
        // succeeds.
        await LoadRewardsAsync();
    }

    private void BuildWinsUi(WinsResult w)
    {
        WinsList.Children.Clear();
        // A null list is treated as empty.
        var list = w.Wins ?? new List<WinItem>();
        if (list.Count == 0)
        {
            var empty = new TextBlock { Text = Loc.T("wins_empty"), FontSize = 12.5 };
            Themed(empty, TextBlock.ForegroundProperty, "TextMuted");
            WinsList.Children.Add(empty);
            return;
        }
        // At most eight entries are shown, in the order the server sent them.
        foreach (var wn in list.Take(8))
        {
            // Any type not matched here gets the coin icon.
            string icon = wn.Type == "days" ? "📅" : wn.Type == "device" ? "📱" : wn.Type == "discount" ? "🏷" : "🪙";
            var line = new Border { CornerRadius = new System.Windows.CornerRadius(10), Padding = new System.Windows.Thickness(12, 8, 12, 8), Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            Themed(line, Border.BackgroundProperty, "GlassFill");
            var tb = new TextBlock { Text = $"{icon}  {wn.Nick} — {wn.Label}", FontSize = 13 };
            Themed(tb, TextBlock.ForegroundProperty, "TextSecondary");
            line.Child = tb;
            WinsList.Children.Add(line);
        }
    }

    // ---------------- Уведомления: сброс дня / конец подписки / квесты (самим, щедро) ----------------
    private async Task CheckNotificationsAsync()
    {
        // Each check is gated by a per-key daily marker that is set only when a notice is actually
        // shown, so a chest not yet openable is checked again on the next tick.
        if (!Session.SignedIn) return;
        try
        {
            var token = await Session.GetValidAccessTokenAsync();
            if (token is null) return;
            // 1) сундук сброшен
            if (!AppPrefs.NotifDoneToday("chest"))
            {
                try { var ck = await _authApi.GetChestAsync(token); if (ck.CanOpen) { Notify(Loc.T("notif_chest"), System.Windows.Forms.ToolTipIcon.Info); AppPrefs.MarkNotif("chest"); } } catch { }
            }
            // 2) подписка кончается ≤3 дней
            if (!AppPrefs.NotifDoneToday("sub"))
            {
                var exp = Session.Subscription?.ExpiresAt;
                // The expiry is parsed as UTC; empty or unparsable values skip this check.
                if (!string.IsNullOrEmpty(exp) && DateTime.TryParse(exp, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var e))
                {
                    // Ceiling: 2.1 days left gives 3 and 0.2 gives 1. Expired half a day ago gives
                    // 0 and still notifies; expired 1.2 days ago gives -1, which is skipped.
                    int days = (int)Math.Ceiling((e - DateTime.UtcNow).TotalDays);
                    if (days >= 0 && days <= 3) { Notify(string.Format(Loc.T("notif_sub_soon"), days), System.Windows.Forms.ToolTipIcon.Warning); AppPrefs.MarkNotif("sub"); }
                }
            }
            // 3) квесты выполнены
            if (!AppPrefs.NotifDoneToday("quests"))
            {
                try { var qr = await _authApi.GetQuestsAsync(token); if (qr.Claimable > 0) { Notify(Loc.T("notif_quests"), System.Windows.Forms.ToolTipIcon.Info); AppPrefs.MarkNotif("quests"); } } catch { }
            }
        }
        catch { }
    }

    // ---------------- Триггеры извне: connect→refresh ----------------
    private void OnVpnConnected()
    {
        // Called from another thread, it re-runs itself synchronously on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(OnVpnConnected); return; }
        MiroNor.App.Services.SoundManager.Play("connect");
        Notify("🔓 " + Loc.T("unlocked_now") + ": YouTube · Instagram · ChatGPT · Discord · TikTok · X", System.Windows.Forms.ToolTipIcon.Info);
        // The profile refresh runs in the background after 1.2 seconds, without waiting and
        // ignoring errors.
        _ = Task.Run(async () => { try { await Task.Delay(1200); await Session.RefreshMeAsync(); } catch { } });
    }

    // ---------------- Тест скорости ----------------
    private async void SpeedTestBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // _speedBusy keeps runs from overlapping.
        if (_speedBusy) return;
        _speedBusy = true;
        SpeedTestBtn.IsEnabled = false;
        SpeedTestBtn.Content = Loc.I["speed_running"];
        SpeedValue.Text = "…";
        SpeedPing.Text = Loc.I["speed_ping_idle"];
        SpeedUp.Text = Loc.I["speed_up_idle"];
        SetNeedle(0, false);
        var baseUrl = ApiBase.Or("https://speedtest.example");
        try
        {
            int ping = await SpeedTester.PingAsync(baseUrl);
            // A negative ping counts as failed and shows the idle text.
            SpeedPing.Text = ping >= 0 ? string.Format(Loc.I["speed_ping_fmt"], ping) : Loc.I["speed_ping_idle"];
            // The size argument is 8_388_608 (2^23). The progress callback may run off the UI
            // thread, so it updates the gauge through Dispatcher.Invoke.
            double dl = await SpeedTester.DownloadAsync(baseUrl, 8_388_608, inst =>
            {
                Dispatcher.Invoke(() => { SpeedValue.Text = inst.ToString("0.0"); SetNeedle(inst, false); });
            });
            SpeedValue.Text = dl.ToString("0.0");
            // Unlike the live updates, the final needle position is set with true.
            SetNeedle(dl, true);
            // The upload gets half the download's size argument, 4_194_304.
            double up = await SpeedTester.UploadAsync(baseUrl, 4_194_304);
            // A result of zero or less shows the idle text.
            SpeedUp.Text = up > 0 ? string.Format(Loc.I["speed_up_fmt"], up.ToString("0.0")) : Loc.I["speed_up_idle"];
        }
        catch
        {
            // Any failure resets the value and needle and shows the failure text in the ping
            // field; the upload text keeps its last value.
            SpeedValue.Text = "—";
            SpeedPing.Text = Loc.I["speed_failed"];
            SetNeedle(0, false);
        }
        finally
        {
            // Always re-enables the button and restores its label, whatever the outcome.
            _speedBusy = false; SpeedTestBtn.IsEnabled = true;
            SpeedTestBtn.Content = Loc.I["speed_run"];
        }
    }
}

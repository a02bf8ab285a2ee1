/*
 * Builds the main window's look in code. The static constructor prepares the confetti colours and
 * an HTTP client for IP checks. InitCaptions sizes, themes and labels the controls that the markup
 * leaves bare, and OnLanguageChanged redraws text that the code computes whenever the language
 * changes. Text bound through Tr updates itself from Loc.I, so only directly assigned values need
 * OnLanguageChanged: status, tray menu, theme names, toggle states, coins and panel contents.
 * Several steps reach controls by child index or Parent chains, so they depend on the order of
 * elements in the layout.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using MiroNor.App.Services;

namespace MiroNor.App;

public partial class MainWindow
{
    /// <summary>
    /// The state and text that OnLanguageChanged and PerfBtn_Click pass back into SetStatus to
    /// redraw the status.
    /// </summary>
    private VpnState _vpnState;
    private string? _statusText;

    /// <summary>
    /// Runs once, before the first MainWindow is used; ConfettiColors and _verifyHttp are static,
    /// so every instance shares them.
    /// </summary>
    static MainWindow()
    {
        ConfettiColors = new[]
        {
            Color.FromRgb(0x8B, 0x5C, 0xF6), Color.FromRgb(0x34, 0xD3, 0x99), Color.FromRgb(0xF5, 0x9E, 0x0B),
            Color.FromRgb(0xF4, 0x72, 0xB6), Color.FromRgb(0x38, 0xBD, 0xF8), Color.FromRgb(0xFA, 0xCC, 0x15)
        };
        // без пула соединений: каждая проверка IP идёт текущим маршрутом (до/после туннеля)
        _verifyHttp = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.Zero }) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Подпись из Loc, которая сама меняется при смене языка.</summary>
    private static void Tr(FrameworkElement el, DependencyProperty prop, string key) =>
        el.SetBinding(prop, new Binding("[" + key + "]") { Source = Loc.I, Mode = BindingMode.OneWay });

    /// <summary>
    /// Creates a wrapping, vertically centred caption whose text follows the current language
    /// through Tr; the font size defaults to 13.
    /// </summary>
    private static TextBlock TrText(string key, double size = 13)
    {
        var t = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Tr(t, TextBlock.TextProperty, key);
        return t;
    }

    /// <summary>Подпись тумблера слева; «вкл/выкл» прижато к переключателю.</summary>
    private static void ToggleLabel(Button b, TextBlock label)
    {
        // The button content must be a DockPanel whose index-1 child is the state TextBlock.
        // Inserting the label at index 1 moves that TextBlock to index 2, which is where it is
        // read back.
        var row = (DockPanel)b.Content;
        row.Children.Insert(1, label);
        // Stretching lets the DockPanel fill the button, so the right-aligned state text sits at
        // the far edge next to the switch.
        b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        b.Margin = new Thickness(0, 3, 0, 3);
        var state = (TextBlock)row.Children[2];
        state.HorizontalAlignment = HorizontalAlignment.Right;
        state.Margin = new Thickness(8, 0, 8, 0);
    }

    /// <summary>Тумблер настроек: положение, «вкл/выкл» и цвет — как в OnLoaded.</summary>
    private static void ShowToggle(Border track, Border thumb, TextBlock state, bool on)
    {
        // SetToggle positions the thumb; this method adds the localised on/off word and a separate
        // foreground colour for each state.
        SetToggle(track, thumb, on);
        state.Text = on ? Loc.T("state_on") : Loc.T("state_off");
        state.Foreground = Hex(on ? "#34D399" : "#6E6892");
    }

    /// <summary>Подписи и размеры элементов, которые InitializeComponent создаёт голыми.</summary>
    private void InitCaptions()
    {
        // Must run after InitializeComponent, because every named control it touches is created
        // there.
        Themed(RootClip, Border.BackgroundProperty, "WindowBg");
        ((FrameworkElement)RootClip.Child).Margin = new Thickness(0, 0, 0, 8);

        // шапка и навигация
        MinBtn.Content = "—";
        CloseBtn.Content = "✕";
        // The minimize and close buttons get fixed 34×30 hit areas.
        foreach (var b in new[] { MinBtn, CloseBtn }) { b.Width = 34; b.Height = 30; b.Margin = new Thickness(4, 8, 4, 8); }
        AccountBtn.Margin = new Thickness(4, 8, 4, 8);
        CoinsHeader.Margin = new Thickness(8);
        CoinsHeader.Padding = new Thickness(10, 4, 10, 4);
        CoinsHeader.CornerRadius = new CornerRadius(12);
        Themed(CoinsHeader, Border.BackgroundProperty, "GlassFill");
        ((Border)((Grid)RootClip.Child).Children[1]).Background = Brushes.Transparent;   // шапка ловит перетаскивание
        CoinsHeader.MouseLeftButtonDown += (_, e) => e.Handled = true;   // клик по монетам — не перетаскивание
        Tr(NavHome, ContentProperty, "nav_home");
        Tr(NavTariffs, ContentProperty, "nav_tariffs");
        Tr(NavWheel, ContentProperty, "nav_wheel");
        Tr(NavRewards, ContentProperty, "nav_rewards");
        Tr(NavStats, ContentProperty, "nav_stats");
        Tr(NavSupport, ContentProperty, "nav_support");
        Tr(NavSettings, ContentProperty, "nav_settings");
        // Applies to every Button directly inside NavGrid, so any nav button added to the markup
        // is styled the same way.
        foreach (var b in NavGrid.Children.OfType<Button>()) { b.FontSize = 11; b.Padding = new Thickness(2, 8, 2, 8); b.BorderThickness = new Thickness(0); }
        NavIndicator.Height = 3;
        NavIndicator.VerticalAlignment = VerticalAlignment.Bottom;
        // NavIndicator is a 3 px themed bar pinned to the bottom of its cell.
        Themed(NavIndicator, Border.BackgroundProperty, "Accent");

        // главная: шар подключения
        foreach (var p in new[] { PanelHome, PanelTariffs, PanelStats, PanelSupport, PanelSettings, PanelRewards, PanelWheel })
            p.Margin = new Thickness(16, 10, 16, 0);
        StatusPill.HorizontalAlignment = HorizontalAlignment.Center;
        StatusPill.MaxWidth = 320;
        StatusPill.Padding = new Thickness(14, 6, 14, 6);
        StatusPill.CornerRadius = new CornerRadius(16);
        Themed(StatusPill, Border.BackgroundProperty, "GlassFill");
        // The orb layers nest by size: the 210 px box, the 194 px spin ring and arc, the 176 px
        // ring and the 136 px core.
        OrbBox.Width = OrbBox.Height = 210;
        OrbBox.Margin = new Thickness(0, 18, 0, 8);
        foreach (var (el, size) in new (Shape, double)[] { (OrbRing, 176), (OrbSpinRing, 194), (ConnArc, 194), (OrbCore, 136) })
        {
            el.Width = el.Height = size;
            // The core is filled, not stroked, so only the rings get a 3 px stroke.
            el.StrokeThickness = el == OrbCore ? 0 : 3;
        }
        OrbSpinRing.Stroke = Hex("#338B5CF6");
        OrbSpinRing.StrokeDashArray = new DoubleCollection { 2, 6 };
        Themed(ConnArc, Shape.StrokeProperty, "Accent");
        // Dash pattern of 12 units on and 40 off; the arc stays collapsed until something makes it
        // visible.
        ConnArc.StrokeDashArray = new DoubleCollection { 12, 40 };
        ConnArc.Visibility = Visibility.Collapsed;
        OrbIcon.Text = "⏻";
        OrbIcon.FontSize = 46;
        ConnectBtn.Width = ConnectBtn.Height = 150;
        // ConnectBtn is fully transparent but still takes clicks over a 150 px square covering the
        // orb.
        ConnectBtn.Opacity = 0;   // кликабельная область поверх шара
        OrbLabel.FontSize = 15;
        OrbLabel.FontWeight = FontWeights.SemiBold;
        UptimeChip.Visibility = Visibility.Collapsed;
        UptimeChip.HorizontalAlignment = HorizontalAlignment.Center;
        UptimeChip.Padding = new Thickness(10, 3, 10, 3);
        UptimeChip.CornerRadius = new CornerRadius(10);
        Themed(UptimeChip, Border.BackgroundProperty, "GlassFill");
        ((FrameworkElement)IpReal.Parent).HorizontalAlignment = HorizontalAlignment.Center;
        IpArrow.Text = "  →  ";
        Tr(LeakTestBtn, ContentProperty, "btn_leak_test");
        LeakResult.Visibility = Visibility.Collapsed;
        LeakResult.Padding = new Thickness(12, 8, 12, 8);
        LeakIcon.FontSize = 20;
        LeakVerdict.FontWeight = FontWeights.SemiBold;
        Themed(LeakDetail, TextBlock.ForegroundProperty, "TextSecondary");
        Themed(ServerHint, TextBlock.ForegroundProperty, "TextMuted");
        Tr(QuickBtn, ContentProperty, "btn_quick");
        Tr(LocationsBtn, ContentProperty, "btn_locations");
        Tr(RefreshBtn, ContentProperty, "btn_refresh");
        foreach (var b in new[] { LeakTestBtn, QuickBtn, LocationsBtn, RefreshBtn }) b.Margin = new Thickness(4, 8, 4, 0);

        // статистика и тест скорости
        StatStatusDot.Width = StatStatusDot.Height = 10;
        StatStatusDot.Margin = new Thickness(0, 0, 8, 0);
        SpeedSparkHost.Height = 60;
        SpeedSparkHost.ClipToBounds = true;
        Themed(SpeedSpark, Shape.StrokeProperty, "Accent");
        SpeedSpark.StrokeThickness = 2;
        SpeedSparkFill.Fill = Hex("#338B5CF6");
        StatFlag.Width = 24;
        StatFlag.Height = 16;
        StatFlag.Margin = new Thickness(0, 0, 6, 0);
        // The speed needle is the first Rectangle in the stats panel's scrolled StackPanel; First
        // throws if no rectangle is there.
        var needle = ((StackPanel)((ScrollViewer)PanelStats.Children[0]).Content).Children.OfType<Rectangle>().First();
        needle.Width = 4;
        needle.Height = 70;
        // The pivot is at the bottom centre, so a rotation swings the needle like a gauge hand.
        needle.RenderTransformOrigin = new Point(0.5, 1);
        Themed(needle, Shape.FillProperty, "Accent");
        SpeedValue.FontSize = 32;
        SpeedValue.FontWeight = FontWeights.Bold;
        Tr(SpeedTestBtn, ContentProperty, "speed_run");
        Tr(SpeedPing, TextBlock.TextProperty, "speed_ping_idle");
        Tr(SpeedUp, TextBlock.TextProperty, "speed_up_idle");

        // поддержка: кнопки созданы без полей — по порядку в панели
        var support = ((StackPanel)PanelSupport.Children[0]).Children;
        // The four support buttons are labelled by position 0–3 in the panel's first StackPanel,
        // so reordering them in the markup swaps their captions.
        Tr((Button)support[0], ContentProperty, "support_telegram");
        Tr((Button)support[1], ContentProperty, "support_website");
        Tr((Button)support[2], ContentProperty, "support_mail");
        Tr((Button)support[3], ContentProperty, "support_bind_tg");
        ChatScroll.Margin = new Thickness(0, 10, 0, 8);
        Tr(ChatSend, ContentProperty, "chat_send");
        Tr(ChatInputPh, TextBlock.TextProperty, "chat_placeholder");
        ChatInputPh.Margin = new Thickness(6, 4, 0, 0);
        Themed(ChatInputPh, TextBlock.ForegroundProperty, "TextMuted");

        // настройки
        Tr(BonusBtn, ContentProperty, "btn_bonus");
        Tr(ManageSubBtn, ContentProperty, "btn_manage_sub");
        Tr(AccountLogoutBtn, ContentProperty, "btn_logout");
        Tr(AccountLoginBtn, ContentProperty, "btn_login");
        Tr(AccountRegisterBtn, ContentProperty, "btn_register");
        // Each settings toggle gets its localised caption inserted into its row, on the left of
        // the on/off text.
        ToggleLabel(AutostartBtn, TrText("set_autostart"));
        ToggleLabel(KillSwitchBtn, TrText("set_killswitch"));
        ToggleLabel(AdBlockBtn, TrText("set_adblock"));
        ToggleLabel(ReverseBtn, TrText("set_reverse"));
        ToggleLabel(TunBtn, TrText("set_tun"));
        ToggleLabel(AutoConnectBtn, TrText("set_autoconnect"));
        ToggleLabel(PerfBtn, TrText("set_perf"));
        ToggleLabel(SoundBtn, TrText("set_sound"));
        foreach (var track in new[] { AutostartTrack, KillSwitchTrack, AdBlockTrack, ReverseTrack, TunTrack, AutoConnectTrack, PerfTrack, SoundTrack })
        {
            // Each track is 40×22 with fully rounded ends; its single child is the thumb, a 16 px
            // circle.
            track.Width = 40; track.Height = 22; track.CornerRadius = new CornerRadius(11);
            var thumb = (Border)track.Child;
            thumb.Width = thumb.Height = 16; thumb.CornerRadius = new CornerRadius(8); thumb.Background = Brushes.White;
        }
        Tr(DeviceCopyBtn, ContentProperty, "btn_copy_id");
        Tr(DeleteKeyBtn, ContentProperty, "btn_delete_key");
        Tr(UpdateBtn, ContentProperty, "btn_update_check");
        Themed(DeviceIdText, TextBlock.ForegroundProperty, "TextMuted");
        Themed(VersionText, TextBlock.ForegroundProperty, "TextMuted");

        // награды
        LvlRankIcon.FontSize = 28;
        LvlXpFill.Height = 8;
        LvlXpFill.CornerRadius = new CornerRadius(4);
        Themed(LvlXpFill, Border.BackgroundProperty, "Accent");
        ChestIcon.Text = "🎁";
        ChestIcon.FontSize = 28;
        Tr(ChestBtn, ContentProperty, "chest_open");
        Tr(ChestDoneText, TextBlock.TextProperty, "chest_done");
        ChestDoneText.Visibility = Visibility.Collapsed;
        Tr(SeasonClaimBtn, ContentProperty, "season_claim");

        // колесо: лента карточек под маркером
        JackpotValue.FontSize = 22;
        JackpotValue.FontWeight = FontWeights.Bold;
        // The reel border sits two levels above ReelStrip and takes its size from ReelW and ReelH.
        // ReelStrip is left-aligned at CardH height, so its horizontal offset alone decides which
        // card sits under the centred marker line.
        var reel = (Border)((Grid)ReelStrip.Parent).Parent;
        reel.Width = ReelW;
        reel.Height = ReelH;
        reel.CornerRadius = new CornerRadius(16);
        Themed(reel, Border.BackgroundProperty, "GlassFill");
        ReelStrip.Height = CardH;
        ReelStrip.VerticalAlignment = VerticalAlignment.Center;
        ReelStrip.HorizontalAlignment = HorizontalAlignment.Left;
        ReelMarkerLine.Width = 3;
        ReelMarkerLine.Height = ReelH;
        ReelMarkerLine.HorizontalAlignment = HorizontalAlignment.Center;
        Themed(ReelMarkerLine, Shape.FillProperty, "Accent");
        WheelResultText.HorizontalAlignment = HorizontalAlignment.Center;
        WheelResultText.FontSize = 16;
        WheelResultText.FontWeight = FontWeights.SemiBold;
        WheelResultText.Margin = new Thickness(0, 8, 0, 8);
        SpinBtnLock.Margin = new Thickness(0, 0, 6, 0);
        // FindResource throws if no PrimaryBtn style is in scope.
        SpinBtn.Style = (Style)FindResource("PrimaryBtn");
        SpinBtn.Height = 44;
        Themed(WheelHint, TextBlock.ForegroundProperty, "TextMuted");

        // баннеры
        foreach (var banner in new[] { AccountBanner, AchievementBanner })
        {
            // Both banners start collapsed and share one padding, corner and background setup.
            banner.Visibility = Visibility.Collapsed;
            banner.Margin = new Thickness(14);
            banner.Padding = new Thickness(14, 10, 14, 10);
            banner.CornerRadius = new CornerRadius(16);
            Themed(banner, Border.BackgroundProperty, "GlassFillStrong");
        }
        // текст переносится слева от кнопок
        var bannerButtons = (StackPanel)AccountBanner.Child;
        // The markup's button StackPanel is moved into a DockPanel and docked right. The caption
        // is added last, so it fills the remaining width and wraps to the left of the buttons.
        var bannerRow = new DockPanel();
        AccountBanner.Child = bannerRow;
        DockPanel.SetDock(bannerButtons, Dock.Right);
        bannerRow.Children.Add(bannerButtons);
        bannerRow.Children.Add(TrText("banner_text"));
        Tr(BannerCreateBtn, ContentProperty, "banner_create");
        BannerCloseBtn.Content = "✕";
        Tr(AchievementKicker, TextBlock.TextProperty, "ach_unlocked");
        Themed(AchievementKicker, TextBlock.ForegroundProperty, "TextSecondary");
        AchievementIcon.FontSize = 26;
        AppOverlay.Background = Hex("#B3000000");
        SetStatus(VpnState.Disconnected);   // до первой проверки состояния
    }

    /// <summary>Перевод того, что посчитано в коде; подписи из Tr меняются сами.</summary>
    private void OnLanguageChanged()
    {
        // When raised from another thread, it runs itself again on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(OnLanguageChanged); return; }
        SetStatus(_vpnState, _statusText);
        // Tray items 1 and 2 are relabelled by index; nothing happens while there is no tray or
        // context menu.
        if (_tray?.ContextMenuStrip is { } tray) { tray.Items[1].Text = Loc.T("tray_open"); tray.Items[2].Text = Loc.T("tray_exit"); }
        UpdateAccountUi();
        UpdateServerHint();
        ServerCombo.Items.Refresh();
        InitLangCombo();
        // Replacing ComboBox items can clear the selection, so the index is saved and put back;
        // _themeInit is true only during this swap.
        _themeInit = true;
        int theme = ThemeCombo.SelectedIndex;
        // Only indices present in both ThemeManager.Keys and the combo are renamed; for example, 4
        // keys and 3 items rename 3.
        for (int i = 0; i < ThemeManager.Keys.Length && i < ThemeCombo.Items.Count; i++)
            ThemeCombo.Items[i] = Loc.T("theme_" + ThemeManager.Keys[i]);
        ThemeCombo.SelectedIndex = theme;
        _themeInit = false;
        ShowToggle(KillSwitchTrack, KillSwitchThumb, KillSwitchState, AppPrefs.KillSwitch);
        ShowToggle(AdBlockTrack, AdBlockThumb, AdBlockState, AppPrefs.AdBlock);
        ShowToggle(ReverseTrack, ReverseThumb, ReverseState, AppPrefs.ReverseSplit);
        ShowToggle(TunTrack, TunThumb, TunState, AppPrefs.TunMode);
        ShowToggle(AutoConnectTrack, AutoConnectThumb, AutoConnectState, AppPrefs.AutoConnect);
        // Lite mode shows the in-memory _lite value, not a stored preference.
        ShowToggle(PerfTrack, PerfThumb, PerfState, _lite);
        ShowToggle(SoundTrack, SoundThumb, SoundState, AppPrefs.Sound);
        UpdateAutostartState();
        UpdateSplitAppsBtn();
        UpdateCoinsUi();
        if (_greetText != null) _greetText.Text = Loc.T("chat_greeting");
        // While a speed test runs, the button keeps the text the test gave it.
        if (!_speedBusy) SpeedTestBtn.Content = Loc.I["speed_run"];
        // Only the visible panel's computed content is rebuilt; the reward and wheel loads are
        // started without being awaited.
        if (PanelStats.Visibility == Visibility.Visible) UpdateStats();
        if (PanelRewards.Visibility == Visibility.Visible) _ = LoadRewardsAsync();
        if (PanelWheel.Visibility == Visibility.Visible) _ = LoadWheelAsync();
        if (PanelTariffs.Visibility == Visibility.Visible) TariffsView.Refresh();
    }
}

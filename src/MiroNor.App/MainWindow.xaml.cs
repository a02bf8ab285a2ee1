/*
 * Drives the main window: the startup sequence, the language picker, window chrome handlers, the
 * account button, the background decoration and the visuals of the prize wheel. OnLoaded runs
 * after the window loads. It starts background cleanup, copies saved preferences into the toggle
 * rows and wires events from localization, the tariffs view and the session. It then restores the
 * session, loads the device and servers, and may auto-connect. Decorative animations run only when
 * lite mode is off, and each rising particle spawns its successor while the decoration generation
 * counter stays unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ServiceProcess;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MiroNor.App.Services;
using Path = System.IO.Path;
using File = System.IO.File;
using Microsoft.Win32;

namespace MiroNor.App
{
    public partial class MainWindow : Window
    {
        private readonly Queue<AchUnlocked> _achQueue = new();

        private readonly List<ChatMessage> _chatHistory = new();
        private long _lastTrafDown = -1, _lastTrafUp = -1;
        private readonly List<double> _rateBuf = new();
        private List<WheelPrize> _wheelPrizes = new();
        private int _wheelCost = 10;
        private readonly Random _wheelRng = new();
        /// <summary>
        /// Gives the won card a glow in its rarity colour. Zero shadow depth makes the glow
        /// surround the card evenly. The card also scales about its centre to 110% over 420 ms with
        /// a slight overshoot, and because AutoReverse is false it stays enlarged. Returns early
        /// when no card element is set.
        /// </summary>
        private void HighlightWinCard(string rarity)
        {
            if (_winCardEl == null) return;
            var col = RarityColor(rarity);
            _winCardEl.Effect = new DropShadowEffect { Color = col, BlurRadius = 26, ShadowDepth = 0, Opacity = 0.95 };
            // A fresh transform on each call replaces any earlier one, so a repeated highlight
            // starts again from scale 1.
            var st = new ScaleTransform(1, 1);
            _winCardEl.RenderTransformOrigin = new Point(0.5, 0.5);
            _winCardEl.RenderTransform = st;
            var pop = new DoubleAnimation(1.0, 1.10, Ms(420)) { EasingFunction = new BackEase { Amplitude = 0.6, EasingMode = EasingMode.EaseOut }, AutoReverse = false };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }

        private async Task AfterSpinRefreshAsync()
        {
            // A failed refresh is swallowed so the coins display and the achievement check still
            // run with the session data already held.
            try { await Session.RefreshMeAsync(); } catch { }
            UpdateCoinsUi();
            await CheckAchievementsAsync();
        }
        private double _lastTickIdx = double.NaN;

        /// <summary>
        /// Rebuilds the chips sorted by rarity rank, then by higher percentage first within a
        /// rarity. Each chip shows a rarity-tinted background, a border at alpha 0x77, a type icon,
        /// a short label and the percent in "0.#" form, so 12.5 shows "12.5%" and 10 shows "10%".
        /// </summary>
        private void BuildPrizeList()
        {
            // Clearing first keeps a rebuild from duplicating chips.
            PrizeList.Children.Clear();
            foreach (var p in _wheelPrizes.OrderBy(x => RarityRank(x.Rarity)).ThenByDescending(x => x.Percent))
            {
                var col = RarityColor(p.Rarity);
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Tint(col, 0.16)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x77, col.R, col.G, col.B)),
                    BorderThickness = new Thickness(1), Padding = new Thickness(9, 6, 10, 6), Margin = new Thickness(3)
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var ic = TypeIcon(p.Type, 14); ic.VerticalAlignment = VerticalAlignment.Center; ic.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(ic);
                row.Children.Add(new TextBlock { Text = ShortLabel(p), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = "  " + p.Percent.ToString("0.#") + "%", FontSize = 11, Foreground = (Brush)FindResource("TextMuted"), VerticalAlignment = VerticalAlignment.Center });
                chip.Child = row;
                PrizeList.Children.Add(chip);
            }
        }

        // ---- Confetti ----
        private void SpawnConfetti(int count)
        {
            WheelCelebration.Visibility = Visibility.Visible;
            ConfettiHost.Children.Clear();
            // Uses the host's measured size, then the window's, and falls back to 460 by 800 when
            // neither has been laid out yet.
            double w = ConfettiHost.ActualWidth > 0 ? ConfettiHost.ActualWidth : ActualWidth;
            double h = ConfettiHost.ActualHeight > 0 ? ConfettiHost.ActualHeight : ActualHeight;
            if (w <= 0) w = 460;
            if (h <= 0) h = 800;

            for (int i = 0; i < count; i++)
            {
                // Derives a per-piece seed from an incrementing counter, computed in long
                // arithmetic and hashed to an int. Position, colour, duration and direction all
                // come from different divisions of this one seed. Math.Abs is needed because the
                // remainder of a negative seed is negative, and a negative value would give a
                // negative colour index.
                int seed = (_confSeed++ * 2654435761L).GetHashCode();
                double fx = Math.Abs(seed % 1000) / 1000.0;
                int ci = Math.Abs(seed / 7 % ConfettiColors.Length);
                // Every fifth piece (i = 0, 5, 10 …) is a thin 5 by 20 strip; the rest are 8 by
                // 12.
                bool isLong = i % 5 == 0;
                var rect = new Rectangle { Width = isLong ? 5 : 8, Height = isLong ? 20 : 12, RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(ConfettiColors[ci]), Opacity = 0.95 };
                var rot = new RotateTransform(0);
                rect.RenderTransform = rot; rect.RenderTransformOrigin = new Point(0.5, 0.5);
                double xStart = fx * w;
                Canvas.SetLeft(rect, xStart);
                Canvas.SetTop(rect, -20 - (i % 6) * 30);
                ConfettiHost.Children.Add(rect);
                // Fall time is 1.5 s plus up to 0.99 × 1.2 s, so it lies between 1.5 and about
                // 2.69 s.
                double dur = 1.5 + (Math.Abs(seed / 13 % 100) / 100.0) * 1.2;
                // Even seeds drift 60 px right and spin +720°, and odd seeds drift left and spin
                // −720°.
                double drift = seed % 2 == 0 ? 60 : -60;
                rect.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(-20, h + 40, new Duration(TimeSpan.FromSeconds(dur))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
                rect.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(xStart, xStart + drift, new Duration(TimeSpan.FromSeconds(dur))));
                rot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, (seed % 2 == 0 ? 720 : -720), new Duration(TimeSpan.FromSeconds(dur))));
                // The fade starts at 70% of the fall time, so a 2 s piece begins fading at 1.4 s.
                rect.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.95, 0, new Duration(TimeSpan.FromSeconds(dur))) { BeginTime = TimeSpan.FromSeconds(dur * 0.7) });
            }

            // The delay completes on the thread pool, so the hide and clear are marshalled back to
            // the UI thread through the Dispatcher.
            Task.Delay(2900).ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                WheelCelebration.Visibility = Visibility.Collapsed;
                ConfettiHost.Children.Clear();
            }), TaskScheduler.Default);
        }

        private readonly ApiClient _api = new("https://mironor.example");
        private readonly Random _rng = new();
        private readonly SolidColorBrush _ringBrush = new(Color.FromRgb(0x8B, 0x5C, 0xF6));
        private readonly SolidColorBrush _iconBrush = new(Color.FromRgb(0xB9, 0xAE, 0xFF));
        private readonly AuthApiClient _authApi = new("https://mironor.example");
        /// <summary>
        /// Stays MinValue until the tariffs view reports a checkout, which stores the UTC time
        /// here.
        /// </summary>
        private DateTime _lastCheckoutAt = DateTime.MinValue;

        public MainWindow()
        {
            BeginInit(); InitializeComponent(); EndInit();
            // Most setup waits for Loaded, when elements have actual sizes for the size-dependent
            // decoration code.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            UiFx.RoundClip(RootClip, 22);
            InitCaptions();
            // Cleanup runs off the UI thread as fire-and-forget with errors swallowed. The cached
            // whitelist loads synchronously before the asynchronous refresh starts.
            _ = System.Threading.Tasks.Task.Run(() => { try { SingBoxManager.Cleanup(); SingBoxManager.ClearStaleKillSwitch(); } catch { } });
            SingBoxManager.LoadCachedWhitelist();
            _ = RefreshWhitelistAsync();
            InitTray();
            EnsureChatGreeting();
            StartStatsTimer();
            Marquee.Enable(StatusPill, StatusPillText);
            OrbRing.Stroke = _ringBrush;
            OrbIcon.Foreground = _iconBrush;

            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(360)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            var backEase = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut };
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, Ms(460)) { EasingFunction = backEase });
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, Ms(460)) { EasingFunction = backEase });

            // A stored preference wins. Otherwise the high word of RenderCapability.Tier is the
            // rendering tier, and a tier below 2 (not full hardware acceleration) selects lite
            // mode.
            _lite = AppPrefs.LiteModeSet ? AppPrefs.LiteMode : RenderCapability.Tier >> 16 < 2;
            if (!_lite)
            {
                StartAurora();
                StartOrbFlourishes();
                StartParticles();
                EnhanceBackground();
                StartOrbBreathe();
            }

            SetActiveNav(NavHome);
            FadeInPanel(PanelHome);
            UpdateAutostartState();

            // Each toggle row shows localized on/off text, green when on and muted when off.
            SetToggle(KillSwitchTrack, KillSwitchThumb, AppPrefs.KillSwitch);
            KillSwitchState.Text = AppPrefs.KillSwitch ? Loc.T("state_on") : Loc.T("state_off");
            KillSwitchState.Foreground = Hex(AppPrefs.KillSwitch ? "#34D399" : "#6E6892");
            SetToggle(TunTrack, TunThumb, AppPrefs.TunMode);
            TunState.Text = AppPrefs.TunMode ? Loc.T("state_on") : Loc.T("state_off");
            TunState.Foreground = Hex(AppPrefs.TunMode ? "#34D399" : "#6E6892");
            SetToggle(AutoConnectTrack, AutoConnectThumb, AppPrefs.AutoConnect);
            AutoConnectState.Text = AppPrefs.AutoConnect ? Loc.T("state_on") : Loc.T("state_off");
            AutoConnectState.Foreground = Hex(AppPrefs.AutoConnect ? "#34D399" : "#6E6892");
            SetToggle(AdBlockTrack, AdBlockThumb, AppPrefs.AdBlock);
            AdBlockState.Text = AppPrefs.AdBlock ? Loc.T("state_on") : Loc.T("state_off");
            AdBlockState.Foreground = Hex(AppPrefs.AdBlock ? "#34D399" : "#6E6892");
            SetToggle(ReverseTrack, ReverseThumb, AppPrefs.ReverseSplit);
            ReverseState.Text = AppPrefs.ReverseSplit ? Loc.T("state_on") : Loc.T("state_off");
            ReverseState.Foreground = Hex(AppPrefs.ReverseSplit ? "#34D399" : "#6E6892");
            // The performance toggle reflects the effective lite value, including the value
            // derived from the rendering tier.
            SetToggle(PerfTrack, PerfThumb, _lite);
            PerfState.Text = _lite ? Loc.T("state_on") : Loc.T("state_off");
            PerfState.Foreground = Hex(_lite ? "#34D399" : "#6E6892");

            VersionText.Text = Updater.CurrentVersion + " · mironor.example";
            UpdateSplitAppsBtn();
            InitAccountSection();
            InitWheelUi();
            InitRewards();
            InitLangCombo();
            Loc.LanguageChanged += OnLanguageChanged;
            TariffsView.LoginRequested += OpenAuthDialog;
            TariffsView.SubscriptionChanged += RefreshAccountSection;
            TariffsView.CheckoutStarted += () => _lastCheckoutAt = DateTime.UtcNow;
            // UpdateAccountUi marshals itself to the UI thread, so it is safe to attach to
            // Session.Changed.
            Session.Changed += UpdateAccountUi;
            UpdateAccountUi();

            // Session restore is started without awaiting, so device init and server loading
            // proceed alongside it. The task is kept for the auto-connect wait below.
            _restoreTask = RestoreSessionAsync();
            if (!TunnelManager.IsWireGuardInstalled())
                IpReal.Text = "⚠ Установите WireGuard for Windows";
            // Failures are swallowed and status is still refreshed. If device init throws, server
            // loading is skipped.
            try
            {
                await InitDeviceAsync();
                await LoadServersAsync();
            }
            catch { }
            _ = RefreshStatusAsync();
            UpdateServerHint();

            // Auto-connect needs the preference to be on, no connection, no operation in progress
            // and an initialized device identity.
            if (AppPrefs.AutoConnect && !Connected && !_busy && _identity != null)
            {
                if (_restoreTask != null)
                {
                    // Waits at most 6 s for session restore, so a slow restore cannot hold back
                    // auto-connect indefinitely.
                    try { await Task.WhenAny(_restoreTask, Task.Delay(6000)); } catch { }
                }
                // Falls back to the first server when nothing is selected.
                if (ServerCombo.SelectedItem == null && ServerCombo.Items.Count > 0)
                    ServerCombo.SelectedIndex = 0;
                _ = ToggleConnectionAsync();
            }
        }
        // ---- Language ----
        private void InitLangCombo()
        {
            // While this flag is set, SelectionChanged ignores the filling of items and the
            // initial selection, so initialization never writes a language back. Index 0 is
            // selected when no language code matches the current one.
            _langInit = true;
            LangCombo.Items.Clear();
            int sel = 0;
            for (int i = 0; i < Loc.Languages.Length; i++)
            {
                LangCombo.Items.Add(Loc.Languages[i].Name);
                if (Loc.Languages[i].Code == Loc.I.Current) sel = i;
            }
            LangCombo.SelectedIndex = sel;
            _langInit = false;
        }
        private void LangCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_langInit) return;
            int i = LangCombo.SelectedIndex;
            // The range check skips a cleared selection, which reports index −1.
            if (i >= 0 && i < Loc.Languages.Length)
            {
                Loc.I.SetLanguage(Loc.Languages[i].Code);
                AppPrefs.Language = Loc.Languages[i].Code;
            }
        }

        private static Duration Ms(double ms) => new(TimeSpan.FromMilliseconds(ms));

        private void MinBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// DragMove is called only while the button is pressed, which it requires.
        /// </summary>
        private void Header_Drag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

        private void Root_MouseMove(object sender, MouseEventArgs e)
        {
            if (_lite) return;
            var el = (FrameworkElement)sender;
            if (el.ActualWidth <= 0) return;
            var p = e.GetPosition(el);
            // The pointer position is normalized to −1…1 from the centre, and the background is
            // shifted the opposite way by up to 16 px horizontally and 12 px vertically. A pointer
            // at the right edge gives nx = 1 and X = −16.
            double nx = (p.X - el.ActualWidth / 2) / (el.ActualWidth / 2);
            double ny = (p.Y - el.ActualHeight / 2) / (el.ActualHeight / 2);
            ParallaxT.X = -nx * 16;
            ParallaxT.Y = -ny * 12;
        }

        private void UpdateAccountUi()
        {
            // When called from another thread, re-invokes itself on the UI thread and returns.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(UpdateAccountUi); return; }
            if (!Session.SignedIn)
            {
                AccountBtn.Content = "Войти";
                return;
            }
            var lv = Session.Level;
            // Shows the rank icon and level when level data exists, otherwise a fallback label.
            AccountBtn.Content = lv != null ? lv.Rank.Icon + " " + string.Format(Loc.T("level_short"), lv.Level) : "Кабинет";
        }

        private async Task RestoreSessionAsync()
        {
            bool ok = false;
            try { ok = await Session.TryRestoreAsync(); } catch { }
            // Only after a successful restore: the announcement is awaited, and the achievement
            // and notification checks run as fire-and-forget.
            if (ok) { await ShowAnnouncementAsync(); _ = CheckAchievementsAsync(); _ = CheckNotificationsAsync(); }
        }

        public async Task ShowAnnouncementAsync()
        {
            // Shows the announcement at most once per window. The flag is set only after a token
            // is obtained, so a call while signed out does not use up the check. It is set before
            // the request, so a failed request is not retried.
            if (_announcementChecked) return;
            var token = await Session.GetValidAccessTokenAsync(false);
            if (string.IsNullOrEmpty(token)) return;
            _announcementChecked = true;
            try
            {
                var a = await _authApi.GetAnnouncementAsync(token);
                if (!string.IsNullOrWhiteSpace(a.Message))
                    Dispatcher.Invoke(() => Notify(a.Message, System.Windows.Forms.ToolTipIcon.Info));
            }
            catch { }
        }

        private void AccountBtn_Click(object sender, RoutedEventArgs e)
        {
            // A signed-in click offers sign-out. Otherwise the auth dialog opens as an overlay.
            if (Session.SignedIn)
            {
                if (MessageBox.Show("Вы вошли как " + Session.Account.Email + ".\n\nВыйти из аккаунта?", "MiroNor", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    _ = Session.SignOutAsync();
                return;
            }
            var auth = new AuthWindow();
            // On close, hides the overlay, refreshes the account button and section, and fetches
            // the announcement if the user is now signed in.
            auth.Closed += () => { HideOverlay(); UpdateAccountUi(); RefreshAccountSection(); if (Session.SignedIn) _ = ShowAnnouncementAsync(); };
            ShowOverlay(auth, 0);
        }

        private void StartAurora()
        {
            AnimateDrift(BlobAT, 55, 38, 24);
            AnimateDrift(BlobBT, -64, 46, 28);
        }

        /// <summary>
        /// Y runs 15% longer than X, so the blob traces a shifting loop instead of a straight
        /// back-and-forth. For 24 s, X takes 24 s and Y takes 27.6 s.
        /// </summary>
        private static void AnimateDrift(TranslateTransform t, double dx, double dy, double secs)
        {
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            t.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(0, dx, new Duration(TimeSpan.FromSeconds(secs))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, dy, new Duration(TimeSpan.FromSeconds(secs * 1.15))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        }

        private void StartParticles()
        {
            // Random starting progress puts the first 12 particles at different heights, so the
            // field starts populated instead of all at the bottom.
            for (int i = 0; i < 12; i++) SpawnParticle(_rng.NextDouble(), _decoGen);
        }

        private void SpawnParticle(double progress) { SpawnParticle(progress, _decoGen); }

        /// <summary>
        /// Progress (0 to 1) is the fraction of the climb already done. The dot starts between the
        /// bottom (h + size) and the top (−size − 12) and runs only for the remaining fraction of
        /// the duration. With h = 760, size 3 and progress 0.5, fromY = 763 + (−15 − 763) × 0.5 =
        /// 374, and a 10 s duration leaves 5 s.
        /// </summary>
        private void SpawnParticle(double progress, int gen)
        {
            double w = ParticleHost.ActualWidth > 0 ? ParticleHost.ActualWidth : 440;
            double h = ParticleHost.ActualHeight > 0 ? ParticleHost.ActualHeight : 760;
            // Random.Next excludes its upper bound, so sizes are 2 to 4 px and durations 10 to 18
            // s.
            double size = _rng.Next(2, 5);
            var dot = new Ellipse { Width = size, Height = size, Fill = new SolidColorBrush(Color.FromArgb(110, 180, 170, 255)), IsHitTestVisible = false };
            Canvas.SetLeft(dot, _rng.NextDouble() * w);
            Canvas.SetTop(dot, 0);
            var tr = new TranslateTransform();
            dot.RenderTransform = tr;
            ParticleHost.Children.Add(dot);
            double dur = _rng.Next(10, 19);
            double yTo = -size - 12;
            double fromY = (h + size) + ((yTo - (h + size)) * progress);
            dot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 0.6, Ms(1200)));
            var rise = new DoubleAnimation(fromY, yTo, new Duration(TimeSpan.FromSeconds(dur * (1 - progress))));
            // The finished dot is removed and replaced by a new one from the bottom only while
            // lite mode is off and the generation matches. Changing _decoGen ends the old chains.
            rise.Completed += (_, _) => { ParticleHost.Children.Remove(dot); if (!_lite && gen == _decoGen) SpawnParticle(0, gen); };
            tr.BeginAnimation(TranslateTransform.YProperty, rise);
        }

        private void StartOrbFlourishes()
        {
            // Periods of 7 s and 6 s keep the two rotations drifting out of step.
            OrbSpinRot.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(7))) { RepeatBehavior = RepeatBehavior.Forever });
            OrbitRot.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(6))) { RepeatBehavior = RepeatBehavior.Forever });
        }

        private void OrbAnimIdle()
        {
            ConnArc.Visibility = Visibility.Collapsed;
            // Passing null removes the arc's rotation animation, so the angle returns to its base
            // value.
            ConnArcRot.BeginAnimation(RotateTransform.AngleProperty, null);
            OrbGlow.BlurRadius = 30;
            PulseGlow(0.12, 0.32, 2.6);
        }
    }
}

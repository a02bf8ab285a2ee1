/*
 * Drives the main window's home screen. It covers the orb and ripple animations for connection
 * state, device registration, loading and pinging the server list, tab navigation with animated
 * panels, and the connect/disconnect toggle. While a Reality link is up, a watchdog timer checks
 * the link every 12 seconds. After three failed checks in a row it cycles through fingerprint
 * variants before giving up and reporting an error. The flags _busy, _watchBusy, _reality and
 * _lite are shared across these paths: ToggleConnectionAsync sets _busy, and each watchdog tick
 * skips while it is set, so a tick never overlaps a manual connect or disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MiroNor.App.Services;

namespace MiroNor.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the arc and pulses the glow while a connection is being set up; in lite mode the
        /// arc is shown but does not spin.
        /// </summary>
        private void OrbAnimConnecting()
        {
            ConnArc.Visibility = Visibility.Visible;
            if (!_lite)
                ConnArcRot.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.0))
                    { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            PulseGlow(0.35, 0.7, 1.3);
        }

        private void OrbAnimConnected()
        {
            // Passing null to BeginAnimation removes the rotation animation, so the arc does not
            // keep spinning while hidden.
            ConnArc.Visibility = Visibility.Collapsed;
            ConnArcRot.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            PulseGlow(0.55, 0.95, 1.3);
        }

        /// <summary>
        /// In lite mode the glow is pinned at the `to` opacity. Otherwise it swings from→to and
        /// back, so one full cycle takes 2×secs, e.g. 2.6 s with the default 1.3.
        /// </summary>
        private void PulseGlow(double from, double to, double secs = 1.3)
        {
            // The running animation must be cleared first, because an active animation overrides a
            // locally set Opacity.
            if (_lite) { OrbGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null); OrbGlow.Opacity = to; return; }
            OrbGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromSeconds(secs))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
                });
        }

        /// <summary>
        /// Adds a short-lived ring to RippleHost, with one stroke color when connected and another
        /// when not. The ring grows, fades and then removes itself.
        /// </summary>
        private void SpawnRipple()
        {
            var color = Connected ? Color.FromRgb(0x34, 0xD3, 0x99) : Color.FromRgb(0x8B, 0x5C, 0xF6);
            var ring = new System.Windows.Shapes.Ellipse
            {
                Width = 150,
                Height = 150,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 2,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            // The scale runs from 0.5 to 2.5 around the centre, so the 150 px ring appears to grow
            // from 75 px to 375 px.
            var scale = new ScaleTransform(0.5, 0.5);
            ring.RenderTransform = scale;
            RippleHost.Children.Add(ring);

            var d = new Duration(TimeSpan.FromSeconds(1.7));
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.5, 2.5, d) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.5, 2.5, d) { EasingFunction = ease });
            // Opacity rises to 0.55 in the first 0.18 s, then falls back to 0 at 1.7 s, ending
            // together with the scale animation.
            var fade = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.55, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.18))));
            fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.7))));
            // Removing the ring on completion keeps RippleHost from piling up invisible ellipses,
            // both from bursts and from the repeating ping.
            fade.Completed += (_, _) => RippleHost.Children.Remove(ring);
            ring.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Fires three ripples 150 ms apart as a one-off burst; being async void, it is not awaited
        /// by its caller.
        /// </summary>
        private async void ConnectBurst()
        {
            for (int i = 0; i < 3; i++) { SpawnRipple(); await System.Threading.Tasks.Task.Delay(150); }
        }

        private void StartConnectedPing()
        {
            if (_lite) return; // lite: без непрерывной анимации
            // The timer is created once and reused, so the Tick handler is attached only once and
            // repeated starts never stack extra ripples.
            if (_pingTimer == null)
            {
                _pingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
                _pingTimer.Tick += (_, _) => SpawnRipple();
            }
            _pingTimer.Start();
        }

        /// <summary>
        /// Only stops the timer and keeps the instance, so the next StartConnectedPing resumes with
        /// the same single handler.
        /// </summary>
        private void StopConnectedPing() => _pingTimer?.Stop();

        /// <summary>
        /// Loads the stored identity. If there is none, it makes a key pair, registers the public
        /// key under the machine name, and saves the device id together with both keys.
        /// </summary>
        private async System.Threading.Tasks.Task InitDeviceAsync()
        {
            _identity = DeviceStore.Load();
            if (_identity == null)
            {
                // Key generation runs on the thread pool so the UI thread is not blocked during
                // first-run setup.
                var (priv, pub) = await System.Threading.Tasks.Task.Run(() => WireGuardKeys.Generate());
                var device = await _api.RegisterDeviceAsync(pub, System.Environment.MachineName);
                _identity = new DeviceIdentity { DeviceId = device.Id, PublicKey = pub, PrivateKey = priv };
                DeviceStore.Save(_identity);
            }
            DeviceIdText.Text = _identity.DeviceId;
        }

        /// <summary>Перерегистрация устройства: имеющиеся ключи сохраняются, новые создаются только при их отсутствии.</summary>
        private async System.Threading.Tasks.Task ReRegisterDeviceAsync()
        {
            string pub, priv;
            // Existing keys are reused only when both are non-empty; if either is missing, a whole
            // new pair is generated (here on the calling thread).
            if (_identity != null && !string.IsNullOrEmpty(_identity.PublicKey) && !string.IsNullOrEmpty(_identity.PrivateKey))
            {
                pub = _identity.PublicKey;
                priv = _identity.PrivateKey;
            }
            else
            {
                (priv, pub) = WireGuardKeys.Generate();
            }
            var device = await _api.RegisterDeviceAsync(pub, Environment.MachineName);
            // The device id comes from the new registration, while LastServerId is carried over so
            // LoadServersAsync can still restore the previous server choice.
            _identity = new DeviceIdentity
            {
                DeviceId = device.Id,
                PublicKey = pub,
                PrivateKey = priv,
                LastServerId = _identity?.LastServerId,
            };
            DeviceStore.Save(_identity);
            DeviceIdText.Text = _identity.DeviceId;

            // Linking errors are swallowed; by this point the new identity is already saved and
            // shown.
            try { await Session.LinkCurrentDeviceAsync(); } catch { }
        }

        /// <summary>Обновить whitelist доменов с сервера.</summary>
        private async System.Threading.Tasks.Task RefreshWhitelistAsync()
        {
            try
            {
                var domains = await _api.GetWhitelistAsync();
                // An empty answer leaves the previously saved whitelist in place; network or parse
                // errors are ignored the same way.
                if (domains.Count > 0)
                    SingBoxManager.SaveWhitelist(domains);
            }
            catch { }
        }

        // ---- Reality-связь: контроль и наблюдение ----

        private void StartWatchdog()
        {
            // Stopping first guarantees that calling StartWatchdog again never leaves two timers
            // ticking.
            StopWatchdog();
            _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            // The tick is an async lambda, so errors are logged here instead of escaping to the
            // dispatcher.
            _watchdog.Tick += async (_, _) =>
            {
                try { await WatchdogTickAsync(); }
                catch (Exception ex) { App.LogError(ex); }
            };
            _watchdog.Start();
        }

        private void StopWatchdog()
        {
            _watchdog?.Stop();
            _watchdog = null;
        }

        private async System.Threading.Tasks.Task WatchdogTickAsync()
        {
            // Skips when Reality is off, a connect or disconnect is running, or the previous tick
            // is still busy; a tick that retries variants can run longer than 12 s.
            if (!_reality || _busy || _watchBusy) return;
            _watchBusy = true;
            bool ksTun = AppPrefs.KillSwitch && SingBoxManager.IsTunActive;
            try
            {
                // The sing-box process has stopped. With kill switch and tun both on, only the
                // error state is set; otherwise Disconnect and a status refresh run as well.
                if (!SingBoxManager.IsRunning)
                {
                    if (ksTun) { _reality = false; StopWatchdog(); SetStatus(VpnState.Error, Loc.T("err_conn_lost")); return; }
                    SingBoxManager.Disconnect();
                    _reality = false;
                    StopWatchdog();
                    SetStatus(VpnState.Error, Loc.T("err_conn_lost"));
                    await RefreshStatusAsync();
                    return;
                }
                // A passing check resets the failure counter, so only consecutive failures count.
                if (await SingBoxManager.CheckAsync())
                {
                    _watchFails = 0;
                    return; // соединение живое
                }
                // Checks that fail on ticks 1 and 2 just return; the third failure resets the
                // counter to 0 and goes on to recovery.
                if (++_watchFails < 3) return; // до трёх фейлов подряд
                _watchFails = 0;

                // Variant rotation is tried only outside TUN mode and reverse split. There are up
                // to VariantCount attempts, and each one reconnects with the next persisted
                // VariantIndex.
                if (_lastReality != null && !AppPrefs.TunMode && !AppPrefs.ReverseSplit)
                {
                    // Смена отпечатка на лету (без выдачи нового конфига)
                    for (int attempt = 0; attempt < _lastReality.VariantCount; attempt++)
                    {
                        // The pre-increment means the first attempt already uses a new index, and
                        // the saved index carries over to later rounds.
                        _lastReality.ApplyVariant(++AppPrefs.VariantIndex);
                        try
                        {
                            await SingBoxManager.ConnectAsync(_lastReality);
                            // A working variant returns with the watchdog still running; connect
                            // errors are swallowed so the next variant is tried.
                            if (await SingBoxManager.CheckAsync()) return;
                        }
                        catch { }
                    }
                }

                if (ksTun)
                {
                    // Kill-switch: tun ловит весь трафик — оставляем sing-box запущенным.
                    _reality = false;
                    StopWatchdog();
                    SetStatus(VpnState.Error, Loc.T("err_server_down"));
                    return;
                }
                // Сдавайся аккуратно: без tun отключение = возврат прокси/маршрута Windows
                SingBoxManager.Disconnect();
                // After every variant has failed, the Reality state is cleared and the watchdog
                // stops, so no further ticks run until it is started again.
                _reality = false;
                StopWatchdog();
                SetStatus(VpnState.Error, Loc.T("err_server_down"));
                await RefreshStatusAsync();
            }
            finally { _watchBusy = false; }
        }

        // ---- Servers ----

        private async System.Threading.Tasks.Task LoadServersAsync()
        {
            // The flag is set before the fetch and cleared in finally, so the hint reads "loading"
            // during the request and falls back to "unavailable" if it fails with an empty combo.
            _serversLoading = true;
            UpdateServerHint();
            try
            {
                var servers = await _api.GetServersAsync();
                // избранные сверху, затем недавние, затем порядок сервера
                var recents = AppPrefs.Recents.ToList();
                // Ordering by a bool descending puts favorites first. Within that, servers follow
                // their position in recents, with unlisted ones at int.MaxValue. The stable LINQ
                // sort keeps server order for ties, e.g. recents [B, A] gives B, A, then the rest.
                var ordered = servers
                    .OrderByDescending(s => AppPrefs.IsFavorite(s.Id))
                    .ThenBy(s => { var i = recents.IndexOf(s.Id); return i < 0 ? int.MaxValue : i; })
                    .ToList();
                // The Auto entry is always at index 0, so after a successful load the combo is
                // never empty.
                var list = new List<ServerInfo> { new ServerInfo { IsAuto = true, Status = "active" } };
                list.AddRange(ordered);
                ServerCombo.ItemsSource = list;
                // Restore last selected
                ServerInfo? match = null;
                if (_identity?.LastServerId != null)
                    match = list.FirstOrDefault(s => s.Id == _identity.LastServerId);
                // If LastServerId is missing or not in the list, the selection becomes null and
                // then falls back to index 0, the Auto entry.
                ServerCombo.SelectedItem = match;
                if (ServerCombo.SelectedItem == null)
                    ServerCombo.SelectedIndex = 0;
                // Pings are not awaited, so the list appears at once and the finally block runs
                // before ping results arrive.
                _ = PingServersAsync(list);
            }
            finally
            {
                _serversLoading = false;
                UpdateServerHint();
            }
        }

        /// <summary>
        /// Pings every active, non-Auto server that has a host, all at once with a 1500 ms timeout.
        /// A failed status or an exception stores null. Afterwards the Auto entry takes the
        /// smallest round-trip time, or null if none answered.
        /// </summary>
        private static async System.Threading.Tasks.Task PingServersAsync(List<ServerInfo> list)
        {
            var active = list.Where(s => !s.IsAuto && s.IsActive && !string.IsNullOrWhiteSpace(s.Host)).ToList();
            await System.Threading.Tasks.Task.WhenAll(active.Select(async s =>
            {
                try
                {
                    using var p = new Ping();
                    var r = await p.SendPingAsync(s.Host, 1500);
                    s.Ping = r.Status == IPStatus.Success ? (int)r.RoundtripTime : null;
                }
                catch { s.Ping = null; }
            }));
            // авто-сервер показывает пинг лучшего
            var auto = list.FirstOrDefault(s => s.IsAuto);
            if (auto != null)
                auto.Ping = active.Where(s => s.Ping != null).OrderBy(s => s.Ping).FirstOrDefault()?.Ping;
        }

        /// <summary>
        /// Picks the active non-Auto server with the lowest ping. Unpinged servers sort as
        /// int.MaxValue, so if none answered, the first active one in list order wins. Returns null
        /// without an items source or an active server.
        /// </summary>
        private ServerInfo? BestAutoServer()
        {
            var all = ServerCombo.ItemsSource as IEnumerable<ServerInfo>;
            if (all == null) return null;
            return all.Where(s => !s.IsAuto && s.IsActive).OrderBy(s => s.Ping ?? int.MaxValue).FirstOrDefault();
        }

        private void ServerCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateServerHint();
        }

        /// <summary>Серверы есть, но сервер не выбран — показываем слот подсказки вместо «пустой» кнопки подключения.</summary>
        private void UpdateServerHint()
        {
            // No items shows a loading or unavailable text depending on _serversLoading; items
            // with no selection asks for a choice; otherwise the hint is hidden.
            string? hint = null;
            if (ServerCombo.Items.Count == 0)
                hint = _serversLoading ? "Загрузка серверов…" : "Серверы недоступны";
            else if (ServerCombo.SelectedItem == null)
                hint = "Выберите сервер";
            ServerHint.Text = hint ?? "";
            ServerHint.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---- Navigation ----

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            // Any button not listed falls back to the home panel. The stats and tariffs tabs
            // refresh before they are shown, and the wheel and rewards loads run without being
            // awaited.
            var btn = (Button)sender;
            Grid target =
                btn == NavTariffs ? PanelTariffs :
                btn == NavWheel ? PanelWheel :
                btn == NavRewards ? PanelRewards :
                btn == NavStats ? PanelStats :
                btn == NavSupport ? PanelSupport :
                btn == NavSettings ? PanelSettings : PanelHome;
            if (btn == NavStats) UpdateStats();
            if (btn == NavTariffs) TariffsView.Refresh();
            if (btn == NavWheel) _ = LoadWheelAsync();
            if (btn == NavRewards) _ = LoadRewardsAsync();
            ShowPanel(target);
            SetActiveNav(btn);
        }

        /// <summary>Открыть вкладку <c>Тарифы</c> программно.</summary>
        public void ShowTariffs()
        {
            ShowPanel(PanelTariffs);
            SetActiveNav(NavTariffs);
            TariffsView.Refresh();
        }

        /// <summary>Смена панели: исходящая быстро гаснет, входящая всплывает снизу с фейдом.</summary>
        private void ShowPanel(Grid target)
        {
            // Only the target fades in, and only when it is hidden or still mid-fade (opacity
            // below 1); every other visible panel fades out, so clicking the current tab does
            // nothing.
            foreach (var p in new[] { PanelHome, PanelTariffs, PanelWheel, PanelRewards, PanelStats, PanelSupport, PanelSettings })
            {
                if (p == target)
                {
                    if (p.Visibility != Visibility.Visible || p.Opacity < 1)
                        FadeInPanel(p);
                }
                else if (p.Visibility == Visibility.Visible)
                    FadeOutPanel(p);
            }
        }

        /// <summary>
        /// Fades the panel in over 280 ms. When its RenderTransform is a TranslateTransform, it
        /// also slides up from 18 px over 320 ms before the staggered reveal of its content.
        /// </summary>
        private void FadeInPanel(Grid p)
        {
            p.Visibility = Visibility.Visible;
            p.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            if (p.RenderTransform is TranslateTransform tr)
                tr.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(18, 0, Ms(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            StaggerReveal(p);
        }

        private static void FadeOutPanel(Grid p)
        {
            var a = new DoubleAnimation(1, 0, Ms(150)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            // The panel is collapsed only once the fade ends, so it stays visible while it fades
            // out.
            a.Completed += (_, _) => p.Visibility = Visibility.Collapsed;
            p.BeginAnimation(OpacityProperty, a);
        }

        /// <summary>
        /// Hovering grows the orb to 104.5 %; leaving returns it to 1 and resets the tilt.
        /// </summary>
        private void Orb_MouseEnter(object sender, RoutedEventArgs e) { AnimateScale(OrbScale, 1.045); OrbTiltClearAnim(); }
        private void Orb_MouseLeave(object sender, RoutedEventArgs e) { AnimateScale(OrbScale, 1); OrbTiltReset(); }

        private static void AnimateScale(ScaleTransform s, double to)
        {
            // Only a To value is given, so the animation starts from the current scale and an
            // interrupted hover continues smoothly; one animation object drives both axes.
            var a = new DoubleAnimation(to, Ms(170)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        private void SetActiveNav(Button active)
        {
            _activeNav = active;
            // The index follows the seven buttons from Home (0) to Settings (6); an unknown button
            // maps to 0.
            int idx = active == NavTariffs ? 1 : active == NavWheel ? 2 : active == NavRewards ? 3 : active == NavStats ? 4 : active == NavSupport ? 5 : active == NavSettings ? 6 : 0;
            var primary = (Brush)FindResource("TextPrimary");
            var secondary = (Brush)FindResource("TextSecondary");
            foreach (var b in new[] { NavHome, NavTariffs, NavWheel, NavRewards, NavStats, NavSupport, NavSettings })
            {
                bool on = b == active;
                // Every button gets a transparent background; only the foreground marks the active
                // tab.
                b.Background = Hex("#00000000");
                b.Foreground = on ? primary : secondary;
            }
            MoveNavIndicator(idx);
        }

        /// <summary>Пружинистый слайдер-индикатор: пружинный slide + squish-bounce на посадке.</summary>
        private void MoveNavIndicator(int idx)
        {
            double w = NavGrid.ActualWidth;
            // Before layout ActualWidth is 0, so the call reschedules itself at Loaded priority
            // until the grid has a size.
            if (w <= 0) { Dispatcher.BeginInvoke(new Action(() => MoveNavIndicator(idx)), System.Windows.Threading.DispatcherPriority.Loaded); return; }
            // Seven equal cells, one per button, e.g. a width of 700 gives 100 px cells, and Stats
            // (index 4) slides the indicator to X = 400.
            double cell = w / 7.0;
            NavIndicator.Width = cell;
            NavIndT.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(idx * cell, Ms(360)) { EasingFunction = new BackEase { Amplitude = 0.25, EasingMode = EasingMode.EaseOut } });

            // The scale goes 1 → 1.08 by 120 ms, then back to 1 by 300 ms with a slight overshoot;
            // a cloned copy drives the Y axis.
            var squish = new DoubleAnimationUsingKeyFrames();
            squish.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            squish.KeyFrames.Add(new EasingDoubleKeyFrame(1.08, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120)),
                new System.Windows.Media.Animation.CubicEase { EasingMode = EasingMode.EaseOut }));
            squish.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)),
                new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut }));
            var squishY = squish.Clone();
            NavIndScale.BeginAnimation(ScaleTransform.ScaleXProperty, squish);
            NavIndScale.BeginAnimation(ScaleTransform.ScaleYProperty, squishY);
        }

        // ---- Connect ----

        private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            await ToggleConnectionAsync();
        }

        // Быстрое подключение — если сервер не выбран, берём первый в списке.
        private async void QuickBtn_Click(object sender, RoutedEventArgs e)
        {
            // When disconnected with nothing selected, index 0 is picked, which is the Auto entry
            // once servers have loaded.
            if (!Connected && ServerCombo.SelectedItem == null && ServerCombo.Items.Count > 0)
                ServerCombo.SelectedIndex = 0;
            await ToggleConnectionAsync();
        }

        /// <summary>
        /// Counts as connected when either the tunnel is up or the sing-box process is running, so
        /// the toggle disconnects whichever one is active.
        /// </summary>
        private static bool Connected => TunnelManager.IsConnected() || SingBoxManager.IsRunning;

        private async System.Threading.Tasks.Task ToggleConnectionAsync()
        {
            // Extra clicks during a connect or disconnect are ignored; _busy is cleared in finally
            // even if the operation throws, and while it is set, watchdog ticks are skipped.
            if (_busy) return;
            _busy = true;
            try
            {
                if (Connected)
                    await DoDisconnectAsync();
                else
                    await DoConnectAsync(false);
            }
            finally
            {
                _busy = false;
            }
        }
    }
}

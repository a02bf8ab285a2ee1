/*
 * Settings actions. Autostart uses a logon scheduled task that is queried and toggled by
 * schtasks.exe exit codes. Lite mode stops or restarts the decorative animations. A manual update
 * check is guarded by _updBusy so only one runs at a time.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Diagnostics;
using MiroNor.App.Services;

namespace MiroNor.App;

public partial class MainWindow
{
    // ---------------- Автозапуск: задача при входе с наивысшими правами ----------------
    // приложение требует администратора, а из HKCU Run Windows такое при входе не запускает
    private void AutostartBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Exit code 0 from /Query means the task exists, so each click toggles it: delete when
            // present, create otherwise.
            if (Schtasks("/Query /TN MiroNor") == 0) Schtasks("/Delete /TN MiroNor /F");
            else Schtasks($"/Create /TN MiroNor /TR \"\\\"{Environment.ProcessPath}\\\"\" /SC ONLOGON /RL HIGHEST /F");
        }
        catch (Exception ex) { App.LogError(ex); }
        // The toggle is redrawn from a fresh query rather than assumed, so a failed create still
        // shows as off.
        UpdateAutostartState();
    }

    private async void UpdateAutostartState()
    {
        bool on = false;
        // Any failure of the query counts as off.
        try { on = await Task.Run(() => Schtasks("/Query /TN MiroNor") == 0); }   // не держит окно на старте и при смене языка
        catch { }
        ShowToggle(AutostartTrack, AutostartThumb, AutostartState, on);
    }

    private static int Schtasks(string args)
    {
        // Blocks the calling thread until schtasks exits: the UI thread from AutostartBtn_Click, a
        // pool thread from UpdateAutostartState.
        using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true })!;
        p.WaitForExit();
        return p.ExitCode;
    }

    // ---------------- Лёгкий режим ----------------
    private void PerfBtn_Click(object sender, RoutedEventArgs e)
    {
        _lite = !_lite;
        AppPrefs.LiteMode = _lite;
        // LiteModeSet is stored as true on every click, together with the new value.
        AppPrefs.LiteModeSet = true;
        ShowToggle(PerfTrack, PerfThumb, PerfState, _lite);
        if (_lite)
        {
            _decoGen++;   // частицы прошлого поколения не перезапускаются
            ParticleHost.Children.Clear();
            foreach (var t in new[] { BlobAT, BlobBT })
            {
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.BeginAnimation(TranslateTransform.YProperty, null);
            }
            foreach (var s in new[] { BlobAScale, BlobBScale, BlobCScale, OrbCoreScale })
            {
                s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            }
            OrbSpinRot.BeginAnimation(RotateTransform.AngleProperty, null);
            OrbitRot.BeginAnimation(RotateTransform.AngleProperty, null);
            // Turning lite on removes every animation listed here, and the connected ping as well.
            StopConnectedPing();
        }
        else
        {
            // Turning lite off restarts each effect; the ping resumes only when the state is
            // Connected.
            StartAurora();
            StartOrbFlourishes();
            StartParticles();
            EnhanceBackground();
            StartOrbBreathe();
            if (_vpnState == VpnState.Connected) StartConnectedPing();
        }
        SetStatus(_vpnState, _statusText);   // анимация шара под режим
    }

    // ---------------- Обновления ----------------
    private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_updBusy) return;
        _updBusy = true;
        UpdateBtn.IsEnabled = false;
        UpdateState.Text = Loc.T("update_checking");
        try
        {
            var upd = await Updater.CheckAsync();
            // A null result from CheckAsync means no newer version.
            if (upd == null) UpdateState.Text = Loc.T("update_latest");
            else
            {
                UpdateState.Text = string.Format(Loc.T("update_available"), upd.Version);
                // Only a Yes opens upd.Url; otherwise the status text alone reports the new
                // version.
                if (MessageBox.Show(string.Format(Loc.T("update_download_q"), upd.Version), "MiroNor", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    PaywallView.OpenUrl(upd.Url);
            }
        }
        catch { UpdateState.Text = Loc.T("update_failed"); }
        finally
        {
            _updBusy = false;
            UpdateBtn.IsEnabled = true;
        }
    }
}

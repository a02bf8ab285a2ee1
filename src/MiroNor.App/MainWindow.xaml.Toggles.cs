/*
 * Handles the connection toggles. Each click flips one AppPrefs flag and redraws its switch with
 * ShowToggle. Every flag except auto-connect then calls ReapplyConfigAsync, which restarts a live
 * Reality tunnel so the rebuilt sing-box config takes effect. The split-apps button follows the
 * same path after it changes the list.
 */
using System.IO;
using System.Windows;
using MiroNor.App.Services;

namespace MiroNor.App;

public partial class MainWindow
{
    // ---------------- Настройки подключения ----------------
    private void KillSwitchBtn_Click(object sender, RoutedEventArgs e)
    {
        AppPrefs.KillSwitch = !AppPrefs.KillSwitch;
        ShowToggle(KillSwitchTrack, KillSwitchThumb, KillSwitchState, AppPrefs.KillSwitch);
        // Not awaited. Errors during the restart are caught inside ReapplyConfigAsync, so the
        // handler returns at once.
        _ = ReapplyConfigAsync();
    }

    private void AdBlockBtn_Click(object sender, RoutedEventArgs e)
    {
        AppPrefs.AdBlock = !AppPrefs.AdBlock;
        ShowToggle(AdBlockTrack, AdBlockThumb, AdBlockState, AppPrefs.AdBlock);
        _ = ReapplyConfigAsync();
    }

    private void ReverseBtn_Click(object sender, RoutedEventArgs e)
    {
        AppPrefs.ReverseSplit = !AppPrefs.ReverseSplit;
        ShowToggle(ReverseTrack, ReverseThumb, ReverseState, AppPrefs.ReverseSplit);
        _ = ReapplyConfigAsync();
    }

    private void TunBtn_Click(object sender, RoutedEventArgs e)
    {
        AppPrefs.TunMode = !AppPrefs.TunMode;
        ShowToggle(TunTrack, TunThumb, TunState, AppPrefs.TunMode);
        _ = ReapplyConfigAsync();
    }

    private void AutoConnectBtn_Click(object sender, RoutedEventArgs e)
    {
        // No reapply here, because BuildConfig does not read this flag and the running config
        // would not change.
        AppPrefs.AutoConnect = !AppPrefs.AutoConnect;
        ShowToggle(AutoConnectTrack, AutoConnectThumb, AutoConnectState, AppPrefs.AutoConnect);
    }

    /// <summary>Программы для обратного сплита: выбор .exe заменяет список; отмена предлагает очистить его.</summary>
    private void SplitAppsBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = Loc.T("split_apps_filter") + " (*.exe)|*.exe", Multiselect = true, Title = Loc.T("split_apps_title") };
        // Only bare file names are stored, because BuildConfig passes them to sing-box as
        // process_name values.
        if (dlg.ShowDialog(this) == true)
            AppPrefs.SetSplitApps(dlg.FileNames.Select(Path.GetFileName)!);
        else if (AppPrefs.SplitAppsCount > 0 &&
                 MessageBox.Show(Loc.T("split_apps_clear"), "MiroNor", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            AppPrefs.SetSplitApps(Array.Empty<string>());
        else return;
        // Reached only when the list was replaced or cleared. Cancelling without clearing returns
        // before this.
        UpdateSplitAppsBtn();
        _ = ReapplyConfigAsync();
    }

    private void UpdateSplitAppsBtn()
    {
        int n = AppPrefs.SplitAppsCount;
        // Shows at most three names. For example, five apps give the count 5 followed by the first
        // three names joined by commas.
        SplitAppsCount.Text = n == 0 ? Loc.T("split_apps_none") : string.Format(Loc.T("split_apps_n"), n, string.Join(", ", AppPrefs.SplitApps.Take(3)));
    }

    /// <summary>Идущее Reality-соединение перезапускается с новым конфигом.</summary>
    private async Task ReapplyConfigAsync()
    {
        // Restarts only a running Reality tunnel whose parameters are kept in _lastReality, and
        // only while no other operation holds _busy.
        if (!_reality || _lastReality == null || !SingBoxManager.IsRunning || _busy) return;
        _busy = true;
        try
        {
            SetStatus(VpnState.Connecting, Loc.T("status_applying"));
            // ConnectAsync stops the old process first and builds the config from the current
            // AppPrefs.
            await SingBoxManager.ConnectAsync(_lastReality);
            SetStatus(VpnState.Connected);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            // On failure the tunnel counts as gone: the Reality flag is cleared and the watchdog
            // is stopped before the error status is shown.
            _reality = false;
            StopWatchdog();
            SetStatus(VpnState.Error, Loc.T("err_tunnel"));
        }
        finally { _busy = false; }
    }
}

/*
 * Server selection and device key handling for the main window. The dropdown picker and the map
 * overlay both end by setting ServerCombo.SelectedItem. Refresh initialises the device when there
 * is no identity yet, then reloads servers and status. Delete key disconnects, deletes the stored
 * keys and registers a fresh identity that keeps only the last server id.
 */
using System.Windows;
using System.Windows.Input;
using MiroNor.App.Services;
using WForms = System.Windows.Forms;

namespace MiroNor.App;

public partial class MainWindow
{
    // ---------------- Серверы и карта ----------------
    private void ServerPicker_Click(object sender, MouseButtonEventArgs e)
    {
        // An empty list is not opened.
        if (ServerCombo.Items.Count > 0) ServerCombo.IsDropDownOpen = true;
    }

    private void LocationsBtn_Click(object sender, RoutedEventArgs e)
    {
        // The map receives a copied list; if ItemsSource is not a ServerInfo sequence, the map
        // gets an empty list.
        var servers = (ServerCombo.ItemsSource as IEnumerable<ServerInfo>)?.ToList() ?? new List<ServerInfo>();
        var map = new ServerMapWindow(servers);
        map.Closed += () =>
        {
            HideOverlay();
            // Closing the map without a choice leaves Result null and the current selection
            // unchanged.
            if (map.Result != null) ServerCombo.SelectedItem = map.Result;
        };
        ShowOverlay(map, 780);   // карта 720 px + поля
    }

    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        RefreshBtn.IsEnabled = false;
        try
        {
            // Device setup is retried here when it has not produced an identity yet, before
            // servers are requested.
            if (_identity == null) await InitDeviceAsync();
            await LoadServersAsync();
        }
        catch (Exception ex) { App.LogError(ex); }
        finally { RefreshBtn.IsEnabled = true; }
        // Runs after the button is re-enabled, even when loading failed; exceptions from it are
        // not caught here.
        await RefreshStatusAsync();
    }

    // ---------------- Устройство ----------------
    private void DeviceCopyBtn_Click(object sender, RoutedEventArgs e)
    {
        // Without an identity or with an empty id, nothing is copied and no notice appears.
        if (string.IsNullOrEmpty(_identity?.DeviceId)) return;
        Clipboard.SetText(_identity.DeviceId);
        Notify(Loc.T("device_copied"), WForms.ToolTipIcon.Info);
    }

    /// <summary>Новые ключи: отключиться, забыть сохранённые ключи и зарегистрироваться заново.</summary>
    private async void DeleteKeyBtn_Click(object sender, RoutedEventArgs e)
    {
        // Shares _busy with other long actions, so it does nothing while one is running, and
        // nothing unless the user confirms with Yes.
        if (_busy || MessageBox.Show(Loc.T("delete_key_confirm"), "MiroNor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _busy = true;
        DeleteKeyBtn.IsEnabled = false;
        try
        {
            if (Connected) await DoDisconnectAsync();
            DeviceStore.Delete();
            // All identity data except LastServerId is dropped, so the previously chosen server
            // carries over to the new registration.
            _identity = new DeviceIdentity { LastServerId = _identity?.LastServerId };
            await ReRegisterDeviceAsync();
            Notify(Loc.T("delete_key_done"), WForms.ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            Notify(Loc.T("err_no_server"), WForms.ToolTipIcon.Warning);
        }
        finally
        {
            _busy = false;
            DeleteKeyBtn.IsEnabled = true;
        }
    }
}

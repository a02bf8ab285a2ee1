/*
 * Brings a WireGuard tunnel up or down by running the separately installed wireguard.exe.
 * ConnectAsync writes a config file under local app data, asks wireguard.exe to install a tunnel
 * service from it, and polls the Windows service until it is running. DisconnectAsync uninstalls
 * that service by tunnel name and deletes the config. The config file name, the uninstall argument
 * and the service name queried by IsConnected all come from the Tunnel constant, so they must stay
 * in step.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace MiroNor.App.Services;

/// <summary>WireGuard через службу туннеля WireGuard for Windows (хост-программа, ставится отдельно).</summary>
public static class TunnelManager
{
    private const string Tunnel = "MiroNor";
    private static readonly string Exe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
    private static readonly string ConfPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroNor", Tunnel + ".conf");

    public static bool IsWireGuardInstalled() => File.Exists(Exe);

    public static bool IsConnected()
    {
        try
        {
            // A service that does not exist throws when it is queried, and that is reported as not
            // connected.
            using var sc = new ServiceController("WireGuardTunnel$" + Tunnel);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }

    /// <summary>Конфиг туннеля с ключом устройства и установка службы туннеля.</summary>
    public static async Task ConnectAsync(WireGuardConfig wg, string privateKey)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfPath)!);
        // The raw string strips its indentation up to the closing quotes, so every config line
        // starts at column zero; PersistentKeepalive 25 keeps the peer contacted every 25 seconds.
        File.WriteAllText(ConfPath, $"""
            [Interface]
            PrivateKey = {privateKey}
            Address = {wg.Address}
            DNS = {wg.Dns}

            [Peer]
            PublicKey = {wg.PublicKey}
            AllowedIPs = {wg.AllowedIps}
            Endpoint = {wg.Endpoint}
            PersistentKeepalive = 25
            """);
        // The path is quoted because it can contain spaces.
        await RunAsync($"/installtunnelservice \"{ConfPath}\"");
        // Polls up to 20 times at 500 ms intervals, about 10 seconds, before giving up.
        for (int i = 0; i < 20 && !IsConnected(); i++) await Task.Delay(500);
        if (!IsConnected()) throw new InvalidOperationException("WireGuard tunnel service did not start");
    }

    public static async Task DisconnectAsync()
    {
        // Uninstalling takes the tunnel name, not the config path; deleting the file afterwards is
        // best effort.
        await RunAsync("/uninstalltunnelservice " + Tunnel);
        try { File.Delete(ConfPath); } catch { }
    }

    private static async Task RunAsync(string args)
    {
        // Only waits for the process to exit and ignores its exit code, so ConnectAsync judges
        // success from the service status.
        using var p = Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = false, CreateNoWindow = true })!;
        await p.WaitForExitAsync();
    }
}

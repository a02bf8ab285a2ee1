/*
 * Stores this device's server id, WireGuard key pair and last chosen server as JSON in local app
 * data, and generates new key pairs. Load returns null for a missing or unreadable file, so a
 * corrupt file behaves like a first run. Delete removes the file so that the next registration
 * starts fresh.
 */
using System.IO;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace MiroNor.App.Services;

/// <summary>Устройство: id на сервере, ключи WireGuard и последний сервер.</summary>
public class DeviceIdentity
{
    public string DeviceId { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string PrivateKey { get; set; } = "";
    public string? LastServerId { get; set; }
}

/// <summary>device.json в LocalApplicationData/MiroNor.</summary>
public static class DeviceStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroNor", "device.json");

    /// <summary>null — устройство ещё не сохранено.</summary>
    public static DeviceIdentity? Load()
    {
        // Deserialization errors fall through to the null result, the same as a missing file.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(FilePath)); }
        catch { }
        return null;
    }

    public static void Save(DeviceIdentity identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Overwrites the whole file each time.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(identity));
    }

    /// <summary>Сбросить ключи: следующая регистрация создаст новые.</summary>
    public static void Delete()
    {
        try { File.Delete(FilePath); } catch { }
    }
}

/// <summary>Ключи WireGuard: Curve25519, base64.</summary>
public static class WireGuardKeys
{
    public static (string priv, string pub) Generate()
    {
        // X25519 is the Curve25519 exchange used for WireGuard keys. Both halves are 32 raw bytes
        // before base64 encoding.
        var priv = new X25519PrivateKeyParameters(new SecureRandom());
        return (Convert.ToBase64String(priv.GetEncoded()), Convert.ToBase64String(priv.GeneratePublicKey().GetEncoded()));
    }
}

namespace MiroNor.App.Services;

/// <summary>Ответ POST /api/devices.</summary>
public class DeviceResponse
{
    public string Id { get; set; } = "";
}

/// <summary>Ответ GET /api/servers.</summary>
public class ServersResponse
{
    public List<ServerInfo> Servers { get; set; } = new();
}

/// <summary>Ответ GET /api/whitelist: домены мимо VPN.</summary>
public class WhitelistResponse
{
    public List<string> Bypass { get; set; } = new();
}

/// <summary>Сообщение чата поддержки: role = user / assistant.</summary>
public class ChatMessage
{
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
}

public class AssistantResponse
{
    public string Reply { get; set; } = "";
}

/// <summary>Параметры подключения из POST /api/connect: Reality (sing-box) или WireGuard.</summary>
public class ConnectResponse
{
    /// <summary>"reality" или "wireguard".</summary>
    public string Protocol { get; set; } = "reality";
    public Reality? Reality { get; set; }
    public WireGuardConfig? WireGuard { get; set; }
}

/// <summary>Пир WireGuard на стороне сервера и адрес устройства в туннеле.</summary>
public class WireGuardConfig
{
    public string Address { get; set; } = "";
    public string Dns { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string AllowedIps { get; set; } = "0.0.0.0/0, ::/0";
}

/// <summary>VLESS + Reality; отпечатки TLS — варианты для смены на лету.</summary>
public class Reality
{
    public string Server { get; set; } = "";
    public int Port { get; set; } = 443;
    public string Uuid { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string ShortId { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string Flow { get; set; } = "xtls-rprx-vision";
    public string Fingerprint { get; set; } = "chrome";
    public List<string> Fingerprints { get; set; } = new();

    public int VariantCount => Math.Max(1, Fingerprints.Count);

    /// <summary>Отпечаток по индексу по модулю числа вариантов.</summary>
    public void ApplyVariant(int index)
    {
        if (Fingerprints.Count == 0) return;
        int i = index % Fingerprints.Count;
        Fingerprint = Fingerprints[i < 0 ? i + Fingerprints.Count : i];
    }
}

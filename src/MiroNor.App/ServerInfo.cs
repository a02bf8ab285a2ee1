/*
 * Holds one server entry bound by the list and the map. Only Ping raises change notifications, and
 * it raises them for Ping, PingText and PingBrush together, because the text and the colour are
 * computed from it.
 */
using System.ComponentModel;

namespace MiroNor.App;

/// <summary>Сервер из /api/servers; IsAuto — пункт «авто» в начале списка.</summary>
public partial class ServerInfo : INotifyPropertyChanged
{
    private int? _ping;

    public string Id { get; set; } = "";
    public string Host { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string CountryName { get; set; } = "";
    /// <summary>active / soon / …</summary>
    public string Status { get; set; } = "";
    public int? Load { get; set; }
    public bool IsAuto { get; set; }
    public bool IsActive => Status == "active";

    /// <summary>Пинг в мс; задаётся позже (PingServersAsync), карта следит за PingText/PingBrush.</summary>
    public int? Ping
    {
        get => _ping;
        set
        {
            _ping = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ping)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingText)));
            // PingBrush is declared in the WPF part of this class, so its name is given as a
            // string.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PingBrush"));
        }
    }

    public string PingText => Ping is int p ? p + " ms" : "—";

    public event PropertyChangedEventHandler? PropertyChanged;
}

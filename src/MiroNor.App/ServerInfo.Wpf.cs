using System.Windows;
using System.Windows.Media;
using MiroNor.App.Services;

namespace MiroNor.App;

/// <summary>WPF-часть ServerInfo: флаг, цвета пинга и загрузки, подпись в списке.</summary>
public partial class ServerInfo
{
    // Картинки флагов не поставляются: пустая заглушка.
    private static readonly ImageSource BlankFlag = Frozen(new DrawingImage(
        new GeometryDrawing(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)), null, new RectangleGeometry(new Rect(0, 0, 30, 19), 3, 3))));

    public ImageSource FlagImage => BlankFlag;

    public Brush PingBrush => Frozen(new SolidColorBrush(Ping switch
    {
        null => Color.FromRgb(110, 104, 146),
        < 80 => Color.FromRgb(52, 211, 153),
        < 150 => Color.FromRgb(245, 158, 11),
        _ => Color.FromRgb(248, 113, 113)
    }));

    /// <summary>Цвет загрузки — пороги как на карте; bright = полная яркость, иначе приглушённый.</summary>
    public static Brush LoadColor(int? load, bool bright)
    {
        var c = (load ?? 0) switch
        {
            < 60 => Color.FromRgb(52, 211, 153),
            < 85 => Color.FromRgb(245, 158, 11),
            _ => Color.FromRgb(248, 113, 113)
        };
        if (!bright) c.A = 0xA0;
        return Frozen(new SolidColorBrush(c));
    }

    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>Строка в списке серверов.</summary>
    public override string ToString() =>
        IsAuto ? Loc.T("server_auto") + (Ping is int p ? $" · {p} ms" : "")
        : $"{CountryName} · {(IsActive ? PingText : Loc.T("map_soon"))}";
}

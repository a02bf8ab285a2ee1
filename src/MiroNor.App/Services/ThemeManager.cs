/*
 * Recolors the application by replacing brush entries in its resource dictionary with brushes
 * built from a named palette. Apply falls back to the first palette for an unknown key, then
 * writes the accent, text, glass and background brushes, so any element that reads them
 * dynamically repaints.
 */
using System.Windows;
using System.Windows.Media;

namespace MiroNor.App.Services;

/// <summary>Темы: меняют кисти ресурсов приложения (всё, что берёт их через DynamicResource, перекрашивается).</summary>
public static class ThemeManager
{
    // Тёмные темы: светлый текст читается на любой из них.
    private static readonly Dictionary<string, (string Accent, string BgTop, string BgBottom, string Secondary, string Muted)> Themes = new()
    {
        ["violet"] = ("#8B5CF6", "#1A1438", "#0B0A1A", "#B6B0D6", "#6E6892"),
        ["ocean"] = ("#38BDF8", "#0F1E36", "#070D18", "#A9C4DE", "#5F7891"),
        ["emerald"] = ("#10B981", "#0F2A24", "#06120F", "#A7D3C4", "#5E8A7C"),
        ["sunset"] = ("#F97316", "#2E1616", "#120909", "#DDB8A6", "#94705F"),
    };

    /// <summary>
    /// Lists the theme keys in the dictionary's enumeration order; Apply uses the first of them as
    /// its fallback.
    /// </summary>
    public static readonly string[] Keys = Themes.Keys.ToArray();

    public static void Apply(string key)
    {
        // An unknown or misspelled key falls back to Keys[0] instead of throwing.
        if (!Themes.TryGetValue(key, out var t)) t = Themes[Keys[0]];
        var res = Application.Current.Resources;
        res["Accent"] = Brush(t.Accent);
        // Primary text, the glass fills, the glass border and the success brush are the same in
        // every theme; only the accent, the secondary and muted text and the background gradient
        // vary.
        res["TextPrimary"] = Brush("#ECEAFF");
        res["TextSecondary"] = Brush(t.Secondary);
        res["TextMuted"] = Brush(t.Muted);
        res["GlassFill"] = Brush("#14FFFFFF");
        res["GlassFillStrong"] = Brush("#26FFFFFF");
        res["GlassBorder"] = Brush("#33FFFFFF");
        res["SuccessBrush"] = Brush("#34D399");
        // An angle of 90 makes the gradient run vertically, from BgTop at the top to BgBottom at
        // the bottom.
        res["WindowBg"] = new LinearGradientBrush(Color(t.BgTop), Color(t.BgBottom), 90);
    }

    /// <summary>
    /// ConvertFromString accepts both #RRGGBB and #AARRGGBB, and the glass colors use the alpha
    /// form to get translucent white.
    /// </summary>
    private static Color Color(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush Brush(string hex) => new(Color(hex));
}

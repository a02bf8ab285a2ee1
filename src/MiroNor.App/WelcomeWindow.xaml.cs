/*
 * Language picker built from Loc.Languages with one styled button per entry. A click switches
 * Loc.I at once and repaints the highlight, and both Continue and Close store the choice in
 * AppPrefs.Language before a fade-out close. On load the window fades and scales in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MiroNor.App.Services;

namespace MiroNor.App;

public partial class WelcomeWindow : Window
{
    private readonly List<Button> _btns = new();
    /// <summary>
    /// Starts at the current language, so the right button is highlighted before any click and
    /// closing without a pick stores that language.
    /// </summary>
    private string _selected = Loc.I.Current; // "ru" / "en"

    public WelcomeWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent, because LangList must exist before buttons are added to
        // it.
        BuildLangList();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UiFx.RoundClip(RootClip, 24);
        // fade in: opacity 0→1 + scale 0.95→1 with a soft back ease.
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(320)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        // Amplitude 0.3 lets the scale overshoot slightly past 1 before settling; both axes share
        // this ease so the scaling stays uniform.
        var backEase = new System.Windows.Media.Animation.BackEase { Amplitude = 0.3, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.95, 1, new Duration(TimeSpan.FromMilliseconds(460))) { EasingFunction = backEase });
        RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.95, 1, new Duration(TimeSpan.FromMilliseconds(460))) { EasingFunction = backEase });
    }

    private void BuildLangList()
    {
        foreach (var (code, name) in Loc.Languages)
        {
            var btn = new Button
            {
                Content = name, Tag = code,
                Style = (Style)FindResource("GlassBtn"),
                Height = 46, Margin = new Thickness(0, 3, 0, 3),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(16, 0, 0, 0),
                FontSize = 15
            };
            btn.Click += Lang_Click;
            _btns.Add(btn);
            LangList.Children.Add(btn);
        }
        Highlight();
    }

    private void Lang_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the language code set in BuildLangList; any other sender is ignored.
        if (sender is Button b && b.Tag is string code)
        {
            _selected = code;
            Loc.I.SetLanguage(code);   // live UI re-label behind the window
            Highlight();
        }
    }

    private void Highlight()
    {
        // Each call repaints every button, so only the one whose Tag equals _selected keeps the
        // selected brush.
        foreach (var b in _btns)
            b.Background = b.Tag is string t && t == _selected
                ? new SolidColorBrush(Color.FromArgb(0x4D, 0x8B, 0x5C, 0xF6))  // selected: violet glow
                : new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF)); // idle: glass
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => Finish();
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Finish();

    /// <summary>
    /// Loc is already switched on click, so both exits persist the choice to keep the saved setting
    /// in step with the visible language.
    /// </summary>
    private void Finish()
    {
        AppPrefs.Language = _selected;
        UiFx.FadeOutClose(this);
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button that raised the event is still held down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}

/*
 * Small WPF visual helpers. RoundClip rounds a Border and clips its content to the same shape,
 * recomputing on every resize. FadeOutClose animates a window's opacity to zero and then closes
 * it. Marquee scrolls an overflowing TextBlock back and forth inside its host, restarting whenever
 * either element changes size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MiroNor.App;

/// <summary>Мелкие эффекты окон.</summary>
public static class UiFx
{
    /// <summary>Скруглённая обрезка содержимого, следит за размером.</summary>
    public static void RoundClip(Border b, double radius)
    {
        // The clip is rebuilt from ActualWidth and ActualHeight because CornerRadius alone rounds
        // only the border, not the child content.
        void Update() => b.Clip = new RectangleGeometry(new Rect(0, 0, b.ActualWidth, b.ActualHeight), radius, radius);
        b.CornerRadius = new CornerRadius(radius);
        b.SizeChanged += (_, _) => Update();
        // The first call covers the current size; before layout the sizes are 0, and the first
        // SizeChanged corrects that.
        Update();
    }

    /// <summary>Плавно погасить и закрыть окно.</summary>
    public static void FadeOutClose(Window w)
    {
        // The fade starts from the current opacity rather than 1 and lasts 200 ms.
        var a = new DoubleAnimation(w.Opacity, 0, new Duration(TimeSpan.FromMilliseconds(200)));
        // Close runs only when the animation completes, so the window stays open until then.
        a.Completed += (_, _) => w.Close();
        w.BeginAnimation(UIElement.OpacityProperty, a);
    }
}

/// <summary>Бегущая строка: текст шире плашки плавно прокручивается туда и обратно.</summary>
public static class Marquee
{
    public static void Enable(Border host, TextBlock text)
    {
        host.ClipToBounds = true;
        var t = new TranslateTransform();
        text.RenderTransform = t;
        void Update()
        {
            // Measuring with infinite space gives the text's natural single-line width,
            // unconstrained by the host.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // This is the overflow beyond the host's inner width: text 260, host 200 with padding
            // 10 on each side gives 260-180 = 80 px.
            double over = text.DesiredSize.Width - (host.ActualWidth - host.Padding.Left - host.Padding.Right);
            // An overflow of 1 px or less, or a host not yet laid out, stops any running animation
            // and resets the offset.
            if (over <= 1 || host.ActualWidth <= 0) { t.BeginAnimation(TranslateTransform.XProperty, null); t.X = 0; return; }
            // The duration is over/30 + 1 seconds, so 80 px takes about 3.67 s each way, with a
            // 1.2 s begin time and endless auto-reversed repeats.
            t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, -over, TimeSpan.FromSeconds(over / 30 + 1))
            {
                BeginTime = TimeSpan.FromSeconds(1.2), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever
            });
        }
        host.SizeChanged += (_, _) => Update();
        // Text changes alter the measured width; a RenderTransform does not affect layout, so the
        // scrolling itself raises no SizeChanged.
        text.SizeChanged += (_, _) => Update();
        Update();
    }
}

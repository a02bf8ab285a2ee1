/*
 * Shows the servers as pins on a pannable, zoomable dot-grid world map and reports the user's
 * choice through Result and the Closed event. Latitude and longitude are projected linearly onto a
 * 720×360 map space. ApplyTransform writes the scale and pan into MapScale and MapPan, while pins,
 * the client dot and the link line sit in PinsCanvas and are placed in screen units by
 * LayoutMarkers, so they keep a fixed size at any zoom. Wheel, buttons and selection only set
 * target scale and pan; a CompositionTarget.Rendering loop eases the applied values toward those
 * targets and relays everything each frame. Clicking a pin fills the side card and frames either
 * the pin alone or, once the client location is known, both ends of a dashed link. Pressing the
 * map cancels any easing, hides the card and starts a drag pan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MiroNor.App;

public partial class ServerMapWindow : UserControl
{
    /// <summary>
    /// Turns a millisecond count into an animation Duration; most of the short fades and zooms
    /// below use it.
    /// </summary>
    static Duration Ms(double ms) => new(TimeSpan.FromMilliseconds(ms));

    /// <summary>Координаты флагов: широта, долгота, сторона подписи и сдвиг маркера на карте.</summary>
    static readonly Dictionary<string, (double Lat, double Lon, bool Left, double Dx, double Dy)> Coords =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["de"] = (50.9, 9.0, false, 16, 14),
            ["nl"] = (52.4, 4.9, true, -16, -14),
            ["us"] = (39.0, -98.0, true, 0, 0),
            ["ru"] = (55.0, 38.0, true, 0, 0),
        };

    /// <summary>Красивые места страны: номер картинки /Assets/places/{code}/{n}.jpg.</summary>
    static readonly Dictionary<string, (string Emoji, string Name)[]> Places =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["de"] = new[] { ("🏛", "Берлин"), ("🍺", "Мюнхен"), ("⛪", "Кёльн"), ("⚓", "Гамбург") },
            ["nl"] = new[] { ("🚲", "Амстердам"), ("🌷", "Тюльпаны"), ("🛶", "Каналы"), ("🧀", "Гауда") },
            ["us"] = new[] { ("🗽", "Нью-Йорк"), ("🌴", "Лос-Анджелес"), ("🏜", "Гранд-Каньон"), ("🏙", "Чикаго") },
            ["ru"] = new[] { ("🏛", "Москва"), ("🌉", "Петербург"), ("🏔", "Байкал"), ("🏖", "Сочи") },
        };

    /// <summary>
    /// The caller's list reference is kept, so DrawPins and Auto_Click read the list as it is when
    /// they run.
    /// </summary>
    readonly List<ServerInfo> _servers;
    /// <summary>
    /// One entry per placed pin: the pin element, its needle tip in unscaled map units (Dx/Dy
    /// already included) and its server. LayoutMarkers turns X and Y into screen positions after
    /// every transform change, and ShowSelection finds a server's pin here by reference.
    /// </summary>
    readonly List<(FrameworkElement El, double X, double Y, ServerInfo S)> _markers = new();
    /// <summary>
    /// Server shown in the side card, or null once the card is hidden; the confirm and favourite
    /// buttons act on it.
    /// </summary>
    ServerInfo? _selected;
    /// <summary>
    /// Client location from the public IP lookup; both coordinates stay null until the lookup and
    /// parse succeed, and while they are null no client dot or link is shown.
    /// </summary>
    double? _clientLat, _clientLon;
    string? _clientCity;
    /// <summary>
    /// Created once and then only moved, shown or hidden; stays null when the client location is
    /// never found.
    /// </summary>
    FrameworkElement? _clientDot;
    Line? _link;
    Border? _linkLabel;
    TextBlock? _linkText;
    /// <summary>
    /// True only while the link is shown; LayoutMarkers recomputes the line ends only in that case.
    /// </summary>
    bool _linkActive;
    /// <summary>
    /// Map-space positions of the selected pin and of the client, kept so the link can be redrawn
    /// at any zoom.
    /// </summary>
    double _selMapX, _selMapY, _clientMapX, _clientMapY;
    /// <summary>
    /// Set just before Closed fires: the picked server, the auto server, or null when the user
    /// closes without choosing.
    /// </summary>
    public ServerInfo? Result { get; private set; }
    public event Action? Closed;

    // зум/пан карты
    const double MapW = 720, MapH = 360;
    /// <summary>
    /// Limits for every zoom path; at scale 1 the whole 720×360 map fills the view and ClampTarget
    /// forces both pans to zero.
    /// </summary>
    const double MinZoom = 1.0, MaxZoom = 4.5;
    const double MarkerBaseX = 6.0, MarkerBaseY = 50.0;  // кончик иглы = lat/lon (низ флага у кружка)
    /// <summary>
    /// Applied transform: a map point (x, y) appears on screen at (x * _scale + _panX, y * _scale +
    /// _panY). OnRender moves these toward the targets on the next line.
    /// </summary>
    double _scale = 1.0, _panX, _panY;
    double _tScale = 1.0, _tPanX, _tPanY;   // целевое состояние (анимируем к нему)
    /// <summary>
    /// Keeps OnRender from being subscribed to CompositionTarget.Rendering more than once.
    /// </summary>
    bool _renderHooked;
    /// <summary>
    /// Drag state: Map_Move pans by the pointer's offset from _panStart, added to the pan saved in
    /// _panOx/_panOy at the press.
    /// </summary>
    bool _panning;
    Point _panStart;
    double _panOx, _panOy;

    /// <summary>
    /// Only wires events here; all drawing happens in OnLoaded.
    /// </summary>
    public ServerMapWindow(List<ServerInfo> servers)
    {
        _servers = servers;
        InitializeComponent();
        Loaded += OnLoaded;
        // Dragging the header moves the hosting window; when GetWindow returns null nothing
        // happens.
        HeaderBar.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) Window.GetWindow(this)?.DragMove(); };
        // клики по карточке/кнопкам не уводят в пан карты
        SelCard.MouseLeftButtonDown += (_, e) => e.Handled = true;
    }

    /// <summary>
    /// Draws the map layers and pins, adds the link below the pins, then ApplyTransform gives the
    /// pins their first screen positions at scale 1 and pan 0. The world layer fades in over 380
    /// ms.
    /// </summary>
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        DrawBackground();
        DrawDots();
        DrawPins();
        CreateLink();
        ApplyTransform();
        WorldLayer.Opacity = 0;
        WorldLayer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(380)));
        // The task is discarded; LoadClientGeoAsync catches its own exceptions, and since it is
        // started on the UI thread the await resumes there, so the dot is created on the UI
        // thread.
        _ = LoadClientGeoAsync();
    }

    async Task LoadClientGeoAsync()
    {
        try
        {
            var info = await Services.PublicIp.GetAsync();
            // Loc is read as "lat,lon": "52.37,4.89" gives lat 52.37 and lon 4.89, parsed with the
            // invariant culture so a decimal point works under any locale. Parts after the second
            // are ignored; a failed parse or lookup leaves the location unset and the map works
            // without a dot or link.
            if (info?.Loc != null && info.Loc.Contains(','))
            {
                var p = info.Loc.Split(',');
                if (double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                    double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                {
                    _clientLat = lat; _clientLon = lon; _clientCity = info.City;
                    CreateClientDot();
                }
            }
        }
        catch { }
    }

    /// <summary>Мигающая точка «вы здесь» — заметный ориентир, куда тянется связь.</summary>
    void CreateClientDot()
    {
        // Same linear projection as the pins: lon 37.6 and lat 55.75 give x = 217.6 / 360 * 720 =
        // 435.2 and y = 34.25 / 180 * 360 = 68.5.
        if (_clientLat is null || _clientLon is null) return;
        _clientMapX = (_clientLon.Value + 180.0) / 360.0 * MapW;
        _clientMapY = (90.0 - _clientLat.Value) / 180.0 * MapH;

        var green = Color.FromRgb(52, 211, 153);
        // The centre circle at 15.5 with size 13 has its centre at (22, 22) inside this 44×60 box,
        // which is why LayoutMarkers subtracts 22 on both axes. Hit testing is off so clicks fall
        // through to the map.
        var g = new Canvas { Width = 44, Height = 60, IsHitTestVisible = false };

        var glow = new Ellipse { Width = 30, Height = 30, Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 10 } };
        glow.Fill = new RadialGradientBrush(Color.FromArgb(170, green.R, green.G, green.B),
            Color.FromArgb(0, green.R, green.G, green.B));
        Canvas.SetLeft(glow, 7); Canvas.SetTop(glow, 7);
        g.Children.Add(glow);

        // The ring grows from 1x to 3x while fading out over 1.9 s, forever; the centred transform
        // origin keeps it concentric with the dot.
        var pulse = new Ellipse { Width = 14, Height = 14, Stroke = new SolidColorBrush(green), StrokeThickness = 2 };
        pulse.RenderTransformOrigin = new Point(0.5, 0.5);
        var pScale = new ScaleTransform(1, 1);
        pulse.RenderTransform = pScale;
        Canvas.SetLeft(pulse, 15); Canvas.SetTop(pulse, 15);
        g.Children.Add(pulse);
        var expand = new DoubleAnimation(1, 3, TimeSpan.FromSeconds(1.9)) { RepeatBehavior = RepeatBehavior.Forever };
        var fade = new DoubleAnimation(0.85, 0, TimeSpan.FromSeconds(1.9)) { RepeatBehavior = RepeatBehavior.Forever };
        pScale.BeginAnimation(ScaleTransform.ScaleXProperty, expand);
        pScale.BeginAnimation(ScaleTransform.ScaleYProperty, expand);
        pulse.BeginAnimation(OpacityProperty, fade);

        var ctr = new Ellipse { Width = 13, Height = 13, Fill = new SolidColorBrush(green),
            Stroke = Brushes.White, StrokeThickness = 2.5 };
        Canvas.SetLeft(ctr, 15.5); Canvas.SetTop(ctr, 15.5);
        g.Children.Add(ctr);

        var label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(204, 9, 26, 18)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(136, green.R, green.G, green.B)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(7, 1, 7, 2),
            Child = new TextBlock
            {
                Text = Services.Loc.I["map_you"],
                Foreground = new SolidColorBrush(green), FontSize = 11, FontWeight = FontWeights.Bold
            }
        };
        // Measuring first gives DesiredSize before layout, so the label can be centred on x = 22
        // below the dot.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, 22 - label.DesiredSize.Width / 2); Canvas.SetTop(label, 32);
        g.Children.Add(label);

        PinsCanvas.Children.Add(g);
        _clientDot = g;
        // Places the new dot for the current zoom at once instead of waiting for the next
        // transform change.
        LayoutMarkers();
    }

    /// <summary>Пунктир от клиента к выбранному серверу с «пингом» — рисуется в экранной системе.</summary>
    void CreateLink()
    {
        var green = Color.FromRgb(52, 211, 153);
        // Dashes of 5 with gaps of 4 repeat every 9 units, so animating the offset from 0 to -9
        // shifts exactly one period per 0.55 s and the loop has no visible jump.
        _link = new Line
        {
            Stroke = new SolidColorBrush(green), StrokeThickness = 2.4,
            StrokeDashArray = new DoubleCollection(new[] { 5.0, 4.0 }),
            StrokeDashCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeStartLineCap = PenLineCap.Round,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = green, BlurRadius = 9, ShadowDepth = 0, Opacity = 0.9 }
        };
        // бегущие штрихи
        _link.BeginAnimation(Shape.StrokeDashOffsetProperty,
            new DoubleAnimation(0, -9, TimeSpan.FromSeconds(0.55)) { RepeatBehavior = RepeatBehavior.Forever });
        // Index 0 draws the line beneath every other child of PinsCanvas, so pins and the client
        // dot stay on top of it.
        PinsCanvas.Children.Insert(0, _link);

        _linkText = new TextBlock
        {
            Foreground = new SolidColorBrush(green), FontSize = 12, FontWeight = FontWeights.Bold
        };
        _linkLabel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 9, 26, 18)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(136, green.R, green.G, green.B)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2, 8, 3), IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            Child = _linkText,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = green, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.5 }
        };
        // Added after the pins in OnLoaded, so it draws above them; it stays collapsed until a
        // selection with a known client location.
        PinsCanvas.Children.Add(_linkLabel);
    }

    // ---------- фон: точки-материки + ambient ----------

    void DrawBackground()
    {
        // Fixed seed 7 gives the same star layout and timing on every open; the same Random then
        // feeds AddBlob, so blob drift repeats too.
        var rnd = new Random(7);
        for (int i = 0; i < 48; i++)
        {
            // Size 1–2.7, base opacity 0.12–0.62; each star twinkles between a quarter of its base
            // and the base over 1.4–4.2 s each way, with a start delay up to 2.5 s so they do not
            // pulse together.
            var sz = 1.0 + rnd.NextDouble() * 1.7;
            var el = new Ellipse { Width = sz, Height = sz, Fill = Brushes.White };
            Canvas.SetLeft(el, rnd.NextDouble() * MapW);
            Canvas.SetTop(el, rnd.NextDouble() * MapH);
            BgCanvas.Children.Add(el);
            var baseO = 0.12 + rnd.NextDouble() * 0.5;
            el.Opacity = baseO;
            var anim = new DoubleAnimation(baseO * 0.25, baseO, TimeSpan.FromSeconds(1.4 + rnd.NextDouble() * 2.8))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
              BeginTime = TimeSpan.FromSeconds(rnd.NextDouble() * 2.5) };
            el.BeginAnimation(OpacityProperty, anim);
        }

        // Three blobs at fixed map points; only their drift comes from the Random.
        AddBlob(rnd, 150, 90, Color.FromRgb(109, 93, 252));
        AddBlob(rnd, 540, 230, Color.FromRgb(34, 211, 238));
        AddBlob(rnd, 380, 150, Color.FromRgb(139, 92, 246));
    }

    /// <summary>
    /// A 220-unit blurred circle centred on (x, y) by subtracting 110; the translate drifts it up
    /// to ±35 horizontally over 10–18 s and ±25 vertically over 12–21 s, back and forth forever.
    /// </summary>
    void AddBlob(Random rnd, double x, double y, Color c)
    {
        var blob = new Ellipse
        {
            Width = 220, Height = 220, Opacity = 0.11,
            Fill = new RadialGradientBrush(Color.FromArgb(255, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)),
            Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 44 }
        };
        var t = new TranslateTransform();
        blob.RenderTransform = t;
        Canvas.SetLeft(blob, x - 110); Canvas.SetTop(blob, y - 110);
        BgCanvas.Children.Add(blob);
        t.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, rnd.NextDouble() * 70 - 35, TimeSpan.FromSeconds(10 + rnd.NextDouble() * 8))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, rnd.NextDouble() * 50 - 25, TimeSpan.FromSeconds(12 + rnd.NextDouble() * 9))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Each tuple fills columns From through To, inclusive, on one row of the 36×18 grid in
    /// DrawDots; (2, 1, 16) fills 16 cells of row 2.
    /// </summary>
    static readonly (int Row, int From, int To)[] Land =
    {
        (1, 6, 11), (1, 13, 15), (1, 26, 33),
        (2, 1, 16), (2, 18, 35),
        (3, 3, 13), (3, 17, 35),
        (4, 5, 12), (4, 17, 35),
        (5, 5, 11), (5, 17, 31),
        (6, 6, 10), (6, 16, 30),
        (7, 8, 9), (7, 16, 28), (7, 30, 30),
        (8, 9, 12), (8, 17, 22), (8, 27, 30),
        (9, 10, 14), (9, 18, 21), (9, 28, 32),
        (10, 11, 15), (10, 19, 22), (10, 29, 32),
        (11, 11, 14), (11, 19, 21), (11, 29, 33),
        (12, 11, 12), (12, 20, 20), (12, 29, 33), (12, 35, 35),
        (13, 11, 12), (13, 34, 35),
        (14, 11, 11),
    };

    /// <summary>Мировая карта точками по сетке 36×18 — узнаваемые очертания материков.</summary>
    void DrawDots()
    {
        // Each cell is 20×20 map units, which is 10° of longitude by 10° of latitude.
        const int cols = 36, rows = 18;
        const double cs = MapW / cols, cr = MapH / rows;

        var faintBrush = new SolidColorBrush(Color.FromRgb(39, 48, 102)) { Opacity = 0.32 }; faintBrush.Freeze();
        // Eleven meridians and five parallels, every 60 units (30°); starting at 1 skips the map
        // edges. The frozen brush is shared by all lines.
        for (int c = 1; c < 12; c++)
        {
            var x = c * (MapW / 12.0);
            DotsCanvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = MapH, Stroke = faintBrush, StrokeThickness = 0.6 });
        }
        for (int rr = 1; rr < 6; rr++)
        {
            var y = rr * (MapH / 6.0);
            DotsCanvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = MapW, Y2 = y, Stroke = faintBrush, StrokeThickness = 0.6 });
        }

        var grid = new bool[rows, cols];
        // Rows or columns outside the grid are skipped instead of throwing.
        foreach (var (r, a, b) in Land)
            for (int c = a; c <= b; c++)
                if (r >= 0 && r < rows && c >= 0 && c < cols) grid[r, c] = true;

        var dotBrush = new SolidColorBrush(Color.FromRgb(107, 121, 214)) { Opacity = 0.85 }; dotBrush.Freeze();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                if (!grid[r, c]) continue;
                var d = new Ellipse { Width = 3.8, Height = 3.8, Fill = dotBrush };
                // A 3.8-unit dot centred in its cell: column 6 gives left = 6 * 20 + 10 - 1.9 =
                // 128.1.
                Canvas.SetLeft(d, c * cs + cs / 2 - 1.9);
                Canvas.SetTop(d, r * cr + cr / 2 - 1.9);
                DotsCanvas.Children.Add(d);
            }
    }

    void DrawPins()
    {
        // Counts placed pins only, so entrance animations are staggered 100 ms apart with no gaps
        // from skipped servers.
        int i = 0;
        foreach (var s in _servers)
        {
            // The auto entry and servers whose lowercased country code is not in Coords get no
            // pin.
            if (s.IsAuto) continue;
            var cc = s.CountryCode?.ToLowerInvariant();
            if (cc == null || !Coords.TryGetValue(cc, out var p)) continue;
            // This is the needle tip, not the pin's top-left corner; LayoutMarkers does that
            // conversion.
            double x = (p.Lon + 180.0) / 360.0 * MapW + p.Dx;
            double y = (90.0 - p.Lat) / 180.0 * MapH + p.Dy;
            double delay = i * 100; i++;
            bool active = s.IsActive;
            // Active servers are coloured by load; inactive ones get one muted colour whatever
            // their load.
            var accent = active ? LoadAccent(s.Load) : Color.FromRgb(110, 104, 146);
            BuildFlagMarker(s, x, y, delay, active, accent);
        }
    }

    /// <summary>
    /// A null load counts as 0. Below 60, 60 to 84, and 85 or more each map to one accent; 60 falls
    /// in the second band and 85 in the third, so a load of 72 gets the second colour.
    /// </summary>
    static Color LoadAccent(int? load) => (load ?? 0) switch
    {
        < 60 => Color.FromRgb(52, 211, 153),
        < 85 => Color.FromRgb(245, 158, 11),
        _ => Color.FromRgb(248, 113, 113)
    };

    /// <summary>Иголка с флажком: кончик иглы у (x,y), якорь для пан/зум = (6,50).
    /// Флаг покачивается через RotateTransform, независимо от зума.</summary>
    void BuildFlagMarker(ServerInfo s, double x, double y, double delay, bool active, Color accent)
    {
        // 46×56 box whose needle tip is the peg centre at (6, 50), matching MarkerBaseX/Y. The
        // transparent background makes the whole box clickable, not just the drawn shapes; shadow
        // and chip reach outside the box because a Canvas does not clip.
        var wrap = new Canvas { Width = 46, Height = 56, Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };

        var shadow = new Ellipse { Width = 18, Height = 6, Fill = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)),
            Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 3 } };
        Canvas.SetLeft(shadow, -3); Canvas.SetTop(shadow, 47);
        wrap.Children.Add(shadow);

        // Only active pins get the glow and pulse; the 10-unit pulse at (1, 45) is centred on (6,
        // 50) like the peg.
        if (active)
        {
            var glow = new Ellipse { Width = 26, Height = 26,
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 10 },
                Fill = new RadialGradientBrush(Color.FromArgb(150, accent.R, accent.G, accent.B),
                    Color.FromArgb(0, accent.R, accent.G, accent.B)) };
            Canvas.SetLeft(glow, -7); Canvas.SetTop(glow, 37);
            wrap.Children.Add(glow);

            var pulse = new Ellipse { Width = 10, Height = 10, Stroke = new SolidColorBrush(accent), StrokeThickness = 1.6 };
            pulse.RenderTransformOrigin = new Point(0.5, 0.5);
            var pScale = new ScaleTransform(1, 1);
            pulse.RenderTransform = pScale;
            Canvas.SetLeft(pulse, 1); Canvas.SetTop(pulse, 45);
            wrap.Children.Add(pulse);
            var expand = new DoubleAnimation(1, 3, TimeSpan.FromSeconds(2.0)) { RepeatBehavior = RepeatBehavior.Forever };
            var fade = new DoubleAnimation(0.8, 0, TimeSpan.FromSeconds(2.0)) { RepeatBehavior = RepeatBehavior.Forever };
            pScale.BeginAnimation(ScaleTransform.ScaleXProperty, expand);
            pScale.BeginAnimation(ScaleTransform.ScaleYProperty, expand);
            pulse.BeginAnimation(OpacityProperty, fade);
        }

        var peg = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(active ? Colors.White : Color.FromRgb(154, 149, 184)),
            Stroke = new SolidColorBrush(accent), StrokeThickness = 2 };
        Canvas.SetLeft(peg, 2); Canvas.SetTop(peg, 46);
        wrap.Children.Add(peg);

        // The stem runs from y 16 to 50, centred on x 6 (4.8 + 1.2), joining flag and peg.
        var stem = new Rectangle { Width = 2.4, Height = 34, RadiusX = 1.2, RadiusY = 1.2,
            Fill = new LinearGradientBrush(Color.FromRgb(231, 227, 255), Color.FromRgb(140, 133, 184), 90) };
        Canvas.SetLeft(stem, 4.8); Canvas.SetTop(stem, 16);
        wrap.Children.Add(stem);

        var gem = new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(active ? Color.FromRgb(255, 215, 106) : Color.FromRgb(182, 176, 214)) };
        Canvas.SetLeft(gem, 3.5); Canvas.SetTop(gem, 13.5);
        wrap.Children.Add(gem);

        // аватарка-капелька — сам флаг страны
        var avatar = new Border { Width = 30, Height = 19,
            BorderBrush = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)), BorderThickness = new Thickness(0.8),
            Child = new System.Windows.Controls.Image { Source = s.FlagImage, Width = 30, Height = 19, Stretch = Stretch.Fill },
            Opacity = active ? 1.0 : 0.55,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1.5, Opacity = 0.5 },
            RenderTransformOrigin = new Point(0, 0.5) };
        // The flag pivots on its left middle, where it meets the stem, swaying between -3.5° and
        // 4°; each pin's sway starts after its own delay so the flags move out of step.
        Canvas.SetLeft(avatar, 7.2); Canvas.SetTop(avatar, 15);
        var avatarT = new RotateTransform();
        avatar.RenderTransform = avatarT;
        wrap.Children.Add(avatar);
        avatarT.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(-3.5, 4, TimeSpan.FromSeconds(1.7))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
              BeginTime = TimeSpan.FromMilliseconds(delay),
              EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });

        // подпись : избранное · название страны · пинг
        var labelText = new StackPanel { Orientation = Orientation.Horizontal };
        // Star shown only for servers with an id that are favourites when the pin is built.
        if (!string.IsNullOrEmpty(s.Id) && Services.AppPrefs.IsFavorite(s.Id))
            labelText.Children.Add(new TextBlock
            {
                Text = "★", Foreground = new SolidColorBrush(Color.FromRgb(255, 215, 106)),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
            });
        labelText.Children.Add(new TextBlock
        {
            Text = s.CountryName, Foreground = new SolidColorBrush(Color.FromRgb(236, 234, 255)),
            FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Opacity = active ? 1.0 : 0.7
        });
        // Ping text and colour are data-bound through DataContext, unlike the country name, which
        // is copied once.
        var pingTb = new TextBlock { DataContext = s, FontSize = 10, Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center };
        pingTb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ServerInfo.PingText)));
        pingTb.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(ServerInfo.PingBrush)));
        labelText.Children.Add(pingTb);
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(221, 18, 15, 38)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(85, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 2, 7, 3),
            Child = labelText
        };
        chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));   // замер до размещения
        var chipW = chip.DesiredSize.Width;
        // Centres the chip under the needle tip and places it at y 57, just below the 56-high box.
        Canvas.SetLeft(chip, MarkerBaseX - chipW / 2); Canvas.SetTop(chip, 57);
        wrap.Children.Add(chip);

        PinsCanvas.Children.Add(wrap);
        // Stored with the map-space tip; LayoutMarkers gives the element its screen position.
        _markers.Add((wrap, x, y, s));

        // Origin as a fraction of the box: (6/46, 50/56) is the needle tip, so plant-in and hover
        // scaling grow out of the tip and it stays on its map point.
        wrap.RenderTransformOrigin = new Point(MarkerBaseX / wrap.Width, MarkerBaseY / wrap.Height);
        var plant = new ScaleTransform(0.1, 0.1);
        wrap.RenderTransform = plant;
        // Scales 0.1 to 1 over 540 ms with a slight overshoot from BackEase amplitude 0.55, after
        // the pin's stagger delay.
        var plantAnim = new DoubleAnimation(0.1, 1, Ms(540))
        { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.55 } };
        plant.BeginAnimation(ScaleTransform.ScaleXProperty, plantAnim);
        plant.BeginAnimation(ScaleTransform.ScaleYProperty, plantAnim);
        PopIn(wrap, delay);

        // Hover animates the same ScaleTransform; a new animation replaces the running one from
        // its current value, so hovering during plant-in takes over mid-way.
        wrap.MouseEnter += (_, _) => Grow(1.16, 150);
        wrap.MouseLeave += (_, _) => Grow(1, 200);
        // Marking the press handled keeps it from reaching the map handler, which would hide the
        // selection and start a pan.
        wrap.MouseLeftButtonDown += (_, e) => { e.Handled = true; ShowSelection(s); };

        void Grow(double to, double ms)
        {
            var g = new DoubleAnimation(to, Ms(ms)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            plant.BeginAnimation(ScaleTransform.ScaleXProperty, g);
            plant.BeginAnimation(ScaleTransform.ScaleYProperty, g);
        }
    }

    /// <summary>
    /// Opacity starts at 0 so the pin stays invisible during its delay; DimMarkers and UndimMarkers
    /// later replace this animation on the same property.
    /// </summary>
    static void PopIn(UIElement el, double delay)
    {
        el.Opacity = 0;
        el.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, Ms(300)) { BeginTime = TimeSpan.FromMilliseconds(delay) });
    }

    // ---------- выбор сервера: зум к точке по центру ----------

    void ShowSelection(ServerInfo s)
    {
        _selected = s;

        SelFlag.Source = s.FlagImage;
        SelName.Text = s.CountryName;
        SelPing.Text = s.PingText;
        var online = s.IsActive;
        // Offline servers get the "soon" text and a disabled, half-transparent confirm button;
        // SelConfirm_Click checks IsActive again.
        SelDesc.Text = online ? $"{Services.Loc.I["load_label"]} {s.Load ?? 0}% · VLESS · Reality" : Services.Loc.I["map_soon"];
        SelDesc.Foreground = online ? ServerInfo.LoadColor(s.Load, true) : new SolidColorBrush(Color.FromRgb(110, 104, 146));
        SelConfirm.IsEnabled = online;
        SelConfirm.Opacity = online ? 1.0 : 0.45;
        SelConfirm.Content = online ? Services.Loc.I["map_pick"] : Services.Loc.I["map_soon"];
        BuildGallery(s.CountryCode?.ToLowerInvariant());
        UpdateFavStar();
        DimMarkers(s);
        SelCard.Visibility = Visibility.Visible;
        // The fade starts from the current opacity, so reselecting during the closing fade
        // continues smoothly; the card slides in from 252 units right.
        SelCard.BeginAnimation(OpacityProperty, new DoubleAnimation(SelCard.Opacity, 1, Ms(220)));
        SelCardT.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(252, 0, Ms(300)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        // Only placed pins can call ShowSelection, so the lookup finds the clicked pin's map
        // position.
        var m = _markers.Find(x => x.S == s);
        _selMapX = m.X; _selMapY = m.Y;
        // The link needs both a client location and an online server; otherwise the view zooms to
        // the pin alone at 2.6.
        if (_clientLat != null && _clientLon != null && online && _link != null && _linkLabel != null && _linkText != null)
        {
            // Recomputed with the same projection as CreateClientDot.
            _clientMapX = (_clientLon.Value + 180.0) / 360.0 * MapW;
            _clientMapY = (90.0 - _clientLat.Value) / 180.0 * MapH;
            _linkActive = true;
            _linkText.Text = s.PingText;
            _link.Visibility = Visibility.Visible;
            _linkLabel.Visibility = Visibility.Visible;
            _link.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(320)));
            _linkLabel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(420)));
            FitBoth(_selMapX, _selMapY, _clientMapX, _clientMapY);   // зум: ты ↔ сервер
        }
        else
        {
            HideLink();
            ZoomToPoint(_selMapX, _selMapY, 2.6);                    // зум к точке сервера
        }
        // Relays at once so the link and its label are correct before the render loop's first
        // tick.
        LayoutMarkers();
    }

    void HideSelection()
    {
        // Without a visible card this does nothing, so pressing an empty map with no selection
        // keeps the zoom.
        if (SelCard.Visibility != Visibility.Visible) return;
        _selected = null;
        UndimMarkers();
        HideLink();
        var fade = new DoubleAnimation(SelCard.Opacity, 0, Ms(180));
        // Collapses the card only after its fade ends.
        fade.Completed += (_, _) => SelCard.Visibility = Visibility.Collapsed;
        SelCard.BeginAnimation(OpacityProperty, fade);
        SelCardT.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(SelCardT.X, 252, Ms(200)));
        // Targets the full-map view; the render loop eases back to it.
        _tScale = 1; _tPanX = 0; _tPanY = 0;
        HookRender();
    }

    void HideLink()
    {
        _linkActive = false;
        if (_link != null) _link.Visibility = Visibility.Collapsed;
        if (_linkLabel != null) _linkLabel.Visibility = Visibility.Collapsed;
    }

    void DimMarkers(ServerInfo sel)
    {
        foreach (var m in _markers)
            m.El.BeginAnimation(OpacityProperty,
                new DoubleAnimation(m.S == sel ? 1.0 : 0.32, Ms(220)));
    }

    void UndimMarkers()
    {
        foreach (var m in _markers)
            m.El.BeginAnimation(OpacityProperty, new DoubleAnimation(1, Ms(220)));
    }

    /// <summary>Зум к точке: целевые панорама/масштаб; рендер-цикл анимирует вместе с иголками.</summary>
    void ZoomToPoint(double px, double py, double scale)
    {
        // Pin (394, 92.2) at 2.6 gives pan (360 - 1024.4, 180 - 239.72) = (-664.4, -59.72), inside
        // the clamp ranges [-1152, 0] and [-576, 0], so the pin lands in the view centre.
        _tScale = Math.Max(MinZoom, Math.Min(MaxZoom, scale));
        _tPanX = MapW / 2 - px * _tScale;
        _tPanY = MapH / 2 - py * _tScale;
        ClampTarget();
        HookRender();
    }

    /// <summary>Кадрирует обе точки (клиент + сервер) — связь видна «от и до».</summary>
    void FitBoth(double ax, double ay, double bx, double by)
    {
        // Pin (394, 92.2) and client (435.2, 68.5) give a box 314..515.2 by -11.5..172.2, spans
        // 201.2 and 183.7; scale = min(3.58, 1.96) = 1.96 so both axes fit. The raw pan Y of 22.5
        // is clamped to 0.
        const double pad = 80;
        var minX = Math.Min(ax, bx) - pad; var maxX = Math.Max(ax, bx) + pad;
        var minY = Math.Min(ay, by) - pad; var maxY = Math.Max(ay, by) + pad;
        var spanX = Math.Max(40, maxX - minX); var spanY = Math.Max(40, maxY - minY);
        var scale = Math.Max(MinZoom, Math.Min(MaxZoom, Math.Min(MapW / spanX, MapH / spanY)));
        var midX = (minX + maxX) / 2; var midY = (minY + maxY) / 2;
        _tScale = scale;                       // панорама — в том же рендер-цикле, рассинхрона нет
        _tPanX = MapW / 2 - midX * scale;
        _tPanY = MapH / 2 - midY * scale;
        ClampTarget();
        HookRender();
    }

    void BuildGallery(string? cc)
    {
        // Cleared first, so a country without Places entries leaves the gallery empty.
        SelGallery.Children.Clear();
        if (cc == null || !Places.TryGetValue(cc, out var list)) return;
        var fallbacks = new[] { (Color.FromRgb(109, 93, 252), Color.FromRgb(34, 211, 238)),
                                (Color.FromRgb(245, 158, 11), Color.FromRgb(239, 68, 68)),
                                (Color.FromRgb(52, 211, 153), Color.FromRgb(59, 130, 246)),
                                (Color.FromRgb(168, 85, 247), Color.FromRgb(236, 72, 153)) };
        for (int i = 0; i < list.Length; i++)
        {
            var (emoji, name) = list[i];
            // When the image is missing the tile gets a gradient and the emoji instead.
            var img = TryLoadPlace(cc, i + 1);
            var grid = new Grid();
            var tile = new Border { Height = 116, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 0, 10),
                Child = grid, ClipToBounds = true };
            if (img != null)
                tile.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            else
            {
                var (c1, c2) = fallbacks[i % fallbacks.Length];
                tile.Background = new LinearGradientBrush(c1, c2, 60);
                grid.Children.Add(new TextBlock { Text = emoji, FontSize = 44, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            }
            // Caption strip at the bottom over either background, trimmed with an ellipsis.
            grid.Children.Add(new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
                Padding = new Thickness(9, 4, 9, 5),
                Child = new TextBlock { Text = name, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis }
            });
            SelGallery.Children.Add(tile);
        }
    }

    /// <summary>
    /// With CacheOption OnLoad the image is decoded during EndInit, so a missing resource throws
    /// inside the try and yields null; Freeze makes the bitmap immutable.
    /// </summary>
    static ImageSource? TryLoadPlace(string cc, int n)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri($"pack://application:,,,/Assets/places/{cc}/{n}.jpg");
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    void SelConfirm_Click(object sender, RoutedEventArgs e) { if (_selected is { IsActive: true }) Pick(_selected); }

    void SelFav_Click(object sender, RoutedEventArgs e)
    {
        // Favourites are keyed by id; a selection without one is ignored.
        if (_selected == null || string.IsNullOrEmpty(_selected.Id)) return;
        Services.AppPrefs.ToggleFavorite(_selected.Id);
        UpdateFavStar();
    }

    void UpdateFavStar()
    {
        // Hidden for the auto server or a missing id; shows a filled star for favourites and an
        // outline otherwise.
        var favable = _selected is { IsAuto: false } && !string.IsNullOrEmpty(_selected.Id);
        SelFav.Visibility = favable ? Visibility.Visible : Visibility.Collapsed;
        SelFav.Content = (favable && Services.AppPrefs.IsFavorite(_selected!.Id)) ? "★" : "☆";
    }

    void SelClose_Click(object sender, RoutedEventArgs e) => HideSelection();

    // ---------- зум: колёсико (к курсору) и +/- в центр ----------

    void Map_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Over the visible card the wheel is left unhandled and the map does not zoom.
        if (SelCard.Visibility == Visibility.Visible && SelCard.IsMouseOver) return;
        e.Handled = true;
        // Each notch zooms 1.22x about the pointer; two notches up from 1 give 1.4884.
        Zoom(e.Delta > 0 ? 1.22 : 1 / 1.22, e.GetPosition(MapViewport));
    }

    /// <summary>
    /// Buttons zoom 1.35x about the point (360, 180).
    /// </summary>
    void ZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(1.35, new Point(MapW / 2, MapH / 2));

    void ZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(1 / 1.35, new Point(MapW / 2, MapH / 2));

    void Zoom(double factor, Point center)
    {
        // Works from the targets, so quick repeated zooms compound before easing ends; at a limit
        // the clamped scale equals the target and nothing happens.
        var ns = Math.Max(MinZoom, Math.Min(MaxZoom, _tScale * factor));
        if (Math.Abs(ns - _tScale) < 0.0001) return;
        // держим точку под курсором на месте
        var wx = (center.X - _tPanX) / _tScale;
        var wy = (center.Y - _tPanY) / _tScale;
        _tScale = ns;
        _tPanX = center.X - wx * ns;
        _tPanY = center.Y - wy * ns;
        ClampTarget();
        HookRender();
    }

    void ClampTarget()
    {
        // Pan must lie in [size * (1 - scale), 0] so no empty space shows past the map edges; at
        // scale 2 the X range is [-720, 0].
        _tPanX = Math.Max(MapW * (1 - _tScale), Math.Min(0, _tPanX));
        _tPanY = Math.Max(MapH * (1 - _tScale), Math.Min(0, _tPanY));
    }

    /// <summary>Покадровая анимация панорамы — единый цикл CompositionTarget.Rendering.</summary>
    void HookRender()
    {
        if (_renderHooked) return;
        _renderHooked = true;
        CompositionTarget.Rendering += OnRender;
    }

    /// <summary>
    /// Each frame closes a quarter of the remaining gap, leaving 75%; from scale 1 to 2.6 the 1.6
    /// gap falls below 0.0005 after about 29 frames.
    /// </summary>
    void OnRender(object? sender, EventArgs e)
    {
        const double lerp = 0.25;
        _scale += (_tScale - _scale) * lerp;
        _panX += (_tPanX - _panX) * lerp;
        _panY += (_tPanY - _panY) * lerp;
        // Near the target it snaps exactly and unhooks, so the loop stops running when idle.
        if (Math.Abs(_tScale - _scale) < 0.0005 && Math.Abs(_tPanX - _panX) < 0.2 && Math.Abs(_tPanY - _panY) < 0.2)
        {
            _scale = _tScale; _panX = _tPanX; _panY = _tPanY;
            CompositionTarget.Rendering -= OnRender;
            _renderHooked = false;
        }
        ApplyTransform();
    }

    void ApplyTransform()
    {
        MapScale.ScaleX = MapScale.ScaleY = _scale;
        MapPan.X = _panX; MapPan.Y = _panY;
        // Pins, dot and link are relaid on every transform change because they live in screen
        // units.
        LayoutMarkers();
    }

    /// <summary>Иголки живут в экранной системе (поверх zoom-слоя): рендер синхронно со сценой — без рассинхрона.</summary>
    void LayoutMarkers()
    {
        foreach (var m in _markers)
        {
            // Subtracting the tip offset puts the needle tip, not the box corner, on the projected
            // point.
            Canvas.SetLeft(m.El, m.X * _scale + _panX - MarkerBaseX);
            Canvas.SetTop(m.El, m.Y * _scale + _panY - MarkerBaseY);
        }
        if (_clientDot != null)
        {
            Canvas.SetLeft(_clientDot, _clientMapX * _scale + _panX - 22);
            Canvas.SetTop(_clientDot, _clientMapY * _scale + _panY - 22);
        }
        if (_linkActive && _link != null && _linkLabel != null)
        {
            var ux = _clientMapX * _scale + _panX; var uy = _clientMapY * _scale + _panY;
            var sx = _selMapX * _scale + _panX; var sy = _selMapY * _scale + _panY;
            _link.X1 = ux; _link.Y1 = uy; _link.X2 = sx; _link.Y2 = sy;
            // Measured each time because the ping text can change; centred on the line midpoint
            // and raised 13 units.
            _linkLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(_linkLabel, (ux + sx) / 2 - _linkLabel.DesiredSize.Width / 2);
            Canvas.SetTop(_linkLabel, (uy + sy) / 2 - _linkLabel.DesiredSize.Height / 2 - 13);
        }
    }

    // ---------- пан мышью (зажать и тянуть) ----------

    void Map_Down(object sender, MouseButtonEventArgs e)
    {
        // Grabbing the map drops any selection and stops a running zoom flight.
        HideSelection();
        // пользователь взял карту — отменяем идущий анимированный перелёт
        if (_renderHooked) { CompositionTarget.Rendering -= OnRender; _renderHooked = false; }
        // Targets match the current view so a later zoom starts from here.
        _tScale = _scale; _tPanX = _panX; _tPanY = _panY;
        _panning = true;
        _panStart = e.GetPosition(MapViewport);
        _panOx = _panX; _panOy = _panY;
        // Capture keeps move and release events coming when the pointer leaves the viewport.
        MapViewport.CaptureMouse();
    }

    void Map_Move(object sender, MouseEventArgs e)
    {
        if (!_panning || e.LeftButton != MouseButtonState.Pressed) return;   // захват потерян — кнопка уже отпущена
        var p = e.GetPosition(MapViewport);
        // Same clamp as ClampTarget, using the applied scale.
        _panX = Math.Max(MapW * (1 - _scale), Math.Min(0, _panOx + (p.X - _panStart.X)));
        _panY = Math.Max(MapH * (1 - _scale), Math.Min(0, _panOy + (p.Y - _panStart.Y)));
        // Targets follow the drag so a later render loop does not pull the map back.
        _tPanX = _panX; _tPanY = _panY;
        ApplyTransform();
    }

    void Map_Up(object sender, MouseButtonEventArgs e)
    {
        // Ignores releases that did not start a pan on the map.
        if (!_panning) return;
        _panning = false;
        MapViewport.ReleaseMouseCapture();
    }

    /// <summary>
    /// Result is set before Closed fires, so a handler reading Result sees the choice.
    /// </summary>
    void Pick(ServerInfo s) { Result = s; Closed?.Invoke(); }
    /// <summary>
    /// First server marked IsAuto, or null when there is none.
    /// </summary>
    void Auto_Click(object sender, RoutedEventArgs e) { Result = _servers.Find(x => x.IsAuto); Closed?.Invoke(); }
    void Close_Click(object sender, RoutedEventArgs e) { Result = null; Closed?.Invoke(); }
}

/*
 * Builds the main window's visual tree in code and provides colour helpers for the orb and the
 * toggle switches. InitializeComponent creates a three-row root grid. A background spans all rows,
 * the header sits in row 0, navigation in row 1, and a stack of panels in row 2, with every panel
 * except home starting collapsed. Overlays span all rows and are added last, so they draw above
 * everything else.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Ctl = System.Windows.Controls;
using Shp = System.Windows.Shapes;
using Med = System.Windows.Media;

namespace MiroNor.App {
    public partial class MainWindow : System.Windows.Window {
        /// <summary>
        /// The core gradient and blur radius change instantly, while the ring, glow and icon
        /// colours animate toward their targets.
        /// </summary>
        private void Orb(string coreCenter, string coreEdge, string ringColor, string glow,
                         double glowBlur, string icon, string label, string labelFg)
        {
            // ядро — радиальный градиент
            OrbCore.Fill = RadialBrush(coreCenter, coreEdge);
            MorphColor(_ringBrush, ringColor);

            OrbGlow.BeginAnimation(DropShadowEffect.ColorProperty,
                new ColorAnimation(HexColor(glow), Ms(260)));
            OrbGlow.BlurRadius = glowBlur;

            MorphColor(_iconBrush, icon);
            OrbLabel.Text = label;
            OrbLabel.Foreground = Hex(labelFg);
        }

        /// <summary>
        /// Animates from the brush's current colour, so repeated calls blend smoothly; the brush
        /// must not be frozen.
        /// </summary>
        private static void MorphColor(SolidColorBrush b, string hex)
        {
            b.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(HexColor(hex), Ms(260))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        /// <summary>
        /// On uses the Accent resource and pushes the thumb right with a 3-unit inset; off mirrors
        /// it to the left.
        /// </summary>
        private static void SetToggle(Border track, Border thumb, bool on)
        {
            track.Background = on ? (Brush)Application.Current.FindResource("Accent") : Hex("#2A2740");
            thumb.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            thumb.Margin = on ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0);
        }

        private static RadialGradientBrush RadialBrush(string center, string edge)
        {
            return new RadialGradientBrush(HexColor(center), HexColor(edge));
        }

        /// <summary>
        /// An unparseable colour string throws.
        /// </summary>
        private static SolidColorBrush Hex(string hex)
            => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

        private static System.Windows.Media.Color HexColor(string hex)
            => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// All panels share one grid cell, so only their Visibility decides which one shows.
        /// </summary>
        public void InitializeComponent()
        {
            static Med.TransformGroup Group(params Med.Transform[] parts)
            {
                var group = new Med.TransformGroup();
                foreach (var part in parts) group.Children.Add(part);
                return group;
            }

            static Ctl.StackPanel Stack(params UIElement[] items)
            {
                var stack = new Ctl.StackPanel();
                foreach (var item in items) stack.Children.Add(item);
                return stack;
            }

            static Ctl.Grid Layer(Ctl.Grid grid, params UIElement[] items)
            {
                foreach (var item in items) grid.Children.Add(item);
                return grid;
            }

            static Ctl.Button Toggle(Ctl.Button button, Ctl.TextBlock state, Ctl.Border track, Ctl.Border thumb)
            {
                track.Child = thumb;
                var row = new Ctl.DockPanel();
                Ctl.DockPanel.SetDock(track, Ctl.Dock.Right);
                row.Children.Add(track);
                row.Children.Add(state);
                button.Content = row;
                return button;
            }

            // ── корень ──
            RootScale = new Med.ScaleTransform();
            ShakeT = new Med.TranslateTransform();
            RootClip = new Ctl.Border { RenderTransform = Group(RootScale, ShakeT) };
            RootClip.MouseMove += Root_MouseMove;

            var root = new Ctl.Grid();
            root.RowDefinitions.Add(new Ctl.RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new Ctl.RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new Ctl.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RootClip.Child = root;
            Content = RootClip;

            // ── фон ──
            ParallaxT = new Med.TranslateTransform();
            BlobCScale = new Med.ScaleTransform();
            BlobCT = new Med.TranslateTransform();
            BlobAScale = new Med.ScaleTransform();
            BlobAT = new Med.TranslateTransform();
            BlobBScale = new Med.ScaleTransform();
            BlobBT = new Med.TranslateTransform();
            ParticleHost = new Ctl.Canvas();
            var background = Layer(new Ctl.Grid { RenderTransform = ParallaxT },
                new Shp.Ellipse { RenderTransform = Group(BlobCScale, BlobCT) },
                new Shp.Ellipse { RenderTransform = Group(BlobAScale, BlobAT) },
                new Shp.Ellipse { RenderTransform = Group(BlobBScale, BlobBT) },
                ParticleHost);
            Ctl.Grid.SetRowSpan(background, 3);
            root.Children.Add(background);

            // ── шапка ──
            var header = new Ctl.Border();
            header.MouseLeftButtonDown += Header_Drag;
            var title = new Ctl.StackPanel { Orientation = Ctl.Orientation.Horizontal };
            title.MouseLeftButtonDown += Header_Drag;

            CoinsHeaderText = new Ctl.TextBlock();
            CoinsHeader = new Ctl.Border { Child = CoinsHeaderText };
            CoinsHeader.MouseLeftButtonUp += CoinsHeader_Click;

            AccountBtn = new Ctl.Button();
            AccountBtn.Click += AccountBtn_Click;
            MinBtn = new Ctl.Button();
            MinBtn.Click += MinBtn_Click;
            CloseBtn = new Ctl.Button();
            CloseBtn.Click += CloseBtn_Click;

            var headerRow = new Ctl.DockPanel();
            var headerButtons = Stack(CoinsHeader, AccountBtn, MinBtn, CloseBtn);
            headerButtons.Orientation = Ctl.Orientation.Horizontal;
            Ctl.DockPanel.SetDock(headerButtons, Ctl.Dock.Right);
            headerRow.Children.Add(headerButtons);
            headerRow.Children.Add(title);
            header.Child = headerRow;
            Ctl.Grid.SetRow(header, 0);
            root.Children.Add(header);

            // ── навигация ──
            NavIndScale = new Med.ScaleTransform();
            NavIndT = new Med.TranslateTransform();
            NavIndicator = new Ctl.Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = Group(NavIndScale, NavIndT)
            };

            NavHome = new Ctl.Button();
            NavHome.Click += Nav_Click;
            NavTariffs = new Ctl.Button();
            NavTariffs.Click += Nav_Click;
            NavWheel = new Ctl.Button();
            NavWheel.Click += Nav_Click;
            NavRewards = new Ctl.Button();
            NavRewards.Click += Nav_Click;
            NavStats = new Ctl.Button();
            NavStats.Click += Nav_Click;
            NavSupport = new Ctl.Button();
            NavSupport.Click += Nav_Click;
            NavSettings = new Ctl.Button();
            NavSettings.Click += Nav_Click;

            NavGrid = new Ctl.Primitives.UniformGrid { Rows = 1 };
            NavGrid.Children.Add(NavHome);
            NavGrid.Children.Add(NavTariffs);
            NavGrid.Children.Add(NavWheel);
            NavGrid.Children.Add(NavRewards);
            NavGrid.Children.Add(NavStats);
            NavGrid.Children.Add(NavSupport);
            NavGrid.Children.Add(NavSettings);

            var nav = Layer(new Ctl.Grid(), NavIndicator, NavGrid);
            Ctl.Grid.SetRow(nav, 1);
            root.Children.Add(nav);

            // ── главная ──
            StatusPillGlow = new DropShadowEffect();
            StatusPillText = new Ctl.TextBlock();
            StatusPill = new Ctl.Border { Effect = StatusPillGlow, Child = StatusPillText };

            OrbScale = new Med.ScaleTransform();
            OrbSkew = new Med.SkewTransform();
            OrbTilt = new Med.TranslateTransform();
            RippleHost = new Ctl.Grid();
            OrbGlow = new DropShadowEffect();
            OrbRing = new Shp.Ellipse { Effect = OrbGlow };
            OrbSpinRot = new Med.RotateTransform();
            OrbSpinRing = new Shp.Ellipse { RenderTransform = OrbSpinRot, RenderTransformOrigin = new Point(0.5, 0.5) };
            ConnArcRot = new Med.RotateTransform();
            ConnArc = new Shp.Ellipse { RenderTransform = ConnArcRot, RenderTransformOrigin = new Point(0.5, 0.5) };
            OrbCoreScale = new Med.ScaleTransform();
            OrbCore = new Shp.Ellipse { RenderTransform = OrbCoreScale, RenderTransformOrigin = new Point(0.5, 0.5) };
            OrbitRot = new Med.RotateTransform();
            OrbitLayer = new Ctl.Grid { RenderTransform = OrbitRot, RenderTransformOrigin = new Point(0.5, 0.5) };
            OrbIcon = new Ctl.TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            ConnectBtn = new Ctl.Button();
            ConnectBtn.Click += ConnectBtn_Click;
            ConnectBtn.MouseEnter += Orb_MouseEnter;
            ConnectBtn.MouseLeave += Orb_MouseLeave;
            ConnectBtn.MouseMove += Orb_MouseMove;
            ConnectBtn.PreviewMouseLeftButtonDown += Orb_PreviewDown;

            OrbClickHost = Layer(new Ctl.Grid(), OrbitLayer, OrbIcon, ConnectBtn);
            OrbBox = Layer(new Ctl.Grid { RenderTransform = Group(OrbScale, OrbSkew, OrbTilt), RenderTransformOrigin = new Point(0.5, 0.5) },
                RippleHost, OrbRing, OrbSpinRing, ConnArc, OrbCore, OrbClickHost);

            OrbLabel = new Ctl.TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            UptimeText = new Ctl.TextBlock();
            UptimeChip = new Ctl.Border { Child = UptimeText };

            IpReal = new Ctl.TextBlock();
            IpArrow = new Ctl.TextBlock();
            IpVpn = new Ctl.TextBlock();
            var ipRow = Stack(IpReal, IpArrow, IpVpn);
            ipRow.Orientation = Ctl.Orientation.Horizontal;

            LeakTestBtn = new Ctl.Button();
            LeakTestBtn.Click += LeakTestBtn_Click;
            LeakIcon = new Ctl.TextBlock();
            LeakVerdict = new Ctl.TextBlock();
            LeakDetail = new Ctl.TextBlock();
            LeakResult = new Ctl.Border { Child = Stack(LeakIcon, LeakVerdict, LeakDetail) };

            ServerCombo = new Ctl.ComboBox();
            ServerCombo.SelectionChanged += ServerCombo_SelectionChanged;
            ServerHint = new Ctl.TextBlock();
            var serverPicker = new Ctl.Border { Child = Stack(ServerCombo, ServerHint) };
            serverPicker.MouseLeftButtonDown += ServerPicker_Click;

            QuickBtn = new Ctl.Button();
            QuickBtn.Click += QuickBtn_Click;
            LocationsBtn = new Ctl.Button();
            LocationsBtn.Click += LocationsBtn_Click;
            RefreshBtn = new Ctl.Button();
            RefreshBtn.Click += RefreshBtn_Click;
            var serverButtons = Stack(QuickBtn, LocationsBtn, RefreshBtn);
            serverButtons.Orientation = Ctl.Orientation.Horizontal;

            PanelHome = Layer(new Ctl.Grid(),
                new Ctl.ScrollViewer
                {
                    Content = Stack(StatusPill, OrbBox, OrbLabel, UptimeChip, ipRow, LeakTestBtn, LeakResult, serverPicker, serverButtons)
                });

            // ── тарифы ──
            TariffsView = new PaywallView();
            PanelTariffs = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed }, TariffsView);

            // ── статистика ──
            StatStatusGlow = new DropShadowEffect();
            StatStatusDot = new Shp.Ellipse { Effect = StatStatusGlow };
            StatStatus = new Ctl.TextBlock();
            StatUptime = new Ctl.TextBlock();
            StatDown = new Ctl.TextBlock();
            StatUp = new Ctl.TextBlock();
            StatSessions = new Ctl.TextBlock();
            StatTotal = new Ctl.TextBlock();
            StatAvg = new Ctl.TextBlock();
            SpeedNow = new Ctl.TextBlock();

            SpeedSparkFill = new Shp.Polygon();
            SpeedSpark = new Shp.Polyline();
            SpeedSparkHost = new Ctl.Canvas();
            SpeedSparkHost.Children.Add(SpeedSparkFill);
            SpeedSparkHost.Children.Add(SpeedSpark);

            StatFlag = new Ctl.Image();
            StatServerGlobe = new Ctl.TextBlock();
            StatServer = new Ctl.TextBlock();
            var serverRow = Stack(StatFlag, StatServerGlobe, StatServer);
            serverRow.Orientation = Ctl.Orientation.Horizontal;

            SpeedNeedleRotate = new Med.RotateTransform();
            SpeedNeedleGlow = new DropShadowEffect();
            var needle = new Shp.Rectangle { RenderTransform = SpeedNeedleRotate, Effect = SpeedNeedleGlow };
            SpeedValue = new Ctl.TextBlock();
            SpeedPing = new Ctl.TextBlock();
            SpeedUp = new Ctl.TextBlock();
            SpeedTestBtn = new Ctl.Button();
            SpeedTestBtn.Click += SpeedTestBtn_Click;

            var statusRow = Stack(StatStatusDot, StatStatus);
            statusRow.Orientation = Ctl.Orientation.Horizontal;

            PanelStats = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed },
                new Ctl.ScrollViewer
                {
                    Content = Stack(statusRow, StatUptime, StatDown, StatUp, StatSessions, StatTotal, StatAvg,
                        SpeedNow, SpeedSparkHost, serverRow, needle, SpeedValue, SpeedPing, SpeedUp, SpeedTestBtn)
                });

            // ── поддержка ──
            var telegramBtn = new Ctl.Button();
            telegramBtn.Click += TelegramBtn_Click;
            var websiteBtn = new Ctl.Button();
            websiteBtn.Click += WebsiteBtn_Click;
            var mailBtn = new Ctl.Button();
            mailBtn.Click += MailBtn_Click;
            var bindTgBtn = new Ctl.Button();
            bindTgBtn.Click += BindTgBtn_Click;

            ChatList = new Ctl.StackPanel();
            ChatScroll = new Ctl.ScrollViewer { Content = ChatList, Height = 240 };

            ChatInput = new Ctl.TextBox();
            ChatInput.TextChanged += ChatInput_Changed;
            ChatInput.KeyDown += ChatInput_KeyDown;
            ChatInputPh = new Ctl.TextBlock { IsHitTestVisible = false };
            ChatSend = new Ctl.Button();
            ChatSend.Click += ChatSend_Click;

            var inputRow = new Ctl.DockPanel();
            Ctl.DockPanel.SetDock(ChatSend, Ctl.Dock.Right);
            inputRow.Children.Add(ChatSend);
            inputRow.Children.Add(Layer(new Ctl.Grid(), ChatInput, ChatInputPh));

            PanelSupport = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed },
                Stack(telegramBtn, websiteBtn, mailBtn, bindTgBtn, ChatScroll, inputRow));

            // ── настройки ──
            BonusBtn = new Ctl.Button();
            BonusBtn.Click += BonusBtn_Click;

            AccountEmailText = new Ctl.TextBlock();
            ManageSubBtn = new Ctl.Button();
            ManageSubBtn.Click += ManageSubBtn_Click;
            AccountLogoutBtn = new Ctl.Button();
            AccountLogoutBtn.Click += AccountLogoutBtn_Click;
            AccLoggedIn = Stack(AccountEmailText, ManageSubBtn, AccountLogoutBtn);

            AccountLoginBtn = new Ctl.Button();
            AccountLoginBtn.Click += AccountLoginBtn_Click;
            AccountRegisterBtn = new Ctl.Button();
            AccountRegisterBtn.Click += AccountRegisterBtn_Click;
            AccLoggedOut = Stack(AccountLoginBtn, AccountRegisterBtn);

            AutostartBtn = new Ctl.Button();
            AutostartBtn.Click += AutostartBtn_Click;
            AutostartState = new Ctl.TextBlock();
            AutostartTrack = new Ctl.Border();
            AutostartThumb = new Ctl.Border();

            KillSwitchBtn = new Ctl.Button();
            KillSwitchBtn.Click += KillSwitchBtn_Click;
            KillSwitchState = new Ctl.TextBlock();
            KillSwitchTrack = new Ctl.Border();
            KillSwitchThumb = new Ctl.Border();

            AdBlockBtn = new Ctl.Button();
            AdBlockBtn.Click += AdBlockBtn_Click;
            AdBlockState = new Ctl.TextBlock();
            AdBlockTrack = new Ctl.Border();
            AdBlockThumb = new Ctl.Border();

            ReverseBtn = new Ctl.Button();
            ReverseBtn.Click += ReverseBtn_Click;
            ReverseState = new Ctl.TextBlock();
            ReverseTrack = new Ctl.Border();
            ReverseThumb = new Ctl.Border();

            TunBtn = new Ctl.Button();
            TunBtn.Click += TunBtn_Click;
            TunState = new Ctl.TextBlock();
            TunTrack = new Ctl.Border();
            TunThumb = new Ctl.Border();

            AutoConnectBtn = new Ctl.Button();
            AutoConnectBtn.Click += AutoConnectBtn_Click;
            AutoConnectState = new Ctl.TextBlock();
            AutoConnectTrack = new Ctl.Border();
            AutoConnectThumb = new Ctl.Border();

            PerfBtn = new Ctl.Button();
            PerfBtn.Click += PerfBtn_Click;
            PerfState = new Ctl.TextBlock();
            PerfTrack = new Ctl.Border();
            PerfThumb = new Ctl.Border();

            SplitAppsCount = new Ctl.TextBlock();
            SplitAppsBtn = new Ctl.Button { Content = SplitAppsCount };
            SplitAppsBtn.Click += SplitAppsBtn_Click;

            DeviceIdText = new Ctl.TextBlock();
            DeviceCopyBtn = new Ctl.Button();
            DeviceCopyBtn.Click += DeviceCopyBtn_Click;
            DeleteKeyBtn = new Ctl.Button();
            DeleteKeyBtn.Click += DeleteKeyBtn_Click;

            ThemeCombo = new Ctl.ComboBox();
            ThemeCombo.SelectionChanged += ThemeCombo_SelectionChanged;

            SoundBtn = new Ctl.Button();
            SoundBtn.Click += SoundBtn_Click;
            SoundState = new Ctl.TextBlock();
            SoundTrack = new Ctl.Border();
            SoundThumb = new Ctl.Border();

            LangCombo = new Ctl.ComboBox();
            LangCombo.SelectionChanged += LangCombo_SelectionChanged;

            VersionText = new Ctl.TextBlock();
            UpdateBtn = new Ctl.Button();
            UpdateBtn.Click += UpdateBtn_Click;
            UpdateState = new Ctl.TextBlock();

            PanelSettings = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed },
                new Ctl.ScrollViewer
                {
                    Content = Stack(BonusBtn, AccLoggedIn, AccLoggedOut,
                        Toggle(AutostartBtn, AutostartState, AutostartTrack, AutostartThumb),
                        Toggle(KillSwitchBtn, KillSwitchState, KillSwitchTrack, KillSwitchThumb),
                        Toggle(AdBlockBtn, AdBlockState, AdBlockTrack, AdBlockThumb),
                        Toggle(ReverseBtn, ReverseState, ReverseTrack, ReverseThumb),
                        Toggle(TunBtn, TunState, TunTrack, TunThumb),
                        Toggle(AutoConnectBtn, AutoConnectState, AutoConnectTrack, AutoConnectThumb),
                        Toggle(PerfBtn, PerfState, PerfTrack, PerfThumb),
                        SplitAppsBtn, DeviceIdText, DeviceCopyBtn, DeleteKeyBtn, ThemeCombo,
                        Toggle(SoundBtn, SoundState, SoundTrack, SoundThumb),
                        LangCombo, VersionText, UpdateBtn, UpdateState)
                });

            // ── награды ──
            LvlRankIcon = new Ctl.TextBlock();
            LvlRankTitle = new Ctl.TextBlock();
            LvlLevelText = new Ctl.TextBlock();
            LvlXpFill = new Ctl.Border { HorizontalAlignment = HorizontalAlignment.Left };
            LvlXpText = new Ctl.TextBlock();

            ChestIcon = new Ctl.TextBlock();
            ChestDayText = new Ctl.TextBlock();
            ChestBtn = new Ctl.Button();
            ChestBtn.Click += ChestBtn_Click;
            ChestDoneText = new Ctl.TextBlock();

            SeasonProgText = new Ctl.TextBlock();
            SeasonClaimBtn = new Ctl.Button();
            SeasonClaimBtn.Click += SeasonClaim_Click;

            QuestsList = new Ctl.StackPanel();
            WinsList = new Ctl.StackPanel();

            PanelRewards = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed },
                new Ctl.ScrollViewer
                {
                    Content = Stack(LvlRankIcon, LvlRankTitle, LvlLevelText, LvlXpFill, LvlXpText,
                        ChestIcon, ChestDayText, ChestBtn, ChestDoneText,
                        SeasonProgText, SeasonClaimBtn, QuestsList, WinsList)
                });

            // ── колесо ──
            JackpotValue = new Ctl.TextBlock();
            JackpotBox = new Ctl.Border { Child = JackpotValue };
            WheelCoins = new Ctl.TextBlock();

            ReelGlow = new DropShadowEffect();
            ReelT = new Med.TranslateTransform();
            ReelStrip = new Ctl.Canvas { RenderTransform = ReelT };
            MarkerScale = new Med.ScaleTransform();
            MarkerGlow = new DropShadowEffect();
            ReelMarkerLine = new Shp.Rectangle { RenderTransform = MarkerScale, Effect = MarkerGlow };
            var reel = new Ctl.Border { Effect = ReelGlow, ClipToBounds = true, Child = Layer(new Ctl.Grid(), ReelStrip, ReelMarkerLine) };

            ResultScale = new Med.ScaleTransform();
            WheelResultText = new Ctl.TextBlock { RenderTransform = ResultScale, RenderTransformOrigin = new Point(0.5, 0.5) };

            SpinBtnLock = new Ctl.TextBlock();
            SpinBtnText = new Ctl.TextBlock();
            var spinContent = Stack(SpinBtnLock, SpinBtnText);
            spinContent.Orientation = Ctl.Orientation.Horizontal;
            SpinBtn = new Ctl.Button { Content = spinContent };
            SpinBtn.Click += SpinBtn_Click;

            WheelHint = new Ctl.TextBlock();
            PrizeList = new Ctl.WrapPanel();

            PanelWheel = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed },
                new Ctl.ScrollViewer
                {
                    Content = Stack(JackpotBox, WheelCoins, reel, WheelResultText, SpinBtn, WheelHint, PrizeList)
                });

            var panels = Layer(new Ctl.Grid(), PanelHome, PanelTariffs, PanelStats, PanelSupport, PanelSettings, PanelRewards, PanelWheel);
            Ctl.Grid.SetRow(panels, 2);
            root.Children.Add(panels);

            // ── оверлеи ──
            BannerT = new Med.TranslateTransform();
            BannerCreateBtn = new Ctl.Button();
            BannerCreateBtn.Click += BannerCreateBtn_Click;
            BannerCloseBtn = new Ctl.Button();
            BannerCloseBtn.Click += BannerCloseBtn_Click;
            var bannerButtons = Stack(BannerCreateBtn, BannerCloseBtn);
            bannerButtons.Orientation = Ctl.Orientation.Horizontal;
            AccountBanner = new Ctl.Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                RenderTransform = BannerT,
                Child = bannerButtons
            };

            AchievementT = new Med.TranslateTransform();
            AchievementIcon = new Ctl.TextBlock();
            AchievementKicker = new Ctl.TextBlock();
            AchievementTitle = new Ctl.TextBlock();
            AchievementCoins = new Ctl.TextBlock();
            AchievementBanner = new Ctl.Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransform = AchievementT,
                Child = Stack(AchievementIcon, AchievementKicker, AchievementTitle, AchievementCoins)
            };
            AchievementBanner.MouseLeftButtonDown += Ach_Down;
            AchievementBanner.MouseMove += Ach_Move;
            AchievementBanner.MouseLeftButtonUp += Ach_Up;

            ConfettiHost = new Ctl.Canvas();
            WheelCelebration = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed, IsHitTestVisible = false }, ConfettiHost);

            ConnectFlashScale = new Med.ScaleTransform();
            FlashInner = new Med.GradientStop { Offset = 0 };
            FlashMid = new Med.GradientStop { Offset = 0.5 };
            var flashBrush = new Med.RadialGradientBrush();
            flashBrush.GradientStops.Add(FlashInner);
            flashBrush.GradientStops.Add(FlashMid);
            ConnectFlash = new Ctl.Grid
            {
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Background = flashBrush,
                RenderTransform = ConnectFlashScale,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            OverlayBody = new Ctl.ContentControl { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            AppOverlay = Layer(new Ctl.Grid { Visibility = Visibility.Collapsed }, OverlayBody);

            foreach (UIElement overlay in new UIElement[] { AccountBanner, AchievementBanner, WheelCelebration, ConnectFlash, AppOverlay })
            {
                Ctl.Grid.SetRowSpan(overlay, 3);
                root.Children.Add(overlay);
            }
        }
    }
}

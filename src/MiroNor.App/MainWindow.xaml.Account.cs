/*
 * Handles the "create an account" banner (swipe to dismiss, plus its buttons), clears the
 * achievement banner, and refreshes the coin displays from Session. The swipe uses three mouse
 * handlers that share _bannerDragging and _bannerStartX, with mouse capture held from press to
 * release. A drag of more than 80 px, or the close button, saves the dismissal in AppPrefs and
 * flies the banner off screen. Coin updates are moved onto the UI thread and end by calling
 * UpdateSpinLock.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MiroNor.App.Services;

namespace MiroNor.App;

public partial class MainWindow
{
    // ---------------- Баннер «создайте аккаунт» ----------------
    private void InitBannerSwipe()
    {
        AccountBanner.MouseLeftButtonDown += (_, e) =>
        {
            // A press that starts on a button inside the banner is left to that button, so
            // clicking Create or close does not start a drag.
            if (e.OriginalSource is DependencyObject d && FindParent<System.Windows.Controls.Button>(d) != null) return;
            _bannerDragging = true;
            _bannerStartX = e.GetPosition(this).X;
            // Any running X animation is cleared first, otherwise it would override the direct
            // BannerT.X assignments made in MouseMove.
            BannerT.BeginAnimation(TranslateTransform.XProperty, null);
            // Capture keeps move and release events arriving even when the pointer leaves the
            // banner mid-drag.
            AccountBanner.CaptureMouse();
        };
        AccountBanner.MouseMove += (_, e) =>
        {
            if (!_bannerDragging) return;
            double dx = e.GetPosition(this).X - _bannerStartX;
            BannerT.X = dx;
            // Opacity falls linearly with drag distance and stops at 0.15: dx = 150 gives 0.5, and
            // dx = 300 or more gives 0.15.
            AccountBanner.Opacity = Math.Max(0.15, 1.0 - Math.Abs(dx) / 300.0);
        };
        AccountBanner.MouseLeftButtonUp += (_, _) =>
        {
            if (!_bannerDragging) return;
            _bannerDragging = false;
            AccountBanner.ReleaseMouseCapture();
            // The threshold works in both directions: an offset of −90 dismisses, while 60 springs
            // back to 0 over 220 ms.
            if (Math.Abs(BannerT.X) > 80)
            {
                AppPrefs.AccountBannerDismissed = true;
                DismissBanner(animate: true);
                return;
            }
            BannerT.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(BannerT.X, 0, Ms(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            AccountBanner.BeginAnimation(OpacityProperty, new DoubleAnimation(AccountBanner.Opacity, 1, Ms(220)));
        };
    }

    /// <summary>
    /// Walks up the visual tree starting at d itself and returns the first T it finds, or null
    /// after the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        for (var p = d; p != null; p = VisualTreeHelper.GetParent(p))
            if (p is T t) return t;
        return null;
    }

    /// <summary>
    /// Without animation the banner is simply hidden. With animation it flies to 700 px on the side
    /// it was dragged toward (right when X is 0) and fades out over 260 ms.
    /// </summary>
    private void DismissBanner(bool animate)
    {
        if (!animate)
        {
            AccountBanner.BeginAnimation(OpacityProperty, null);
            AccountBanner.Visibility = Visibility.Collapsed;
            return;
        }
        double dir = BannerT.X < 0 ? -1 : 1;
        var fly = new DoubleAnimation(BannerT.X, dir * 700, Ms(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        // After the fly-out the animation is removed and X is reset to 0, so the banner is back in
        // place if it is shown again.
        fly.Completed += (_, _) =>
        {
            AccountBanner.Visibility = Visibility.Collapsed;
            BannerT.BeginAnimation(TranslateTransform.XProperty, null);
            BannerT.X = 0;
        };
        BannerT.BeginAnimation(TranslateTransform.XProperty, fly);
        AccountBanner.BeginAnimation(OpacityProperty, new DoubleAnimation(AccountBanner.Opacity, 0, Ms(260)));
    }

    private void BannerCreateBtn_Click(object sender, RoutedEventArgs e) => OpenAuthDialog();

    private void BannerCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        AppPrefs.AccountBannerDismissed = true;
        DismissBanner(animate: true);
    }

    // ---------------- Достижения ----------------
    /// <summary>Убрать баннер достижения и показать следующее из очереди.</summary>
    private void HideAchievementBanner()
    {
        // Animations are cleared before the values are reset, because a held animation value would
        // override a plain assignment.
        AchievementBanner.BeginAnimation(OpacityProperty, null);
        AchievementBanner.Visibility = Visibility.Collapsed;
        AchievementT.BeginAnimation(TranslateTransform.YProperty, null);
        AchievementT.Y = 0;
        DequeueAchievement();
    }

    // ---------------- Монеты ----------------
    private void UpdateCoinsUi()
    {
        // May be called from a background thread; in that case it runs itself again synchronously
        // on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(UpdateCoinsUi); return; }
        bool signedIn = Session.SignedIn;
        CoinsHeader.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // The header text is updated even when signed out, although the header is collapsed then.
        CoinsHeaderText.Text = $"🪙 {Session.Coins}";
        WheelCoins.Text = signedIn ? string.Format(Loc.T("wheel_balance"), Session.Coins) : "";
        UpdateSpinLock();
    }

    /// <summary>
    /// Reuses the navigation handler as if NavWheel had been clicked, which switches to the wheel
    /// tab.
    /// </summary>
    private void CoinsHeader_Click(object sender, MouseButtonEventArgs e) => Nav_Click(NavWheel, e);

    /// <summary>Бонусы зарабатываются на вкладке «Награды».</summary>
    private void BonusBtn_Click(object sender, RoutedEventArgs e) => Nav_Click(NavRewards, e);
}

/*
 * Holds the main window's state fields, its references to visual elements, and the code for the
 * account section, the subscription check before connecting, a window shake, and a swipeable
 * achievement banner. Session changes are marshalled to the UI thread and switch the signed-in and
 * signed-out account panels. Achievements fetched from the server go into a queue and are shown
 * one at a time. An integer token ties each banner to its own auto-hide timer, so a timer that
 * fires late does nothing once the banner has been swiped, finished or replaced.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using MiroNor.App.Services;
using WFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace MiroNor.App
{
	public partial class MainWindow : System.Windows.Window
	{
		/// <summary>
		/// True while an achievement banner is on screen. It is cleared only when
		/// DequeueAchievement finds the queue empty, and while it is set, CheckAchievementsAsync
		/// adds to the queue without starting a new banner.
		/// </summary>
		private bool _achShowing;
		/// <summary>
		/// Generation counter for the achievement banner. Showing, finishing or swiping a banner
		/// increments it, and a pending auto-hide timer acts only if it still holds the same value.
		/// </summary>
		private int _achToken;
		private bool _achDragging;
		/// <summary>
		/// Set when the auto-hide delay ran out while the user was dragging, so that releasing the
		/// banner without swiping it away still finishes it.
		/// </summary>
		private bool _achDue;

		private double _achStartX;

		private bool _bannerDragging;

		private double _bannerStartX;

		private bool _chatBusy;

		private bool _chatGreeted;

		private TextBlock _greetText;

		private double _ovSavedW;

		private double _ovSavedLeft;

		private bool _ovResized;

		private bool _themeInit;

		private bool _rewardsBusy;

		private SeasonResult _season;

		private bool _speedBusy;

		private const double SpeedMax = 250.0;

		private DateTime? _statStart;

		private DispatcherTimer _statsTimer;

		private DateTime _lastTrafAt;

		private WFormsNotifyIcon _tray;

		private System.Windows.Forms.ToolStripMenuItem _trayToggle;

		private bool _wheelBusy;

		private const double CardW = 100.0;

		private const double CardH = 100.0;

		/// <summary>
		/// Horizontal distance between card origins: a 100-wide card plus a 12-unit gap.
		/// </summary>
		private const double Pitch = 112.0;

		private const double ReelW = 404.0;

		private const double ReelH = 138.0;

		private const int StripLen = 64;

		/// <summary>
		/// Index of the winning card within the 64-card strip, which leaves 5 cards after it.
		/// </summary>
		private const int WinIndex = 58;

		private Border _winCardEl;

		private EventHandler _reelRender;

		private static readonly System.Windows.Media.Color[] ConfettiColors;

		private int _confSeed;

		private DeviceIdentity _identity;

		private bool _busy;

		private Task _restoreTask;

		private bool _serversLoading;

		private bool _lite;

		private int _decoGen;

		private string _realIp;

		private DateTime? _connectedAt;

		private DispatcherTimer _uptimeTimer;

		private DispatcherTimer _pingTimer;

		private bool _reality;

		private Reality _lastReality;

		private int _watchFails;

		private bool _watchBusy;

		private DispatcherTimer _watchdog;

		private bool _langInit;

		private bool _announcementChecked;

		private System.Windows.Controls.Button _activeNav;

		private static readonly HttpClient _verifyHttp;

		private bool _leakBusy;

		private bool _updBusy;

		/// <summary>
		/// Registry path of the current user's Windows Run key, whose entries are launched at
		/// sign-in.
		/// </summary>
		private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

		private VpnState _notifiedState;

		/// <summary>
		/// References to visual elements that the methods in this class animate or update.
		/// </summary>
		internal ScaleTransform RootScale;

		internal TranslateTransform ShakeT;

		internal Border RootClip;

		internal TranslateTransform ParallaxT;

		internal ScaleTransform BlobCScale;

		internal TranslateTransform BlobCT;

		internal ScaleTransform BlobAScale;

		internal TranslateTransform BlobAT;

		internal ScaleTransform BlobBScale;

		internal TranslateTransform BlobBT;

		internal Canvas ParticleHost;

		internal Border CoinsHeader;

		internal TextBlock CoinsHeaderText;

		internal Button AccountBtn;

		internal Button MinBtn;

		internal Button CloseBtn;

		internal Border NavIndicator;

		internal ScaleTransform NavIndScale;

		internal TranslateTransform NavIndT;

		internal UniformGrid NavGrid;

		internal Button NavHome;

		internal Button NavTariffs;

		internal Button NavWheel;

		internal Button NavRewards;

		internal Button NavStats;

		internal Button NavSupport;

		internal Button NavSettings;

		internal Grid PanelHome;

		internal Border StatusPill;

		internal DropShadowEffect StatusPillGlow;

		internal TextBlock StatusPillText;

		internal Grid OrbBox;

		internal ScaleTransform OrbScale;

		internal SkewTransform OrbSkew;

		internal TranslateTransform OrbTilt;

		internal Grid RippleHost;

		internal Ellipse OrbRing;

		internal DropShadowEffect OrbGlow;

		internal Ellipse OrbSpinRing;

		internal RotateTransform OrbSpinRot;

		internal Ellipse ConnArc;

		internal RotateTransform ConnArcRot;

		internal Ellipse OrbCore;

		internal ScaleTransform OrbCoreScale;

		internal Grid OrbClickHost;

		internal Grid OrbitLayer;

		internal RotateTransform OrbitRot;

		internal TextBlock OrbIcon;

		internal Button ConnectBtn;

		internal TextBlock OrbLabel;

		internal Border UptimeChip;

		internal TextBlock UptimeText;

		internal TextBlock IpReal;

		internal TextBlock IpArrow;

		internal TextBlock IpVpn;

		internal Button LeakTestBtn;

		internal Border LeakResult;

		internal TextBlock LeakIcon;

		internal TextBlock LeakVerdict;

		internal TextBlock LeakDetail;

		internal ComboBox ServerCombo;

		internal TextBlock ServerHint;

		internal Button QuickBtn;

		internal Button LocationsBtn;

		internal Button RefreshBtn;

		internal Grid PanelTariffs;

		internal PaywallView TariffsView;

		internal Grid PanelStats;

		internal Ellipse StatStatusDot;

		internal DropShadowEffect StatStatusGlow;

		internal TextBlock StatStatus;

		internal TextBlock StatUptime;

		internal TextBlock StatDown;

		internal TextBlock StatUp;

		internal TextBlock StatSessions;

		internal TextBlock StatTotal;

		internal TextBlock StatAvg;

		internal TextBlock SpeedNow;

		internal Canvas SpeedSparkHost;

		internal Polygon SpeedSparkFill;

		internal System.Windows.Shapes.Polyline SpeedSpark;

		internal System.Windows.Controls.Image StatFlag;

		internal TextBlock StatServerGlobe;

		internal TextBlock StatServer;

		internal RotateTransform SpeedNeedleRotate;

		internal DropShadowEffect SpeedNeedleGlow;

		internal TextBlock SpeedValue;

		internal TextBlock SpeedPing;

		internal TextBlock SpeedUp;

		internal Button SpeedTestBtn;

		internal Grid PanelSupport;

		internal ScrollViewer ChatScroll;

		internal StackPanel ChatList;

		internal TextBox ChatInput;

		internal TextBlock ChatInputPh;

		internal Button ChatSend;

		internal Grid PanelSettings;

		internal Button BonusBtn;

		internal StackPanel AccLoggedIn;

		internal TextBlock AccountEmailText;

		internal Button ManageSubBtn;

		internal Button AccountLogoutBtn;

		internal StackPanel AccLoggedOut;

		internal Button AccountLoginBtn;

		internal Button AccountRegisterBtn;

		internal Button AutostartBtn;

		internal TextBlock AutostartState;

		internal Border AutostartTrack;

		internal Border AutostartThumb;

		internal Button KillSwitchBtn;

		internal TextBlock KillSwitchState;

		internal Border KillSwitchTrack;

		internal Border KillSwitchThumb;

		internal Button AdBlockBtn;

		internal TextBlock AdBlockState;

		internal Border AdBlockTrack;

		internal Border AdBlockThumb;

		internal Button ReverseBtn;

		internal TextBlock ReverseState;

		internal Border ReverseTrack;

		internal Border ReverseThumb;

		internal Button TunBtn;

		internal TextBlock TunState;

		internal Border TunTrack;

		internal Border TunThumb;

		internal Button AutoConnectBtn;

		internal TextBlock AutoConnectState;

		internal Border AutoConnectTrack;

		internal Border AutoConnectThumb;

		internal Button PerfBtn;

		internal TextBlock PerfState;

		internal Border PerfTrack;

		internal Border PerfThumb;

		internal Button SplitAppsBtn;

		internal TextBlock SplitAppsCount;

		internal TextBlock DeviceIdText;

		internal Button DeviceCopyBtn;

		internal Button DeleteKeyBtn;

		internal System.Windows.Controls.ComboBox ThemeCombo;

		internal Button SoundBtn;

		internal TextBlock SoundState;

		internal Border SoundTrack;

		internal Border SoundThumb;

		internal System.Windows.Controls.ComboBox LangCombo;

		internal TextBlock VersionText;

		internal Button UpdateBtn;

		internal TextBlock UpdateState;

		internal Grid PanelRewards;

		internal TextBlock LvlRankIcon;

		internal TextBlock LvlRankTitle;

		internal TextBlock LvlLevelText;

		internal Border LvlXpFill;

		internal TextBlock LvlXpText;

		internal TextBlock ChestIcon;

		internal TextBlock ChestDayText;

		internal Button ChestBtn;

		internal TextBlock ChestDoneText;

		internal TextBlock SeasonProgText;

		internal Button SeasonClaimBtn;

		internal StackPanel QuestsList;

		internal StackPanel WinsList;

		internal Grid PanelWheel;

		internal Border JackpotBox;

		internal TextBlock JackpotValue;

		internal TextBlock WheelCoins;

		internal System.Windows.Media.Effects.DropShadowEffect ReelGlow;

		internal System.Windows.Controls.Canvas ReelStrip;

		internal System.Windows.Media.TranslateTransform ReelT;

		internal System.Windows.Shapes.Rectangle ReelMarkerLine;

		internal System.Windows.Media.ScaleTransform MarkerScale;

		internal System.Windows.Media.Effects.DropShadowEffect MarkerGlow;

		internal System.Windows.Controls.TextBlock WheelResultText;

		internal System.Windows.Media.ScaleTransform ResultScale;

		internal System.Windows.Controls.Button SpinBtn;

		internal System.Windows.Controls.TextBlock SpinBtnLock;

		internal System.Windows.Controls.TextBlock SpinBtnText;

		internal System.Windows.Controls.TextBlock WheelHint;

		internal System.Windows.Controls.WrapPanel PrizeList;

		internal System.Windows.Controls.Border AccountBanner;

		internal System.Windows.Media.TranslateTransform BannerT;

		internal System.Windows.Controls.Button BannerCreateBtn;

		internal System.Windows.Controls.Button BannerCloseBtn;

		internal System.Windows.Controls.Border AchievementBanner;

		internal System.Windows.Media.TranslateTransform AchievementT;

		internal System.Windows.Controls.TextBlock AchievementIcon;

		internal System.Windows.Controls.TextBlock AchievementKicker;

		internal System.Windows.Controls.TextBlock AchievementTitle;

		internal System.Windows.Controls.TextBlock AchievementCoins;

		internal System.Windows.Controls.Grid WheelCelebration;

		internal System.Windows.Controls.Canvas ConfettiHost;

		internal System.Windows.Controls.Grid ConnectFlash;

		internal System.Windows.Media.ScaleTransform ConnectFlashScale;

		internal System.Windows.Media.GradientStop FlashInner;

		internal System.Windows.Media.GradientStop FlashMid;

		internal Grid AppOverlay;

		internal System.Windows.Controls.ContentControl OverlayBody;

		private void InitAccountSection()
		{
			// The handler is attached before the first refresh, so a session change from then on
			// updates the panels.
			Session.Changed += OnAccountSectionChanged;
			RefreshAccountSection();
			InitBannerSwipe();
			// The sign-up banner is offered only to signed-out users who have not dismissed it
			// before.
			if (!Session.SignedIn && !AppPrefs.AccountBannerDismissed)
			{
				ShowBanner();
			}
		}

		private void OnAccountSectionChanged()
		{
			// Session.Changed may be raised off the UI thread. Dispatcher.Invoke runs the refresh
			// synchronously on the UI thread before returning.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(RefreshAccountSection);
			}
			else
			{
				RefreshAccountSection();
			}
		}

		private void RefreshAccountSection()
		{
			bool signedIn = Session.SignedIn;
			AccLoggedIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
			AccLoggedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
			if (signedIn)
			{
				// A null account or email gives an empty label instead of stale text.
				AccountEmailText.Text = Session.Account?.Email ?? "";
				// Signing in makes the sign-up banner pointless, so it is removed at once, without
				// animation.
				if (AccountBanner.Visibility == Visibility.Visible)
				{
					DismissBanner(animate: false);
				}
			}
		}

		private void OpenAuthDialog()
		{
			AuthWindow authWindow = new AuthWindow();
			// The handler is attached before the overlay is shown, so closing the dialog always
			// hides the overlay and re-reads the session.
			authWindow.Closed += delegate
			{
				HideOverlay();
				RefreshAccountSection();
				if (Session.SignedIn)
				{
					// These calls are discarded and not awaited. Any failure inside them is not
					// seen here, and the wheel reloads only if its panel is the one currently
					// visible.
					_ = ShowAnnouncementAsync();
					_ = CheckAchievementsAsync();
					if (PanelWheel.Visibility == Visibility.Visible) _ = LoadWheelAsync();
				}
			};
			ShowOverlay(authWindow);
		}

		/// <summary>
		/// Returns whether a connection may go ahead. A failed or throwing entitlement refresh
		/// while signed in leaves ok false and returns true, so errors do not block connecting.
		/// Only a successful refresh that reports no access sends the user to the tariffs.
		/// </summary>
		private async Task<bool> EnsureSubscriptionAsync()
		{
			if (Session.SignedIn)
			{
				await Session.GetValidAccessTokenAsync();
				try
				{
					// Device linking errors are swallowed, so a failed link does not stop the
					// entitlement check.
					await Session.LinkCurrentDeviceAsync();
				}
				catch
				{
				}
				bool ok = false;
				try
				{
					ok = await Session.RefreshEffectiveAsync(_identity?.DeviceId ?? "");
				}
				catch
				{
				}
				// Just after a checkout, access may still be activating. Polling runs at most 25
				// times every 800 ms, about 20 seconds in total, and stops early once HasAccess
				// turns true.
				if (ok && !Session.HasAccess && DateTime.UtcNow - _lastCheckoutAt < TimeSpan.FromMinutes(3.0))
				{
					SetStatus(VpnState.Connecting, Loc.T("activating_sub"));
					for (int i = 0; i < 25 && !Session.HasAccess; i++)
					{
						await Task.Delay(800);
						try
						{
							await Session.RefreshEffectiveAsync(_identity?.DeviceId ?? "");
						}
						catch
						{
						}
						try
						{
							await Session.LinkCurrentDeviceAsync();
						}
						catch
						{
						}
					}
					if (Session.HasAccess)
					{
						// Clears the checkout time so later checks do not poll again.
						_lastCheckoutAt = DateTime.MinValue;
						return true;
					}
				}
				if (ok && !Session.HasAccess)
				{
					SetStatus(VpnState.Disconnected);
					ShowTariffs();
					ShakeWindow();
					return false;
				}
				return true;
			}
			// Unlike the signed-in path, this refresh is not wrapped in a try, so an exception
			// here reaches the caller.
			bool refreshed = await Session.RefreshEffectiveAsync(_identity?.DeviceId ?? "");
			if (Session.HasAccess)
			{
				return true;
			}
			// False means the entitlement could not be confirmed either way. As on the signed-in
			// path, that does not block connecting.
			if (!refreshed)
			{
				return true;
			}
			ShowTariffs();
			ShakeWindow();
			Notify("Войдите в аккаунт, чтобы подключиться (если подписка уже есть)", System.Windows.Forms.ToolTipIcon.Info);
			return false;
		}

		public void ShakeWindow()
		{
			// Callable from any thread: it re-invokes itself on the UI thread and returns.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(ShakeWindow);
				return;
			}
			// Returns quietly if the transform is not available yet.
			if (ShakeT == null)
			{
				return;
			}
			DoubleAnimationUsingKeyFrames anim = new DoubleAnimationUsingKeyFrames();
			// Each row pairs a time in milliseconds with an X offset. The offsets shrink, -10, 9,
			// -6, 4, and end at 0 at 260 ms, giving a damped side-to-side shake.
			double[,] frames = new double[6, 2]
			{
				{ 0.0, 0.0 },
				{ 45.0, -10.0 },
				{ 95.0, 9.0 },
				{ 150.0, -6.0 },
				{ 205.0, 4.0 },
				{ 260.0, 0.0 }
			};
			for (int j = 0; j < frames.GetLength(0); j++)
			{
				anim.KeyFrames.Add(new EasingDoubleKeyFrame(frames[j, 1], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(frames[j, 0])), new CubicEase
				{
					EasingMode = EasingMode.EaseOut
				}));
			}
			ShakeT.BeginAnimation(TranslateTransform.XProperty, anim);
		}

		private async Task CheckAchievementsAsync()
		{
			if (!Session.SignedIn)
			{
				return;
			}
			try
			{
				// A null token means the session could not produce one, so nothing is fetched.
				string token = await Session.GetValidAccessTokenAsync();
				if (token == null)
				{
					return;
				}
				AchievementsResult result = await _authApi.GetAchievementsAsync(token);
				// Any exception, including a null result, is swallowed by the empty catch, so
				// achievement checks never surface errors.
				Session.SetCoins(result.Coins);
				if (result.JustUnlocked != null)
				{
					foreach (AchUnlocked u in result.JustUnlocked)
					{
						_achQueue.Enqueue(u);
					}
				}
				// If a banner is already showing, new items just wait in the queue.
				if (!_achShowing)
				{
					DequeueAchievement();
				}
			}
			catch
			{
			}
		}

		private void DequeueAchievement()
		{
			// An empty queue clears the showing flag, so the next fetch can start a new chain.
			if (_achQueue.Count == 0)
			{
				_achShowing = false;
				return;
			}
			_achShowing = true;
			ShowAchievementBanner(_achQueue.Dequeue());
		}

		private void ShowAchievementBanner(AchUnlocked u)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(delegate
				{
					ShowAchievementBanner(u);
				});
				return;
			}
			AchievementIcon.Text = string.IsNullOrEmpty(u.Icon) ? "🏆" : u.Icon;
			AchievementTitle.Text = u.Title;
			AchievementCoins.Text = $"+{u.Coins}";
			// The new token makes any earlier banner's timer stale.
			int token = ++_achToken;
			AchievementBanner.Visibility = Visibility.Visible;
			AchievementBanner.Opacity = 0.0;
			// Passing null removes a held X animation left by an earlier swipe. Without it, the
			// local value set next would stay hidden behind the animated value.
			AchievementT.BeginAnimation(TranslateTransform.XProperty, null);
			AchievementT.X = 0.0;
			AchievementT.Y = -40.0;
			AchievementBanner.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, Ms(360.0))
			{
				EasingFunction = new CubicEase
				{
					EasingMode = EasingMode.EaseOut
				}
			});
			// Slides down from 40 units above over 520 ms, and BackEase makes it overshoot
			// slightly before settling.
			AchievementT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-40.0, 0.0, Ms(520.0))
			{
				EasingFunction = new BackEase
				{
					Amplitude = 0.45,
					EasingMode = EasingMode.EaseOut
				}
			});
			// After 3.2 seconds on a pool thread, the check is marshalled to the UI thread, where
			// the token and drag state are read.
			Task.Delay(3200).ContinueWith(delegate
			{
				Dispatcher.Invoke(delegate
				{
					// If the user is holding the banner, closing is deferred to Ach_Up through
					// _achDue instead of pulling the banner out from under the pointer.
					_achDue = token == _achToken && _achDragging;
					if (token == _achToken && !_achDragging)
					{
						FinishAchievement(animateOut: true);
					}
				});
			}, TaskScheduler.Default);
		}

		private void FinishAchievement(bool animateOut)
		{
			// Invalidates this banner's pending timer so it cannot finish the banner a second
			// time.
			_achToken++;
			if (!animateOut)
			{
				HideAchievementBanner();
				return;
			}
			// Starts from the current opacity and Y, so a banner that is still fading in or was
			// dragged leaves smoothly without a jump.
			DoubleAnimation fade = new DoubleAnimation(AchievementBanner.Opacity, 0.0, Ms(280.0));
			fade.Completed += delegate
			{
				HideAchievementBanner();
			};
			AchievementBanner.BeginAnimation(UIElement.OpacityProperty, fade);
			AchievementT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(AchievementT.Y, -40.0, Ms(300.0))
			{
				EasingFunction = new CubicEase
				{
					EasingMode = EasingMode.EaseIn
				}
			});
		}

		private void Ach_Down(object sender, MouseButtonEventArgs e)
		{
			_achDragging = true;
			// A fresh drag forgets any earlier expiry. Only a timer that fires during this drag
			// sets it again.
			_achDue = false;
			_achStartX = e.GetPosition(this).X;
			// Freezes any running spring-back so the banner follows the pointer from where it is.
			AchievementT.BeginAnimation(TranslateTransform.XProperty, null);
			// Capturing the mouse keeps move and up events coming to the banner even when the
			// pointer leaves it.
			AchievementBanner.CaptureMouse();
		}

		private void Ach_Move(object sender, MouseEventArgs e)
		{
			if (_achDragging)
			{
				double dx = e.GetPosition(this).X - _achStartX;
				AchievementT.X = dx;
				// Opacity falls by one for every 300 units dragged, with a floor of 0.15. For
				// example, dx of 150 gives 0.5, and the floor is reached from 255 units.
				AchievementBanner.Opacity = Math.Max(0.15, 1.0 - Math.Abs(dx) / 300.0);
			}
		}

		private void Ach_Up(object sender, MouseButtonEventArgs e)
		{
			if (!_achDragging)
			{
				return;
			}
			_achDragging = false;
			AchievementBanner.ReleaseMouseCapture();
			double dx = AchievementT.X;
			// A drag of more than 80 units either way counts as a dismissal.
			if (Math.Abs(dx) > 80.0)
			{
				// Cancels the auto-hide timer so it cannot act on the banner while it flies off or
				// on the next banner.
				_achToken++;
				int dir = dx < 0.0 ? -1 : 1;
				// Flies the banner out to 700 units on the side it was dragged toward, for example
				// to -700 after a drag of -120.
				DoubleAnimation fly = new DoubleAnimation(dx, dir * 700, Ms(260.0))
				{
					EasingFunction = new CubicEase
					{
						EasingMode = EasingMode.EaseIn
					}
				};
				fly.Completed += delegate
				{
					AchievementBanner.Visibility = Visibility.Collapsed;
					// Removes the held X animation so the next banner starts at X 0.
					AchievementT.BeginAnimation(TranslateTransform.XProperty, null);
					DequeueAchievement();
				};
				AchievementT.BeginAnimation(TranslateTransform.XProperty, fly);
				AchievementBanner.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(AchievementBanner.Opacity, 0.0, Ms(260.0)));
			}
			else
			{
				// A short drag springs back to the centre and full opacity.
				AchievementT.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(dx, 0.0, Ms(220.0))
				{
					EasingFunction = new CubicEase
					{
						EasingMode = EasingMode.EaseOut
					}
				});
				AchievementBanner.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(AchievementBanner.Opacity, 1.0, Ms(220.0)));
				// If the display time ran out during the drag, the banner now leaves normally.
				if (_achDue)
				{
					FinishAchievement(animateOut: true);
				}
			}
		}

		private void ManageSubBtn_Click(object sender, RoutedEventArgs e)
		{
			ShowTariffs();
		}

		private void AccountLoginBtn_Click(object sender, RoutedEventArgs e)
		{
			OpenAuthDialog();
		}

		private void AccountRegisterBtn_Click(object sender, RoutedEventArgs e)
		{
			// Sign-in and registration both open the same dialog.
			OpenAuthDialog();
		}

		private async void AccountLogoutBtn_Click(object sender, RoutedEventArgs e)
		{
			await Session.SignOutAsync();
		}

		private void ShowBanner()
		{
			// Clears a held X animation from an earlier swipe so the banner reappears centred.
			BannerT.BeginAnimation(TranslateTransform.XProperty, null);
			BannerT.X = 0.0;
			AccountBanner.Visibility = Visibility.Visible;
			AccountBanner.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, Ms(420.0))
			{
				EasingFunction = new CubicEase
				{
					EasingMode = EasingMode.EaseOut
				}
			});
			// Fades in over 420 ms while sliding down 22 units over 460 ms.
			BannerT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-22.0, 0.0, Ms(460.0))
			{
				EasingFunction = new CubicEase
				{
					EasingMode = EasingMode.EaseOut
				}
			});
		}
	}
}

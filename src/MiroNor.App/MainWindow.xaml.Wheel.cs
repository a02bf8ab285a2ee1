/*
 * Runs the prize wheel. LoadWheelAsync fetches the prizes, spin cost, jackpot and balance.
 * SpinBtn_Click asks the server for a result, then scrolls a strip of cards so the won card stops
 * under the marker. The server decides the outcome, and the other cards are decoration drawn from
 * the prize percentages. _wheelBusy blocks overlapping spins, and UpdateSpinLock rebuilds the
 * lock, button text and hint from sign-in state, coins and _wheelCost.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MiroNor.App.Services;

namespace MiroNor.App;

public partial class MainWindow
{
    // ---------------- Колесо: призы, баланс, блокировка ----------------
    private void InitWheelUi()
    {
        // Subscribes first, then draws once, so the balance is shown before any change event
        // fires.
        Session.Changed += UpdateCoinsUi;
        UpdateCoinsUi();
    }

    private async Task LoadWheelAsync()
    {
        var token = await Session.GetValidAccessTokenAsync();
        // Without a token nothing is fetched, but the lock still updates so the sign-in hint
        // appears.
        if (token == null) { UpdateSpinLock(); return; }
        try
        {
            var w = await _authApi.GetWheelAsync(token);
            _wheelPrizes = w.Prizes;
            _wheelCost = w.Cost;
            ShowJackpot(w.Jackpot);
            BuildPrizeList();
            // Fills random cards only into an empty strip, so a reel still showing the last win is
            // kept on reload.
            if (ReelStrip.Children.Count == 0) FillReel(null);
            Session.SetCoins(w.Balance);
        }
        catch (AuthException ex) { WheelResultText.Text = ex.Message; }
        catch { WheelResultText.Text = Loc.T("err_no_server"); }
        // Runs after both success and failure, so the lock reflects the newly loaded cost or the
        // previous one.
        UpdateSpinLock();
    }

    private void ShowJackpot(int jackpot)
    {
        JackpotValue.Text = $"🏆 {jackpot} 🪙";
        JackpotBox.Visibility = jackpot > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Замок на кнопке и подсказка: не вошли или не хватает монет.</summary>
    private void UpdateSpinLock()
    {
        bool signedIn = Session.SignedIn, enough = Session.Coins >= _wheelCost;
        SpinBtnLock.Visibility = signedIn && enough ? Visibility.Collapsed : Visibility.Visible;
        SpinBtnLock.Text = "🔒";
        SpinBtnText.Text = string.Format(Loc.T("wheel_spin_cost"), _wheelCost);
        // Stays clickable while locked, so a click can open sign-in or shake the window. Only a
        // running spin disables it.
        SpinBtn.IsEnabled = !_wheelBusy;
        // Sign-in comes before coins. For example, with cost 50 and 30 coins the hint asks for 20
        // more, and it is empty once coins reach the cost.
        WheelHint.Text = !signedIn ? Loc.T("wheel_need_login")
            : !enough ? string.Format(Loc.T("wheel_need_coins"), _wheelCost - Session.Coins) : "";
    }

    // ---------------- Спин: лента карточек прокручивается до выигрыша ----------------
    private async void SpinBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_wheelBusy) return;
        if (!Session.SignedIn) { OpenAuthDialog(); return; }
        if (Session.Coins < _wheelCost) { UpdateSpinLock(); ShakeWindow(); return; }
        _wheelBusy = true;   // до await: второй клик, пока обновляется токен, не запустит второй спин
        SpinBtn.IsEnabled = false;
        var token = await Session.GetValidAccessTokenAsync();
        // The finally below is not reached from this early return, so the busy flag is released
        // here.
        if (token == null) { _wheelBusy = false; UpdateSpinLock(); OpenAuthDialog(); return; }
        WheelResultText.Text = "";
        try
        {
            var res = await _authApi.SpinWheelAsync(token);
            // Rebuilds the strip with the server's prize at WinIndex, so the scroll lands on the
            // real result.
            FillReel(res.Prize);
            await ScrollReelAsync();
            HighlightWinCard(res.Prize.Rarity);
            WheelResultText.Text = string.Format(Loc.T("wheel_won"), ShortLabel(res.Prize));
            WheelResultText.Foreground = new SolidColorBrush(RarityColor(res.Prize.Rarity));
            var pop = new DoubleAnimation(0.6, 1, Ms(420)) { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } };
            ResultScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            ResultScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            int rank = RarityRank(res.Prize.Rarity);
            SoundManager.Play(rank <= 2 ? "win" : "reward");
            // Ranks 0 to 2 count as a big win: legendary gets 140 confetti pieces, epic or rare
            // gets 70, and lite mode gets none.
            if (rank <= 2 && !_lite) SpawnConfetti(rank == 0 ? 140 : 70);
            ShowJackpot(res.Jackpot);
            // The balance comes from the server response, not from subtracting the cost locally.
            Session.SetCoins(res.Balance);
            await AfterSpinRefreshAsync();
        }
        catch (AuthException ex) { WheelResultText.Text = ex.Message; ShakeWindow(); }
        catch { WheelResultText.Text = Loc.T("err_no_server"); }
        finally
        {
            _wheelBusy = false;
            UpdateSpinLock();
        }
    }

    /// <summary>StripLen карточек по шансам призов; выигрыш — на месте WinIndex.</summary>
    private void FillReel(WheelPrize? win)
    {
        ReelStrip.Children.Clear();
        // Passing null removes the held animation. Without that, the animated value would override
        // the reset of X to 0.
        ReelT.BeginAnimation(TranslateTransform.XProperty, null);
        ReelT.X = 0;
        _winCardEl = null!;
        if (_wheelPrizes.Count == 0 && win == null) return;
        double total = _wheelPrizes.Sum(p => p.Percent);
        for (int i = 0; i < StripLen; i++)
        {
            // With an empty prize list, RandomPrize returns null and the win fills every slot.
            var prize = i == WinIndex && win != null ? win : RandomPrize(total) ?? win!;
            var card = MakeCard(prize);
            Canvas.SetLeft(card, i * Pitch);
            ReelStrip.Children.Add(card);
            if (i == WinIndex) _winCardEl = card;
        }
        ReelStrip.Width = StripLen * Pitch;
    }

    private WheelPrize? RandomPrize(double total)
    {
        // Weighted pick. With percents 50, 30 and 20 and a roll of 65, subtraction gives 15 and
        // then −15, so the second prize is chosen.
        double roll = _wheelRng.NextDouble() * total;
        foreach (var p in _wheelPrizes)
            if ((roll -= p.Percent) < 0) return p;
        // Used when no subtraction goes below zero, as with all-zero percents or rounding. An
        // empty list yields null.
        return _wheelPrizes.LastOrDefault();
    }

    private Border MakeCard(WheelPrize p)
    {
        var col = RarityColor(p.Rarity);
        var icon = TypeIcon(p.Type, 30);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(icon);
        stack.Children.Add(new TextBlock
        {
            Text = ShortLabel(p), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
        });
        return new Border
        {
            Width = CardW, Height = CardH, CornerRadius = new CornerRadius(14), Child = stack,
            Background = new SolidColorBrush(Tint(col, 0.20)), BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xAA, col.R, col.G, col.B))
        };
    }

    /// <summary>Прокрутка до выигрышной карточки под маркером, со щелчком на каждой карточке.</summary>
    private Task ScrollReelAsync()
    {
        var done = new TaskCompletionSource();
        // A random offset within ±30% of a card width keeps the stop point inside the winning
        // card.
        double jitter = (_wheelRng.NextDouble() - 0.5) * CardW * 0.6;
        // This translation puts the centre of card WinIndex at the middle of the visible width
        // ReelW, plus the jitter.
        double target = ReelW / 2 - (WinIndex * Pitch + CardW / 2) + jitter;
        // NaN equals no index, so the first frame always ticks.
        _lastTickIdx = double.NaN;
        _reelRender = (_, _) =>
        {
            // Computes which card sits under the centre marker. The sound and marker pulse fire
            // only when that index changes.
            double idx = Math.Floor((ReelW / 2 - ReelT.X) / Pitch);
            if (idx == _lastTickIdx) return;
            _lastTickIdx = idx;
            SoundManager.Play("tick");
            MarkerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.15, 1, Ms(120)));
        };
        CompositionTarget.Rendering += _reelRender;
        var anim = new DoubleAnimation(0, target, TimeSpan.FromSeconds(_lite ? 2.5 : 5))
        {
            EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseOut }
        };
        anim.Completed += (_, _) =>
        {
            // The per-frame handler is removed here, so ticking stops when the strip halts.
            CompositionTarget.Rendering -= _reelRender;
            done.TrySetResult();
        };
        ReelT.BeginAnimation(TranslateTransform.XProperty, anim);
        return done.Task;
    }

    // ---------------- Редкость и типы призов ----------------
    private static Color RarityColor(string rarity) => rarity switch
    {
        "legendary" => Color.FromRgb(0xF5, 0x9E, 0x0B),
        "epic" => Color.FromRgb(0xA7, 0x8B, 0xFA),
        "rare" => Color.FromRgb(0x38, 0xBD, 0xF8),
        "uncommon" => Color.FromRgb(0x34, 0xD3, 0x99),
        _ => Color.FromRgb(0x9C, 0xA3, 0xAF)
    };

    /// <summary>0 — самый редкий.</summary>
    private static int RarityRank(string rarity) => rarity switch
    {
        "legendary" => 0, "epic" => 1, "rare" => 2, "uncommon" => 3, _ => 4
    };

    /// <summary>
    /// An alpha from 0 to 1 maps to 0–255 opacity, truncated. For example, 0.20 gives 51.
    /// </summary>
    private static Color Tint(Color c, double alpha) => Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B);

    private static FrameworkElement TypeIcon(string type, double size) => new TextBlock
    {
        Text = type switch { "days" => "📅", "device" => "📱", "discount" => "🏷", "jackpot" => "💰", _ => "🪙" },
        FontSize = size
    };

    private static string ShortLabel(WheelPrize p) => p.Type switch
    {
        "coins" => $"+{p.Amount}",
        "days" => $"+{p.Amount} {Loc.T("day_short")}",
        "discount" => $"−{p.Amount}%",
        "device" => string.Format(Loc.T("prize_device"), p.Amount),
        "jackpot" => Loc.T("prize_jackpot"),
        _ => p.Label
    };
}

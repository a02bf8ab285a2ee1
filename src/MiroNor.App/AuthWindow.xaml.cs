/*
 * Overlay sign-in control built around one Step state machine. SetStep sets which rows, buttons,
 * titles and info text are visible for the current step. Primary_Click checks the fields that step
 * needs, calls the matching AuthApiClient method, and then either moves to another step or passes
 * the result to SignInAsync. SignInAsync either switches to the second-factor step or stores the
 * account in Session and raises Closed. A _busy flag allows one request at a time, and failures
 * are shown through Error instead of being rethrown.
 */
using System.Windows;
using System.Windows.Controls;
using MiroNor.App.Services;

namespace MiroNor.App;

/// <summary>
/// Вход в аккаунт (оверлей): вход, регистрация с кодом из письма, второй фактор,
/// сброс пароля. Успех — Session держит аккаунт и устройство привязано, затем Closed.
/// </summary>
public partial class AuthWindow : UserControl
{
    /// <summary>
    /// Login and Register collect email and password. Verify, Twofa and ResetConfirm collect a
    /// code. Reset collects only the email.
    /// </summary>
    private enum Step { Login, Register, Verify, Twofa, Reset, ResetConfirm }

    /// <summary>
    /// Raised after a successful sign-in and when the user presses close; the host decides how to
    /// remove the overlay.
    /// </summary>
    public event Action? Closed;

    private readonly AuthApiClient _api = new("https://mironor.example");
    private Step _step = Step.Login;
    /// <summary>
    /// Set for the whole of a Primary_Click request so that a second click cannot start an
    /// overlapping call.
    /// </summary>
    private bool _busy;

    public AuthWindow()
    {
        InitializeComponent();
        SetStep(Step.Login);
    }

    /// <summary>
    /// Every step change goes through here. The code box is emptied and any error is hidden, and
    /// info text appears only when a message is passed, so switching from Verify back to Login
    /// drops the typed code.
    /// </summary>
    private void SetStep(Step step, string? info = null)
    {
        _step = step;
        // The three code-entry steps share one code row; only ResetConfirm also shows the
        // new-password row.
        bool codeStep = step is Step.Verify or Step.Twofa or Step.ResetConfirm;
        TitleText.Text = Loc.T(step switch
        {
            Step.Register => "auth_title_register", Step.Verify => "auth_title_verify", Step.Twofa => "auth_title_twofa",
            Step.Reset or Step.ResetConfirm => "auth_title_reset", _ => "auth_title_login"
        });
        PrimaryBtn.Content = Loc.T(step switch
        {
            Step.Register => "auth_register", Step.Reset => "auth_send_code", Step.ResetConfirm => "auth_save_password",
            Step.Verify or Step.Twofa => "auth_confirm", _ => "auth_login"
        });
        EmailRow.Visibility = Show(step is Step.Login or Step.Register or Step.Reset);
        PasswordRow.Visibility = Show(step is Step.Login or Step.Register);
        CodeRow.Visibility = Show(codeStep);
        NewPasswordRow.Visibility = Show(step == Step.ResetConfirm);
        // From Login this button leads to Register; from any other step it leads back to Login.
        SwitchBtn.Content = Loc.T(step == Step.Login ? "auth_to_register" : "auth_to_login");
        ForgotBtn.Visibility = Show(step == Step.Login);
        ResendBtn.Visibility = Show(step == Step.Verify);
        CodeBox.Text = "";
        InfoText.Text = info ?? "";
        InfoText.Visibility = Show(info != null);
        Error(null);
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void Error(string? msg)
    {
        ErrorText.Text = msg ?? "";
        ErrorText.Visibility = Show(msg != null);
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Email and code are trimmed, but both passwords are used exactly as typed.
        string email = EmailBox.Text.Trim(), password = PasswordBox.Password, code = CodeBox.Text.Trim();
        // пустые поля не отправляем
        bool missing = _step switch
        {
            Step.Login or Step.Register => email.Length == 0 || password.Length == 0,
            Step.Reset => email.Length == 0,
            Step.ResetConfirm => code.Length == 0 || NewPasswordBox.Password.Length == 0,
            _ => code.Length == 0
        };
        // Required fields depend on the step: Reset needs only an email, while ResetConfirm needs
        // the code and the new password.
        if (missing) { Error(Loc.T("auth_fill")); return; }

        _busy = true;
        PrimaryBtn.IsEnabled = false;
        try
        {
            switch (_step)
            {
                case Step.Login:
                    // Even a successful login may still require a second factor; SignInAsync
                    // checks the Twofa flag.
                    await SignInAsync(await _api.LoginAsync(email, password));
                    break;
                case Step.Register:
                    var reg = await _api.RegisterAsync(email, password);
                    // When the server does not require email verification, the new account signs
                    // in at once with the same credentials.
                    if (reg.NeedVerify) SetStep(Step.Verify, string.Format(Loc.T("auth_code_sent"), email));
                    else await SignInAsync(await _api.LoginAsync(email, password));
                    break;
                case Step.Verify:
                    // Verify and Twofa use the email still in EmailBox; its row is hidden on these
                    // steps but not cleared.
                    await SignInAsync(await _api.VerifyAsync(email, code));
                    break;
                case Step.Twofa:
                    await SignInAsync(await _api.TwofaVerifyAsync(email, code));
                    break;
                case Step.Reset:
                    await _api.RequestResetAsync(email);
                    SetStep(Step.ResetConfirm, string.Format(Loc.T("auth_code_sent"), email));
                    break;
                case Step.ResetConfirm:
                    await _api.ResetAsync(email, code, NewPasswordBox.Password);
                    // The new password is copied into PasswordBox so the follow-up login uses it,
                    // and then the new-password box is emptied.
                    PasswordBox.Password = NewPasswordBox.Password;
                    NewPasswordBox.Password = "";
                    await SignInAsync(await _api.LoginAsync(email, PasswordBox.Password));
                    break;
            }
        }
        catch (AuthException ex) when (ex.NeedVerify)
        {
            // An AuthException flagged NeedVerify from any call, such as a login to an unverified
            // account, moves to the Verify step instead of showing an error. Other AuthExceptions
            // show their message, and any other exception shows the no-server text.
            SetStep(Step.Verify, string.Format(Loc.T("auth_code_sent"), email));
        }
        catch (AuthException ex) { Error(ex.Message); }
        catch { Error(Loc.T("err_no_server")); }
        finally
        {
            // Reset in finally so the button comes back after success, after failure, and after a
            // step change.
            _busy = false;
            PrimaryBtn.IsEnabled = true;
        }
    }

    /// <summary>Токены в Session, либо шаг второго фактора.</summary>
    private async Task SignInAsync(AuthResult r)
    {
        // With Twofa set, no tokens are stored and Closed is not raised; the user stays in the
        // overlay on the code step.
        if (r.Twofa) { SetStep(Step.Twofa, Loc.T("auth_twofa_hint")); return; }
        await Session.SignInAsync(r);
        Closed?.Invoke();
    }

    /// <summary>
    /// Switching always lands on Login or Register, so code and reset steps can be left this way.
    /// </summary>
    private void Switch_Click(object sender, RoutedEventArgs e) => SetStep(_step == Step.Login ? Step.Register : Step.Login);

    private void Forgot_Click(object sender, RoutedEventArgs e) => SetStep(Step.Reset);

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only visible on Verify. The info text is updated in place, so the current step and
            // the typed code are kept.
            await _api.ResendAsync(EmailBox.Text.Trim());
            InfoText.Text = string.Format(Loc.T("auth_code_sent"), EmailBox.Text.Trim());
            InfoText.Visibility = Visibility.Visible;
        }
        catch (AuthException ex) { Error(ex.Message); }
        catch { Error(Loc.T("err_no_server")); }
    }

    /// <summary>
    /// Closing without signing in raises the same Closed event as a successful sign-in.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();
}

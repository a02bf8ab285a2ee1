/*
 * Support tab: fixed contact links, a Telegram bind-code flow and an assistant chat. Chat messages
 * appear as bubbles and are kept in _chatHistory. Each send passes the whole history and the
 * current language to the assistant, and _chatBusy allows only one request at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiroNor.App.Services;
using WForms = System.Windows.Forms;

namespace MiroNor.App;

public partial class MainWindow
{
    // ---------------- Поддержка: ссылки и Telegram ----------------
    private void TelegramBtn_Click(object sender, RoutedEventArgs e) => PaywallView.OpenUrl("https://t.me/MiroNorSupport");
    private void WebsiteBtn_Click(object sender, RoutedEventArgs e) => PaywallView.OpenUrl("https://mironor.example");
    private void MailBtn_Click(object sender, RoutedEventArgs e) => PaywallView.OpenUrl("mailto:support@mironor.example");

    /// <summary>Код привязки Telegram: открыть бота и показать код (он же в буфере обмена).</summary>
    private async void BindTgBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Without a valid token an empty string is sent; any failure shows the generic
            // no-server notice.
            var r = await _authApi.BindCodeAsync(await Session.GetValidAccessTokenAsync() ?? "");
            if (r.Bound) { Notify(Loc.T("tg_bound"), WForms.ToolTipIcon.Info); return; }
            // The deep link is preferred over the plain bot URL when both are present.
            var url = !string.IsNullOrEmpty(r.DeepLink) ? r.DeepLink : r.BotUrl;
            if (!string.IsNullOrEmpty(url)) PaywallView.OpenUrl(url);
            if (!string.IsNullOrEmpty(r.Code))
            {
                // The clipboard gets the code as a "/bind " command ready to paste, and the code
                // also appears in the chat as a reply-side bubble.
                Clipboard.SetText("/bind " + r.Code);
                AddChatBubble(string.Format(Loc.T("tg_bind_code"), r.Code), false);
            }
        }
        catch { Notify(Loc.T("err_no_server"), WForms.ToolTipIcon.Warning); }
    }

    // ---------------- Чат с ассистентом ----------------
    private void EnsureChatGreeting()
    {
        if (_chatGreeted) return;
        // The greeting's TextBlock is kept so OnLanguageChanged can translate it again.
        _greetText = AddChatBubble(Loc.T("chat_greeting"), false);
        _chatGreeted = true;
    }

    /// <summary>
    /// Returns the inner TextBlock so a caller can replace the text later, as ChatSend_Click does
    /// with its placeholder.
    /// </summary>
    private TextBlock AddChatBubble(string text, bool mine)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        Themed(tb, TextBlock.ForegroundProperty, "TextPrimary");
        var bubble = new Border
        {
            Child = tb, MaxWidth = 320, CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 3, 0, 3), HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        // The user's own messages sit on the right on the accent background; other messages sit on
        // the left.
        Themed(bubble, Border.BackgroundProperty, mine ? "Accent" : "GlassFillStrong");
        ChatList.Children.Add(bubble);
        ChatScroll.ScrollToEnd();
        return tb;
    }

    private void ChatInput_Changed(object sender, TextChangedEventArgs e) =>
        ChatInputPh.Visibility = string.IsNullOrEmpty(ChatInput.Text) ? Visibility.Visible : Visibility.Collapsed;

    private void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter sends; marking the key handled stops it from going further.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        ChatSend_Click(sender, e);
    }

    private async void ChatSend_Click(object sender, RoutedEventArgs e)
    {
        var text = ChatInput.Text.Trim();
        // Empty input or a pending request ignores the send and leaves the text in the box.
        if (text.Length == 0 || _chatBusy) return;
        _chatBusy = true;
        ChatSend.IsEnabled = false;
        ChatInput.Clear();
        AddChatBubble(text, true);
        var msg = new ChatMessage { Role = "user", Content = text };
        _chatHistory.Add(msg);
        // The "…" bubble is a placeholder that is later replaced by the reply or by the failure
        // text.
        var answer = AddChatBubble("…", false);
        try
        {
            // The history sent already includes the new user message.
            var reply = await _api.AssistantAsync(_chatHistory, Loc.I.Current);
            answer.Text = reply;
            _chatHistory.Add(new ChatMessage { Role = "assistant", Content = reply });
        }
        catch
        {
            // без ответа вопрос не остаётся в истории: его можно отправить снова
            _chatHistory.Remove(msg);
            // The failure text replaces the placeholder bubble, while the user's own bubble stays
            // in the chat.
            answer.Text = Loc.T("chat_failed");
        }
        finally
        {
            _chatBusy = false;
            ChatSend.IsEnabled = true;
        }
    }
}

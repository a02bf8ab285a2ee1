using System.Net.Http;
using System.Text.Json.Nodes;
using MiroNor.App.Services;
using Xunit;
using static MiroNor.Tests.StandIn;

namespace MiroNor.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task Device_registers_once_per_key_and_refuses_a_bad_key()
    {
        // Only the public half of the generated pair is sent; the private key stays unused here.
        var (_, pub) = WireGuardKeys.Generate();
        var id = (await Api.RegisterDeviceAsync(pub, "pc"))!.Id;
        Assert.NotEmpty(id);
        // Registering the same public key again must return the existing device id, not create a
        // second device.
        Assert.Equal(id, (await Api.RegisterDeviceAsync(pub, "pc"))!.Id);
        // A string that is not a key is refused, and the client surfaces that refusal as a plain
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Api.RegisterDeviceAsync("not-a-key", "pc"));
    }

    [Fact]
    public async Task Servers_and_whitelist_come_from_the_server()
    {
        var servers = await Api.GetServersAsync();
        Assert.Equal(4, servers.Count);
        Assert.Contains(servers, s => s.IsActive && s.Load >= 100);
        Assert.Contains(servers, s => !s.IsActive);
        Assert.All(servers, s => Assert.False(s.IsAuto));
        Assert.Contains("gosuslugi.ru", await Api.GetWhitelistAsync());
    }

    [Fact]
    public async Task Assistant_chat_keeps_its_history_across_messages()
    {
        var history = new List<ChatMessage> { new() { Role = "user", Content = "hello" } };
        var first = await Api.AssistantAsync(history, "en");
        Assert.Contains("hello", first);
        history.Add(new ChatMessage { Role = "assistant", Content = first });
        history.Add(new ChatMessage { Role = "user", Content = "how do I connect?" });
        // The history now holds three messages, two of them from the user, so the reply is
        // expected to number this one as message 2, echo its text and answer in Russian because
        // "ru" is passed.
        var second = await Api.AssistantAsync(history, "ru");
        Assert.Contains("сообщение 2", second);
        Assert.Contains("how do I connect?", second);
    }

    [Fact]
    public async Task Connect_returns_the_parameters_the_config_is_built_from()
    {
        var device = await NewDeviceAsync();
        // A device id matches no account e-mail, so Grant puts the plan on the device entry
        // itself.
        State.Grant(device, "month");
        var resp = await Api.ConnectAsync(device, "de-1");
        var r = resp!.Reality!;
        Assert.Equal("de1.mironor.example", r.Server);
        Assert.NotEmpty(r.Uuid);

        // The config is built only from the connect reply, so server, uuid and Reality public key
        // must reach the first outbound unchanged.
        var proxy = JsonNode.Parse(SingBoxManager.BuildConfig(r))!["outbounds"]![0]!;
        Assert.Equal("de1.mironor.example", (string?)proxy["server"]);
        Assert.Equal(r.Uuid, (string?)proxy["uuid"]);
        Assert.Equal(r.PublicKey, (string?)proxy["tls"]!["reality"]!["public_key"]);

        var wg = (await Api.ConnectAsync(device, "nl-1"))!;
        Assert.Equal("wireguard", wg.Protocol);
        Assert.EndsWith(":51820", wg.WireGuard!.Endpoint);
        await Api.DisconnectAsync(device, "nl-1");
    }

    [Fact]
    public async Task Connect_errors_map_to_their_exceptions()
    {
        var device = await NewDeviceAsync();
        // No plan has been granted yet, so the first connect is refused for lack of a
        // subscription.
        await Assert.ThrowsAsync<SubscriptionRequiredException>(() => Api.ConnectAsync(device, "de-1"));
        await Assert.ThrowsAsync<DeviceNotFoundException>(() => Api.ConnectAsync("unknown-device", "de-1"));
        // Disconnect has no typed error for an unknown device; the failure arrives as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Api.DisconnectAsync("unknown-device", "de-1"));
        State.Grant(device, "month");
        // us-1 reports Load 100, which the client is expected to map to ServerOverloadException.
        await Assert.ThrowsAsync<ServerOverloadException>(() => Api.ConnectAsync(device, "us-1"));
        // 503 без server_overloaded — обычная ошибка сервера
        await Assert.ThrowsAsync<HttpRequestException>(() => Api.ConnectAsync(device, "ru-1"));
    }

    [Fact]
    public async Task Account_limits_ban_and_expired_token_while_signed_in()
    {
        var (email, auth) = await NewAccountAsync();
        await Session.SignInAsync(auth);
        try
        {
            State.Grant(email, "month");   // один девайс
            string a = await NewDeviceAsync(), b = await NewDeviceAsync();
            foreach (var d in new[] { a, b }) await Auth.LinkDeviceAsync(auth.AccessToken, d);
            Assert.NotNull(await Api.ConnectAsync(a, "de-1"));
            // Device a already holds the single slot, so b connecting through the same account
            // hits the limit.
            var limit = await Assert.ThrowsAsync<DeviceLimitException>(() => Api.ConnectAsync(b, "de-1"));
            Assert.Equal("device_limit", limit.Code);

            // токен отозван сервером: 401, одно обновление и повтор
            State.RevokeAccess(email);
            Assert.NotNull(await Api.ConnectAsync(a, "de-1"));

            State.Ban(email);
            // Ban only flags the account, so the same device and token are now refused as banned.
            await Assert.ThrowsAsync<AccountBannedException>(() => Api.ConnectAsync(a, "de-1"));
        }
        finally { await Session.SignOutAsync(); }
    }
}

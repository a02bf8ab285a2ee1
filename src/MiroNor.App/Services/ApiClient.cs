using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace MiroNor.App.Services;

public class ApiClient
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON bind to the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public ApiClient(string baseUrl)
    {
        // The 20-second timeout applies to every request made through this client.
        _http = new HttpClient { BaseAddress = new Uri(ApiBase.Or(baseUrl)), Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<DeviceResponse?> RegisterDeviceAsync(string publicKey, string name)
    {
        var resp = await _http.PostAsJsonAsync("/api/devices", new { publicKey, name });
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DeviceResponse>(Json);
    }

    public async Task<List<ServerInfo>> GetServersAsync()
    {
        var data = await _http.GetFromJsonAsync<ServersResponse>("/api/servers", Json);
        // A null body yields an empty list rather than null.
        return data?.Servers ?? new List<ServerInfo>();
    }

    /// <summary>Domains to route directly (bypass the VPN).</summary>
    public async Task<List<string>> GetWhitelistAsync()
    {
        var data = await _http.GetFromJsonAsync<WhitelistResponse>("/api/whitelist", Json);
        return data?.Bypass ?? new List<string>();
    }

    /// <summary>Assistant chat — returns the model's reply ("…" when it is empty).</summary>
    public async Task<string> AssistantAsync(IEnumerable<ChatMessage> messages, string lang)
    {
        var resp = await _http.PostAsJsonAsync("/api/assistant", new { messages, lang });
        resp.EnsureSuccessStatusCode();
        var data = await resp.Content.ReadFromJsonAsync<AssistantResponse>(Json);
        // data is non-null on this branch because IsNullOrWhiteSpace returned false for its Reply.
        return string.IsNullOrWhiteSpace(data?.Reply) ? "…" : data!.Reply;
    }

    private async Task<HttpResponseMessage> SendConnectAsync(string deviceId, string serverId, string? token)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/connect")
        {
            Content = JsonContent.Create(new { deviceId, serverId })
        };
        // With a null or empty token the request is sent without an Authorization header.
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(req);
    }

    public async Task<ConnectResponse?> ConnectAsync(string deviceId, string serverId)
    {
        // Send the bearer token without forcing a refresh; only on a 401 while signed in
        // refresh once and retry.
        var token = await Session.GetValidAccessTokenAsync(false);
        var resp = await SendConnectAsync(deviceId, serverId, token);
        // Only one retry is made. A 401 while signed out, or a second 401, falls through to
        // EnsureSuccessStatusCode and surfaces as HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && Session.SignedIn)
        {
            // The first response is disposed before the retry so its connection is released and
            // the variable can be reused for the second attempt.
            resp.Dispose();
            token = await Session.GetValidAccessTokenAsync(true);
            resp = await SendConnectAsync(deviceId, serverId, token);
        }
        if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            // the chosen node is overloaded — distinguish this from a generic 503.
            // Server sends {"error":"server_overloaded"}.
            ConnectError? err = null;
            // A missing or malformed body is ignored, so any 503 without "server_overloaded" falls
            // through to EnsureSuccessStatusCode as a generic HTTP error.
            try { err = await resp.Content.ReadFromJsonAsync<ConnectError>(Json); } catch { }
            if (err?.Error == "server_overloaded") throw new ServerOverloadException();
        }
        if (resp.StatusCode == HttpStatusCode.PaymentRequired) // 402 — no subscription/trial
            throw new SubscriptionRequiredException();
        if (resp.StatusCode == HttpStatusCode.Forbidden) // 403 — denied: device limit / banned / other code
        {
            ConnectError? err = null;
            try { err = await resp.Content.ReadFromJsonAsync<ConnectError>(Json); } catch { }
            // "code" is preferred over "error"; with neither present the code becomes "forbidden".
            var code = err?.Code ?? err?.Error;
            if (code == "device_limit") throw new DeviceLimitException();
            if (code == "banned") throw new AccountBannedException();
            throw new ConnectDeniedException(code ?? "forbidden");
        }
        if (resp.StatusCode == HttpStatusCode.NotFound) // 404 — device not registered
            throw new DeviceNotFoundException();
        // Any other non-success status, 401 included, throws HttpRequestException.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<ConnectResponse>(Json);
    }

    public async Task DisconnectAsync(string deviceId, string serverId)
    {
        // Bearer mirrors ConnectAsync.
        var token = await Session.GetValidAccessTokenAsync();
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/disconnect")
        {
            Content = JsonContent.Create(new { deviceId, serverId })
        };
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        (await _http.SendAsync(req)).EnsureSuccessStatusCode();
    }
}

/// <summary>Thrown by ApiClient.ConnectAsync when the chosen node is overloaded (HTTP 503,
/// `{"error":"server_overloaded"}`). Distinct from a generic server error.</summary>
public class ServerOverloadException : Exception { }

/// <summary>HTTP 402 Payment Required from POST /api/connect — the account has no active
/// subscription and no trial left.</summary>
public class SubscriptionRequiredException : Exception { }

/// <summary>HTTP 403 from POST /api/connect. <see cref="Code"/> carries the server error code
/// ("forbidden" when none was sent).</summary>
public class ConnectDeniedException : Exception
{
    public string Code { get; }
    public ConnectDeniedException(string code) => Code = code;
}

/// <summary>HTTP 403 with code "device_limit".</summary>
public class DeviceLimitException : ConnectDeniedException
{
    /// <summary>
    /// Because these subclass ConnectDeniedException, callers catching both must catch the
    /// subclasses first.
    /// </summary>
    public DeviceLimitException() : base("device_limit") { }
}

/// <summary>HTTP 403 with code "banned" — the account is banned.</summary>
public class AccountBannedException : ConnectDeniedException
{
    public AccountBannedException() : base("banned") { }
}

/// <summary>Server rejected the deviceId (HTTP 404) — the client holds a deviceId that the
/// server doesn't know.</summary>
public class DeviceNotFoundException : Exception { }

/// <summary>Body of the HTTP 403 / HTTP 503 error response from POST /api/connect.</summary>
public class ConnectError
{
    public string? Error { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
}

/*
 * Reports the running application's version and asks the server's /api/update endpoint for the
 * latest one, returning that info only when it is strictly newer. Versions are compared
 * numerically through System.Version, so "1.10.0" counts as newer than "1.9.0".
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace MiroNor.App.Services;

public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>Версия приложения и проверка новой на сервере MiroNor.</summary>
public static class Updater
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(ApiBase.Or("https://mironor.example")), Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// ToString(3) keeps major.minor.build; 1.0.0 is used when there is no entry assembly version.
    /// </summary>
    public static string CurrentVersion =>
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>Новая версия или null, если стоит последняя.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var info = await Http.GetFromJsonAsync<UpdateInfo>("/api/update", Json);
        // A null JSON body also yields null, the same result as being up to date.
        return info != null && IsNewer(info.Version, CurrentVersion) ? info : null;
    }

    /// <summary>
    /// If either string fails to parse, the result is false, so a malformed version never offers an
    /// update.
    /// </summary>
    public static bool IsNewer(string latest, string current) =>
        System.Version.TryParse(latest, out var l) && System.Version.TryParse(current, out var c) && l > c;
}

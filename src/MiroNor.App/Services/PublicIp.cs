/*
 * Asks an IP-information service which public address, city and coordinates the internet sees.
 * JSON fields match case-insensitively, and MIRONOR_API can replace the host through ApiBase.Or.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace MiroNor.App.Services;

/// <summary>Публичный IP, город и координаты ("lat,lon").</summary>
public class IpInfo
{
    public string? Ip { get; set; }
    public string? City { get; set; }
    public string? Loc { get; set; }
}

/// <summary>Сервис IP-информации: какой адрес видит интернет.</summary>
public static class PublicIp
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// A caller's HttpClient replaces the shared 8-second one. The absolute path /json replaces any
    /// path in the chosen base.
    /// </summary>
    public static Task<IpInfo?> GetAsync(HttpClient? http = null) =>
        (http ?? Http).GetFromJsonAsync<IpInfo>(new Uri(new Uri(ApiBase.Or("https://ipinfo.io")), "/json"), Json);
}

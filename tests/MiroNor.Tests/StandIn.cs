using System.Runtime.CompilerServices;
using MiroNor.App.Services;
using MiroNor.Backend;
using Microsoft.AspNetCore.Builder;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MiroNor.Tests;

/// <summary>Starts the server stand-in on a free loopback port before any test, points MIRONOR_API at it,
/// and keeps the app's files (AppPrefs, device, session) in a temporary folder.</summary>
public static class StandIn
{
    private static WebApplication? _app;
    public static string Url { get; private set; } = "";
    public static State State => State.Instance;

    /// <summary>
    /// Runs when the test assembly loads, before any test.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // Set before anything reads the app's data folder, so no test touches real user files.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mironor-tests").FullName);
        // Port 0 lets the OS pick a free port.
        Start("http://127.0.0.1:0");
        Environment.SetEnvironmentVariable("MIRONOR_API", Url);
    }

    private static void Start(string url)
    {
        _app = Backend.Backend.Build(["--urls", url, "--Logging:LogLevel:Default=Warning"]);
        _app.StartAsync().GetAwaiter().GetResult();
        // Urls now holds the real port, so WhileDownAsync restarts on the same address the clients
        // use.
        Url = _app.Urls.First();
    }

    /// <summary>Runs <paramref name="body"/> with the stand-in stopped, then starts it again on the same port.</summary>
    public static async Task WhileDownAsync(Func<Task> body)
    {
        // Only the stop is undone in finally; a body that throws still gets the server back.
        await _app!.StopAsync();
        try { await body(); }
        finally { Start(Url); }
    }

    // made after MIRONOR_API is set
    private static AuthApiClient? _auth;
    private static ApiClient? _api;
    public static AuthApiClient Auth => _auth ??= new("https://mironor.example");
    public static ApiClient Api => _api ??= new("https://mironor.example");

    /// <summary>A new verified account; returns its e-mail and sign-in result.</summary>
    public static async Task<(string Email, AuthResult Auth)> NewAccountAsync(string password = "secret1")
    {
        var email = $"u{Guid.NewGuid():N}@t.example";
        await Auth.RegisterAsync(email, password);
        // Verified with the code the server recorded, so the account is ready to sign in.
        var r = await Auth.VerifyAsync(email, State.LastCode(email, "verify"));
        return (email, r);
    }

    public static async Task<string> NewDeviceAsync()
    {
        var (_, pub) = WireGuardKeys.Generate();
        // Only the public key is registered; the private half is discarded.
        return (await Api.RegisterDeviceAsync(pub, "test"))!.Id;
    }
}

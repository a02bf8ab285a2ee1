/*
 * Measures latency and throughput against a server's /speed endpoints through one shared
 * HttpClient with a 60-second timeout. PingAsync keeps the best of three round trips,
 * DownloadAsync streams a requested number of bytes and can report a running speed, and
 * UploadAsync posts random bytes and times the whole request. All speeds go through Mbps, which
 * converts bytes and elapsed time into megabits per second.
 */
using System.Diagnostics;
using System.Net.Http;

namespace MiroNor.App.Services;

/// <summary>Тест скорости: пинг (мс), загрузка и отдача (Мбит/с).</summary>
public static class SpeedTester
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// The paths start with "/", so combining them with the base Uri replaces any path in baseUrl
    /// and keeps only the scheme, host and port.
    /// </summary>
    private static Uri At(string baseUrl, string path) => new(new Uri(baseUrl), path);

    /// <summary>
    /// Example: 12,500,000 bytes in 2 s gives 12.5e6*8/1e6/2 = 50 Mbps; zero elapsed time returns 0
    /// instead of dividing by zero.
    /// </summary>
    private static double Mbps(long bytes, TimeSpan t) => t.TotalSeconds > 0 ? bytes * 8 / 1e6 / t.TotalSeconds : 0;

    /// <summary>Лучшее из трёх, -1 — сервер недоступен.</summary>
    public static async Task<int> PingAsync(string baseUrl)
    {
        // If all three attempts fail, best stays -1, because a failed attempt never updates it.
        int best = -1;
        for (int i = 0; i < 3; i++)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // By default GetAsync buffers the whole response, so the measured time covers the
                // full request and response.
                using var r = await Http.GetAsync(At(baseUrl, "/speed/ping"));
                r.EnsureSuccessStatusCode();
                int ms = (int)sw.ElapsedMilliseconds;
                if (best < 0 || ms < best) best = ms;
            }
            catch { }
        }
        return best;
    }

    /// <summary>Скачать <paramref name="bytes"/> байт; progress — текущая скорость по ходу.</summary>
    public static async Task<double> DownloadAsync(string baseUrl, long bytes, Action<double>? progress = null)
    {
        var sw = Stopwatch.StartNew();
        // ResponseHeadersRead returns once the headers arrive, so the body can be read in chunks
        // below for progress; the stopwatch already started, so the request round trip is counted
        // too.
        using var resp = await Http.GetAsync(At(baseUrl, "/speed/down?bytes=" + bytes), HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        await using var s = await resp.Content.ReadAsStreamAsync();
        var buf = new byte[81920];
        long total = 0;
        var lastReport = TimeSpan.Zero;
        int n;
        // Unlike PingAsync and UploadAsync, DownloadAsync lets network errors propagate to its
        // caller.
        while ((n = await s.ReadAsync(buf)) > 0)
        {
            total += n;
            // Progress is reported at most once per 250 ms, and each report is the average speed
            // since the start, not the speed over the last interval.
            if (progress != null && sw.Elapsed - lastReport > TimeSpan.FromMilliseconds(250))
            {
                lastReport = sw.Elapsed;
                progress(Mbps(total, sw.Elapsed));
            }
        }
        return Mbps(total, sw.Elapsed);
    }

    /// <summary>Отдать <paramref name="bytes"/> байт; 0 — не вышло.</summary>
    public static async Task<double> UploadAsync(string baseUrl, long bytes)
    {
        try
        {
            // The payload is allocated and filled before the stopwatch starts, so generating
            // random data is not counted in the timing.
            var data = new byte[bytes];
            Random.Shared.NextBytes(data);
            var sw = Stopwatch.StartNew();
            using var resp = await Http.PostAsync(At(baseUrl, "/speed/up"), new ByteArrayContent(data));
            resp.EnsureSuccessStatusCode();
            // The speed uses the requested byte count and the time until the response arrives.
            return Mbps(bytes, sw.Elapsed);
        }
        catch { return 0; }
    }
}

/*
 * Plays short interface sounds by turning each named tune into an in-memory WAV file the first
 * time it is requested and caching those bytes by name. Play checks the sound preference and the
 * tune table, builds or reuses the WAV through Wav, and hands it to SoundPlayer; any failure is
 * swallowed so a sound problem never reaches the caller.
 */
using System.IO;
using System.Media;

namespace MiroNor.App.Services;

/// <summary>Короткие звуки интерфейса, синтезированные в коде (файлов звуков нет). Молчит, если звук выключен.</summary>
public static class SoundManager
{
    // имя → ноты (частота Гц, длительность мс)
    private static readonly Dictionary<string, (double Hz, int Ms)[]> Tunes = new()
    {
        ["connect"] = new[] { (660.0, 90), (990.0, 140) },
        ["disconnect"] = new[] { (660.0, 90), (440.0, 140) },
        ["error"] = new[] { (220.0, 160), (180.0, 200) },
        ["reward"] = new[] { (880.0, 80), (1320.0, 110) },
        ["win"] = new[] { (523.0, 90), (659.0, 90), (784.0, 90), (1047.0, 180) },
        ["tick"] = new[] { (1800.0, 12) },
    };
    /// <summary>
    /// Holds the WAV bytes for each tune name so every tune is synthesized once; entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = new();

    public static void Play(string name)
    {
        // An unknown name and a disabled sound preference both return silently before any
        // synthesis.
        if (!AppPrefs.Sound || !Tunes.TryGetValue(name, out var notes)) return;
        try
        {
            // On a cache miss the chained assignment fills both the cache entry and the local wav
            // in one statement.
            if (!Cache.TryGetValue(name, out var wav)) Cache[name] = wav = Wav(notes);
            new SoundPlayer(new MemoryStream(wav)).Play();
        }
        catch { }
    }

    /// <summary>PCM 16 бит, моно, 22050 Гц, с затуханием каждой ноты.</summary>
    private static byte[] Wav((double Hz, int Ms)[] notes)
    {
        const int rate = 22050;
        var samples = new List<short>();
        foreach (var (hz, ms) in notes)
        {
            // Samples per note, using integer division: at 22050 Hz a 90 ms note gives
            // 22050*90/1000 = 1984 samples.
            int n = rate * ms / 1000;
            // Each sample is a sine at the note's frequency, scaled by a linear fade from 1 at i=0
            // down toward 0 at the note's end, with a peak of 9000 out of the 16-bit maximum of
            // 32767.
            for (int i = 0; i < n; i++)
                samples.Add((short)(Math.Sin(2 * Math.PI * hz * i / rate) * (1 - (double)i / n) * 9000));
        }
        using var ms2 = new MemoryStream();
        using var w = new BinaryWriter(ms2);
        // The RIFF size of 36 plus the data bytes counts everything after the first 8 bytes; each
        // 16-bit sample takes 2 bytes.
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVE"u8);
        // The fmt chunk fields in order are chunk size 16, format 1 (PCM), 1 channel, sample rate,
        // byte rate rate*2, block align 2 and 16 bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms2.ToArray();
    }
}

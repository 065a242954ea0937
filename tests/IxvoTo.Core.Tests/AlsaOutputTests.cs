using System.Diagnostics;
using IxvoTo.Core.Audio;
using Xunit;
using Xunit.Abstractions;

namespace IxvoTo.Core.Tests;

/// <summary>
/// Plays through ALSA's file plugin (alsa.conf's pcm.file: type file over the null PCM), which
/// writes every frame the output queues to a raw file.
/// </summary>
public class AlsaOutputTests
{
    private readonly ITestOutputHelper _log;

    public AlsaOutputTests(ITestOutputHelper log) => _log = log;

    private static string CaptureDevice(string rawPath) => $"file:FILE={rawPath},FORMAT=raw";

    [Fact]
    public void EnginePlaysWavThroughAlsaBitExact()
    {
        var dir = TestAudio.TempDir();
        var src = TestAudio.Sine(44_100, 2, 1.0, 441);
        var wav = TestAudio.WriteWav(Path.Combine(dir, "tone.wav"), src, 44_100, 2);
        var raw = Path.Combine(dir, "cap.raw");

        using var ended = new ManualResetEventSlim();
        string? failed = null;
        var engine = new DirectAudioEngine(() => new AlsaDirectOutput(), AlsaDirectOutput.ListDevices);
        engine.MediaEnded += ended.Set;
        engine.Failed += m => { failed = m; ended.Set(); };
        engine.ProEngineMode = false; // raw container path: bit-exact
        engine.SetOutputDevice(CaptureDevice(raw));
        engine.Open(wav);
        Assert.Null(failed);
        Assert.True(engine.IsOpen);
        var sw = Stopwatch.StartNew();
        engine.Play();
        Assert.True(ended.Wait(15_000));
        _log.WriteLine($"played 1 s in {sw.ElapsedMilliseconds} ms · {engine.PathVerifier}");
        engine.Dispose();
        Assert.Null(failed);
        Assert.Contains("S16_LE · 44100 Hz · 2ch", engine.PathVerifier);

        var cap = File.ReadAllBytes(raw);
        var expected = new short[src.Length];
        for (int i = 0; i < src.Length; i++) expected[i] = (short)Math.Round(src[i] * 32767);
        var got = new short[cap.Length / 2];
        Buffer.BlockCopy(cap, 0, got, 0, got.Length * 2);
        // Align on the first non-silent frame: leading silence is allowed, nothing else.
        int off = Array.FindIndex(got, s => s != 0) - Array.FindIndex(expected, s => s != 0);
        Assert.True(off >= 0 && off % 2 == 0, $"offset {off}");
        Assert.True(got.Length - off >= expected.Length, $"captured {got.Length} samples, need {expected.Length} after {off}");
        Assert.Equal(expected, got.AsSpan(off, expected.Length).ToArray());
    }
}

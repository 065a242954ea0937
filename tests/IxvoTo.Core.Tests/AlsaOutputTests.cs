using System.Diagnostics;
using System.Runtime.InteropServices;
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

    /// <summary>8 kHz is the lowest rate the engine opens: the de-esser's filters must fit below its Nyquist.</summary>
    [Theory]
    [InlineData(44_100)]
    [InlineData(8_000)]
    public void EnginePlaysWavThroughAlsaBitExact(int rate)
    {
        var dir = TestAudio.TempDir();
        var src = TestAudio.Sine(rate, 2, 1.0, 441);
        var wav = TestAudio.WriteWav(Path.Combine(dir, "tone.wav"), src, rate, 2);
        var sw = Stopwatch.StartNew();
        var (cap, verifier) = TestAudio.PlayCaptured(wav, e => e.ProEngineMode = false); // raw container path: bit-exact
        _log.WriteLine($"played 1 s in {sw.ElapsedMilliseconds} ms · {verifier}");
        Assert.Contains($"S16_LE · {rate} Hz · 2ch", verifier);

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

    [Fact]
    public void WritePacksOtherWidthsAndFloatIntoS24_3LE()
    {
        var raw = Path.Combine(TestAudio.TempDir(), "cap24.raw");
        using (var o = new AlsaDirectOutput())
        {
            o.Open(new DirectAudioFormat(48_000, 2, 24, AudioStreamKind.Pcm, 0, DirectBufferProfile.Normal), CaptureDevice(raw), false);
            Assert.Contains("S24_3LE · 48000 Hz", o.PathVerifier);
            var s16 = new short[] { 0x1234, -2, short.MaxValue, short.MinValue };
            var f32 = new[] { 0.5f, -0.5f, 1.5f, -1f };
            var s32 = new[] { 0x12345678, -0x100 };
            Assert.Equal(2, o.Write(MemoryMarshal.AsBytes(s16.AsSpan()), 2, 16));
            Assert.Equal(2, o.Write(MemoryMarshal.AsBytes(f32.AsSpan()), 2, 32, sourceIsFloat: true));
            Assert.Equal(1, o.Write(MemoryMarshal.AsBytes(s32.AsSpan()), 1, 32));
        }

        var expected = new byte[]
        {
            0x00, 0x34, 0x12, 0x00, 0xFE, 0xFF, 0x00, 0xFF, 0x7F, 0x00, 0x00, 0x80, // 16-bit << 8
            0x00, 0x00, 0x40, 0x00, 0x00, 0xC0, 0xFF, 0xFF, 0x7F, 0x00, 0x00, 0x80, // float, clipped
            0x56, 0x34, 0x12, 0xFF, 0xFF, 0xFF,                                     // 32-bit >> 8
        };
        Assert.Equal(expected, File.ReadAllBytes(raw));
    }
}

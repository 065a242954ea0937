/*
 * Plays generated WAV files through DirectAudioEngine with TestAudio.PlayCaptured and measures
 * tone levels in channel 0 of the capture. These levels check EQ gain, the linear-phase preamp and
 * its reset, sample rate conversion, the live lossy path, the lookahead true-peak delay, profile
 * status lines and the 7.1 fold-down. Ratios between two tones or two runs cancel the engine's
 * overall gain. The resampler and limiter tests drive their DSP classes directly, block by block,
 * to show that block size and reconfiguration leave the output unchanged.
 */
using System.Text.Json;
using Xunit;

namespace IxvoTo.Core.Tests;

/// <summary>Tone and engine settings, heard in what the engine plays.</summary>
public class ToneTests
{
    private static string TwoTones(int rate)
    {
        // One second of stereo: each frame holds 1 kHz and 250 Hz at 0.2 apiece in both channels,
        // so the sum peaks at 0.4.
        var s = new float[rate * 2];
        for (int i = 0; i < rate; i++)
            s[2 * i] = s[2 * i + 1] = (float)(0.2 * Math.Sin(2 * Math.PI * 1000 * i / rate) + 0.2 * Math.Sin(2 * Math.PI * 250 * i / rate));
        return TestAudio.WriteWav(Path.Combine(TestAudio.TempDir(), "two.wav"), s, rate, 2);
    }

    private static double Ratio1kTo250(string wav, Action<IxvoTo.Core.Audio.DirectAudioEngine> setup)
    {
        var (raw, verifier) = TestAudio.PlayCaptured(wav, setup);
        var s = TestAudio.ReadChannel0(raw, verifier, 2);
        return TestAudio.ToneLevel(s, 44_100, 1000) / TestAudio.ToneLevel(s, 44_100, 250);
    }

    [Fact]
    public void EqBandGainRaisesThatBandInThePlayedOutput()
    {
        var wav = TwoTones(44_100);
        var flat = Ratio1kTo250(wav, e => e.Equalizer.Enabled = true);
        var boosted = Ratio1kTo250(wav, e => { e.Equalizer.Enabled = true; e.Equalizer.SetGainDb(10, 6); });

        // The boosted ratio over the flat ratio, in dB, must come within 1 dB of the 6 dB set by
        // SetGainDb(10, 6).
        Assert.InRange(20 * Math.Log10(boosted / flat), 5.0, 7.0);
    }

    [Fact]
    public void LinearPhaseEqAppliesThePreampOnce()
    {
        var wav = TestAudio.WriteWav(Path.Combine(TestAudio.TempDir(), "t.wav"), TestAudio.Sine(44_100, 2, 1.0, 1000, 0.25), 44_100, 2);
        double Level(bool linear)
        {
            var (raw, verifier) = TestAudio.PlayCaptured(wav, e => { e.EqLinearPhase = linear; e.Equalizer.Enabled = true; e.Equalizer.PreampDb = -6; });
            var s = TestAudio.ReadChannel0(raw, verifier, 2);
            // Only the second half of the capture is measured, which skips the start of playback.
            return TestAudio.ToneLevel(s[(s.Length / 2)..], 44_100, 1000);
        }

        // Both modes must give levels within 1 dB of each other. If the preamp were applied twice
        // in one mode, the gap would be about 6 dB.
        Assert.InRange(20 * Math.Log10(Level(true) / Level(false)), -1.0, 1.0);
    }

    [Fact]
    public void LinearPhaseEqTurnedBackOnPlaysNoOldAudio()
    {
        // Half a second of tone, then silence; the EQ is off from 0.3 s to 1 s.
        var s = new float[44_100 * 2 * 2];
        // Copies 44,100 floats, half a second of stereo at 44.1 kHz, into a buffer two seconds
        // long. The rest stays silent.
        Array.Copy(TestAudio.Sine(44_100, 2, 0.5, 1000, 0.25), s, 44_100);
        var wav = TestAudio.WriteWav(Path.Combine(TestAudio.TempDir(), "t.wav"), s, 44_100, 2);
        var (raw, verifier) = TestAudio.PlayCaptured(wav, e =>
        {
            e.EqLinearPhase = true; e.Equalizer.Enabled = true; e.Equalizer.SetGainDb(10, 3);
            // Each tick turns the EQ on up to 0.3 s, off until 1.0 s, and on again from then.
            e.Tick += () => e.Equalizer.Enabled = e.Position.TotalSeconds is <= 0.3 or >= 1.0;
        });
        var played = TestAudio.ReadChannel0(raw, verifier, 2);

        // The tone ends at 0.5 s, so from 0.6 s on every sample must stay under 0.01.
        Assert.True(played[(int)(0.6 * 44_100)..].Max(Math.Abs) < 0.01, "the tone from before the EQ was turned off plays again");
    }

    [Fact]
    public void SrcRefLinPlays44kAtAHigherDeviceRate()
    {
        var wav = TestAudio.WriteWav(Path.Combine(TestAudio.TempDir(), "t.wav"), TestAudio.Sine(44_100, 2, 1.0, 1000), 44_100, 2);
        var (raw, verifier) = TestAudio.PlayCaptured(wav, e => e.SrcProgram = IxvoTo.Core.Dsp.Upsample.SrcProgram.RefLin);

        // The device rate is the number before the first "Hz" in the verifier text.
        var rate = int.Parse(System.Text.RegularExpressions.Regex.Match(verifier, @"(\d+) Hz").Groups[1].Value);
        Assert.True(rate > 44_100, verifier);
        var s = TestAudio.ReadChannel0(raw, verifier, 2);
        Assert.True(TestAudio.ToneLevel(s, rate, 1000) > 0.3, $"the 1 kHz tone keeps its pitch at the new rate: {TestAudio.ToneLevel(s, rate, 1000)} · {s.Length} frames · {verifier}");
        // A DAC that reports only base rates is given one of them.
        var baseRatesOnly = new IxvoTo.Core.Audio.DacPlaybackHints.Policy { ProbedRatesHz = new[] { 44_100, 48_000 } };
        // With a requested 192 kHz and a DAC that probed only 44.1 and 48 kHz, the resolved target
        // is 48 kHz.
        Assert.Equal(48_000, IxvoTo.Core.Audio.DacPlaybackHints.ResolveSrcTargetRate(44_100, 192_000, baseRatesOnly));
    }

    [Fact]
    public void StreamingSrcKeepsTheBandAcrossBlockSizesAndFollowsItsPhase()
    {
        static float[] Run(IxvoTo.Core.Dsp.Upsample.StreamingHiFiResampler r, float[] x, int block)
        {
            var y = new List<float>();
            // Process returns how many samples it wrote. The buffer holds three times the block
            // plus 64, which leaves room for up to about 3× upsampling per call.
            var buf = new float[block * 3 + 64];
            for (int o = 0; o < x.Length; o += block)
                y.AddRange(buf[..r.Process(x.AsSpan(o, Math.Min(block, x.Length - o)), buf)]);
            return y.ToArray();
        }
        var hb = new IxvoTo.Core.Dsp.Upsample.StreamingHiFiResampler();
        hb.Configure(1, 48_000, 96_000);
        var y18k = Run(hb, TestAudio.Sine(48_000, 1, 0.5, 18_000), 2000);
        // Output samples 4000 to 40,000 are measured at 96 kHz, past the start.
        Assert.True(TestAudio.ToneLevel(y18k[4000..40_000], 96_000, 18_000) > 0.45, "2× keeps an 18 kHz tone");

        var tone = TestAudio.Sine(44_100, 1, 0.5, 1000);
        var inOneBlock = new IxvoTo.Core.Dsp.Upsample.StreamingHiFiResampler();
        var inSmallBlocks = new IxvoTo.Core.Dsp.Upsample.StreamingHiFiResampler();
        inOneBlock.Configure(1, 44_100, 96_000);
        inSmallBlocks.Configure(1, 44_100, 96_000);
        // Feeding the tone in 1000-sample blocks or in one block must give the same first 40,000
        // outputs, bit for bit.
        Assert.Equal(Run(inSmallBlocks, tone, 1000)[..40_000], Run(inOneBlock, tone, tone.Length)[..40_000]);

        var switched = new IxvoTo.Core.Dsp.Upsample.StreamingHiFiResampler();
        var fresh = new IxvoTo.Core.Dsp.Upsample.StreamingHiFiResampler();
        switched.Configure(1, 44_100, 96_000);
        switched.Configure(1, 44_100, 96_000, phase: IxvoTo.Core.Dsp.Upsample.UpsamplePhase.Minimum);
        fresh.Configure(1, 44_100, 96_000, phase: IxvoTo.Core.Dsp.Upsample.UpsamplePhase.Minimum);
        // Configuring again with minimum phase must behave like a fresh instance, keeping no state
        // from the first setup.
        Assert.Equal(Run(fresh, tone, 1000), Run(switched, tone, 1000));
    }

    [Fact]
    public void LiveLossyPathRunsA16kHzStream()
    {
        // As OpenLiveStream arms it for a 16 kHz MP3 radio stream, then one block of the feed.
        var live = new IxvoTo.Core.Audio.JalsafenMedia.JalsafenLiveLossyPath();
        // The third argument shows up as "64k" in the report label.
        live.Configure(16_000, 2, 64, "mp3");
        var block = TestAudio.Sine(16_000, 2, 0.5, 440);
        live.Process(block);

        Assert.StartsWith("LIVE · mp3 64k", live.ReportLabel);
        // Even indices are the left channel. The 440 Hz tone must still measure above 0.4 after
        // Process.
        Assert.True(TestAudio.ToneLevel(block.Where((_, i) => i % 2 == 0).ToArray(), 16_000, 440) > 0.4);
    }

    [Fact]
    public void LookaheadTruePeakDelaysTheStreamWithoutRepeatingIt()
    {
        // Called the way DirectAudioEngine does: Configure and Process per block.
        var tp = new IxvoTo.Core.Dsp.LookaheadTruePeak { Enabled = true };
        var x = new float[4096];
        // The ramp gives each sample a distinct nonzero value, so finding x[0] in the output gives
        // the delay.
        for (int i = 0; i < x.Length; i++) x[i] = (i + 1) * 1e-4f;
        var y = (float[])x.Clone();
        for (int o = 0; o < y.Length; o += 512)
        {
            // Configure runs before each 512-sample block, as in the engine, and must not reset
            // the delay line.
            tp.Configure(48_000, 1, 4.0f);
            tp.Process(y.AsSpan(o, 512));
        }
        // The output must be d zeros, followed by the input shifted by exactly d samples, with
        // nothing repeated.
        int d = Array.IndexOf(y, x[0]);
        Assert.InRange(d, 1, 200);
        for (int i = 0; i < d; i++) Assert.Equal(0f, y[i]);
        for (int i = d; i < y.Length; i++) Assert.Equal(x[i - d], y[i]);
    }

    [Fact]
    public void EachProfileSetsWhatItsStatusLineSays()
    {
        // Each "profile" command prints a block starting "PROFILE · ", and the tube, lossy and src
        // commands that follow add their status to that block.
        var output = PlayerTests.RunPlayer(PlayerTests.NewHome(),
            "profile lossy", "tube", "lossy", "src",
            "profile pure", "tube", "lossy",
            "profile valve", "tube", "lossy",
            "profile lean", "tube", "lossy", "quit");
        // Skip(1) drops the text printed before the first profile.
        var blocks = output.Split("PROFILE · ").Skip(1).ToArray();

        Assert.Equal(4, blocks.Length);
        Assert.StartsWith("Lossy Glorious · RGL on · Master 80%", blocks[0]);
        Assert.Contains("tube on · amp ValveKingAi", blocks[0]);
        Assert.Contains("lossy: on", blocks[0]);
        Assert.Contains("src: SRC OFF", blocks[0], StringComparison.OrdinalIgnoreCase);
        Assert.StartsWith("Pure Direct", blocks[1]);
        Assert.Contains("tube off", blocks[1]);
        Assert.Contains("lossy: off", blocks[1]);
        Assert.StartsWith("Valve Reference", blocks[2]);
        Assert.Contains("tube on · amp ValveKingAi", blocks[2]);
        Assert.Contains("lossy: off", blocks[2]);
        Assert.StartsWith("Lean", blocks[3]);
        Assert.Contains("tube off", blocks[3]);
        Assert.Contains("lossy: off", blocks[3]);
    }

    [Fact]
    public void SevenOneFoldKeepsTheBackChannels()
    {
        // Channel c plays 100 * (c + 1) Hz, so the back pair Lb, Rb plays 700 and 800 Hz.
        var wav = TestAudio.WriteWav(Path.Combine(TestAudio.TempDir(), "71.wav"), TestAudio.Sine(44_100, 8, 1.0, 100, 0.1), 44_100, 8);
        var (raw, verifier) = TestAudio.PlayCaptured(wav);

        // Channel 0 of the two-channel capture is the folded-down left output.
        var left = TestAudio.ReadChannel0(raw, verifier, 2);
        // Lb folds in at -3 dB, as Ls (500 Hz) does.
        Assert.InRange(TestAudio.ToneLevel(left, 44_100, 700) / TestAudio.ToneLevel(left, 44_100, 500), 0.9, 1.1);
    }
}

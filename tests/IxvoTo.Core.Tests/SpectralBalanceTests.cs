/*
 * Checks the spectral balance analyzer against coloured noise and a steady tone. Each case builds
 * interleaved stereo blocks, calls Configure once, calls Process block after block and reads one
 * snapshot at the end. The asserts cover the sign and size of the tilt, the suggested EQ gains,
 * the band levels, the score and the wording of the summary.
 */
using IxvoTo.Core.Dsp;
using Xunit;

namespace IxvoTo.Core.Tests;

public class SpectralBalanceTests
{
    /// <summary>Feeds 4 s of stereo noise in 512-frame blocks, as the engine's render loop does.</summary>
    private static SpectralBalanceSnapshot Measure(Func<Random, Func<double, double>> makeColour)
    {
        const int rate = 44_100, frames = 512;
        var sba = new SpectralBalanceAnalyzer();
        sba.Configure(rate, 2);
        // A fixed seed feeds the same noise on every run, so the fixed thresholds below keep
        // holding.
        var rng = new Random(7);
        // The colour function is built once, so a filter's state carries across block boundaries
        // instead of restarting at zero in each block.
        var colour = makeColour(rng);
        var block = new float[frames * 2];
        // 4 * 44100 / 512 is 344 whole blocks after integer division, which is 176128 frames, a
        // little under 4 s; the rest is dropped.
        for (int n = 0; n < 4 * rate / frames; n++)
        {
            // Both channels get the same sample, so left and right are identical.
            for (int i = 0; i < frames; i++)
                block[2 * i] = block[2 * i + 1] = (float)colour(rng.NextDouble() * 2 - 1);
            sba.Process(block, frames);
        }
        return sba.GetSnapshot();
    }

    /// <summary>
    /// Uniform noise in -1..1, scaled to ±0.3 with no filtering.
    /// </summary>
    private static Func<double, double> White(Random _) => w => 0.3 * w;

    /// <summary>Paul Kellet's pink-noise filter (-3 dB/oct, within 0.05 dB above 9 Hz).</summary>
    private static Func<double, double> Pink(Random _)
    {
        double b0 = 0, b1 = 0, b2 = 0, b3 = 0, b4 = 0, b5 = 0, b6 = 0;
        return w =>
        {
            b0 = 0.99886 * b0 + w * 0.0555179; b1 = 0.99332 * b1 + w * 0.0750759;
            b2 = 0.96900 * b2 + w * 0.1538520; b3 = 0.86650 * b3 + w * 0.3104856;
            b4 = 0.55000 * b4 + w * 0.5329522; b5 = -0.7616 * b5 - w * 0.0168980;
            // b6 is added before it is updated, so the sum holds the previous sample's b6 term.
            double p = b0 + b1 + b2 + b3 + b4 + b5 + b6 + w * 0.5362;
            b6 = w * 0.115926;
            return 0.05 * p;
        };
    }

    /// <summary>White noise through a one-pole low-pass at about 200 Hz: bass-heavy.</summary>
    private static Func<double, double> Dark(Random _)
    {
        double y = 0;
        // Each sample moves y 2.8% of the way toward the input; 0.028 * 44100 / 2π gives a corner
        // near 197 Hz.
        return w => y += 0.028 * (w - y);
    }

    [Fact]
    public void TiltedInputGetsATiltOfItsSignAndASuggestionAgainstIt()
    {
        var bright = Measure(White);
        Assert.InRange(bright.TiltDbPerOctave, 2.5f, 3.5f); // constant-Q bands: white = +3 dB/oct
        Assert.True(bright.SuggestedEqDb[0] > 3 && bright.SuggestedEqDb[19] < -3);
        Assert.True(bright.AirDb > bright.BassDb);
        Assert.Contains("harsh", bright.Summary);

        var dark = Measure(Dark);
        Assert.True(dark.TiltDbPerOctave < -1f);
        Assert.True(dark.SuggestedEqDb[4] < -1.5 && dark.SuggestedEqDb[19] > 3);
        Assert.True(dark.BassDb > dark.PresenceDb);
        Assert.True(dark.Score < 70);
    }

    [Fact]
    public void ToneInEngineSizeBlocksPeaksInItsOwnBand()
    {
        // Blocks over 1024 frames were once analysed at every second sample, which read each band
        // an octave off.
        var sba = new SpectralBalanceAnalyzer();
        sba.Configure(44_100, 2);
        // A 2 s mono tone at 44100 Hz is 88200 samples, exactly 40 blocks of 2205 frames (50 ms),
        // and each block is over 1024 frames.
        var tone = TestAudio.Sine(44_100, 1, 2.0, 1000);
        var block = new float[2205 * 2];
        for (int at = 0; at + 2205 <= tone.Length; at += 2205)
        {
            for (int i = 0; i < 2205; i++)
                block[2 * i] = block[2 * i + 1] = tone[at + i];
            sba.Process(block, 2205);
        }

        var bands = sba.GetSnapshot().BandDbRelative;
        Assert.Equal(10, Array.IndexOf(bands, bands.Max())); // 1 kHz
    }

    [Fact]
    public void PinkInputGetsANearFlatSuggestion()
    {
        var pink = Measure(Pink);

        Assert.InRange(pink.TiltDbPerOctave, -0.4f, 0.4f);
        // Every suggested band gain must sit within ±1 dB, not just the tilt.
        Assert.All(pink.SuggestedEqDb, g => Assert.InRange(g, -1.0, 1.0));
        // Passing the summary as the message shows its wording when the score check fails.
        Assert.True(pink.Score > 85, pink.Summary);
        Assert.Contains("neutral", pink.Summary);
    }
}

/*
 * Tests the tube stage and its parts: the harmonic signature of each amp, the half-band
 * oversampler round trip, finite and bounded output for every amp and bottle, amp and bottle state
 * agreeing between the stage and its Engine, and loading impulse-response WAVs. StereoSine builds
 * the input, and Run feeds it through the stage in place, one block at a time. HarmonicDb then
 * measures the processed buffer, so each buffer is read only after processing has changed it.
 */
using IxvoTo.Core.Dsp;
using IxvoTo.Core.Dsp.Tube;
using Xunit;

namespace IxvoTo.Core.Tests;

public class TubeTests
{
    private const int Rate = 48000;
    private const int Channels = 2;

    /// <summary>The same sine on both channels, interleaved.</summary>
    private static float[] StereoSine(double seconds, double freq, double amp)
    {
        var mono = TestAudio.Sine(Rate, 1, seconds, freq, amp);
        var s = new float[mono.Length * Channels];
        for (int i = 0; i < mono.Length; i++)
            for (int c = 0; c < Channels; c++)
                s[i * Channels + c] = mono[i];
        return s;
    }

    /// <summary>Configured and driven the way DirectAudioEngine does: Configure per block, Process with a drive scale.</summary>
    private static void Run(TubeStage stage, float[] interleaved, int blockFrames = 1024)
    {
        // The offset steps in samples, so the final block can be short: 48000 frames are 46 blocks
        // of 1024 and one of 896.
        for (int o = 0; o < interleaved.Length; o += blockFrames * Channels)
        {
            stage.Configure(Rate, Channels);
            stage.Process(interleaved.AsSpan(o, Math.Min(blockFrames * Channels, interleaved.Length - o)), 1f);
        }
    }

    /// <summary>Level of harmonic k of f0 relative to the fundamental, in dB, on channel 0 (DFT over whole cycles).</summary>
    private static double HarmonicDb(float[] interleaved, int startFrame, int frames, double f0, int k)
    {
        // Correlates channel 0 with a cosine and a sine at h times f0. Over whole cycles of every
        // harmonic, other frequencies cancel instead of leaking in. The frame count cancels in the
        // ratio below, so Mag is left unnormalised.
        double Mag(int h)
        {
            double re = 0, im = 0;
            for (int i = 0; i < frames; i++)
            {
                double ph = 2 * Math.PI * f0 * h * i / Rate;
                double x = interleaved[(startFrame + i) * Channels];
                re += x * Math.Cos(ph);
                im += x * Math.Sin(ph);
            }
            return Math.Sqrt(re * re + im * im);
        }
        return 20 * Math.Log10(Mag(k) / Mag(1));
    }

    private static (double h2, double h3) Harmonics(TubeAmpId amp)
    {
        var stage = new TubeStage();
        stage.Configure(Rate, Channels);
        stage.Enabled = true;
        stage.ActiveAmp = amp;
        // Run processes buf in place, so the harmonics below are measured on the stage's output.
        var buf = StereoSine(1.0, 1000, 0.25);
        Run(stage, buf);
        // Second half: crossfade and level matching have settled; 24000 frames are 500 cycles.
        return (HarmonicDb(buf, Rate / 2, Rate / 2, 1000, 2), HarmonicDb(buf, Rate / 2, Rate / 2, 1000, 3));
    }

    [Fact]
    public void SineThroughAmpGainsHarmonicsThatFollowTheAmp()
    {
        var dry = StereoSine(1.0, 1000, 0.25);
        // The unprocessed sine must already have H2 below -90 dB, so any H2 measured later comes
        // from the stage.
        Assert.True(HarmonicDb(dry, Rate / 2, Rate / 2, 1000, 2) < -90);

        // Single-ended 300B: strong, H2-dominant colour.
        var (se2, se3) = Harmonics(TubeAmpId.We300bSe);
        Assert.InRange(se2, -45, -20);
        // The message carries both levels, so a failure shows how close the amp came.
        Assert.True(se2 > se3 + 10, $"300B SE H2 {se2:0.0} dB, H3 {se3:0.0} dB");

        // EL34 ultralinear push-pull: even orders cancel, odd leads.
        var (pp2, pp3) = Harmonics(TubeAmpId.El34UlPp);
        Assert.InRange(pp3, -60, -30);
        Assert.True(pp3 > pp2 + 6, $"EL34 PP H2 {pp2:0.0} dB, H3 {pp3:0.0} dB");
    }

    [Fact]
    public void HalfBandOversamplingRoundTripKeepsTheTone()
    {
        // The engine's default 4x: up, then down again, block by block.
        var os = new TubeHalfBandOs(1, 4);
        var x = TestAudio.Sine(Rate, 1, 0.5, 1000, 0.5);
        var y = new float[x.Length];
        // Holds one block of 1000 samples at four times the rate.
        var up = new float[1000 * 4];
        // 0.5 s at 48000 Hz is 24000 samples, exactly 24 blocks of 1000.
        for (int o = 0; o < x.Length; o += 1000)
        {
            os.UpsampleMono(x.AsSpan(o, 1000), up, 0);
            os.DownsampleMono(up, y.AsSpan(o, 1000), 0);
        }
        // Skipping the first 0.25 s (12000 samples) leaves filter start-up and delay out, and 250
        // whole cycles of 1 kHz remain.
        var tail = y.AsSpan(Rate / 4).ToArray();
        Assert.InRange(TestAudio.ToneLevel(tail, Rate, 1000), 0.49, 0.51);
        // The 2 kHz limit of 0.0005 is 1/1000 of the 0.5 input amplitude, about -60 dB.
        Assert.InRange(TestAudio.ToneLevel(tail, Rate, 2000), 0, 0.0005);
    }

    [Fact]
    public void EveryAmpAndBottleProcessesFiniteAudio()
    {
        // One stage serves every check, so each amp and bottle is switched on a stage that has
        // already processed audio.
        var stage = new TubeStage();
        stage.Configure(Rate, Channels);
        stage.Enabled = true;
        var dry = StereoSine(0.1, 440, 0.5);

        void Check(string what)
        {
            // Each check starts from a fresh copy, because Run overwrites the buffer.
            var buf = (float[])dry.Clone();
            Run(stage, buf);
            Assert.True(buf.All(float.IsFinite), what + ": non-finite output");
            Assert.False(buf.AsSpan().SequenceEqual(dry), what + ": passed through untouched");
            // Output must stay within full scale even at an input amplitude of 0.5.
            Assert.True(buf.All(x => MathF.Abs(x) <= 1f), what + ": over full scale");
        }

        foreach (var entry in TubeAmpCatalog.ListEntries)
        {
            stage.ActiveAmp = entry.Id;
            Assert.Equal(entry.Id, stage.Engine!.ActiveAmp);
            Check("amp " + entry.Id);
        }
        foreach (var bottle in TubeModelProfile.All)
        {
            stage.Model = bottle.Id;
            Assert.Equal(bottle.Id, stage.Engine!.Model);
            Check("bottle " + bottle.Id);
        }
    }

    [Fact]
    public void AmpAndBottleStayConsistentOnEngine()
    {
        var stage = new TubeStage();
        stage.Configure(Rate, Channels);
        stage.Enabled = true;

        // An amp brings its bottle and its stock dial.
        stage.ActiveAmp = TubeAmpId.We300bSe;
        Assert.Equal(TubeModelId.B300, stage.Model);
        Assert.Equal(TubeModelId.B300, stage.Engine!.Model);
        Assert.Equal(TubeAmpCatalog.StockDrive(TubeAmpId.We300bSe), stage.Drive);

        // Another bottle drops the amp on the stage and on the engine.
        stage.Model = TubeModelId.El34;
        Assert.Equal(TubeAmpId.None, stage.ActiveAmp);
        Assert.Equal(TubeAmpId.None, stage.Engine.ActiveAmp);
        Assert.Equal(TubeModelId.El34, stage.Engine.Model);

        // Amp off keeps the amp's bottle as the free bottle.
        stage.ActiveAmp = TubeAmpId.QuadII;
        stage.ActiveAmp = TubeAmpId.None;
        Assert.Equal(TubeAmpId.None, stage.Engine.ActiveAmp);
        Assert.Equal(TubeModelId.Kt66, stage.Engine.Model);

        // Cycles reach the engine.
        Assert.Equal(stage.CycleBiasMode(), stage.Engine.BiasMode);
        Assert.Equal(stage.CycleStrength(), stage.Engine.Strength);
        Assert.Equal(stage.CycleNfbScale(), stage.Engine.NfbScale);
    }

    [Fact]
    public void UserIrWavInIrFolderLoads()
    {
        Directory.CreateDirectory(TubeIrLibrary.IrRoot);
        var ir = new float[200];
        for (int i = 0; i < ir.Length; i++) ir[i] = (float)(0.6 * Math.Exp(-i / 20.0) * Math.Cos(i * 0.3));
        // Unique names keep runs apart inside the shared IR folder, and the finally block deletes
        // both files.
        string path = Path.Combine(TubeIrLibrary.IrRoot, $"test{Guid.NewGuid():N}_pre.wav");
        string path96 = Path.Combine(TubeIrLibrary.IrRoot, $"test{Guid.NewGuid():N}_power.wav");
        try
        {
            TestAudio.WriteWav(path, ir, Rate, 1);
            var loaded = TubePreampIr.LoadWavMono(path, Rate);
            Assert.NotNull(loaded);
            Assert.Equal(ir.Length, loaded!.Length);
            // 16-bit PCM rounds to steps of about 3e-5, well inside the 1e-4 tolerance.
            for (int i = 0; i < ir.Length; i++) Assert.Equal(ir[i], loaded[i], 1e-4f);

            // An IR at another rate is resampled to the engine rate with its gain kept.
            var ir96 = new float[400];
            for (int i = 0; i < ir96.Length; i++) ir96[i] = (float)(0.3 * Math.Exp(-i / 40.0));
            // Written at 96000 Hz, so 400 samples should come out as about 200 at the engine rate.
            TestAudio.WriteWav(path96, ir96, 2 * Rate, 1);
            var half = TubePreampIr.LoadWavMono(path96, Rate)!;
            Assert.InRange(half.Length, 199, 201);
            // The sum of the taps is the IR's gain at DC, about 12.15 here; resampling may change
            // the length but must keep this sum within 5%.
            Assert.Equal(ir96.Sum(), half.Sum(), 0.05 * ir96.Sum());
        }
        finally
        {
            File.Delete(path);
            File.Delete(path96);
        }
    }
}

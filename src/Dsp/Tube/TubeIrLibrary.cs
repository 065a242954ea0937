/*
 * Manages a folder of impulse responses under the user's local application data and synthesizes
 * reference IRs for each tube model. EnsureReferenceLibrary creates the folder and a README, then
 * for each model profile writes a pre-stage and a power-stage WAV when that exact file name is
 * absent. Each WAV comes from DesignCaptureStyleIr, which takes per-model, per-stage targets from
 * GetFrTargets, runs a unit impulse through a chain of biquads, feeds back a short decaying echo
 * of its own output, tapers the tail and normalizes the early sum. DesignVersion is part of every
 * generated file name, so raising it yields new files beside the old ones.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Tube IR library: optional measured WAVs plus multi-pole reference IRs generated from
/// simplified simple-tube models.
/// </summary>
public static class TubeIrLibrary
{
    public static string IrRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoTo", "TubeIr");

    /// <summary>
    /// Generated files named with another version are neither read nor deleted by this class.
    /// </summary>
    public const int DesignVersion = 4;

    /// <summary>Create folder, README manifest, and per-amp / per-stage reference WAVs if missing.</summary>
    public static void EnsureReferenceLibrary(int sampleRate = 48000)
    {
        // Any exception from folder, README or WAV creation is swallowed, leaving the files
        // already written and skipping the rest.
        try
        {
            Directory.CreateDirectory(IrRoot);
            var readme = Path.Combine(IrRoot, "README.txt");
            // Written only when absent, so an existing README keeps its earlier text.
            if (!File.Exists(readme))
            {
                File.WriteAllText(
                    readme,
                    $"IxvoTo Tube IR library\r\n" +
                    $"=========================\r\n" +
                    $"Place measured mono WAVs here for maximum accuracy (any rate):\r\n" +
                    $"  300B_pre.wav   300B_power.wav\r\n" +
                    $"  2A3_pre.wav    EL34_power.wav   KT88_pre.wav  …\r\n" +
                    $"  pre.wav / power.wav = global override\r\n\r\n" +
                    $"Files named *_ref_vN.wav are auto-generated multi-pole references\r\n" +
                    $"(used only when no measured file is present).\r\n" +
                    $"Current design version: v{DesignVersion}\r\n",
                    System.Text.Encoding.UTF8);
            }

            // Rates below 8000 Hz are raised to 8000 before any file is generated.
            sampleRate = Math.Max(8000, sampleRate);
            foreach (var p in TubeModelProfile.All)
            {
                // Slashes and spaces are stripped so the short name fits a file name, e.g. "A/B C"
                // becomes "ABC".
                string tag = p.ShortName.Replace("/", "").Replace(" ", "");
                // Stage 0 is the pre stage and stage 1 the power stage; these are the only two
                // stage values generated here.
                WriteIfMissing(Path.Combine(IrRoot, $"{tag}_pre_ref_v{DesignVersion}.wav"), p.Id, sampleRate, 0);
                WriteIfMissing(Path.Combine(IrRoot, $"{tag}_power_ref_v{DesignVersion}.wav"), p.Id, sampleRate, 1);
            }
        }
        catch
        {
            // non-fatal; algorithmic path remains
        }
    }

    static void WriteIfMissing(string path, TubeModelId id, int sr, int stage)
    {
        // Existence is checked by name only, so a file generated at one sample rate is kept when a
        // later call passes another rate.
        if (File.Exists(path))
            return;
        float[] ir = DesignCaptureStyleIr(id, sr, stage);
        WriteWavMono(path, ir, sr);
    }

    /// <summary>
    /// Longer capture-style reference IR with tube-specific H2/H3/tail or speaker-resonance texture.
    /// Not a simulation of a real device, but far more dynamic than single-pole EQ logs.
    /// </summary>
    public static float[] DesignCaptureStyleIr(TubeModelId id, int sampleRate, int stage)
    {
        sampleRate = Math.Max(8000, sampleRate);
        GetFrTargets(id, stage, out double lowHz, out double lowDb, out double midHz, out double midDb,
            out double presHz, out double presDb, out double highHz, out double highDb,
            out double tailMs, out double tailDb, out float seComb);

        var lowShelf = BiquadDesign.LowShelf(sampleRate, lowHz, lowDb, 0.85);
        var midPeak = BiquadDesign.PeakingEq(sampleRate, midHz, midDb, 0.85);
        // A second peak at 1.85 times the mid frequency with 0.32 of its gain widens the mid lift;
        // e.g. for the Ax7 pre stage, 2050 Hz at +1.35 dB plus 3792.5 Hz at +0.432 dB.
        var fatMid = BiquadDesign.PeakingEq(sampleRate, midHz * 1.85, midDb * 0.32, 1.05);
        var presPeak = BiquadDesign.PeakingEq(sampleRate, presHz, presDb, 1.15);
        var highShelf = BiquadDesign.HighShelf(sampleRate, highHz, highDb, 0.85);
        // The cutoff is the smallest of 22 kHz, 0.42·fs and 1.28·highHz; e.g. Ax7 pre stage at 48
        // kHz: min(22000, 20160, 11776) = 11776 Hz.
        var lp = BiquadDesign.LowPass(sampleRate, Math.Min(22000, Math.Min(sampleRate * 0.42, highHz * 1.28)), 0.72);
        // The power stage high-passes at 18 Hz, any other stage at 28 Hz.
        var hp = BiquadDesign.HighPass1(sampleRate, stage == 1 ? 18 : 28);

        BiquadState sLow = default, sMid = default, sFat = default, sPres = default, sHigh = default, sLp = default, sHp = default;

        // The lag clamp, taper start and normalization window below all follow from this fixed
        // 256-sample length.
        int n = 256;
        var ir = new float[n];
        // Tail length in samples, clamped to 8..128; e.g. 1.9 ms at 48 kHz gives 91, while the
        // B300 power tail of 5.6 ms (268 samples) clamps to 128.
        int h2Lag = Math.Clamp((int)(tailMs * 0.001 * sampleRate), 8, n / 2);
        // Chosen so that comb^h2Lag = e^−2.8 ≈ 0.06, giving the same overall decay across the lag
        // whatever its length.
        float comb = MathF.Exp(-2.8f / Math.Max(1, h2Lag));

        for (int i = 0; i < n; i++)
        {
            // A unit impulse goes through the biquads in a fixed order, each with its own state,
            // so ir becomes the chain's impulse response.
            float x = i == 0 ? 1f : 0f;
            x = sHp.Process(in hp, x);
            x = sLow.Process(in lowShelf, x);
            x = sMid.Process(in midPeak, x);
            x = sFat.Process(in fatMid, x);
            x = sPres.Process(in presPeak, x);
            x = sHigh.Process(in highShelf, x);
            x = sLp.Process(in lp, x);

            if (i > 0 && i < h2Lag)
            {
                // Second-sample curvature + echo tail: smooth H2/H3 + room/device ring (not raw
                // harmonic synthesis).
                float t = i / (float)h2Lag;
                // The envelope starts at 1, shrinks by comb per sample and ramps in tailDb across
                // the lag, so near i = h2Lag it approaches e^−2.8 · 10^(tailDb/20).
                float env = MathF.Pow(comb, i) * MathF.Pow(10f, (float)(tailDb / 20.0) * t);
                float grit = 0f;
                // The samples at i−2 and i−3 are already stored because ir fills in order, and
                // they lie before the taper region since h2Lag ≤ 128 < 170.
                if (i >= 2)
                    grit += ir[i - 2] * 0.10f * env * seComb;
                if (i >= 3)
                    grit += ir[i - 3] * 0.06f * env * seComb;
                x += grit;
            }

            // Taper the fixed window before normalization.
            double taper = i < n * 2 / 3
                ? 1.0
                : 0.5 + 0.5 * Math.Cos(Math.PI * (i - n * 2 / 3.0) / (n / 3.0));
            // Samples 0..169 keep full weight; from 170 a raised cosine falls toward zero,
            // reaching about 0.00004 at i = 255.
            ir[i] = (float)(x * taper);
        }

        // Normalize DC-ish gain
        double sum = 0;
        // The sum of the first 48 samples stands in for low-frequency gain: a sum of 0.8 gives
        // scale 1.25, a sum of 0.25 would give 4 but clamps to 2.5, and a sum within 1e-6 of zero
        // leaves scale at 1.
        for (int i = 0; i < Math.Min(48, n); i++)
            sum += ir[i];
        float scale = Math.Abs(sum) > 1e-6 ? (float)(1.0 / sum) : 1f;
        scale = Math.Clamp(scale, 0.4f, 2.5f);
        for (int i = 0; i < n; i++)
            ir[i] = AudioMath.FlushDenormal(ir[i] * scale);

        return ir;
    }

    #region FR targets & WAV I/O

    static void GetFrTargets(
        TubeModelId id,
        int stage,
        out double lowHz,
        out double lowDb,
        out double midHz,
        out double midDb,
        out double presHz,
        out double presDb,
        out double highHz,
        out double highDb,
        out double tailMs,
        out double tailDb,
        out float seComb)
    {
        // Stage 0 selects pre-stage targets, and any other stage value selects power-stage
        // targets; every branch assigns all eleven outputs, and unlisted models use the default
        // row.
        if (stage == 0)
        {
            switch (id)
            {
                // Each row is (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb),
                // followed by the tail length in ms, the tail gain in dB reached at the end of the
                // lag, and the feedback weight seComb.
                case TubeModelId.Au7:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (80, -0.18, 2800, 0.15, 5400, 0.08, 14200, 0.22);
                    (tailMs, tailDb, seComb) = (0.95, -22, 0.22f);
                    break;
                case TubeModelId.Dj8:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (68, -0.35, 2800, 0.45, 5400, 0.22, 14200, 0.08);
                    (tailMs, tailDb, seComb) = (1.35, -16, 0.36f);
                    break;
                case TubeModelId.At7:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (74, -0.65, 3100, 0.78, 5600, 0.38, 11200, -0.28);
                    (tailMs, tailDb, seComb) = (1.5, -15, 0.48f);
                    break;
                case TubeModelId.Ax7:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (88, -0.95, 2050, 1.35, 4100, 0.62, 9200, -0.9);
                    (tailMs, tailDb, seComb) = (1.9, -13, 0.55f);
                    break;
                case TubeModelId.B300:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (56, -0.28, 2280, 0.62, 4400, 0.28, 10800, -0.2);
                    (tailMs, tailDb, seComb) = (1.7, -14, 0.50f);
                    break;
                case TubeModelId.A3:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (58, -0.32, 2320, 0.55, 4550, 0.24, 11000, -0.16);
                    (tailMs, tailDb, seComb) = (1.6, -14, 0.48f);
                    break;
                case TubeModelId.El34:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (68, -0.28, 3300, 0.78, 5900, 0.42, 10600, -0.4);
                    (tailMs, tailDb, seComb) = (1.55, -14, 0.28f);
                    break;
                case TubeModelId.Kt88:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (64, -0.22, 2950, 0.58, 5700, 0.30, 11800, -0.12);
                    (tailMs, tailDb, seComb) = (1.5, -14, 0.25f);
                    break;
                case TubeModelId.El84:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (72, -0.28, 3200, 0.62, 5600, 0.32, 10400, -0.38);
                    (tailMs, tailDb, seComb) = (1.55, -14, 0.28f);
                    break;
                default:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (70, -0.50, 2500, 0.50, 5000, 0.20, 11500, -0.10);
                    (tailMs, tailDb, seComb) = (1.4, -16, 0.40f);
                    break;
            }
        }
        else
        {
            switch (id)
            {
                // For each model, and for the default row, the power-stage tail is longer than the
                // pre-stage one; B300 and A3 here use seComb of 1.0 or more.
                case TubeModelId.B300:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (36, 1.28, 920, 1.22, 3000, 0.52, 7000, -2.25);
                    (tailMs, tailDb, seComb) = (5.6, -8, 1.05f);
                    break;
                case TubeModelId.A3:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (40, 1.05, 1100, 1.00, 3300, 0.42, 7600, -1.9);
                    (tailMs, tailDb, seComb) = (4.9, -9, 1.00f);
                    break;
                case TubeModelId.El34:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (46, 0.55, 2900, 0.82, 4300, 0.38, 10200, -0.9);
                    (tailMs, tailDb, seComb) = (3.5, -10, 0.32f);
                    break;
                case TubeModelId.Kt88:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (42, 0.48, 2600, 0.70, 4050, 0.30, 11200, -0.65);
                    (tailMs, tailDb, seComb) = (3.3, -10, 0.28f);
                    break;
                case TubeModelId.El84:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (48, 0.45, 2900, 0.68, 4100, 0.32, 10200, -0.85);
                    (tailMs, tailDb, seComb) = (3.3, -10, 0.30f);
                    break;
                case TubeModelId.Au7:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (90, -0.05, 2200, 0.10, 5200, 0.05, 13800, 0.05);
                    (tailMs, tailDb, seComb) = (1.5, -18, 0.20f);
                    break;
                default:
                    (lowHz, lowDb, midHz, midDb, presHz, presDb, highHz, highDb) =
                        (72, -0.08, 2050, 0.22, 5000, 0.12, 12400, -0.30);
                    (tailMs, tailDb, seComb) = (2.0, -14, 0.35f);
                    break;
            }
        }
    }

    /// <summary>
    /// Sole writer of the generated reference files; encoding is done by
    /// TubeDemoMatcher.WriteWavMono16.
    /// </summary>
    static void WriteWavMono(string path, float[] samples, int sampleRate) =>
        TubeDemoMatcher.WriteWavMono16(path, samples, sampleRate);
    #endregion
}

/*
 * Runs each sample through two FIR convolutions in series, a preamp response and then a
 * power-stage response, each kept as a tap array with its own circular history buffer and write
 * position. Create picks each response from WAV files under the user's local application-data
 * folder, falling back through versioned and unversioned reference files and a generic file to a
 * response designed by TubeIrLibrary. User WAVs are read as mono, linearly resampled to the engine
 * rate and cut to at most IrLength taps. Reset clears only the histories and positions, so the
 * loaded responses stay in place.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Convolution preamp + power+OT IR. Default: capture-style IR per model from the reference library.
/// IR folder: %LocalAppData%\IxvoTo\TubeIr\{Model}_pre.wav, {Model}_power.wav
/// </summary>
public sealed class TubePreampIr
{
    public const int IrLength = 256; // ~5ms @ 48k
    private readonly float[] _pre;
    private readonly float[] _power;
    /// <summary>
    /// Both histories are IrLength long, but Convolve wraps at the tap array's length, so a shorter
    /// IR only ever uses the front of its buffer.
    /// </summary>
    private readonly float[] _histPre;
    private readonly float[] _histPow;
    private int _posPre, _posPow;
    private readonly bool _hasPower;

    /// <summary>
    /// A null power array makes the power stage reuse the preamp taps, so the signal is convolved
    /// by the preamp IR twice; _hasPower is true only when a distinct power array is passed.
    /// </summary>
    private TubePreampIr(float[] pre, float[] power)
    {
        _pre = pre;
        _power = power ?? pre;
        _hasPower = power != null && !ReferenceEquals(power, pre);
        _histPre = new float[IrLength];
        _histPow = new float[IrLength];
    }

    public static TubePreampIr Create(TubeModelId id, int sampleRate)
    {
        // A failure while building the reference library is ignored; the lookups below then fall
        // through to whatever files exist or to the designed IR.
        try { TubeIrLibrary.EnsureReferenceLibrary(sampleRate); } catch { }
        int libVer = TubeIrLibrary.DesignVersion; // reference IR file version
        // Slashes and spaces are stripped so the short name can be used in a file name, e.g. "A
        // B/C" becomes "ABC".
        string name = TubeModelProfile.Get(id).ShortName.Replace("/", "").Replace(" ", "");
        // The first match wins: the model's own user file, the reference file tagged with the
        // current library version, the untagged reference file, a generic pre.wav, and finally a
        // designed IR (stage 0).
        var pre = TryLoadUserIr(name, "pre", sampleRate)
                  ?? TryLoadUserIr(name, $"pre_ref_v{libVer}", sampleRate)
                  ?? TryLoadUserIr(name, "pre_ref", sampleRate)
                  ?? TryLoadUserIr(null, "pre", sampleRate)
                  ?? TubeIrLibrary.DesignCaptureStyleIr(id, sampleRate, 0);
        // Same search order as the preamp, with the power suffixes and design stage 1.
        var power = TryLoadUserIr(name, "power", sampleRate)
                    ?? TryLoadUserIr(name, $"power_ref_v{libVer}", sampleRate)
                    ?? TryLoadUserIr(name, "power_ref", sampleRate)
                    ?? TryLoadUserIr(null, "power", sampleRate)
                    ?? TubeIrLibrary.DesignCaptureStyleIr(id, sampleRate, 1);
        return new TubePreampIr(pre, power);
    }

    public void Reset()
    {
        Array.Clear(_histPre);
        Array.Clear(_histPow);
        _posPre = _posPow = 0;
    }

    public float Process(float x)
    {
        // Each stage has its own history and position, so the two convolutions never share state.
        x = Convolve(x, _pre, _histPre, ref _posPre);
        if (_hasPower)
            x = Convolve(x, _power, _histPow, ref _posPow);
        else
            x = Convolve(x, _power, _histPow, ref _posPow);
        return x;
    }

    /// <summary>
    /// Writes x at pos, then sums ir[i] times the sample i steps back, walking backwards and
    /// wrapping. With len 256 and pos 3, it reads slots 3, 2, 1, 0, 255, 254 and so on.
    /// </summary>
    private static float Convolve(float x, float[] ir, float[] hist, ref int pos)
    {
        hist[pos] = x;
        double sum = 0;
        int idx = pos;
        int len = ir.Length;
        for (int i = 0; i < len; i++)
        {
            sum += ir[i] * hist[idx];
            if (--idx < 0)
                idx = len - 1;
        }
        // The position advances after the sum, so the next sample is written one slot later and
        // the current one becomes one step older.
        if (++pos >= len)
            pos = 0;
        return AudioMath.FlushDenormal((float)sum);
    }

    private static string IrRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxvoTo", "TubeIr");

    /// <summary>
    /// Returns null when the folder or file is missing or on any exception. For a model it tries
    /// the name as given, then in lower case. Without a model it tries only "{stage}.wav".
    /// </summary>
    private static float[]? TryLoadUserIr(string? modelName, string stage, int sampleRate)
    {
        try
        {
            string root = IrRoot;
            if (!Directory.Exists(root))
                return null;

            string[] candidates;
            if (!string.IsNullOrEmpty(modelName))
            {
                candidates = new[]
                {
                    Path.Combine(root, $"{modelName}_{stage}.wav"),
                    Path.Combine(root, $"{modelName.ToLowerInvariant()}_{stage}.wav"),
                };
            }
            else
                candidates = new[] { Path.Combine(root, $"{stage}.wav") };

            foreach (var path in candidates)
            {
                if (!File.Exists(path))
                    continue;
                float[]? ir = LoadWavMono(path, sampleRate);
                // Files with 8 or fewer samples are skipped, and the next candidate is tried.
                if (ir != null && ir.Length > 8)
                    return ir;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads a user IR WAV as mono, linearly resampled to <paramref name="targetRate"/> and cut to
    /// <see cref="IrLength"/> taps (the history buffers' length).
    /// </summary>
    internal static float[]? LoadWavMono(string path, int targetRate)
    {
        var (mono, rate) = TubeDemoMatcher.LoadWavMono(path);
        // Resampling is skipped when the file rate is unknown (0 or below), already matches the
        // target, or there is only one sample.
        if (rate > 0 && rate != targetRate && mono.Length > 1)
        {
            double step = (double)rate / targetRate;
            // For a 96 kHz file at a 48 kHz target, step is 2, so 1001 samples give 501 outputs,
            // read at source positions 0, 2, 4 and so on.
            var rs = new float[Math.Max(1, (int)((mono.Length - 1) / step) + 1)];
            for (int i = 0; i < rs.Length; i++)
            {
                double pos = i * step;
                int i0 = (int)pos;
                int i1 = Math.Min(i0 + 1, mono.Length - 1);
                // Scaled by the rate ratio so the IR keeps its gain at the new tap spacing.
                rs[i] = (float)((mono[i0] + (mono[i1] - mono[i0]) * (pos - i0)) * step);
            }
            mono = rs;
        }
        // Only the first IrLength samples are kept, so a longer tail is cut off rather than faded.
        return mono.Length > IrLength ? mono[..IrLength] : mono;
    }

    /// <summary>
    /// Builds an IR by passing a unit impulse through a low shelf, a peak and a high shelf, picking
    /// frequencies and gains per model from the table for stage 0 (preamp) or any other stage
    /// (power+OT).
    /// </summary>
    private static float[] DesignMinPhaseIr(TubeModelId id, int sampleRate, int stage)
    {
        sampleRate = Math.Max(8000, sampleRate);
        // OT-first voicing.
        // stage: 0 = preamp, 1 = power+OT
        double lsHz, lsdB, pkHz, pkDb, hsHz, hsDb;
        if (stage == 0)
        {
            switch (id)
            {
                case TubeModelId.Au7: lsHz = 70; lsdB = -0.5; pkHz = 2800; pkDb = 0.35; hsHz = 12500; hsDb = 0.25; break;
                case TubeModelId.Dj8: lsHz = 68; lsdB = -0.4; pkHz = 2800; pkDb = 0.45; hsHz = 14000; hsDb = 0.10; break;
                case TubeModelId.At7: lsHz = 80; lsdB = -0.9; pkHz = 3200; pkDb = 0.85; hsHz = 10800; hsDb = -0.35; break;
                case TubeModelId.Ax7: lsHz = 90; lsdB = -1.1; pkHz = 2200; pkDb = 1.35; hsHz = 9200; hsDb = -0.95; break;
                case TubeModelId.B300: lsHz = 55; lsdB = 0.35; pkHz = 1800; pkDb = 1.5; hsHz = 8800; hsDb = -1.4; break;
                case TubeModelId.A3: lsHz = 60; lsdB = 0.15; pkHz = 2000; pkDb = 1.15; hsHz = 9200; hsDb = -1.1; break;
                case TubeModelId.El34: lsHz = 70; lsdB = -0.45; pkHz = 3400; pkDb = 1.0; hsHz = 10200; hsDb = -0.55; break;
                case TubeModelId.Kt88: lsHz = 65; lsdB = -0.35; pkHz = 3000; pkDb = 0.75; hsHz = 11200; hsDb = -0.25; break;
                case TubeModelId.El84: lsHz = 72; lsdB = -0.35; pkHz = 3300; pkDb = 0.72; hsHz = 10200; hsDb = -0.48; break;
                // Any model not listed above gets these preamp settings.
                default: lsHz = 70; lsdB = -0.6; pkHz = 2500; pkDb = 0.65; hsHz = 11000; hsDb = -0.15; break;
            }
        }
        else
        {
            // Power+OT voicing
            switch (id)
            {
                case TubeModelId.B300: lsHz = 42; lsdB = 0.95; pkHz = 1100; pkDb = 0.85; hsHz = 7800; hsDb = -1.85; break;
                case TubeModelId.A3: lsHz = 48; lsdB = 0.75; pkHz = 1300; pkDb = 0.7; hsHz = 8200; hsDb = -1.55; break;
                case TubeModelId.El34: lsHz = 52; lsdB = 0.35; pkHz = 3000; pkDb = 0.65; hsHz = 9800; hsDb = -1.0; break;
                case TubeModelId.Kt88: lsHz = 48; lsdB = 0.28; pkHz = 2700; pkDb = 0.55; hsHz = 10500; hsDb = -0.75; break;
                case TubeModelId.El84: lsHz = 50; lsdB = 0.28; pkHz = 3000; pkDb = 0.55; hsHz = 9800; hsDb = -0.9; break;
                case TubeModelId.Ax7: lsHz = 100; lsdB = -0.35; pkHz = 3800; pkDb = 0.35; hsHz = 11000; hsDb = -0.55; break;
                // Models without a power entry, including Au7, Dj8 and At7, share this default.
                default: lsHz = 80; lsdB = -0.15; pkHz = 2000; pkDb = 0.2; hsHz = 12500; hsDb = -0.3; break;
            }
        }

        var b1 = BiquadDesign.LowShelf(sampleRate, lsHz, lsdB, 0.9);
        var b2 = BiquadDesign.PeakingEq(sampleRate, pkHz, pkDb, 0.85);
        var b3 = BiquadDesign.HighShelf(sampleRate, hsHz, hsDb, 0.9);

        var s1 = new BiquadState();
        var s2 = new BiquadState();
        var s3 = new BiquadState();

        var ir = new float[IrLength];
        // Dirac → biquads → tukey fade (min-phase, no pre-echo)
        for (int n = 0; n < IrLength; n++)
        {
            float y = n == 0 ? 1f : 0f;
            y = s1.Process(in b1, y);
            y = s2.Process(in b2, y);
            y = s3.Process(in b3, y);
            // Taps 0..127 are kept at full level. From tap 128 the gain falls smoothly from about
            // 1.0 to 0.5 at tap 255, so the tail is halved rather than silenced. The constants 128
            // and 255 assume IrLength is 256.
            double fade = n < 128 ? 1.0 : 0.5 + 0.5 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * (255 - n) / 255.0));
            ir[n] = (float)(y * fade);
        }

        // DC / low-freq normalize to ~0 dB (no bass buildup from IR alone)
        double dc = 0;
        // The first 32 taps are summed as a low-frequency gain estimate. For a sum of 0.8, norm is
        // 1.25. For a sum of 0.3, 1/0.3 is clamped to 2. A sum of about zero leaves norm at 1.
        for (int i = 0; i < 32; i++)
            dc += ir[i];
        float norm = Math.Abs(dc) > 1e-6 ? (float)(1.0 / dc) : 1f;
        norm = Math.Clamp(norm, 0.5f, 2.0f); // no free low-end
        for (int i = 0; i < IrLength; i++)
            ir[i] *= norm;

        return ir;
    }
}

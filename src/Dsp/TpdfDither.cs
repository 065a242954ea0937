using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Per-stream TPDF dither and optional noise shaping — one instance per output stream,
/// so concurrent streams never share random or error-feedback state.
/// </summary>
public sealed class TpdfDither
{
    private readonly int _bits;
    private readonly int _channels;
    private readonly float[] _err;
    private readonly bool _shape16;
    private readonly bool _shape24;
    private readonly bool _adaptive;
    private readonly float _shapeCoef16;
    private uint _rng = 0xA5A5_D1E7; // non-zero default; mixed with stream parameters in constructor
    private float _peakEma, _rmsEma = 1e-4f;

    public float LastCrest { get; private set; } = 1f;
    /// Effective TPDF scale this buffer (1.0 = full dither, 0 = silence/DC safe).
    public float LastDitherScale { get; private set; } = 1f;
    public TpdfDither(int bitsPerSample, int channels, int sampleRateSeed = 48_000,
                       bool noiseShape16 = true, bool noiseShape24 = false,
                       bool adaptive = true, bool bluetoothAth = false)
    {
        _bits = bitsPerSample switch { PcmFormat.BitsS24 => PcmFormat.BitsS24, PcmFormat.BitsS32 => PcmFormat.BitsS32, _ => PcmFormat.BitsS16 };
        _channels = Math.Max(1, channels);
        _shape16 = noiseShape16 && _bits == PcmFormat.BitsS16;
        _shape24 = noiseShape24 && _bits == PcmFormat.BitsS24;
        _adaptive = adaptive;
        // Bluetooth weighting: a stronger error-feedback coefficient for 16-bit noise shaping.
        _shapeCoef16 = _shape16 ? (bluetoothAth ? 0.92f : 0.85f) : 0f;
        _err = new float[_channels];
        // Seed from stream parameters so two streams at different rates start
        // in different generator states, minimising accidental correlated noise.
        _rng ^= (uint)(sampleRateSeed * 2_654_435_761L);
        _rng ^= (uint)(_channels * 1_597_334_677L);
        if (_rng == 0) _rng = 0xA5A5_D1E7;
        ReportLabel = BuildReport(1f, 0f);
    }

    public bool NoiseShape24 => _shape24;
    public bool Adaptive => _adaptive;

    public string ReportLabel { get; private set; }

    public int BitsPerSample => _bits;
    public int BytesPerSample => _bits switch { PcmFormat.BitsS24 => 3, PcmFormat.BitsS32 => 4, _ => 2 };

    /// <summary>
    /// Convert float32 PCM to integer PCM with adaptive TPDF dither.
    /// <para>
    /// Adaptive behaviour (AED — Adaptive Energy Dither):
    /// <list type="bullet">
    ///   <item><b>Silence / near-DC</b> — dither suppressed entirely so we
    ///   don't inject pretend signal into absolute digital black.</item>
    ///   <item><b>Low-level passages</b> — dither scaled down further while the
    ///   peak envelope stays very low.</item>
    ///   <item><b>Impulsive / high crest factor</b> — dither scale reduced as the
    ///   crest factor rises.</item>
    /// </list>
    /// </para>
    /// </summary>
    /// <param name="samples">Source float samples (interleaved).</param>
    /// <param name="dest">Target byte span; samples beyond its capacity are not converted.</param>
    /// <param name="softLimit">Apply soft-knee limiter before conversion (default true).</param>
    /// <returns>Bytes written to <paramref name="dest"/>.</returns>
    public int FloatToPcm(ReadOnlySpan<float> samples, Span<byte> dest, bool softLimit = true)
    {
        int outB = BytesPerSample;
        int outFrames = dest.Length / outB;
        int n = Math.Min(samples.Length, outFrames);
        int d = 0;

        float ditherScale = 1f; // 1 = full TPDF; 0 at DC; fades in at low levels

        if (_adaptive && n > 0)
        {
            // AED analysis pass — cheap, no allocation.
            // Reads the input buffer but only looks at |x| values — no mutation.
            float peak = 0f, rms = 0f;
            // Decimate the analysis on large buffers: above 2048 samples only every 4th is read,
            // above 512 every 2nd, so the cost stays roughly bounded.
            int stride = n > 2_048 ? 4 : (n > 512 ? 2 : 1);
            int sampleCount = 0;
            for (int i = 0; i < n; i += stride)
            {
                float a = MathF.Abs(samples[i]);
                if (a > peak) peak = a;
                rms += a * a;
                sampleCount++;
            }

            // An empty stride loop cannot happen here because n > 0, but the guard keeps the RMS
            // at zero rather than NaN.
            float rmsNorm = sampleCount > 0 ? MathF.Sqrt(rms / sampleCount) : 0f;
            // Per-buffer smoothing: peak tracks faster than RMS.
            const float atkCoef = 0.25f, relCoef = 0.15f;
            _peakEma += (peak - _peakEma) * atkCoef;
            _rmsEma += (rmsNorm - _rmsEma) * relCoef;

            // Crest factor (peak / RMS) — high = impulsive; suppress dither to protect transients.
            float crest = _peakEma / Math.Max(1e-6f, _rmsEma);
            LastCrest = crest;
            // Map: crest 1.5 → scale 1.0; crest 8 → scale ≈ 0.33; never below 0.28.
            ditherScale = Math.Clamp(1.15f - (crest - 1.2f) * 0.12f, 0.28f, 1f);

            // Low-level protection: near-silence inputs (peak envelope < 0.02)
            // get further suppression so we don't raise black-floor noise on quiet passages.
            if (_peakEma < 0.02f) ditherScale *= Math.Clamp(_peakEma / 0.02f, 0.2f, 1f);

            LastDitherScale = ditherScale;
            ReportLabel = BuildReport(ditherScale, crest);
        }
        else
        {
            LastDitherScale = 1f;
            ReportLabel = BuildReport(1f, 0f);
        }

        for (int i = 0; i < n; i++)
        {
            // This assumes interleaved input that starts on channel 0, so the error feedback of
            // each channel stays separate.
            int ch = i % _channels;

            float x = softLimit ? AudioMath.SoftLimit(samples[i]) : HardClamp(samples[i]);

            // Absolute digital silence: skip both quantisation AND dither — not injecting
            // noise into pure zero avoids audible mute artefacts on muted streams.
            if (x > -2e-6f && x < 2e-6f)
            {
                _err[ch] = 0f;
                if (_bits == PcmFormat.BitsS16)      { dest[d] = 0; dest[d+1] = 0; d += 2; }
                else if (_bits == PcmFormat.BitsS24) { dest[d] = 0; dest[d+1] = 0; dest[d+2] = 0; d += 3; }
                else                  { dest[d] = 0; dest[d+1] = 0; dest[d+2] = 0; dest[d+3] = 0; d += 4; }
                continue;
            }

            if (_bits == PcmFormat.BitsS16)
            {
                // Without shaping the full previous error is fed back, which is plain error
                // feedback; with shaping it is scaled by 0.85 or 0.92.
                float scaled = x * 32767f + (_shape16 ? _err[ch] * _shapeCoef16 : _err[ch]);
                float n1 = NextTpdfLsb() * ditherScale;
                int q = (int)MathF.Round(scaled + n1);
                q = Math.Clamp(q, -32768, 32767);
                // The error is taken before the clamp is applied to q, so a clipped sample feeds
                // back a large error into the next sample of that channel.
                _err[ch] = AudioMath.FlushDenormal(scaled - q);
                // Little-endian two's complement; the masks keep the low bytes of negative values
                // correct.
                dest[d]   = (byte)(q & 0xFF);
                dest[d+1] = (byte)((q >> 8) & 0xFF);
                d += 2;
            }
            else if (_bits == PcmFormat.BitsS24)
            {
                // Optional 24-bit noise shaping, with a gentler coefficient in adaptive mode.
                float shapeCoef = _shape24 ? (_adaptive ? 0.28f : 0.35f) : 0f;
                float scaled = x * 8_388_607f + (_shape24 ? _err[ch] * shapeCoef : 0f);
                float n1 = NextTpdfLsb() * ditherScale;
                int q = (int)MathF.Round(scaled + n1);
                q = Math.Clamp(q, -8_388_608, 8_388_607);
                // Without 24-bit shaping _err is never written, so it stays at zero and the
                // feedback term above is unused.
                if (_shape24) _err[ch] = AudioMath.FlushDenormal(scaled - q);
                dest[d]   = (byte)(q & 0xFF);
                dest[d+1] = (byte)((q >> 8) & 0xFF);
                dest[d+2] = (byte)((q >> 16) & 0xFF);
                d += 3;
            }
            else
            {
                // 32-bit output has no error feedback; dither is cut by a further 15% in adaptive
                // mode.
                float nScale = _adaptive ? ditherScale * 0.85f : 1f;
                float n1     = NextTpdfLsb() * nScale;
                // Math.Round on a double before the long clamp keeps values near full scale from
                // overflowing int.
                int q = (int)Math.Clamp((long)Math.Round(x * 2_147_483_647.0 + n1),
                                        int.MinValue, int.MaxValue);
                dest[d]   = (byte)(q & 0xFF);
                dest[d+1] = (byte)((q >> 8) & 0xFF);
                dest[d+2] = (byte)((q >> 16) & 0xFF);
                dest[d+3] = (byte)((q >> 24) & 0xFF);
                d += 4;
            }
        }

        return d;
    }

    private string BuildReport(float dScale, float crest)
    {
        string bitsTag = $"{_bits}";
        if (!_adaptive) return $"AED off · TPDF{bitsTag}{(_shape16 || _shape24 ? "+NS" : "")}";
        // The negated test also catches a NaN crest, so a NaN is never printed.
        if (!(crest > 0.1f)) return $"AED · {bitsTag}b · dith {dScale:0%}";
        return $"AED · {bitsTag}b · dith {dScale:0%} · crest {crest:0.0}";
    }

    // ── Deterministic soft clamp (no RNG at ceiling) ────────────────────────

    private static float HardClamp(float x)
    {
        float a = MathF.Abs(x);
        // Below 0.985 the input passes through; from 0.985 to 0.995 the gain is linear with slope
        // 1; from 0.995 up it saturates at 0.995.
        if (a <= 0.985f) return x;
        if (a >= 1f)     return MathF.CopySign(0.995f, x);
        if (a >= 0.995f) return MathF.CopySign(0.995f, x);
        float t = (a - 0.985f) / (0.995f - 0.985f);
        return MathF.CopySign(0.985f + (0.995f - 0.985f) * t, x);
    }
    /// <summary>
    /// Symmetrical TPDF: two independent uniform deviates subtracted, giving ±1 LSB.
    /// </summary>
    private float NextTpdfLsb()
    {
        float u1 = NextUnit();
        float u2 = NextUnit();
        // The difference of two uniforms in [0, 1) is triangular over (-1, 1), so the peak is ±1
        // LSB around zero.
        return u1 - u2;
    }

    private float NextUnit()
    {
        var x = _rng;
        // Xorshift32 with shifts 13/17/5; a zero state would lock at zero forever, so it is
        // reseeded.
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        _rng = x == 0 ? 0xA5A5_D1E7 : x;
        // The low 24 bits divided by 2^24 fill a float mantissa exactly and give a result in [0,
        // 1).
        return (_rng & 0x00FF_FFFF) / 16_777_216f;
    }
}

using IxvoTo.Core.Dsp.Upsample;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// TCE — Temporal Coherence Engine.
///
/// Tracks transient density in the currently-played audio and recommends
/// minimum-phase upsampling for impulsive material (linear-phase otherwise),
/// with a hold so the choice does not flap. It also reports the back-end
/// filter latency in microseconds.
///
/// The engine owns no per-sample audio state: it is a pure metadata/selection
/// component.</summary>
public sealed class TemporalCoherenceEngine
{
    public bool Enabled { get; set; } = true;

    /// <summary>Smoothed transient density ∈ [0, 1]. Higher = drum groove / impulsive content.</summary>
    public float TransientDensity => _densityEma;

    /// <summary>Whether the 2× back-end should use minimum-phase (transient-safe) vs linear-phase.</summary>
    public UpsamplePhase RecommendedPhase => _recommended;

    /// <summary>Back-end filter latency in samples at the configured rate.</summary>
    public int LedgerLatencySamples => _ledgerSamples;

    /// <summary>UI-facing diagnostic string.</summary>
    public string ReportLabel => _report;

    public void Configure(int sampleRate)
    {
        // The rate is clamped so the divisions in Observe and in the latency getter always use a
        // positive value.
        _rate = Math.Clamp(sampleRate, 8000, 384000);
    }

    /// <summary>Reset state on stop of the playback loop / new track.</summary>
    public void Reset()
    {
        _envFast = _envSlow = 0f;
        _densityEma = 0f;
        _preferMinHoldSec = 0f;
        _recommended = UpsamplePhase.Linear;
        _ledgerSamples = 0;
        _report = "TCE · idle";
    }

    public void SetLedgerLatencySamples(int samples)
    {
        _ledgerSamples = Math.Max(0, samples);
        UpdateReport();
    }

    /// <summary>
    /// Observe the next block of interleaved PCM.
    /// Drives minimum-phase recommendation via a transient-density EWMA paired with a
    /// 2.5 s hold so we do not flap between phase classes.
    /// </summary>
    public void Observe(ReadOnlySpan<float> interleaved, int channels)
    {
        if (!Enabled || interleaved.IsEmpty || channels < 1) return;
        int frames = interleaved.Length / channels;
        // Blocks shorter than 4 frames change nothing, which avoids envelope jumps driven by tiny
        // buffers.
        if (frames < 4) return;

        float peak = 0f;
        // Only every second frame is scanned; a peak that falls on an odd frame can be missed.
        for (int i = 0; i < frames; i += 2)
        {
            int b = i * channels;
            for (int c = 0; c < channels; c++)
            {
                float a = MathF.Abs(interleaved[b + c]);
                if (a > peak) peak = a;
            }
        }

        const float AttackSec = 0.002f;
        const float ReleaseSec = 0.080f;
        // The exponent scales with the frame count, so smoothing depends on time and not on block
        // size, e.g. 480 frames at 48 kHz against 2 ms gives cA ≈ 0.99995.
        float cA = 1f - MathF.Exp(-frames / (AttackSec * _rate));
        float cR = 1f - MathF.Exp(-frames / (ReleaseSec * _rate));
        if (peak > _envFast)
            _envFast += (peak - _envFast) * cA;
        else
            _envFast += (peak - _envFast) * cR;
        _envSlow += (peak - _envSlow) * (1f - MathF.Exp(-frames / (0.250f * _rate)));

        float crest = _envFast - _envSlow * 1.12f;
        float frameDens = crest > 0f
            ? Math.Clamp(crest / Math.Max(0.04f, _envSlow + 0.02f), 0f, 1f)
            : 0f;
        // Squaring frameDens suppresses mild crest and lets only clear transients raise the
        // density.
        frameDens *= frameDens;
        _densityEma += (frameDens - _densityEma) * 0.08f;

        float frameTime = frames / (float)_rate;
        // The two thresholds give hysteresis: above 0.28 the hold rearms for 2.5 s, and Minimum
        // stays while density exceeds 0.22 or the hold is running.
        if (_densityEma > 0.28f) _preferMinHoldSec = 2.5f;
        else _preferMinHoldSec = Math.Max(0f, _preferMinHoldSec - frameTime);

        bool wantMin = _preferMinHoldSec > 0f || _densityEma > 0.22f;
        _recommended = wantMin ? UpsamplePhase.Minimum : UpsamplePhase.Linear;
        UpdateReport();
    }

    /// <summary>
    /// Resolve the effective <see cref="UpsamplePhase"/> for the engine's 2× back-end.
    /// When TCE is disabled or the user choice is forced, the user phase is returned.
    /// Otherwise a user choice of Minimum is kept, and anything else follows
    /// <see cref="RecommendedPhase"/>.
    /// </summary>
    public UpsamplePhase ResolvePhase(UpsamplePhase userPhase, bool honourUserAlways = false)
    {
        if (!Enabled || honourUserAlways) return userPhase;
        // A user choice of Minimum is never overridden; only Linear or other choices follow the
        // recommendation.
        if (userPhase == UpsamplePhase.Minimum) return UpsamplePhase.Minimum;
        return _recommended;
    }

    /// <summary>Back-end filter latency in microseconds (shown in the report when ≥ 10 µs).</summary>
    public double LedgerLatencyMicroseconds
    {
        get
        {
            if (_rate <= 0) return 0;
            // Example: 48 samples at 48 kHz is 1000 µs.
            return _ledgerSamples * 1_000_000d / _rate;
        }
    }

    private void UpdateReport()
    {
        double us = LedgerLatencyMicroseconds;
        string phaseTag = _recommended == UpsamplePhase.Minimum ? "minΦ" : "linΦ";
        _report = us < 10
            ? $"TCE · dens {_densityEma:0%} · {phaseTag}"
            : $"TCE · dens {_densityEma:0%} · {phaseTag} · Δτ {us:0} µs";
    }

    private float _envFast, _envSlow;
    private float _densityEma;
    private float _preferMinHoldSec;
    private UpsamplePhase _recommended;
    private int _ledgerSamples;
    private int _rate = 44_100;
    private string _report = "TCE · idle";
}

/*
 * Measures how narrow and highly correlated the first two channels of an interleaved buffer are,
 * and widens them by scaling the side signal when the source is judged lossy. Configure stores
 * rate, channels, bitrate and codec and builds a 4.5 kHz high-pass used to measure high-band mid
 * and side levels. Process keeps exponential averages of correlation and mid/side levels across
 * calls, turns them into a need value and edits the buffer in place. Apply runs one pass on a
 * throwaway instance.
 */
using System;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>Lossy synchrony mesh — mid/side coherence and presence bias for lossy stereo.</summary>
public sealed class JalsafenStereoCoherence
{
    private int _rate = 44100;
    private int _ch = 2;
    private bool _ready;
    /// <summary>
    /// Starting at full correlation means early calls treat the signal as fully correlated until
    /// measurements pull the average down.
    /// </summary>
    private float _corrEma = 1f;
    private float _sideEma;
    private float _midEma;
    private BiquadState[] _hpL = Array.Empty<BiquadState>();
    private BiquadState[] _hpR = Array.Empty<BiquadState>();
    private float _hfSideEma;
    private float _hfMidEma;
    private BiquadCoeffs _hp;
    private int _bitrateKbps;
    /// <summary>
    /// Overwritten from the bitrate/codec profile on each Process call before it is used.
    /// </summary>
    private float _strength = 0.55f;
    private float _emaRate = 0.10f;
    private string _codec = "mp3";

    public bool Enabled { get; set; } = true;
    public float LastNeed { get; private set; }
    public string ReportLabel { get; private set; } = "STEREO COH · idle";

    /// <summary>
    /// Bitrate and codec update on every call, and a zero bitrate or blank codec keeps the previous
    /// value. The filter is rebuilt only on the first call or when the rate or channel count
    /// changes, and rebuilding drops the filter history.
    /// </summary>
    public void Configure(int sampleRate, int channels, int bitrateKbps = 0, string? codec = null)
    {
        sampleRate = Math.Clamp(sampleRate, 8000, 384000);
        channels = Math.Clamp(channels, 1, 8);
        _bitrateKbps = bitrateKbps > 0 ? bitrateKbps : _bitrateKbps;
        if (!string.IsNullOrWhiteSpace(codec))
            _codec = codec.Trim().ToLowerInvariant();
        if (_ready && _rate == sampleRate && _ch == channels)
            return;
        _rate = sampleRate;
        _ch = channels;
        _hp = BiquadDesign.HighPass1(sampleRate, 4500.0);
        _hpL = new BiquadState[1];
        _hpR = new BiquadState[1];
        _ready = true;
        UpdateReport(0);
    }

    public void SetBitrate(int kbps)
    {
        if (kbps > 0)
            _bitrateKbps = kbps;
    }

    /// <summary>
    /// Clears averages and filter memory but keeps configuration, so Process can continue without
    /// another Configure.
    /// </summary>
    public void Reset()
    {
        _corrEma = 1f;
        _sideEma = _midEma = 0f;
        _hfSideEma = _hfMidEma = 0f;
        if (_hpL.Length > 0) _hpL[0].Reset();
        if (_hpR.Length > 0) _hpR[0].Reset();
        UpdateReport(0);
    }

    public void Process(Span<float> interleaved)
    {
        // Only channels 0 and 1 of each frame are ever read or written, and any further channels
        // pass through unchanged.
        if (!Enabled || !_ready || _ch < 2 || interleaved.Length < 4)
            return;
        if (JalsafenLossyGate.LooksLossless(_codec))
            return;
        int frames = interleaved.Length / _ch;
        if (frames < 8) return;

        // Strength is linear in the profile: 0.08 gives about 0.50, and 1 gives 1.10. Lower
        // profiles leave the buffer untouched.
        float profile = JalsafenLossyClarityEnhance.IntensityScale(_bitrateKbps, _codec);
        _strength = 0.45f + 0.65f * profile;
        if (profile < 0.08f)
        {
            UpdateReport(0);
            return;
        }

        double acc = 0, l2 = 0, r2 = 0;
        double sideE = 0, midE = 0;
        double sideHf = 0, midHf = 0;
        for (int i = 0; i < frames; i++)
        {
            int o = i * _ch;
            float l = interleaved[o], r = interleaved[o + 1];
            acc += l * r;
            l2 += l * l;
            r2 += r * r;
            float mid = 0.5f * (l + r), side = 0.5f * (l - r);
            midE += mid * mid;
            sideE += side * side;
            // The filters run over every buffer, even when nothing is changed later, so their
            // state stays continuous between calls.
            float hpL = _hpL[0].Process(in _hp, l);
            float hpR = _hpR[0].Process(in _hp, r);
            float m2 = 0.5f * (hpL + hpR), s2 = 0.5f * (hpL - hpR);
            midHf += m2 * m2;
            sideHf += s2 * s2;
        }

        // The 1e-18 floor makes a silent buffer give a correlation of 0 instead of NaN.
        double denom = Math.Sqrt(Math.Max(1e-18, l2 * r2));
        float corr = denom > 0 ? (float)(acc / denom) : 1f;
        corr = Math.Clamp(corr, -1f, 1f);
        // Every average moves by the smoothing rate (10%) per call, so the response depends on how
        // often Process runs and how large the buffers are.
        _corrEma += (corr - _corrEma) * _emaRate;

        float sideRms = MathF.Sqrt((float)(sideE / Math.Max(1, frames)));
        float midRms = MathF.Sqrt((float)(midE / Math.Max(1, frames)));
        float hfSide = MathF.Sqrt((float)(sideHf / Math.Max(1, frames)));
        float hfMid = MathF.Sqrt((float)(midHf / Math.Max(1, frames)));
        _sideEma += (sideRms - _sideEma) * _emaRate;
        _midEma += (midRms - _midEma) * _emaRate;
        _hfSideEma += (hfSide - _hfSideEma) * _emaRate;
        _hfMidEma += (hfMid - _hfMidEma) * _emaRate;

        // Correlation 0.93 gives need 0.5. needWide is 1 for a mono-like image and falls to 0 once
        // side/mid reaches 0.26; a ratio of 0.13 gives 0.5.
        float need = Math.Clamp((_corrEma - 0.86f) / 0.14f, 0f, 1f);
        float width = _midEma > 1e-6f ? _sideEma / _midEma : 0f;
        float needWide = Math.Clamp((0.26f - width) / 0.26f, 0f, 1f);
        float sideHfRatio = _hfMidEma > 1e-6f ? _hfSideEma / _hfMidEma : 0f;
        float needPresence = Math.Clamp((0.28f - sideHfRatio) / 0.28f, 0f, 1f);
        // Treble at or below 1.2e-4 high-band mid level contributes no presence, and full weight
        // arrives at 9.2e-4.
        float hfEnergy = Math.Clamp((_hfMidEma - 1.2e-4f) / 8.0e-4f, 0f, 1f);
        float presence = needPresence * hfEnergy * (0.42f + 0.58f * need);

        // With need 0.5, needWide 0.5, no presence and strength 1.1, mesh is 0.275, so sideBoost
        // below becomes about 1.12.
        float mesh = Math.Max(need * needWide, presence * 0.92f) * _strength;
        LastNeed = mesh;
        if (mesh < 0.022f)
        {
            UpdateReport(mesh);
            return;
        }

        float sideBoost = 1f + mesh * 0.44f;
        float unmask = mesh * presence * 0.22f;

        for (int i = 0; i < frames; i++)
        {
            int o = i * _ch;
            float l = interleaved[o], r = interleaved[o + 1];
            float m = 0.5f * (l + r), s = 0.5f * (l - r);
            s *= sideBoost;
            if (unmask > 0.01f)
            {
                float unm = m * unmask * 0.18f;
                // Adds a small fraction of the mid sample to the side, signed by tanh of the
                // scaled side value.
                s += unm * MathF.Tanh(s * 8f + 1e-6f);
            }
            // With the side unchanged, m+s and m-s rebuild the original left and right.
            interleaved[o] = m + s;
            interleaved[o + 1] = m - s;
        }
        UpdateReport(mesh);
    }

    /// <summary>
    /// Mono input returns default: Applied false, Need 0, Note null.
    /// </summary>
    public static Result Apply(
        Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null)
    {
        if (channels < 2)
            return default;
        // A fresh instance has no history, so the one call takes its estimates directly from this
        // buffer.
        var c = new JalsafenStereoCoherence();
        c._emaRate = 1f;
        c.Configure(sampleRate, channels, bitrateKbps, codecFamily);
        c.Process(interleaved);
        return new Result
        {
            Applied = c.LastNeed >= 0.03f,
            Need = c.LastNeed,
            Note = c.ReportLabel,
        };
    }

    /// <summary>
    /// Need 0.25 for mp3 at 128 kbps reads "STEREO COH · need 25% · mp3 128k"; below 0.03 it reads
    /// idle, matching Apply's Applied threshold.
    /// </summary>
    private void UpdateReport(float need) =>
        ReportLabel = need < 0.03f
            ? "STEREO COH · idle"
            : $"STEREO COH · need {need:0%} · {_codec} {(_bitrateKbps > 0 ? _bitrateKbps + "k" : "")}";

    public readonly struct Result
    {
        public bool Applied { get; init; }
        public float Need { get; init; }
        public string? Note { get; init; }
    }
}

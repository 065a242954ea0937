using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Clarity stack for *weak lossy* playback.
///
/// Unlike <see cref="JalsafenLossyBandwidthExtension"/> (which **adds** synthetic treble
/// to dull clips, a feature), this layer attacks *damage clarity itself*:
///
/// 1) Pre-echo softener — channel codecs (esp. Opus at music rates, Vorbis) smear
///    hard percussive onsets with quantisation noise. We measure the local envelope
///    and attenuate only the pre-roll of onsets whose post-onset peak stands far
///    above the pre-onset level. Music behind the transient is untouched.
/// 2) Transient snap-up — old Vorbis/AAC attacks are often *under-expressive* (limiter
///    + lossy HF soaked). We add a tiny gated high-passed attack at the hit timing,
///    capped hard per sample.
///
/// Hard rules: no-op on lossless; subtle; bitrate-scaled.
/// </summary>
public static class JalsafenLossyClarityEnhance
{
    public readonly struct Result
    {
        public bool PreEchoApplied { get; init; }
        public bool TransientApplied { get; init; }
        /// <summary>0..1 how aggressive the lossy path was (for logging / A/B).</summary>
        public float Intensity { get; init; }
        public string Note { get; init; }
    }

    /// <summary>
    /// Bitrate-aware wet master: ultra-high-rate files are already clean, ultra-low
    /// rate needs the full damage cure. Opus is clarity-tuned for voice at low rates
    /// — it takes the strongest treatment below 128 kbps; big MP3s need far less.
    /// </summary>
    public static float IntensityScale(int bitrateKbps, string codecFamily)
    {
        string c = codecFamily ?? "";
        bool opus = c.Contains("opus", StringComparison.OrdinalIgnoreCase);
        bool vorbis = c.Contains("vorbis", StringComparison.OrdinalIgnoreCase);

        if (opus)
        {
            if (bitrateKbps <= 0) return 0.68f;
            if (bitrateKbps < 96) return 1.00f;
            if (bitrateKbps < 128) return 0.90f;
            if (bitrateKbps < 160) return 0.68f;
            if (bitrateKbps < 192) return 0.48f;
            if (bitrateKbps < 256) return 0.34f;
            return 0.26f;
        }
        if (vorbis)
        {
            // Sustain the strong region through ~128 kbps, fade only above.
            if (bitrateKbps <= 0) return 0.78f;
            if (bitrateKbps < 128) return 1.00f;
            if (bitrateKbps < 192) return 0.88f;
            if (bitrateKbps < 256) return 0.60f;
            return 0.40f;
        }
        if (bitrateKbps <= 0) return 0.92f;
        if (bitrateKbps < 128) return 1.00f;
        if (bitrateKbps < 192) return 0.98f;
        if (bitrateKbps < 256) return 0.90f;
        if (bitrateKbps < 320) return 0.76f;
        return 0.48f;
    }

    /// <summary>
    /// Run both sub-processes on an interleaved window. No-op if the source is lossless.
    /// </summary>
    public static Result Apply(Span<float> interleaved, int channels, int sampleRate,
        int bitrateKbps = 0, string codecFamily = null)
    {
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return new Result { Note = "REFUSED lossless" };

        // Rates from 32000 to 35999 pass here but are rejected by the bandwidth extension, which
        // needs 36000.
        if (interleaved.IsEmpty || channels < 1 || sampleRate < 32000)
            return new Result { Note = "skip" };
        int frames = interleaved.Length / channels;
        // At least 100 ms of frames: 4800 at 48 kHz.
        if (frames < sampleRate / 10)
            return new Result { Note = "short" };

        float scale = IntensityScale(bitrateKbps, codecFamily);
        // The lowest table value is 0.26, so this check never passes with the current tables.
        if (scale < 0.08f)
            return new Result { Intensity = scale, Note = "hi-rate clean" };

        // Order matters: the transient stage detects onsets in audio already attenuated by the
        // pre-echo stage.
        bool pre = ApplyPreEchoSoftener(interleaved, channels, sampleRate, scale, codecFamily);
        bool trans = ApplyTransientClarity(interleaved, channels, sampleRate, scale);

        var labels = new System.Collections.Generic.List<string>(2);
        if (pre) labels.Add("pre-echo");
        if (trans) labels.Add("transient");
        return new Result
        {
            PreEchoApplied = pre,
            TransientApplied = trans,
            Intensity = scale,
            Note = labels.Count == 0 ? "idle" : string.Join("+", labels),
        };
    }

    #region Pre-echo softener

    /// <summary>
    /// Downsampled envelope, then for each strong *rising* step: if post-roll peak
    /// is far above the pre-roll mean, dip into that pre-roll with an easing-in
    /// attenuation (capped at -6 dB, scaled by intensity).
    /// Codec-aware: Opus gets a gentler strength, and the window and detection ratio
    /// follow that strength (softened further by bitrate through <paramref name="intensity"/>).
    /// </summary>
    private static bool ApplyPreEchoSoftener(Span<float> interleaved, int channels, int sampleRate,
        float intensity, string codecFamily)
    {
        bool opus = (codecFamily ?? "").Contains("opus", StringComparison.OrdinalIgnoreCase);
        // Opus is treated more gently.
        float codecGain = opus ? 0.55f : 1.0f;
        // Example: Opus at 100 kbps gives 0.90 × 0.55 = 0.495.
        float gainScale = intensity * codecGain;
        if (gainScale < 0.10f) return false;

        int frames = interleaved.Length / channels;
        // Pre-roll window grows with strength.
        float preMs = 8f + 8f * gainScale;   // 8..16
        float postMs = 2.5f;
        int preN = Math.Max(8, (int)(sampleRate * preMs * 0.001f));
        int postN = Math.Max(4, (int)(sampleRate * postMs * 0.001f));
        if (frames < preN + postN + 16) return false;

        // Cross-channel max abs, averaged per block  (block = ~0.25 ms)
        int blk = Math.Max(1, sampleRate / 4000);
        int blocks = (frames + blk - 1) / blk;
        var env = new float[blocks];
        for (int b = 0; b < blocks; b++)
        {
            int start = b * blk;
            int end = Math.Min(frames, start + blk);
            double acc = 0;
            int m = 0;
            for (int f = start; f < end; f++)
            {
                int b0 = f * channels;
                float pk = 0f;
                for (int ch = 0; ch < channels; ch++)
                    pk = Math.Max(pk, Math.Abs(interleaved[b0 + ch]));
                acc += pk;
                m++;
            }
            env[b] = m > 0 ? (float)(acc / m) : 0f;
        }

        // One light one-pole smooth on envelope (block domain)
        float s0 = 0f;
        // Fixed coefficient per block, so the smoothing time changes with block length.
        float oneP = 0.35f;
        for (int b = 0; b < blocks; b++)
        {
            s0 += (env[b] - s0) * oneP;
            env[b] = s0;
        }

        // Example at 48 kHz with gainScale 0.495: preBlocks = 574/12 = 47, postBlocks = 120/12 =
        // 10.
        int preBlocks = Math.Max(2, preN / blk);
        int postBlocks = Math.Max(1, postN / blk);
        // Depth factor for the attenuation, grows with strength.
        float reqRatio = 0.26f + 0.32f * gainScale; // 0.26 .. 0.58
        bool applied = false;

        // Loop bounds keep both the pre window and the post window inside env.
        for (int hb = preBlocks + 1; hb + postBlocks < blocks; hb++)
        {
            // mean local floor using pre window
            float pre = 0f, postMax = 0f;
            for (int i = hb - preBlocks; i < hb; i++) pre += env[i];
            pre /= preBlocks;
            for (int i = hb; i < hb + postBlocks; i++)
                if (env[i] > postMax) postMax = env[i];

            if (postMax < 0.035f) continue;           // not an audible hit
            if (pre < 1e-5f) continue;
            float ratio = postMax / Math.Max(pre, 1e-6f);
            // A ratio of at least 2.9 already implies pre ≤ 0.345·postMax, so the 0.52 test below
            // never fails when this passes.
            if (ratio < 2.9f) continue;
            if (pre > postMax * 0.52f) continue;       // sustained, not crisp

            // ---- pre-echo soften ----
            float strength = Math.Clamp((ratio - 2.9f) / 7.5f, 0f, 1f) * gainScale;
            if (strength < 0.070f) continue;
            // Region: [heavyStart .. hit] ; cap attenuation at -6 dB with eased ramp.
            int heavyB = hb - preBlocks;
            int hitF = Math.Min(frames, hb * blk);
            for (int f = heavyB * blk; f < hitF; f++)
            {
                // progress 0..1 going into the hit
                float prog = (float)(f - heavyB * blk) / Math.Max(1, hitF - heavyB * blk);
                // Attenuation grows quadratically toward the hit; the deepest dip is strength ×
                // reqRatio, at most 0.58, and the 0.5 floor caps it at -6 dB.
                float atten = 1f - strength * reqRatio * (prog * prog); // ease in
                if (atten < 0.50f) atten = 0.50f;
                int b = f * channels;
                for (int ch = 0; ch < channels; ch++)
                    interleaved[b + ch] = interleaved[b + ch] * atten;
            }
            applied = true;

            // Skip ahead so we don't re-stamp the same onset
            hb += postBlocks + preBlocks / 2;
        }

        return applied;
    }

    #endregion

    #region Transient clarity

    /// <summary>
    /// Detect strong onsets (fast attack vs before) and add a gated high-pass
    /// “snap” at that transient. Wet capped per sample.
    /// </summary>
    private static bool ApplyTransientClarity(Span<float> interleaved, int channels, int sampleRate, float intensity)
    {
        if (intensity < 0.100f) return false;

        int frames = interleaved.Length / channels;
        // A 3800 Hz band-pass, applied after the 2200 Hz first-order high-pass.
        var bp = BiquadDesign.BandPass(sampleRate, 3800.0, 0.9);
        var hp = BiquadDesign.HighPass1(sampleRate, 2200.0);
        var st1 = new BiquadState[channels];
        var st2 = new BiquadState[channels];

        float os = 0f, sl = 0f;
        float oneA = 1f - MathF.Exp(-1f / (0.0012f * sampleRate));
        float oneS = 1f - MathF.Exp(-1f / (0.045f * sampleRate));
        float oneSl = 1f - MathF.Exp(-1f / (0.18f * sampleRate));

        // wet cap scales with intensity
        float maxWet = 0.12f + 0.20f * intensity; // 0.12..0.32 lin
        bool any = false;

        var tmp = new float[channels];
        for (int f = 0; f < frames; f++)
        {
            int b0 = f * channels;
            float absMax = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                float x = interleaved[b0 + ch];
                float h = st1[ch].Process(in hp, x);
                h = st2[ch].Process(in bp, h);
                tmp[ch] = h;
                // Onset detection uses the broadband cross-channel peak; only the added signal is
                // filtered.
                absMax = Math.Max(absMax, Math.Abs(x));
            }

            if (absMax > os) os += (absMax - os) * oneA;
            else os += (absMax - os) * oneS;
            sl += (absMax - sl) * oneSl;

            // Squaring the onset value sharpens it: 0.5 becomes 0.25, and values under about 0.265
            // fall below 0.07.
            float onset = Math.Clamp((os - sl * 1.1f) / Math.Max(0.028f, sl + 0.018f), 0f, 1f);
            onset *= onset;
            if (onset < 0.070f) continue;

            // strength scales with onset and bitrate (via caller intensity)
            float a = maxWet * onset * intensity;
            if (a < 1e-4f) continue;
            any = true;
            for (int ch = 0; ch < channels; ch++)
            {
                // clamp each sample's contribution
                float add = tmp[ch] * a;
                // Clamped to ±0.14 so a loud high-band sample can only add a bounded amount,
                // whatever a is.
                if (add > 0.14f) add = 0.14f;
                else if (add < -0.14f) add = -0.14f;
                interleaved[b0 + ch] = AudioMath.FlushDenormal(interleaved[b0 + ch] + add);
            }
        }

        return any;
    }

    #endregion
}

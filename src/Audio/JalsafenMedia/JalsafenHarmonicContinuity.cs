using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Harmonic continuity / inference layer.
/// Estimates pitch from low-band autocorrelation and, when the top end has fallen away
/// relative to the low band, synthesizes pitch-locked harmonic content from a delayed,
/// saturated copy of the band-passed signal. The result is high-passed so no bass is added.
/// Zero PCM growth. Lossy-only.
/// </summary>
public static class JalsafenHarmonicContinuity
{
    public readonly struct Result
    {
        public bool Applied { get; init; }
        public float Confidence { get; init; }
        public float Need { get; init; }
        public float PeriodHz { get; init; }
        public string Note { get; init; }
    }

    public static Result Apply(
        Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null,
        float scarHarmonic = 1f,
        float wetScale = 1f,
        bool trustCaller = false)
    {
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return new Result { Note = "REFUSED lossless" };
        if (!JalsafenLossyGate.LooksLossy(codecFamily) && !trustCaller)
            return new Result { Note = "REFUSED not lossy" };
        // Needs at least 36 kHz so the 4.5–9 kHz high-pass filters sit well below Nyquist.
        if (interleaved.IsEmpty || channels < 1 || sampleRate < 36000)
            return new Result { Note = "skip" };

        int frames = interleaved.Length / channels;
        // At least 1/8 s of audio is required for pitch detection.
        if (frames < sampleRate / 8)
            return new Result { Note = "short" };

        float lossy = JalsafenLossyClarityEnhance.IntensityScale(bitrateKbps, codecFamily)
                    * Math.Clamp(scarHarmonic, 0.30f, 1.40f);
        if (lossy < 0.12f)
            return new Result { Note = "hi-rate clean" };

        // Decimation factor for the pitch search, for example 6 at 48 kHz, giving an 8 kHz mono
        // analysis rate.
        int decimation = Math.Max(1, sampleRate / 8000);
        // Analyses an 80 ms window centred in the buffer, 3840 frames at 48 kHz.
        int lfFrames = Math.Min(frames, (int)(sampleRate * 0.08));
        int start = Math.Max(0, (frames - lfFrames) / 2);
        // fMax is the shortest lag (800 Hz) and maxLagD the longest (80 Hz), both in full-rate
        // samples, for example 60 and 600 at 48 kHz.
        int fMax = Math.Max(2, sampleRate / 800);
        int maxLagD = Math.Min(lfFrames / 3, sampleRate / 80);
        if (maxLagD <= fMax + 4)
            return new Result { Note = "lag" };

        int D = Math.Max(1, decimation);
        int nMono = lfFrames / D;
        // Requires at least 16 lags' worth of overlap beyond the longest lag so correlation sums
        // are not too short.
        if (nMono < maxLagD / D + 16)
            return new Result { Note = "thin" };

        var mono = new float[nMono];
        for (int i = 0; i < nMono; i++)
        {
            int fi = start + i * D;
            if (fi >= frames) break;
            int b = fi * channels;
            float m = 0f;
            for (int c = 0; c < channels; c++) m += interleaved[b + c];
            mono[i] = m / channels;
        }

        double mean = 0;
        for (int i = 0; i < nMono; i++) mean += mono[i];
        mean /= Math.Max(1, nMono);
        // Removes DC so an offset does not show up as correlation at every lag.
        for (int i = 0; i < nMono; i++) mono[i] -= (float)mean;

        double e0 = 0;
        for (int i = 0; i < nMono; i++) e0 += (double)mono[i] * mono[i];
        if (e0 < 1e-8) return new Result { Note = "quiet" };

        int lMin = Math.Max(2, fMax / D);
        int lMax = Math.Min(nMono / 3, maxLagD / D);
        int bestLag = lMin;
        double best = -1;
        for (int lag = lMin; lag <= lMax; lag++)
        {
            double s = 0;
            int n = nMono - lag;
            for (int i = 0; i < n; i++) s += (double)mono[i] * mono[i + lag];
            // Normalised by zero-lag energy, so a perfectly periodic signal scores near 1.
            s /= e0;
            if (s > best) { best = s; bestLag = lag; }
        }

        // Maps correlation 0.25 to 0 and 0.70 to 1 confidence.
        float confidence = (float)Math.Clamp((best - 0.25) / 0.45, 0.0, 1.0);
        if (confidence < 0.28f)
            return new Result { Confidence = confidence, Note = "unpitched" };

        // V4: confidence. Unpitched material gets no synthesized content.
        int periodSamples = bestLag * D;
        float periodHz = sampleRate / (float)Math.Max(1, periodSamples);
        if (periodHz < 70f || periodHz > 900f)
            return new Result { Confidence = confidence, PeriodHz = periodHz, Note = "oor" };

        // ---- V4: how much harmonic content is missing above 5 kHz? ---------
        var lowBP = BiquadDesign.BandPass(sampleRate, 1200, 0.80);
        var hiHP = BiquadDesign.HighPass1(sampleRate, 4500);
        var bpState = default(BiquadState);
        var hpState = default(BiquadState);
        double lowE = 0, hiE = 0;
        long eN = 0;
        // Every frame is filtered so the filters run at the rate they were designed for and the
        // energy ratio is not skewed by aliasing.
        for (int i = 0; i < frames; i++)
        {
            int b = i * channels;
            float m = 0f;
            for (int c = 0; c < channels; c++) m += interleaved[b + c];
            m /= channels;
            float lp = bpState.Process(in lowBP, m);
            float hp = hpState.Process(in hiHP, m);
            lowE += (double)lp * lp;
            hiE += (double)hp * hp;
            eN++;
        }
        float lowRms = (float)Math.Sqrt(lowE / Math.Max(1L, eN));
        float hiRms = (float)Math.Sqrt(hiE / Math.Max(1L, eN));
        float hiToLow = hiRms / Math.Max(lowRms, 1e-6f);
        // Missing content: low stableish but the top end is falling apart.
        float missing = hiToLow < 0.22f
            ? Math.Clamp((0.22f - hiToLow) / 0.18f, 0f, 1f)
            : 0f;
        // Squaring missing makes mild HF loss contribute little, for example 0.5 becomes 0.25
        // before the other factors.
        float need = missing * missing * lossy * confidence;
        if (need < 0.04f || lowRms < 0.0003f)
            return new Result { Confidence = confidence, Need = need, PeriodHz = periodHz, Note = "HF ok" };

        // ---- Synthesis: a small ring buffer of the band-passed signal, then
        // saturation. The ring length follows the detected period so the new
        // harmonics are coherent with pitch instead of random noise.
        const float wet0 = 0.07056f;
        float wet = wet0 * need;
        wet = JalsafenMaskAwareContinuity.ApplyToWet(wet, wetScale);
        if (wet < 1e-5f)
            return new Result { Confidence = confidence, Need = need, PeriodHz = periodHz, Note = "idle" };

        // Ring holds half a period, from 8 up to sampleRate/40 or 512 samples, so the echo delay
        // follows the pitch.
        int ringLen = Math.Clamp(periodSamples / 2, 8, Math.Min(512, sampleRate / 40));
        var ring = new float[channels * ringLen];
        int rpos = 0;

        var hpSyn  = BiquadDesign.BandPass(sampleRate, Math.Min(2800d, periodHz * 3d), 0.85);
        var hpSyn2 = BiquadDesign.HighPass1(sampleRate, Math.Clamp(periodHz * 4d, 2800d, 7000d));
        var hpAir  = BiquadDesign.HighPass1(sampleRate, Math.Clamp(periodHz * 5d, 3500d, 9000d));
        // Per-channel filter states: source band, synthesis high-pass, air high-pass.
        var srcBP = new BiquadState[channels];
        var synBP = new BiquadState[channels];
        var air   = new BiquadState[channels];

        // V4: fast-log tracking of low-band energy for dynamic gating.
        float loudF = 0, slowF = 0;
        float aFast = 1f - MathF.Exp(-1f / (0.003f * sampleRate));
        float aRel  = 1f - MathF.Exp(-1f / (0.060f * sampleRate));
        float aSlow = 1f - MathF.Exp(-1f / (0.150f * sampleRate));

        // Synthesized content per channel for the current frame.
        var hfSteer = new float[channels];

        for (int i = 0; i < frames; i++)
        {
            int b = i * channels;
            float srcLoud = 0f, hinPk = 0f;
            for (int c = 0; c < channels; c++)
            {
                float x = interleaved[b + c];
                hinPk = Math.Max(hinPk, MathF.Abs(x));
                // The sample is read before any addition, so the synthesis feeds on the incoming
                // signal, not its own output.
                float low = srcBP[c].Process(in hpSyn, x);     // pitch-locked band
                srcLoud = Math.Max(srcLoud, MathF.Abs(low));

                // Pull the band through the ring so there is a
                // period-locked echo to build new harmonics from.
                int idx = c * ringLen + rpos;
                float delayed = ring[idx];
                ring[idx] = low;

                // Saturate the delayed band with an odd-symmetric tanh, then
                // high-pass twice so we only ADD the saturated content above
                // the fundamental — no bass.
                float sat = MathF.Tanh(delayed * 1.15f) - delayed * 0.88f;
                float bodies = synBP[c].Process(in hpSyn2, sat);
                bodies = air[c].Process(in hpAir, bodies);

                float edge = MathF.Abs(delayed) * 0.12f;
                hfSteer[c] = bodies * 0.82f + edge * 0.18f;
            }

            // advance ring
            rpos++;
            if (rpos >= ringLen) rpos = 0;

            // Envelope on the band-passed source: fast attack, slower release.
            if (srcLoud > loudF) loudF += (srcLoud - loudF) * aFast;
            else loudF += (srcLoud - loudF) * aRel;
            slowF += (srcLoud - slowF) * aSlow;
            // A fast envelope more than 8% under the slow one marks a decay.
            bool falling = loudF < slowF * 0.92f;
            // Synthesis scales with how loud the band is against its running level; the +0.02
            // keeps quiet passages from reaching full need.
            float pkNeed = Math.Clamp(srcLoud / Math.Max(0.0001f, slowF + 0.02f), 0f, 1f);
            pkNeed *= pkNeed;                                  // steeper than linear
            float w = wet * pkNeed * confidence;
            if (falling) w *= 0.18f;                           // little synthesis on decays
            if (hinPk < 0.015f) w *= hinPk / 0.015f;           // no air in gaps
            if (w < 1e-6f) continue;

            for (int c = 0; c < channels; c++)
            {
                float add = hfSteer[c] * w;
                // V4 "pitch ceiling": the local HF "rise above the fundamental"
                // cap. Lets presence add real harmonic bite without frying.
                if (add >  0.048f) add = 0.048f; else if (add < -0.048f) add = -0.048f;
                interleaved[b + c] = AudioMath.FlushDenormal(interleaved[b + c] + add);
            }
        }

        return new Result
        {
            Applied = true,
            Confidence = confidence,
            Need = need,
            PeriodHz = periodHz,
            Note = $"HC {periodHz:0}Hz conf={confidence:0%}",
        };
    }
}

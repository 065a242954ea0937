/*
 * Offline upsampling in two parts. ResolveTargetRate chooses an output rate from the requested
 * target, the device ceiling and an optional DAC policy. Process raises the rate by repeated 2×
 * half-band interpolation while each doubling stays on an allowed rate ladder, then does one
 * fractional sinc pass to land exactly on the target. Filters are designed per pass by KaiserSinc,
 * optionally converted to minimum phase. The Result carries the new buffer, its rate and a report
 * of the steps taken, and EstimateOutputBytes sizes the output in advance.
 */
using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp.Upsample;

/// <summary>Offline SRC: stacked 2× half-band steps plus a fractional sinc landing for non-ladder targets.</summary>
public static class HiFiUpsampleEngine
{
    public readonly struct Result
    {
        public required float[] Interleaved { get; init; }
        public required int SampleRate { get; init; }
        public required int Channels { get; init; }
        public required string Report { get; init; }
        public required bool DidUpsample { get; init; }
    }

    /// <summary>Resolves the output rate. With a DAC policy at helper level 2 or higher, the device ceiling is capped
    /// by the policy and the final rate is resolved by it.</summary>
    public static int ResolveTargetRate(int sourceRate, UpsampleTarget target, int deviceMaxHz, DacPlaybackHints.Policy? dacPolicy = null)
    {
        sourceRate = Math.Max(8000, sourceRate);
        // A non-positive device ceiling means 768000 Hz.
        deviceMaxHz = deviceMaxHz > 0 ? deviceMaxHz : 768000;
        if (target == UpsampleTarget.Off) return sourceRate;
        if (dacPolicy != null && dacPolicy.HelperLevel >= 2 && dacPolicy.EffectiveDeviceMaxHz > 0)
            deviceMaxHz = Math.Min(deviceMaxHz, dacPolicy.EffectiveDeviceMaxHz);
        else if (dacPolicy != null && dacPolicy.HelperLevel >= 2 && dacPolicy.DeviceMaxSoftCapHz > 0)
            deviceMaxHz = Math.Min(deviceMaxHz, dacPolicy.DeviceMaxSoftCapHz);
        // DeviceMax uses the ceiling; a fixed target without a defined rate falls back to the
        // source rate.
        int desired = target == UpsampleTarget.DeviceMax
            ? deviceMaxHz
            : (UpsampleTargetUtil.FixedRateHz(target) ?? sourceRate);
        // The rate is clamped between source and ceiling. When the ceiling is below the source,
        // for example source 96000 and ceiling 48000, desired becomes 48000, and the next line
        // returns 96000 unchanged.
        desired = Math.Min(Math.Max(desired, sourceRate), deviceMaxHz);
        if (desired < sourceRate) return sourceRate;
        if (dacPolicy != null && dacPolicy.HelperLevel >= 2)
            return DacPlaybackHints.ResolveSrcTargetRate(sourceRate, desired, dacPolicy);
        return desired;
    }

    public static Result Process(ReadOnlySpan<float> interleavedIn, int channels, int sourceRate, int targetRate, UpsampleQuality quality = UpsampleQuality.Balanced, UpsamplePhase phase = UpsamplePhase.Linear)
    {
        channels = Math.Max(1, channels);
        sourceRate = Math.Max(8000, sourceRate);
        targetRate = Math.Max(sourceRate, targetRate);
        // Bypass still returns a copy, so the result never aliases the caller's span.
        if (targetRate == sourceRate || interleavedIn.IsEmpty)
        {
            var passthrough = interleavedIn.ToArray();
            return new Result { Interleaved = passthrough, SampleRate = sourceRate, Channels = channels, Report = "SRC bypass (rate match)", DidUpsample = false };
        }

        var (stopAtten, taps1x, tapsMain, betaBoost) = QualityParams(quality);
        var notes = new List<string>();
        int curRate = sourceRate;
        float[] cur = interleavedIn.ToArray();

        // For example, 44100 to 192000 doubles to 88200 and 176400 because both are ladder rates.
        // 352800 exceeds the target, so a sinc pass from 176400 finishes the job.
        while (curRate * 2 <= targetRate && CanUseHalfBandStep(curRate, targetRate))
        {
            double[] hb = KaiserSinc.DesignHalfBand(taps1x, stopAtten);
            if (phase == UpsamplePhase.Minimum) hb = KaiserSinc.AlignMinimumPhase(KaiserSinc.ToMinimumPhase(hb));
            cur = Upsample2xHalfBand(cur, channels, hb);
            curRate *= 2;
            notes.Add($"HB2×→{curRate}");
        }

        if (curRate != targetRate)
        {
            double ratio = (double)targetRate / curRate;
            double cutoffNorm = 0.98;
            var h = KaiserSinc.DesignLowpass(tapsMain, cutoffNorm, stopAtten);
            if (phase == UpsamplePhase.Minimum) h = KaiserSinc.AlignMinimumPhase(KaiserSinc.ToMinimumPhase(h));
            cur = FractionalSincResample(cur, channels, curRate, targetRate, h);
            notes.Add($"sinc×{ratio:0.###}→{targetRate}");
            curRate = targetRate;
        }

        string phaseTag = phase == UpsamplePhase.Minimum ? "minΦ" : "linΦ";
        string qTag = UpsampleTargetUtil.QualityLabel(quality);
        string report = $"SRC {sourceRate}→{curRate} · {qTag} · {phaseTag} · {stopAtten:0}dB · {string.Join(" · ", notes)}";
        return new Result { Interleaved = cur, SampleRate = curRate, Channels = channels, Report = report, DidUpsample = true };
    }

    private static bool CanUseHalfBandStep(int curRate, int targetRate)
    {
        long target2x = (long)curRate * 2;
        if (target2x > targetRate) return false;
        if (targetRate % target2x == 0) return true;
        if (target2x <= 176400)
            return target2x is 44100 or 48000 or 88200 or 96000 or 176400;
        if (target2x <= 352800)
            return target2x is 192000 or 352800;
        return target2x is 384000 or 705600 or 768000;
    }

    /// <summary>
    /// Any quality other than Transparent or Fast gets the Balanced parameters.
    /// </summary>
    private static (double stopAtten, int taps1x, int tapsMain, int betaBoost) QualityParams(UpsampleQuality q) => q switch
    {
        UpsampleQuality.Transparent => (144.0, 511, 1023, 64),
        UpsampleQuality.Fast => (84.0, 95, 191, 32),
        _ => (110.0, 255, 511, 48)
    };

    /// <summary>2× interpolation using a Kaiser half-band lowpass at the input Nyquist cutoff.</summary>
    private static float[] Upsample2xHalfBand(float[] interleaved, int ch, double[] h)
    {
        // Output is the zero-stuffed input filtered by h. Only even k hits a real input sample,
        // and odd positions count as zeros. Gain 2 restores the level lost to the inserted zeros,
        // and the half offset centres the filter.
        int inFrames = interleaved.Length / ch;
        if (inFrames <= 0) return interleaved;
        int outFrames = inFrames * 2;
        var output = new float[outFrames * ch];
        int taps = h.Length;
        int half = taps / 2;
        const double gain = 2.0;
        for (int c = 0; c < ch; c++)
        {
            for (int outN = 0; outN < outFrames; outN++)
            {
                double acc = 0;
                for (int i = 0; i < taps; i++)
                {
                    int k = outN - i + half;
                    if ((k & 1) != 0) continue;
                    int inN = k >> 1;
                    // The unsigned comparison rejects both negative and past-the-end indices in
                    // one test.
                    if ((uint)inN >= (uint)inFrames) continue;
                    acc += h[i] * interleaved[inN * ch + c] * gain;
                }
                output[outN * ch + c] = (float)acc;
            }
        }
        return output;
    }

    /// <summary>Fractional rate landing: FIR over a linear read of the input, rescaled if the peak exceeds 1.25.</summary>
    private static float[] FractionalSincResample(float[] interleaved, int ch, int inRate, int outRate, double[] h)
    {
        int inFrames = interleaved.Length / ch;
        if (inFrames <= 0) return interleaved;
        // For example, 1000 frames from 176400 to 192000 gives 1088.43, which rounds to 1088
        // frames.
        int outFrames = (int)Math.Max(1, Math.Round((double)inFrames * outRate / inRate));
        var output = new float[outFrames * ch];
        double half = (h.Length - 1) / 2d;
        double step = (double)inRate / outRate;
        for (int c = 0; c < ch; c++)
        {
            for (int n = 0; n < outFrames; n++)
            {
                // Each output frame sits at n × step in input frames, and every tap reads the
                // input at a fractional position around it.
                double center = n * step;
                double acc = 0;
                for (int i = 0; i < h.Length; i++)
                {
                    double pos = center - (i - half);
                    double srcVal = ReadLinear(interleaved, ch, c, inFrames, pos);
                    acc += h[i] * srcVal;
                }
                output[n * ch + c] = (float)acc;
            }
        }
        float peak = 0f;
        for (int i = 0; i < output.Length; i++)
        {
            float a = MathF.Abs(output[i]);
            if (a > peak) peak = a;
        }
        // A peak above 1.25 rescales the whole buffer so the peak becomes 0.97.
        if (peak > 1.25f)
        {
            float s = 0.97f / peak;
            for (int i = 0; i < output.Length; i++) output[i] *= s;
        }
        return output;
    }

    private static double ReadLinear(float[] interleaved, int ch, int c, int frames, double pos)
    {
        if (frames <= 0) return 0;
        // Positions outside the signal clamp to the first or last frame. Inside it, pos 2.25
        // returns v2 + 0.25 × (v3 − v2).
        if (pos <= 0) return interleaved[c];
        if (pos >= frames - 1) return interleaved[(frames - 1) * ch + c];
        int i0 = (int)Math.Floor(pos);
        double frac = pos - i0;
        float v0 = interleaved[i0 * ch + c];
        float v1 = interleaved[(i0 + 1) * ch + c];
        return v0 + (v1 - v0) * frac;
    }

    public static long EstimateOutputBytes(long inFrames, int channels, int inRate, int outRate, int bytesPerSample)
    {
        // Rounds frames up. For example, 1000 frames, 2 channels, 44100 to 96000 Hz at 4 bytes
        // gives 2177 frames and 17416 bytes; a non-positive input rate returns long.MaxValue.
        if (inRate <= 0) return long.MaxValue;
        long outFrames = (long)Math.Ceiling((double)inFrames * outRate / inRate);
        return outFrames * channels * bytesPerSample;
    }
}

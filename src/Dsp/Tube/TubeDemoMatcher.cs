/*
 * Turns mono audio into harmonic measurements and uses them to propose lab harmonic targets for an
 * amp. AnalyseMono cuts the signal into overlapping 4096-sample windows and keeps the tonal ones.
 * For each, it estimates f0, measures the fundamental and the 2nd–4th harmonics with Hann-windowed
 * Goertzel bins, and reports the medians of the harmonic-to-fundamental ratios. MatchAmp starts
 * from the catalog target, rescales usable demo ratios to the catalog's level, blends them in by
 * trust, and then applies topology rules. AnalyseEngineAmp runs a fresh TubeStage over dry audio
 * and feeds its output to AnalyseMono, and SelfTest chains both on a synthetic sine. The WAV
 * helpers read and write the mono float buffers these methods take.
 */
using System.Text;
using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Demo-IV → proposed lab targets (does not edit product deck commit). Blends catalog harmonic targets toward measured capture by trust.
/// </summary>
public static class TubeDemoMatcher
{
    /// <summary>
    /// H2, H3 and H4 are harmonic magnitudes divided by the fundamental's. The early-exit results
    /// leave every number at zero with FrameCount 0, which MatchAmp reads as "no usable features".
    /// </summary>
    public readonly struct HarmonicFeatures
    {
        public float H2 { get; init; }
        public float H3 { get; init; }
        public float H4 { get; init; }
        public float ImdProxy { get; init; }
        public float FundRms { get; init; }
        public float F0Hz { get; init; }
        public int FrameCount { get; init; }
        public string Note { get; init; }
    }

    /// <summary>
    /// Keeps the catalog target next to the proposal and the feature sets that shaped it. Report is
    /// a one-line text summary of the same numbers.
    /// </summary>
    public readonly struct MatchResult
    {
        public TubeAmpId Amp { get; init; }
        public TubeSignatureCalibrator.HarmonicTarget Catalog { get; init; }
        public TubeSignatureCalibrator.HarmonicTarget Proposed { get; init; }
        public HarmonicFeatures? DemoFeatures { get; init; }
        public HarmonicFeatures? EngineFeatures { get; init; }
        public string Report { get; init; }
    }

    /// <summary>Mono mix (caller). Median harmonic ratios H2/fund, H3/fund, H4/fund.</summary>
    public static HarmonicFeatures AnalyseMono(ReadOnlySpan<float> mono, int sampleRate, string note = "")
    {
        // Inputs of 2048–4095 samples pass this check but fit no 4096-sample window, so they go
        // straight to the single-window fallback below.
        if (mono.Length < 2048 || sampleRate < 8000)
            return new HarmonicFeatures { Note = "too short" };

        // Only the upper bound can take effect here, because rates below 8000 were rejected above.
        sampleRate = Math.Clamp(sampleRate, 8000, 192000);
        int hop = 2048;
        var r2 = new List<float>(64);
        var r3 = new List<float>(64);
        var r4 = new List<float>(64);
        var rms = new List<float>(64);
        var f0s = new List<float>(64);

        // Windows overlap by half. For example, 10000 samples give windows starting at 0, 2048 and
        // 4096, and the next start at 6144 would overrun.
        for (int i = 0; i + 4096 <= mono.Length; i += hop)
        {
            var win = mono.Slice(i, 4096);
            float r = Rms(win);
            // Drops windows that are near silent or close to full scale before any pitch work is
            // spent on them.
            if (r < 0.008f || r > 0.95f)
                continue;
            float f0 = EstimateF0(win, sampleRate);
            // EstimateF0 can return values outside 70–1400 Hz from its autocorrelation path, so
            // the range is checked again here.
            if (f0 < 70f || f0 > 1400f)
                continue;
            var (fund, h2, h3, h4) = GoertzelHarmonics(win, sampleRate, f0);
            if (fund < 1e-6f)
                continue;
            float a = h2 / fund;
            float b = h3 / fund;
            float c = h4 / fund;
            // A ratio above 0.85 means a harmonic almost as strong as the fundamental. Such
            // frames, and frames with no harmonic content at all, are skipped rather than clamped
            // so they cannot pull the medians.
            if (a > 0.85f || b > 0.85f || c > 0.85f || a + b + c < 1e-5f)
                continue;
            r2.Add(a);
            r3.Add(b);
            r4.Add(c);
            rms.Add(r);
            f0s.Add(f0);
        }

        // With fewer than three accepted frames, the loudest quarter second is measured at a fixed
        // 1 kHz. The result reports FrameCount 1, and its IMD proxy uses 0.55·(H2+H3) rather than
        // the weighted median form below.
        if (r2.Count < 3)
        {
            // sampleRate / 4 samples is a quarter second, e.g. 12000 samples at 48 kHz.
            var bigWin = PeakRegion(mono, sampleRate / 4);
            var (fund1, h2a, h3a, h4a) = GoertzelHarmonics(bigWin, sampleRate, 1000f);
            if (fund1 > 1e-8f)
            {
                return new HarmonicFeatures
                {
                    H2 = Math.Clamp(h2a / fund1, 0f, 0.4f),
                    H3 = Math.Clamp(h3a / fund1, 0f, 0.4f),
                    H4 = Math.Clamp(h4a / fund1, 0f, 0.25f),
                    ImdProxy = Math.Clamp((h2a + h3a) / fund1 * 0.55f, 0f, 0.3f),
                    FundRms = Rms(bigWin),
                    F0Hz = 1000f,
                    FrameCount = 1,
                    Note = note + " · single-window fallback @1 kHz"
                };
            }
            return new HarmonicFeatures { Note = note + " · no tonal frames" };
        }

        // Each ratio is medianed on its own, so H2, H3 and H4 may come from different frames.
        float m2 = Median(r2);
        float m3 = Median(r3);
        float m4 = Median(r4);
        float mr = Median(rms);
        float mf = Median(f0s);
        // Example: m2 = 0.01 and m3 = 0.02 give 0.0045 + 0.011 = 0.0155, which is inside the 0.3
        // cap.
        float imd = Math.Clamp(m2 * 0.45f + m3 * 0.55f, 0f, 0.3f);

        return new HarmonicFeatures
        {
            H2 = Math.Clamp(m2, 0f, 0.4f),
            H3 = Math.Clamp(m3, 0f, 0.4f),
            H4 = Math.Clamp(m4, 0f, 0.25f),
            ImdProxy = imd,
            FundRms = mr,
            F0Hz = mf,
            FrameCount = r2.Count,
            Note = note
        };
    }

    /// <summary>
    /// Proposes a target by pulling the catalog values toward the demo's harmonic balance.
    /// demoTrust is capped at 0.85, so the catalog always keeps at least 15% weight.
    /// </summary>
    public static MatchResult MatchAmp(
        TubeAmpId amp,
        HarmonicFeatures? demo,
        HarmonicFeatures? engine = null,
        float demoTrust = 0.45f)
    {
        amp = TubeAmpCatalog.Normalize(amp);
        var prof = TubeAmpCatalog.Get(amp);
        // When the amp has no catalog profile, the Dj8 bottle target serves as the base.
        var cat = prof?.HarmonicTarget ?? TubeSignatureCalibrator.TargetFor(TubeModelId.Dj8);
        demoTrust = Math.Clamp(demoTrust, 0f, 0.85f);

        float h2 = cat.H2, h3 = cat.H3, h4 = cat.H4, imd = cat.Imd;
        string note = cat.Note;
        bool useDemo = false;
        // The demo is considered only when it carries frames and its H2 plus H3 is above 1e-6.
        if (demo is { FrameCount: > 0 } d && d.H2 + d.H3 > 1e-6f)
        {
            // Reject flat placeholder spans (e.g. repeated tone-stack chain WAV → unrealistically clean engine).
            const float minDemoH23 = 5e-5f;
            // A demo whose H2+H3 passes the check above but whose H2+H3+H4 stays under 5e-5 still
            // falls back to the catalog values.
            if (d.H2 + d.H3 + d.H4 < minDemoH23)
            {
                note = cat.Note + " · demo too clean/weak — keep catalog";
            }
            else
            {
                useDemo = true;
                // Bridge capture vs our chain: push measured H3 up before blend; balanced pairs scale both.
                float dh2 = d.H2;
                float dh3 = d.H3 * 1.12f;
                float dh4 = d.H4 * 1.18f;
                dh2 = Math.Clamp(dh2, 0.00015f, 0.06f);
                dh3 = Math.Clamp(dh3, 0.00012f, 0.04f);
                dh4 = Math.Clamp(dh4, 0.00005f, 0.012f);
                // The scale matches the demo's H2/H3 geometric mean to the catalog's, so the demo
                // contributes the H2:H3 balance rather than its absolute level. Example: catalog
                // 0.004/0.001 (GM 0.002) and demo 0.01/0.0025 (GM 0.005) give scale 0.4, so c2 =
                // 0.004 and c3 = 0.001.
                float dAvg = GeometricMean(dh2, dh3);
                float scale = dAvg > 1e-6f ? GeometricMean(cat.H2, cat.H3) / dAvg : 1f;
                scale = Math.Clamp(scale, 0.35f, 2.8f);
                float c2 = dh2 * scale;
                float c3 = dh3 * scale;
                float c4 = dh4 * scale;
                // Each scaled value stays within a band around its catalog value, e.g. 0.45× to
                // 2.4× catalog H2.
                c2 = Math.Clamp(c2, cat.H2 * 0.45f, cat.H2 * 2.4f);
                c3 = Math.Clamp(c3, cat.H3 * 0.45f, cat.H3 * 2.4f);
                c4 = Math.Clamp(c4, cat.H4 * 0.4f, cat.H4 * 2.6f);
                // H4 and IMD use reduced trust (×0.85 and ×0.7). Example: trust 0.45, catalog H2
                // 0.004 and c2 0.006 give 0.004 + 0.002·0.45 = 0.0049.
                h2 = Lerp(cat.H2, c2, demoTrust);
                h3 = Lerp(cat.H3, c3, demoTrust);
                h4 = Lerp(cat.H4, c4, demoTrust * 0.85f);
                imd = Lerp(cat.Imd, Math.Clamp(d.ImdProxy * scale, 0.0003f, 0.04f), demoTrust * 0.7f);
                note = $"{cat.Note} · demo-blend trust={demoTrust:0.00} frames={d.FrameCount}";
            }
        }

        // When engine capture falls short of the proposal, nudge H3/H2 up toward usefulness for lab.
        if (useDemo && engine is { FrameCount: > 0 } e)
        {
            // The bumps are one-off, at 8% for H3 and 6% for H2. They do not iterate until the
            // engine value reaches the proposal.
            float rat = Math.Max(e.H3, 1e-8f) / Math.Max(h3, 1e-8f);
            if (rat < 0.55f)
                h3 = Math.Clamp(h3 * 1.08f, 0.00012f, 0.04f);
            if (e.H2 < h2 * 0.55f)
                h2 = Math.Clamp(h2 * 1.06f, 0.00015f, 0.06f);
            note += " · engine-aware nudge";
        }

        // For push-pull power amps, an H2 above 0.55·H3 drops to 0.45·H3, and H4 is capped at
        // 0.55·H2. Example: h3 = 0.002 and h2 = 0.0015 give h2 = 0.0009 and h4 ≤ 0.000495.
        if (prof != null && TubeAmpCatalog.IsPushPullPower(amp))
        {
            if (h2 > h3 * 0.55f)
                h2 = h3 * 0.45f;
            h4 = Math.Min(h4, h2 * 0.55f);
        }
        // This runs after the push-pull rule. If both apply, H2 ends at 2.2·H3, because the value
        // lowered above is below 1.5·H3.
        if (prof != null && (prof.Value.Bottle is TubeModelId.B845))
        {
            if (h2 < h3 * 1.5f)
                h2 = Math.Max(h2, h3 * 2.2f);
            h4 = Math.Max(h4, h2 * 0.1f);
        }

        // FundRms always comes from the catalog, never from the demo.
        var proposed = new TubeSignatureCalibrator.HarmonicTarget
        {
            H2 = Math.Clamp(h2, 0.0001f, 0.08f),
            H3 = Math.Clamp(h3, 0.0001f, 0.05f),
            H4 = Math.Clamp(h4, 0.00005f, 0.02f),
            Imd = Math.Clamp(imd, 0.0002f, 0.05f),
            FundRms = cat.FundRms,
            Note = note
        };

        // The demo numbers appear in the report whenever a demo was passed, even if it was
        // rejected as too clean.
        var sb = new StringBuilder();
        sb.Append(prof?.ShortName ?? amp.ToString());
        sb.Append($" catalog H2/H3={cat.H2:0.####}/{cat.H3:0.####}");
        sb.Append($" → proposed {proposed.H2:0.####}/{proposed.H3:0.####}");
        if (demo != null)
        {
            var dd = demo.Value;
            sb.Append($" · demo {dd.H2:0.####}/{dd.H3:0.####} @f0≈{dd.F0Hz:0}Hz n={dd.FrameCount}");
        }

        return new MatchResult
        {
            Amp = amp,
            Catalog = cat,
            Proposed = proposed,
            DemoFeatures = demo,
            EngineFeatures = engine,
            Report = sb.ToString()
        };
    }

    /// <summary>Run the amp's tube stage on dry mono (up to 12 s) and analyse output harmonics.</summary>
    public static HarmonicFeatures AnalyseEngineAmp(TubeAmpId amp, ReadOnlySpan<float> dryMono, int sampleRate)
    {
        // Between 256 and 2047 samples, this passes but AnalyseMono then returns its "too short"
        // result.
        amp = TubeAmpCatalog.Normalize(amp);
        if (amp == TubeAmpId.None || dryMono.Length < 256)
            return new HarmonicFeatures { Note = "no amp / short" };

        // The input is capped at 12 s. It is copied into an array because TubeStage.Process works
        // in place on arrays, and the input span is read-only.
        int n = Math.Min(dryMono.Length, sampleRate * 12);
        var work = new float[n];
        dryMono.Slice(0, n).CopyTo(work.AsSpan());

        // A new stage per call means no filter or oversampler state carries over from earlier
        // analyses. Drive comes from the profile, or is 0.5 without one.
        var stage = new TubeStage();
        stage.Configure(sampleRate, 1);
        stage.Enabled = true;
        stage.HighFidelityOversampling = true;
        stage.ActiveAmp = amp;
        var prof = TubeAmpCatalog.Get(amp);
        stage.Drive = prof?.Drive ?? 0.5f;

        // Chunk process for determinism
        for (int i = 0; i < work.Length; i += 2048)
        {
            // The last block may be shorter. For example, 5000 samples are processed as 2048, 2048
            // and 904.
            int len = Math.Min(2048, work.Length - i);
            var chunk = new float[len];
            Array.Copy(work, i, chunk, 0, len);
            stage.Process(chunk);
            Array.Copy(chunk, 0, work, i, len);
        }

        return AnalyseMono(work, sampleRate, $"engine {amp}");
    }

    /// <summary>Smoke helper: engine analyse path at 1 kHz sine, used as both demo and engine features.</summary>
    public static MatchResult SelfTest(TubeAmpId amp, int sampleRate = 48000, float seconds = 2f)
    {
        // The same engine features are passed as both demo and engine, so the engine nudge
        // compares the proposal against the very measurement it came from.
        int n = (int)(sampleRate * seconds);
        var dry = new float[n];
        for (int i = 0; i < n; i++)
            dry[i] = 0.28f * MathF.Sin(2f * MathF.PI * 1000f * i / sampleRate);
        var eng = AnalyseEngineAmp(amp, dry, sampleRate);
        return MatchAmp(amp, eng, eng, 0.35f);
    }

    private static float Rms(ReadOnlySpan<float> x)
    {
        double s = 0;
        for (int i = 0; i < x.Length; i++)
            s += x[i] * x[i];
        // The sum is kept in double, and an empty span gives 0 instead of dividing by zero.
        return (float)Math.Sqrt(s / Math.Max(1, x.Length));
    }

    /// <summary>
    /// Returns the upper-middle element for even counts and 0 for an empty list. It sorts a copy,
    /// so the caller's list keeps its order.
    /// </summary>
    private static float Median(List<float> v)
    {
        if (v.Count == 0)
            return 0;
        var a = v.ToArray();
        Array.Sort(a);
        return a[a.Length / 2];
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Each input is floored at 1e-12, so the result is never zero, even for zero or negative
    /// inputs.
    /// </summary>
    private static float GeometricMean(float a, float b) =>
        MathF.Sqrt(Math.Max(1e-12f, a) * Math.Max(1e-12f, b));

    /// <summary>
    /// Slides a window of want samples in quarter-window steps and returns the one with the most
    /// energy. Ties keep the earliest window, and all-zero input returns the first window.
    /// </summary>
    private static ReadOnlySpan<float> PeakRegion(ReadOnlySpan<float> mono, int want)
    {
        want = Math.Min(want, mono.Length);
        if (mono.Length <= want)
            return mono;
        int best = 0;
        double bestE = 0;
        // The step is at least 1, so a small want still advances the loop.
        int step = Math.Max(1, want / 4);
        for (int i = 0; i + want <= mono.Length; i += step)
        {
            double e = 0;
            for (int j = 0; j < want; j++)
                e += mono[i + j] * mono[i + j];
            if (e > bestE)
            {
                bestE = e;
                best = i;
            }
        }

        return mono.Slice(best, want);
    }

    /// <summary>
    /// Makes a coarse 5 Hz scan over 80–1200 Hz, then refines ±4 Hz in 0.5 Hz steps, kept within
    /// 70–1300 Hz. Autocorrelation is used only when every scanned magnitude is at most 1e-7.
    /// </summary>
    private static float EstimateF0(ReadOnlySpan<float> win, int sr)
    {
        // Goertzel tone search 80–1200 Hz
        float bestF = 0, bestM = 0;
        for (float f = 80; f <= 1200; f += 5f)
        {
            float m = GoertzelMag(win, sr, f);
            if (m > bestM)
            {
                bestM = m;
                bestF = f;
            }
        }

        if (bestF > 0 && bestM > 1e-7f)
        {
            // refine
            float lo = Math.Max(70, bestF - 4), hi = Math.Min(1300, bestF + 4);
            for (float f = lo; f <= hi; f += 0.5f)
            {
                float m = GoertzelMag(win, sr, f);
                if (m > bestM)
                {
                    bestM = m;
                    bestF = f;
                }
            }

            return bestF;
        }

        // Autocorrelation fallback
        int minLag = Math.Max(2, sr / 1400);
        int maxLag = Math.Min(win.Length / 2 - 1, sr / 70);
        // An empty lag range, as at very low rates or in short windows, returns a fixed 1000 Hz.
        if (maxLag <= minLag)
            return 1000f;
        int bestLag = minLag;
        double best = double.MinValue;
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            double s = 0;
            int len = win.Length - lag;
            for (int i = 0; i < len; i++)
                s += win[i] * win[i + lag];
            // Each lag sum is divided by its overlap length, so longer lags with fewer products
            // are not penalised.
            s /= len;
            if (s > best)
            {
                best = s;
                bestLag = lag;
            }
        }

        return sr / (float)bestLag;
    }

    /// <summary>
    /// Any harmonic at or above 0.48·sr reads as 0. For example, at 8 kHz with f0 = 1000, H4 at
    /// 4000 Hz is ≥ 3840 and returns 0.
    /// </summary>
    private static (float fund, float h2, float h3, float h4) GoertzelHarmonics(ReadOnlySpan<float> x, int sr, float f0)
    {
        float fd = GoertzelMag(x, sr, f0);
        float h2 = GoertzelMag(x, sr, f0 * 2f);
        float h3 = GoertzelMag(x, sr, f0 * 3f);
        float h4 = GoertzelMag(x, sr, f0 * 4f);
        return (fd, h2, h3, h4);
    }

    /// <summary>
    /// This is a single-bin Goertzel over a Hann-windowed input, divided by n so windows of
    /// different lengths give comparable magnitudes. Out-of-range frequencies return 0.
    /// </summary>
    private static float GoertzelMag(ReadOnlySpan<float> x, int sr, float freq)
    {
        if (freq <= 0 || freq >= sr * 0.48f)
            return 0;
        double w = 2.0 * Math.PI * freq / sr;
        double coeff = 2.0 * Math.Cos(w);
        double s1 = 0, s2 = 0;
        int n = x.Length;
        for (int i = 0; i < n; i++)
        {
            double hann = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / Math.Max(1, n - 1));
            double s0 = x[i] * hann + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }

        // Computes the squared magnitude from the last two states. Max(0, …) guards against a tiny
        // negative caused by rounding.
        double mag2 = s1 * s1 + s2 * s2 - coeff * s1 * s2;
        return (float)Math.Sqrt(Math.Max(0, mag2)) / n;
    }

    /// <summary>Load WAV float, 16-bit or 24-bit PCM; channels averaged to mono.</summary>
    public static (float[] mono, int sampleRate) LoadWavMono(string path)
    {
        // Reads RIFF/WAVE, walks the chunks to the data chunk, and averages the channels per
        // frame. Without a fmt chunk it assumes 16-bit PCM mono at 48 kHz.
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "RIFF")
            throw new InvalidDataException("Not RIFF/WAV: " + path);
        br.ReadInt32();
        if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "WAVE")
            throw new InvalidDataException("Not WAVE: " + path);
        short fmt = 1, ch = 1, bps = 16;
        int sr = 48000;
        int dataLen = 0;
        long dataPos = 0;
        while (fs.Position + 8 <= fs.Length)
        {
            string id = Encoding.ASCII.GetString(br.ReadBytes(4));
            int size = br.ReadInt32();
            if (size < 0)
                throw new InvalidDataException("Bad chunk size: " + path);
            long next = fs.Position + size;
            if (id == "fmt ")
            {
                // Only the first 16 fmt bytes are read. The seek to next below skips any extension
                // bytes.
                fmt = br.ReadInt16();
                ch = br.ReadInt16();
                sr = br.ReadInt32();
                br.ReadInt32();
                br.ReadInt16();
                bps = br.ReadInt16();
            }
            else if (id == "data")
            {
                dataPos = fs.Position;
                dataLen = size;
                break;
            }

            // RIFF chunks are padded to an even length, so an odd size skips one pad byte.
            fs.Position = next + (size & 1);
        }

        if (dataPos == 0 || dataLen <= 0)
            throw new InvalidDataException("No data chunk: " + path);

        fs.Position = dataPos;
        // A truncated file gives fewer bytes. Frame counts come from raw.Length, and any trailing
        // partial frame is dropped by integer division.
        var raw = br.ReadBytes(dataLen);
        int channels = Math.Max(1, (int)ch);
        float[] mono;

        // Float data needs format tag 3. The 16- and 24-bit branches check only the bit depth.
        if (fmt == 3 && bps == 32)
        {
            int frames = raw.Length / (4 * channels);
            mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float acc = 0;
                for (int c = 0; c < channels; c++)
                    acc += BitConverter.ToSingle(raw, (i * channels + c) * 4);
                mono[i] = acc / channels;
            }
        }
        else if (bps == PcmFormat.BitsS16)
        {
            int frames = raw.Length / (2 * channels);
            mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float acc = 0;
                for (int c = 0; c < channels; c++)
                {
                    short s = BitConverter.ToInt16(raw, (i * channels + c) * 2);
                    // Dividing by 32768 maps −32768 to exactly −1.0 and 32767 to just under 1.0.
                    acc += s / 32768f;
                }

                mono[i] = acc / channels;
            }
        }
        else if (bps == PcmFormat.BitsS24)
        {
            int frames = raw.Length / (3 * channels);
            mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float acc = 0;
                for (int c = 0; c < channels; c++)
                {
                    int o = (i * channels + c) * 3;
                    // Assembles the 24-bit little-endian sample and sign-extends from bit 23.
                    // Bytes 00 00 80 give 0x800000, which becomes −8388608 and then −1.0.
                    int v = raw[o] | (raw[o + 1] << 8) | (raw[o + 2] << 16);
                    if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                    acc += v / 8388608f;
                }
                mono[i] = acc / channels;
            }
        }
        else
            throw new InvalidDataException($"Unsupported WAV format={fmt} bits={bps}");

        return (mono, sr);
    }

    /// <summary>
    /// Writes a 44-byte canonical header, 16-bit PCM mono, then samples scaled by 32767. Values
    /// beyond ±1 saturate, and the cast truncates toward zero.
    /// </summary>
    public static void WriteWavMono16(string path, ReadOnlySpan<float> mono, int sampleRate)
    {
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        int n = mono.Length;
        int dataLen = n * 2;
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is the 36 header bytes after this field plus the data. dataLen is always
        // even, so no pad byte is needed.
        bw.Write(36 + dataLen);
        bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(sampleRate);
        bw.Write(sampleRate * 2);
        bw.Write((short)2);
        bw.Write((short)PcmFormat.BitsS16);
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(dataLen);
        for (int i = 0; i < n; i++)
        {
            short s = (short)Math.Clamp((int)(mono[i] * 32767f), short.MinValue, short.MaxValue);
            bw.Write(s);
        }
    }
}

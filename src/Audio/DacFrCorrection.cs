/*
 * Applies a frequency-response correction to interleaved float audio in place, using either a
 * chain of peaking biquads built from frequency/gain points or one FIR impulse convolved per
 * channel. Each Load method parses its source (a computed inverse-sinc curve, GraphicEQ or column
 * text, a WAV impulse, or caller points), sets the filters and the ProfileId/Label/Detail strings.
 * Point curves go through BuildFromPoints, which replaces any FIR, and a WAV impulse replaces the
 * biquads. Configure gives the channel count that sizes per-channel state and the rate the biquads
 * are designed at. Process does nothing until Enabled is set and a load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio;

/// <summary>
/// Optional listener / DAC frequency-response correction after <see cref="DspChain" /> EQ.
/// Not user EQ duplication: uses technical correction curves (REW, AutoEQ, squig.link exports)
/// or approximate ZOH/sinc pre-emphasis for unfiltered NOS output.
/// </summary>
public sealed class DacFrCorrection
{
    /// <summary>
    /// Upper bound on the peaking sections BuildFromPoints designs, however many input points are
    /// given.
    /// </summary>
    public const int MaxBiquads = 12;
    /// <summary>
    /// Longest impulse LoadFirWav keeps; longer WAV data is cut to its first 4096 frames.
    /// </summary>
    public const int MaxFirTaps = 4096;

    /// <summary>
    /// When this holds more than one tap, Process uses convolution instead of the biquads.
    /// </summary>
    private float[]? _fir;
    /// <summary>
    /// One circular history of fir.Length samples per channel, stored back to back (channel c
    /// starts at c * taps); _firPos is the write index shared by all of them.
    /// </summary>
    private float[]? _firHist;
    private int _firPos;
    /// <summary>
    /// Set only by a successful point build or FIR load; while false, IsActive stays off even if
    /// Enabled is true.
    /// </summary>
    private bool _ready;
    private int _sampleRate = 48_000;
    private int _channels = 2;
    private BiquadCoeffs[] _coeffs = Array.Empty<BiquadCoeffs>();
    /// <summary>
    /// _states[b][c] holds the filter memory of band b for channel c, so it must be rebuilt
    /// whenever the band count or the channel count changes.
    /// </summary>
    private BiquadState[][] _states = Array.Empty<BiquadState[]>();
    /// <summary>
    /// Linear output gain from the makeup dB of the last point build, e.g. -0.4 dB gives about
    /// 0.955; FIR loads set it to 1.
    /// </summary>
    private float _makeupLin = 1f;

    public string ProfileId { get; private set; } = "";
    public string Label { get; private set; } = "DAC FR off";
    public string Detail { get; private set; } = "";
    public bool Enabled { get; set; }
    /// <summary>
    /// LoadBuiltInFlat leaves this false because it clears _ready and Enabled.
    /// </summary>
    public bool IsActive => Enabled && _ready && (_coeffs.Length > 0 || (_fir is { Length: > 1 }));

    public int BandCount => _coeffs.Length;
    public int FirTaps => _fir?.Length ?? 0;

    public void Configure(int sampleRate, int channels)
    {
        // Rates below 8000 Hz and channel counts below 1 are raised, so the state arrays and
        // biquad designs always get usable values.
        sampleRate = Math.Max(8000, sampleRate);
        channels = Math.Max(1, channels);
        // Returning early keeps the existing filter memory; the length check still forces a
        // rebuild whenever the state array does not match the band count.
        if (_sampleRate == sampleRate && _channels == channels && _states.Length == _coeffs.Length)
            return;
        _sampleRate = sampleRate;
        _channels = channels;
        // Resets all biquad memory and reallocates the FIR history for the new channel count.
        RebuildStates();
        // The built-in inverse-sinc curve depends on the sample rate, so it is recomputed and its
        // biquads redesigned at the new rate.
        if (ProfileId.StartsWith("builtin:", StringComparison.Ordinal)
            && ProfileId.Contains("nos-sinc", StringComparison.Ordinal))
            LoadBuiltInNosSincMild();
    }

    /// <summary>
    /// Drops biquad and FIR data and restores the off labels; Enabled is left as it is, but
    /// IsActive turns false because _ready is cleared.
    /// </summary>
    public void Clear()
    {
        _coeffs = Array.Empty<BiquadCoeffs>();
        _states = Array.Empty<BiquadState[]>();
        _fir = null;
        _firHist = null;
        _firPos = 0;
        _ready = false;
        ProfileId = "";
        Label = "DAC FR off";
        Detail = "";
        _makeupLin = 1f;
    }

    /// <summary>Apply correction in-place (post-EQ, pre–upsample SRC).</summary>
    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty)
            return;
        int ch = _channels;
        int n = interleaved.Length;
        // A buffer shorter than one frame is left untouched.
        if (n < ch)
            return;

        // User FIR first (mono per channel), then minimum-phase biquads are unnecessary in FIR mode
        if (_fir is { Length: > 1 })
        {
            // FIR mode returns here, so the biquads and the separate makeup loop below are
            // skipped; ProcessFir applies _makeupLin itself.
            ProcessFir(interleaved, _fir);
            return;
        }

        // Each band runs over the whole buffer before the next band starts; the result matches a
        // per-sample cascade because each band keeps its own per-channel state.
        for (int b = 0; b < _coeffs.Length; b++)
        {
            ref readonly var c = ref _coeffs[b];
            var states = _states[b];
            for (int i = 0; i < n; i += ch)
            {
                for (int ci = 0; ci < ch; ci++)
                    interleaved[i + ci] = states[ci].Process(in c, interleaved[i + ci]);
            }
        }

        // The makeup pass is skipped when the gain is within 1e-5 of unity.
        if (Math.Abs(_makeupLin - 1f) > 1e-5f)
        {
            float m = _makeupLin;
            for (int i = 0; i < n; i++)
                interleaved[i] *= m;
        }
    }

    /// <summary>Mono convolution; each channel has its own history ring and uses the same impulse.</summary>
    private void ProcessFir(Span<float> interleaved, float[] fir)
    {
        int ch = _channels;
        int taps = fir.Length;
        var hist = _firHist!;
        int pos = _firPos;
        int n = interleaved.Length;
        // Each frame writes its sample at pos in that channel's ring, then reads backwards so
        // fir[t] multiplies the sample from t frames earlier; with taps = 8 and pos = 2 the reads
        // go 2,1,0,7,6,5,4,3.
        for (int i = 0; i < n; i += ch)
        {
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[i + c];
                int hb = c * taps;
                // write current sample at history[pos]
                hist[hb + pos] = x;
                // The sum is kept in double to limit rounding over as many as 4096 products.
                double acc = 0;
                int j = pos;
                for (int t = 0; t < taps; t++)
                {
                    acc += hist[hb + j] * fir[t];
                    j--;
                    if (j < 0) j = taps - 1;
                }
                interleaved[i + c] = (float)(acc * _makeupLin);
            }
            // pos advances once per frame, not per sample, because all channels share the same
            // write index into their own rings.
            pos++;
            if (pos >= taps) pos = 0;
        }
        // Stored so the next buffer continues the convolution where this one ended.
        _firPos = pos;
    }

    /// <summary>
    /// Approximate zero-order-hold + sinc droop compensation for unfiltered R2R/NOS.
    /// <para><b>Note:</b> DSP devices that use a fixed sinc filter can benefit from correction;
    /// delta-sigma chips are often flat in 0–20 kHz but may roll off above ~24 kHz — use measured FIR/curve when available.</para>
    /// </summary>
    public bool LoadBuiltInNosSincMild()
    {
        // Falls back to 48000 Hz when no rate is stored.
        int fs = _sampleRate > 0 ? _sampleRate : 48_000;
        double nyq = fs * 0.5;
        double[] freqs = { 1000, 2000, 4000, 6000, 8000, 10000, 12000, 14000, 16000, 18000 };
        var gains = new double[freqs.Length];
        for (int i = 0; i < freqs.Length; i++)
        {
            // Points are capped at 0.48 of Nyquist, which is 11520 Hz at 48 kHz, so at that rate
            // every point from 12000 Hz up collapses onto 11520 Hz with the same gain.
            double f = Math.Min(freqs[i], nyq * 0.48);
            double x = f / fs;
            // ZOH rectangular pulse: |H(f)| ~ sinc(π f / fs) — pre-emphasis is inverse of droop in dB
            double mag = x < 1e-9 ? 1.0 : Math.Sin(Math.PI * x) / (Math.PI * x);
            double droopDb = -20.0 * Math.Log10(Math.Max(mag, 1e-6));
            // mild: cap at ~+2.5 dB and keep bass ~0
            gains[i] = Math.Clamp(droopDb * 0.55, 0, 2.5);
            // Writing back the capped frequency keeps each point at the frequency its gain was
            // computed for.
            freqs[i] = f;
        }
        // The -0.4 dB makeup lowers the overall level after the boosts.
        if (!BuildFromPoints(freqs, gains, makeupDb: -0.4))
            return false;
        ProfileId = "builtin:nos-sinc-mild";
        Label = "L3 NOS inverse-sinc (mild)";
        Detail = "Mathematical ZOH/sinc pre-emphasis for unfiltered R2R/NOS · not a brand FR scrape";
        return true;
    }

    public bool LoadBuiltInFlat()
    {
        // Clears all filters first; Enabled is then forced off, so IsActive stays false.
        Clear();
        ProfileId = "builtin:flat";
        Label = "L3 flat (no FR correction)";
        Detail = "Modern DS DACs measure flat in-band; no correction applied";
        _ready = false;
        Enabled = false;
        return true;
    }

    /// <summary>Load from AutoEQ/squig.link text (leading/trailing GraphicEQ or bare freq/gain columns).</summary>
    public bool LoadFromTextFile(string path)
    {
        // Any read or path error is swallowed and reported as false.
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;
            string text = File.ReadAllText(path);
            if (LoadFromText(text, Path.GetFileName(path)))
            {
                // Replaces the user:geq or user:rew id set by LoadFromText with one that carries
                // the full file path.
                ProfileId = "user:" + Path.GetFullPath(path);
                return true;
            }
        }
        catch { /* ignore */ }
        return false;
    }

    public bool LoadFromText(string text, string displayName = "user curve")
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // AutoEQ / squig.link: GraphicEQ: 20 -2.1; 21 -2.0; ...
        int geqIdx = text.IndexOf("GraphicEQ:", StringComparison.OrdinalIgnoreCase);
        // Only the rest of the line after the first GraphicEQ: marker is parsed; entries are
        // separated by ';' and each holds a frequency and a gain.
        if (geqIdx >= 0)
        {
            string rest = text[(geqIdx + "GraphicEQ:".Length)..];
            int nl = rest.IndexOf('\n');
            if (nl >= 0) rest = rest[..nl];
            var freqs = new List<double>();
            var gains = new List<double>();
            foreach (var part in rest.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A null separator array splits on whitespace, so "20 -2.1" gives two fields; any
                // further fields are ignored.
                var kv = part.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                if (kv.Length < 2) continue;
                if (double.TryParse(kv[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double f) &&
                    double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double g))
                {
                    freqs.Add(f);
                    // Gains are clamped to ±12 dB; frequencies are not range-checked in this
                    // branch.
                    gains.Add(Math.Clamp(g, -12, 12));
                }
            }
            // If fewer than two entries parse or the build fails, parsing falls through to the
            // column format below.
            if (freqs.Count >= 2 && BuildFromPoints(freqs.ToArray(), gains.ToArray(), 0))
            {
                ProfileId = "user:geq";
                Label = "L3 user GraphicEQ (" + displayName + ")";
                Detail = $"{freqs.Count} bands from AutoEQ/GraphicEQ text";
                return true;
            }
        }

        // Plain freq/gain columns
        var f2 = new List<double>();
        var g2 = new List<double>();
        // Splitting on '\n' alone also handles CRLF text, because Trim removes the trailing '\r'.
        foreach (string line in text.Split('\n'))
        {
            string t = line.Trim();
            // Lines starting with '#', '*', ';' or GraphicEQ are skipped as comments or headers.
            if (t.Length == 0 || t[0] == '#' || t[0] == '*' || t[0] == ';' || t.StartsWith("GraphicEQ", StringComparison.OrdinalIgnoreCase))
                continue;
            // Columns may be separated by space, tab or comma; only the first two are read, so
            // extra columns do not stop a line from parsing.
            var parts = t.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Only frequencies from 5 Hz to 96 kHz are kept.
            if (parts.Length >= 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double hz) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double db) &&
                hz is >= 5 and <= 96000)
            {
                f2.Add(hz);
                g2.Add(Math.Clamp(db, -12, 12));
            }
        }
        if (f2.Count >= 2 && BuildFromPoints(f2.ToArray(), g2.ToArray(), 0))
        {
            ProfileId = "user:rew";
            Label = "L3 user FR (" + displayName + ")";
            Detail = $"{f2.Count} points · REW/text curve · ±12 dB clamp";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Load a 16-bit / 32-bit float mono FIR impulse from WAV.
    /// Takes the first channel if multichannel; resamples assumed at SR from WAV header (no file resample).
    /// </summary>
    public bool LoadFirWav(string path)
    {
        // Any failure, including a truncated file, returns false before the current filters are
        // replaced.
        try
        {
            if (!File.Exists(path)) return false;
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            if (new string(br.ReadChars(4)) != "RIFF") return false;
            // The RIFF size field is ignored; the chunk loop relies on the stream length instead.
            br.ReadInt32();
            if (new string(br.ReadChars(4)) != "WAVE") return false;
            short audioFmt = 0, ch = 0, bits = 0;
            int wavRate = 0, dataLen = 0;
            long dataPos = 0;
            // Walks chunks until the data chunk, skipping every other chunk by its declared size.
            while (fs.Position + 8 <= fs.Length)
            {
                string id = new string(br.ReadChars(4));
                int chunkSize = br.ReadInt32();
                if (chunkSize < 0) return false;
                long next = fs.Position + chunkSize;
                if (id == "fmt ")
                {
                    // Reads the format tag, channel count and rate, discards the byte rate and
                    // block align, then reads the bits per sample.
                    audioFmt = br.ReadInt16();
                    ch = br.ReadInt16();
                    wavRate = br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt16();
                    bits = br.ReadInt16();
                }
                else if (id == "data")
                {
                    dataPos = fs.Position;
                    dataLen = chunkSize;
                    break;
                }
                // An odd-sized chunk is followed by one pad byte, so the next chunk starts at an
                // even offset.
                fs.Position = next + (chunkSize & 1);
            }
            if (dataPos <= 0 || dataLen <= 0 || ch < 1) return false;
            fs.Position = dataPos;
            // Bytes per frame; 24-bit stereo gives 3 * 2 = 6, so a 6000-byte data chunk holds 1000
            // frames.
            int bytesPerSample = (bits / 8) * ch;
            if (bytesPerSample <= 0) return false;
            int frames = dataLen / bytesPerSample;
            int taps = Math.Min(frames, MaxFirTaps);
            // Impulses shorter than 8 frames are rejected.
            if (taps < 8) return false;
            var fir = new float[taps];
            for (int i = 0; i < taps; i++)
            {
                float s = 0f;
                // Format tag 3 with 32 bits is read as IEEE float; 16, 24 and 32-bit integers are
                // scaled to about -1..1; any other width fails the load.
                if (audioFmt == 3 && bits == 32)
                    s = br.ReadSingle();
                else if (bits == 16)
                    s = br.ReadInt16() / 32768.0f;
                else if (bits == 24)
                {
                    byte b0 = br.ReadByte(), b1 = br.ReadByte(), b2 = br.ReadByte();
                    int v = b0 | (b1 << 8) | (b2 << 16);
                    // Sign-extends the 24-bit little-endian value before scaling.
                    if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                    s = v / 8388608.0f;
                }
                else if (bits == 32 && audioFmt == 1)
                    s = br.ReadInt32() / 2147483648.0f;
                else
                    return false;

                // The remaining channels of the frame are read and discarded, so the next read
                // starts at the next frame.
                for (int c = 1; c < ch; c++)
                {
                    if (audioFmt == 3 && bits == 32) br.ReadSingle();
                    else if (bits == 16) br.ReadInt16();
                    else if (bits == 24) { br.ReadByte(); br.ReadByte(); br.ReadByte(); }
                    else if (bits == 32) br.ReadInt32();
                }
                fir[i] = s;
            }
            // Normalize to avoid clipping (sum of |h| ≤ ~1 is typical for gain correction)
            float peak = 0;
            // Scales the impulse so its largest magnitude becomes 0.95; a peak of 0.5 gives a
            // scale of 1.9, and an all-near-zero impulse is left as is.
            foreach (float v in fir) peak = Math.Max(peak, Math.Abs(v));
            if (peak > 1e-6f)
            {
                float scale = 0.95f / peak;
                for (int i = 0; i < fir.Length; i++) fir[i] *= scale;
            }
            // Loading an FIR discards any biquads, so Process takes the convolution path.
            _coeffs = Array.Empty<BiquadCoeffs>();
            _states = Array.Empty<BiquadState[]>();
            _fir = fir;
            // The history is sized for the current channel count; a later Configure with another
            // count rebuilds it.
            _firHist = new float[Math.Max(1, _channels) * fir.Length];
            _firPos = 0;
            _makeupLin = 1f;
            _ready = true;
            // The stored rate follows the WAV header, so a later Configure with a different stream
            // rate counts as a change and resets the history.
            if (wavRate > 0) _sampleRate = wavRate;
            ProfileId = "user:fir:" + Path.GetFullPath(path);
            Label = "L3 user FIR (" + Path.GetFileName(path) + ")";
            Detail = $"{taps} taps · {wavRate} Hz · mono convolution";
            return true;
        }
        catch { return false; }
    }

    public bool LoadFromPoints(double[] freqs, double[] gainsDb, string profileId, string label, string detail,
        double makeupDb = -0.15)
    {
        // The caller supplies the profile strings; the default makeup is -0.15 dB.
        if (!BuildFromPoints(freqs, gainsDb, makeupDb)) return false;
        ProfileId = profileId;
        Label = label;
        Detail = detail;
        return true;
    }

    private bool BuildFromPoints(double[] freqs, double[] gainsDb, double makeupDb)
    {
        // Mismatched arrays or fewer than two points fail without touching the current filters.
        if (freqs.Length != gainsDb.Length || freqs.Length < 2) return false;
        // sort by freq
        var idx = Enumerable.Range(0, freqs.Length).OrderBy(i => freqs[i]).ToArray();
        var xs = idx.Select(i => freqs[i]).ToArray();
        var ys = idx.Select(i => gainsDb[i]).ToArray();

        // The band count is the point count clamped to 3..12, so 2 points still give 3 bands and
        // 30 points give 12.
        int bands = Math.Min(MaxBiquads, Math.Max(3, xs.Length));
        var pick = new List<(double f, double db)>();
        for (int b = 0; b < bands; b++)
        {
            double t = bands == 1 ? 0 : b / (double)(bands - 1);
            // log interpolation in Hz
            double f0 = xs[0], fn = xs[xs.Length - 1];
            // Band centres are spaced evenly in log frequency between the lowest point (at least
            // 20 Hz) and the highest; with points at 100 Hz and 10 kHz, 3 bands sit at 100, 1000
            // and 10000 Hz.
            double f = Math.Exp(Math.Log(Math.Max(20, f0)) * (1 - t) + Math.Log(Math.Max(fn, f0 * 1.01)) * t);
            double db = InterpolateDb(xs, ys, f);
            // After the first band, centres whose interpolated gain is under 0.05 dB are dropped.
            if (Math.Abs(db) < 0.05 && pick.Count > 0)
                continue;
            pick.Add((f, db));
        }
        if (pick.Count == 0) { Clear(); return false; }

        int fs = _sampleRate > 0 ? _sampleRate : 48_000;
        var coeffs = new List<BiquadCoeffs>();
        foreach (var (f, db) in pick)
        {
            // Gains under 0.04 dB, including a flat first band, get no section; if none remain,
            // _ready ends false and the method reports failure.
            if (Math.Abs(db) < 0.04)
                continue;
            // Keeps the centre between 20 Hz and 0.45 of the rate.
            double f0 = Math.Clamp(f, 20, fs * 0.45);
            // Larger corrections get narrower peaks: 6 dB gives Q 1.6, and from 8 dB up Q stays at
            // 1.9.
            double q = 0.7 + Math.Min(1.2, Math.Abs(db) * 0.15);
            coeffs.Add(BiquadDesign.PeakingEq(fs, f0, db, q));
        }
        // A point build replaces any FIR.
        _fir = null;
        _firHist = null;
        _coeffs = coeffs.ToArray();
        // Resets the biquad memory to match the new band count.
        RebuildStates();
        _makeupLin = (float)Math.Pow(10, makeupDb / 20.0);
        _ready = _coeffs.Length > 0;
        return _ready;
    }

    private static double InterpolateDb(double[] f, double[] g, double freq)
    {
        // Outside the point range, the gain of the nearest end point is held.
        if (freq <= f[0]) return g[0];
        if (freq >= f[^1]) return g[^1];
        for (int i = 0; i < f.Length - 1; i++)
        {
            if (freq >= f[i] && freq <= f[i + 1])
            {
                // Interpolates linearly in log frequency; between 100 Hz at 0 dB and 1000 Hz at 6
                // dB, 316 Hz gives about 3 dB. The 1e-15 avoids dividing by zero when two points
                // share a frequency.
                double t = (Math.Log(freq) - Math.Log(f[i])) / (Math.Log(f[i + 1]) - Math.Log(f[i]) + 1e-15);
                return g[i] + t * (g[i + 1] - g[i]);
            }
        }
        return 0;
    }

    private void RebuildStates()
    {
        // The new arrays start zeroed, so every band and channel restarts from silence.
        _states = new BiquadState[_coeffs.Length][];
        for (int b = 0; b < _coeffs.Length; b++)
        {
            _states[b] = new BiquadState[_channels];
            for (int c = 0; c < _channels; c++)
                _states[b][c] = default;
        }

        // The FIR history also restarts from zero at write position 0.
        if (_fir is { Length: > 0 })
        {
            _firHist = new float[_channels * _fir.Length];
            _firPos = 0;
        }
    }

    // --- optional user folder (like rt-overrides / rt-ota) ---
    public static string UserCorrectionsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxvoTo.Linux", "dac-corrections");

    /// <summary>
    /// Try to auto-load a user curve in ~/.config/IxvoTo.Linux/dac-corrections/ whose
    /// filename contains a safe form of the DAC label, e.g. <c>chord_mojo_2.txt</c>.
    /// Falls back to <paramref name="suggestedBuiltin"/> (<c>nos-sinc-mild</c> or <c>flat</c>).
    /// </summary>
    public bool TryAutoLoad(string dacLabel, string suggestedBuiltin, bool enableIfLoaded)
    {
        // The folder is created on every call, even when no file ends up matching.
        Directory.CreateDirectory(UserCorrectionsDir);
        if (!string.IsNullOrWhiteSpace(dacLabel))
        {
            string safe = MakeSafeName(dacLabel);
            // The exact names are tried in this order and the first that loads wins; .wav names go
            // to the FIR loader and the others to the text loader.
            string[] exts = { ".txt", ".geq", ".wav", ".fir.wav" };
            foreach (string ext in exts)
            {
                string p = Path.Combine(UserCorrectionsDir, safe + ext);
                if (ext.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    if (LoadFirWav(p)) { if (enableIfLoaded) Enabled = true; return true; }
                }
                else if (LoadFromTextFile(p)) { if (enableIfLoaded) Enabled = true; return true; }
            }
            // fuzzy: any file whose name contains the safe id
            try
            {
                // Then any file whose stem contains the safe name, or is contained in it, ignoring
                // case, is tried in enumeration order; for "x.fir.wav" the stem is "x.fir".
                foreach (string fn in Directory.EnumerateFiles(UserCorrectionsDir))
                {
                    string stem = Path.GetFileNameWithoutExtension(fn);
                    if (stem.Contains(safe, StringComparison.OrdinalIgnoreCase) ||
                        safe.Contains(stem, StringComparison.OrdinalIgnoreCase))
                    {
                        if (fn.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        {
                            if (LoadFirWav(fn)) { if (enableIfLoaded) Enabled = true; return true; }
                        }
                        else if (LoadFromTextFile(fn)) { if (enableIfLoaded) Enabled = true; return true; }
                    }
                }
            }
            catch { /* ignore */ }
        }

        // The built-in fallbacks run only when no user file loaded.
        if (string.Equals(suggestedBuiltin, "nos-sinc-mild", StringComparison.OrdinalIgnoreCase))
        {
            if (LoadBuiltInNosSincMild())
            {
                if (enableIfLoaded) Enabled = true;
                return true;
            }
        }
        // The flat profile is loaded but false is returned, since no correction is active; any
        // other suggestion name also returns false without loading a built-in.
        if (string.Equals(suggestedBuiltin, "flat", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(suggestedBuiltin))
        {
            LoadBuiltInFlat();
            return false;
        }
        return false;
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with '_' and trims underscores at
    /// both ends; "My DAC (v2)" becomes "My_DAC__v2".
    /// </summary>
    private static string MakeSafeName(string s) =>
        new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
}

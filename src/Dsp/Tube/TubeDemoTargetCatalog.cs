/*
 * Holds optional per-amp harmonic target overrides read from a JSON file and blends them into
 * effective targets. Overrides load lazily, under one lock, from the first file in SearchPaths
 * that parses. Rescan and SaveOverrides force a reload and clear the calibrator cache.
 * EffectiveTarget builds a base target from the literature, measurement and published-data chains,
 * or from the bottle when there is no amp, then mixes in any override 62/38.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Per-amp harmonic targets measured from Demo-IV stems (see docs/tube-iv-demo-harmonic-analysis.md).
/// Optional JSON overrides load at runtime — catalog defaults preserved when file missing.
/// </summary>
public static class TubeDemoTargetCatalog
{
    /// <summary>
    /// Mirrors the JSON file. Amps is keyed by TubeAmpId name and parsed case-insensitively on
    /// load.
    /// </summary>
    private sealed class DemoTargetsDto
    {
        public int Version { get; set; }
        public string Source { get; set; }
        public string GeneratedUtc { get; set; }
        public Dictionary<string, TargetDto> Amps { get; set; }
    }

    private sealed class TargetDto
    {
        public float H2 { get; set; }
        public float H3 { get; set; }
        public float H4 { get; set; }
        public float Imd { get; set; }
        public float FundRms { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Gate guards both fields below. A null _overrides means "not loaded yet".
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<TubeAmpId, TubeSignatureCalibrator.HarmonicTarget> _overrides;
    private static string _note = "";

    public static string LoadNote
    {
        // Reading the note triggers a load if none has happened yet.
        get { lock (Gate) { EnsureLoaded(); return _note; } }
    }

    /// <summary>Re-read disk (e.g. after user replaces tube-iv/demo-targets.json).</summary>
    public static void Rescan()
    {
        lock (Gate)
        {
            // Clearing the map makes EnsureLoaded read from disk again rather than return early.
            _overrides = null;
            EnsureLoaded();
            TubeSignatureCalibrator.ClearCache();
        }
    }

    public static TubeSignatureCalibrator.HarmonicTarget? OverrideFor(TubeAmpId amp)
    {
        // None never has an override, so it returns null without taking the lock.
        amp = TubeAmpCatalog.Normalize(amp);
        if (amp == TubeAmpId.None)
            return null;
        lock (Gate)
        {
            EnsureLoaded();
            return _overrides != null && _overrides.TryGetValue(amp, out var t) ? t : null;
        }
    }

    /// <summary>Effective target for an amp: literature → measurement → Chinese published data → demo override blend. Without an amp: bottle target plus Chinese residual.</summary>
    public static TubeSignatureCalibrator.HarmonicTarget EffectiveTarget(TubeAmpId amp, TubeModelId bottle, bool referencePre)
    {
        amp = TubeAmpCatalog.Normalize(amp);
        TubeSignatureCalibrator.HarmonicTarget baseT;
        if (amp != TubeAmpId.None)
        {
            baseT = TubeLiteratureSignature.AmpTarget(amp);
            baseT = TubeMeasurementSignature.BlendWithLiterature(baseT, amp);
            baseT = TubeChinesePublishedData.Blend(baseT, amp);
        }
        else
        {
            // referencePre only matters here. With an amp, the bottle and referencePre are
            // ignored.
            baseT = referencePre ? TubeSignatureCalibrator.TargetForReferencePre(bottle) : TubeLiteratureSignature.BottleTarget(bottle);
            var cn = TubeChinesePublishedData.ResidualForBottle(bottle);
            if (cn.HasValue)
            {
                var c = cn.Value;
                // Blends 70% base and 30% published bottle residual, each clamped. FundRms keeps
                // the base value when it exceeds 0.05.
                baseT = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = Math.Clamp(baseT.H2 * 0.7f + c.H2 * 0.3f, 0.00015f, 0.08f),
                    H3 = Math.Clamp(baseT.H3 * 0.7f + c.H3 * 0.3f, 0.00012f, 0.05f),
                    H4 = Math.Clamp(baseT.H4 * 0.7f + c.H4 * 0.3f, 0.00005f, 0.02f),
                    Imd = Math.Clamp(baseT.Imd * 0.7f + c.Imd * 0.3f, 0.00025f, 0.05f),
                    FundRms = baseT.FundRms > 0.05f ? baseT.FundRms : c.FundRms,
                    Note = baseT.Note + " · +CN bottle residual"
                };
            }
        }

        // With no amp, OverrideFor returns null, so the bottle path never gets a demo blend.
        var o = OverrideFor(amp);
        if (!o.HasValue)
            return baseT;
        var ratio = o.Value;
        // Example: base H2 0.004 and override 0.006 give 0.00248 + 0.00228 = 0.00476.
        return new TubeSignatureCalibrator.HarmonicTarget
        {
            H2 = Math.Clamp(baseT.H2 * 0.62f + ratio.H2 * 0.38f, 0.00015f, 0.08f),
            H3 = Math.Clamp(baseT.H3 * 0.62f + ratio.H3 * 0.38f, 0.00012f, 0.05f),
            H4 = Math.Clamp(baseT.H4 * 0.62f + ratio.H4 * 0.38f, 0.00005f, 0.02f),
            Imd = Math.Clamp(baseT.Imd * 0.62f + ratio.Imd * 0.38f, 0.00025f, 0.05f),
            FundRms = baseT.FundRms > 0.05f ? baseT.FundRms : ratio.FundRms,
            Note = baseT.Note + " · +demo blend"
        };
    }

    /// <summary>
    /// Keys are the enum names. After writing, Rescan reloads, but the first existing file in
    /// SearchPaths wins, so this path is used only if no earlier candidate exists.
    /// </summary>
    public static void SaveOverrides(string path, IReadOnlyDictionary<TubeAmpId, TubeSignatureCalibrator.HarmonicTarget> map, string source)
    {
        var dto = new DemoTargetsDto
        {
            Version = 1,
            Source = source,
            GeneratedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            Amps = new Dictionary<string, TargetDto>(StringComparer.OrdinalIgnoreCase)
        };
        foreach (var (amp, t) in map)
        {
            dto.Amps[amp.ToString()] = new TargetDto
            {
                H2 = t.H2, H3 = t.H3, H4 = t.H4, Imd = t.Imd, FundRms = t.FundRms, Note = t.Note
            };
        }

        var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
        // The full path is resolved first, so a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, json);
        Rescan();
    }

    /// <summary>
    /// Callers must hold Gate.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_overrides != null)
            return;
        // The empty map is set before any file is read. Even if every file fails, the disk is not
        // read again until Rescan.
        _overrides = new Dictionary<TubeAmpId, TubeSignatureCalibrator.HarmonicTarget>();
        foreach (var path in SearchPaths())
        {
            if (!File.Exists(path))
                continue;
            try
            {
                var json = File.ReadAllText(path);
                var dto = JsonSerializer.Deserialize<DemoTargetsDto>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // A file without an Amps section is skipped, and the search moves on to the next
                // path.
                if (dto?.Amps == null)
                    continue;
                int n = 0;
                foreach (var (key, t) in dto.Amps)
                {
                    // Unknown names and None are skipped. Enum.TryParse also accepts numeric
                    // strings.
                    if (!Enum.TryParse<TubeAmpId>(key, ignoreCase: true, out var amp) || amp == TubeAmpId.None)
                        continue;
                    _overrides[amp] = new TubeSignatureCalibrator.HarmonicTarget
                    {
                        H2 = t.H2,
                        H3 = t.H3,
                        H4 = t.H4,
                        Imd = t.Imd,
                        FundRms = t.FundRms > 0 ? t.FundRms : 0.15f,
                        Note = string.IsNullOrWhiteSpace(t.Note) ? "demo-targets.json · " + dto.Source : t.Note
                    };
                    n++;
                }

                _note = $"Loaded {n} amp target override(s) from {path}";
                // The first file that parses ends the search, even if none of its keys matched an
                // amp.
                return;
            }
            catch (Exception ex)
            {
                _note = "demo-targets load failed: " + ex.Message;
            }
        }

        _note = "No demo-targets.json — using catalog HarmonicTarget defaults";
    }

    /// <summary>
    /// Paths run from app data, to the app base directory, to the current directory. Each group
    /// sits in its own try, so a failing lookup drops only that group. The same file can appear
    /// twice when the base and current directories match.
    /// </summary>
    public static IReadOnlyList<string> SearchPaths()
    {
        var list = new List<string>();
        try
        {
            var ld = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            list.Add(Path.Combine(ld, "IxvoTo.Linux", "tube-iv", "demo-targets.json"));
        }
        catch
        {
        }

        try
        {
            var baseDir = AppContext.BaseDirectory;
            list.Add(Path.Combine(baseDir, "tube-iv", "demo-targets.json"));
            list.Add(Path.Combine(baseDir, "data", "tube-iv", "demo-targets.json"));
        }
        catch
        {
        }

        try
        {
            var cwd = Directory.GetCurrentDirectory();
            list.Add(Path.Combine(cwd, "tube-iv", "demo-targets.json"));
            list.Add(Path.Combine(cwd, "data", "tube-iv", "demo-targets.json"));
        }
        catch
        {
        }

        return list;
    }
}

/*
 * Builds the plate-current point set used for a tube model, taking external measurement files
 * found on disk first, then built-in datasheet points plus typical-operation anchors, then bare
 * datasheet seeds. Scanning is lazy and shared. The first call to PointsFor, ScanNote or
 * HasExternalMeasurement runs EnsureScanned under the Gate lock. That scan walks
 * SearchDirectories, names each file's model with InferModelId, loads it with
 * UTracerData.LoadFile, and keeps the largest set per model in External until Rescan clears it.
 * PointsFor then picks a source in a fixed order, often densifying the points through
 * TubeIvApproximate. It returns a provenance note and a flag saying whether external file data fed
 * the result.
 */
using IxvoTo.Core.Models;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Measured I/V points preferred over analytic Koren when the user supplies dumps (.utd/.csv).
/// </summary>
public static class TubeMeasuredIv
{
    /// <summary>Candidate directories checked for external measurement files.</summary>
    public static IReadOnlyList<string> SearchDirectories()
    {
        // Directories are added in the order EnsureScanned visits them. A later directory only
        // replaces an earlier one's set for the same model when its file has more points.
        var list = new List<string>();
        // Each location sits in its own try block, so if one base path cannot be resolved only its
        // entries are lost and the others are still searched.
        try
        {
            // First candidate is a tube-iv folder under the per-user application-data folder,
            // where user dumps are expected.
            var local = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxvoTo.Linux",
                "tube-iv");
            list.Add(local);
        }
        catch { /* ignore */ }

        try
        {
            // Two layouts are accepted beside the application binaries: a flat tube-iv folder and
            // one nested under data.
            var baseDir = AppContext.BaseDirectory;
            list.Add(Path.Combine(baseDir, "tube-iv"));
            list.Add(Path.Combine(baseDir, "data", "tube-iv"));
        }
        catch { /* ignore */ }

        try
        {
            // The working directory can equal the base directory, which would list the same
            // folders twice. That is harmless: rereading a file never replaces a set of equal
            // size, and loadedCount only counts new models.
            var cwd = Directory.GetCurrentDirectory();
            list.Add(Path.Combine(cwd, "tube-iv"));
            list.Add(Path.Combine(cwd, "data", "tube-iv"));
        }
        catch { /* ignore */ }

        return list;
    }

    /// <summary>
    /// Gate guards External, _scanned and _scanNote. Every public member that reads them takes the
    /// lock before calling EnsureScanned.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Holds at most one measurement set per model: the one with the most points seen during the
    /// scan.
    /// </summary>
    private static readonly Dictionary<TubeModelId, UTracerData.MeasurementSet> External = new();
    /// <summary>
    /// Set to true at the very start of a scan. A scan is therefore not repeated, even one that
    /// stopped partway, until Rescan resets the flag.
    /// </summary>
    private static bool _scanned;
    /// <summary>
    /// Filled in at the end of EnsureScanned, so readers go through ScanNote, which scans first.
    /// </summary>
    private static string _scanNote = "";

    /// <summary>Reload from disk (call after tube change or adding files).</summary>
    public static void Rescan()
    {
        // Clearing and rescanning inside one lock means no other caller ever sees the emptied
        // cache between the two steps.
        lock (Gate)
        {
            External.Clear();
            _scanned = false;
            EnsureScanned();
        }
    }

    /// <summary>Human-readable scan summary for UI status line.</summary>
    public static string ScanNote
    {
        get
        {
            lock (Gate)
            {
                // Reading the note is enough to trigger the first disk scan.
                EnsureScanned();
                return _scanNote;
            }
        }
    }

    /// <summary>
    /// Best available measured/datasheet IV for the tube: external files first, then embedded
    /// measurement-class curves, then Koren-shaped datasheet seeds.
    /// </summary>
    public static (KorenCurveFit.CurvePoint[] Points, string Note, bool FromExternalFile)
        PointsFor(TubeModelId id)
    {
        // All later External lookups and EL84 comparisons in this method use the normalized id.
        id = TubeModelProfile.Normalize(id);
        lock (Gate)
        {
            EnsureScanned();

            KorenCurveFit.CurvePoint[]? measured = null;
            string? measNote = null;

            // A set must have at least four raw entries and still four after ToCurvePoints
            // conversion before it counts as measured. Otherwise measured stays null and later
            // branches fall through to EL84 transfer or embedded data.
            if (External.TryGetValue(id, out var m) && m.Count >= 4)
            {
                var pts = m.ToCurvePoints(true, 0.02f);
                if (pts.Length >= 4)
                {
                    measured = pts;
                    measNote = $"{m.SourceNote} ({pts.Length} pts)";
                }
            }

            // First branch, for measured power multi-grid tubes other than the EL84. Their points
            // are always densified with the synthetic mesh, and the method returns here.
            if (measured != null && measured.Length >= 4 && measNote != null
                && TubeIvApproximate.IsPowerMultiGrid(id) && id != TubeModelId.El84)
            {
                var mergedPts = measured;
                var mergedNote = measNote;
                mergedPts = TubeIvApproximate.DensifyWithSynthetic(mergedPts, id);
                mergedNote += " + SPICE mesh densify";

                // Optional EL84 family morphology only for sparse dumps.
                if (TubeIvApproximate.CanFamilyTransferFromEl84(id)
                    && TryGetEl84Measured(out var el84m)
                    && el84m.Length >= 80
                    && measured.Length < 200)
                {
                    var iva = TubeIvApproximate.FamilyTransferFromEl84(el84m, id);
                    if (iva.Length >= 40)
                    {
                        mergedPts = TubeIvApproximate.MergeDigWithFamilyTransfer(mergedPts, iva);
                        mergedNote += " + 6P14P family morphology";
                    }
                }

                // The note ends with the final point count after densify and any merge. The flag
                // is true because an external file supplied the base data.
                return (mergedPts,
                    mergedNote + $" ({mergedPts.Length} pts)",
                    true);
            }

            // Second branch, for tubes without usable measured points of their own: an external
            // EL84 dump of at least 80 points is reshaped for this tube. If the transfer yields 40
            // or more points they are densified and returned. The flag stays true since the EL84
            // data came from a file.
            if ((measured == null || measured.Length < 4)
                && TubeIvApproximate.CanFamilyTransferFromEl84(id)
                && TryGetEl84Measured(out var el84)
                && el84.Length >= 80)
            {
                var iva = TubeIvApproximate.FamilyTransferFromEl84(el84, id);
                if (iva.Length >= 40)
                {
                    var diva = TubeIvApproximate.DensifyWithSynthetic(iva, id);
                    return (diva, TubeIvApproximate.FamilyTransferNote(id) + $" + mesh ({diva.Length} pts)", true);
                }
            }

            // Third branch covers measured tubes not returned above: the EL84 itself, tubes that
            // are not power multi-grid, and those whose EL84 transfer fell short. Dumps under 80
            // points are densified; 80 or more are returned exactly as loaded.
            if (measured != null && measured.Length >= 4 && measNote != null)
            {
                if (measured.Length < 80)
                {
                    var dens = TubeIvApproximate.DensifyWithSynthetic(measured, id);
                    return (dens,
                        measNote + " + Koren-synthetic densify (tone via signature cal, not EL84 I/V)",
                        true);
                }

                return (measured, measNote, true);
            }
        }

        // Embedded fallbacks (no external files needed)
        var embedded = EmbeddedMeasurementClassPoints(id);
        if (embedded.Length >= 4)
        {
            // EL84 embedded points are returned without synthetic densify.
            if (id == TubeModelId.El84)
                return (embedded, "embedded measurement-class digitization + published OP table", false);

            var densEmb = TubeIvApproximate.DensifyWithSynthetic(embedded, id);
            // The note names the SPICE tier when KorenSpiceCatalog has an entry for this tube, and
            // otherwise reports a Koren-synthetic densify. The points are densified the same way
            // in both cases.
            var spi = KorenSpiceCatalog.For(id);
            var spiceNote = spi is { } sp
                ? $" + {KorenSpiceCatalog.TierLabel(sp.Tier)} SPICE mesh"
                : " + Koren-synthetic densify";
            return (densEmb,
                "datasheet/digitization anchors" + spiceNote + " (uTracer dump overrides when present)",
                false);
        }

        // Final fallback, reached only when the embedded merge produced fewer than four points.
        var ds = KorenCurveFit.DatasheetPoints(id);
        if (ds.Length >= 4 && id != TubeModelId.El84)
        {
            var densDs = TubeIvApproximate.DensifyWithSynthetic(ds, id);
            return (densDs, "datasheet + public SPICE Koren mesh densify", false);
        }

        // Returned unchanged. The array can hold fewer than four points, and callers must cope
        // with that.
        return (ds, "datasheet / Koren-class seed points", false);
    }

    /// <summary>
    /// Reads External directly without locking or scanning, so it must only be called from inside
    /// PointsFor's lock after EnsureScanned. It accepts eight converted points, though its callers
    /// then demand 80.
    /// </summary>
    private static bool TryGetEl84Measured(out KorenCurveFit.CurvePoint[] pts)
    {
        pts = Array.Empty<KorenCurveFit.CurvePoint>();
        if (External.TryGetValue(TubeModelId.El84, out var m) && m.Count >= 4)
        {
            pts = m.ToCurvePoints(true, 0.02f);
            // pts keeps the converted array even when false is returned, but callers only use it
            // on true.
            return pts.Length >= 8;
        }

        return false;
    }

    /// <summary>
    /// Tests only the raw set size, unlike PointsFor, which also requires four points after
    /// conversion. The id is looked up exactly as given.
    /// </summary>
    public static bool HasExternalMeasurement(TubeModelId id)
    {
        lock (Gate)
        {
            EnsureScanned();
            return External.TryGetValue(id, out var m) && m.Count >= 4;
        }
    }

    /// <summary>
    /// Callers must hold Gate: this method mutates External, _scanned and _scanNote with no locking
    /// of its own.
    /// </summary>
    private static void EnsureScanned()
    {
        if (_scanned)
            return;

        // Setting the flag before the work means a scan that meets trouble is not retried on every
        // later call.
        _scanned = true;

        // Priority: XDG local first (user dumps), then app / cwd paths.
        var dirs = SearchDirectories();
        var loadedCount = 0;
        foreach (var dir in dirs)
        {
            // Missing directories are skipped quietly. A directory whose listing throws is skipped
            // as a whole.
            if (!Directory.Exists(dir))
                continue;

            string[] files;
            try
            {
                files = Directory.GetFiles(dir)
                    .Where(f =>
                    {
                        // Extensions are compared after lower-casing, so .UTD and .Csv are
                        // accepted too.
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext is ".utd" or ".udt" or ".csv" or ".txt";
                    })
                    .ToArray();
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                // The model comes only from the file name. Files with unrecognized names are
                // skipped without being opened.
                var id = InferModelId(stem);
                if (id == null)
                    continue;

                var set = UTracerData.LoadFile(file);
                // Sets with fewer than four points are discarded, so they cannot shadow a richer
                // file for the same model.
                if (set.Count < 4)
                    continue;

                // A set replaces an earlier one only when strictly larger, so on equal size the
                // earlier directory wins.
                if (External.TryGetValue(id.Value, out var existing))
                {
                    if (set.Count > existing.Count)
                        External[id.Value] = set;
                }
                else
                {
                    External[id.Value] = set;
                    // loadedCount counts distinct models, not files. Two 12AX7 files in different
                    // folders count once, and replacing a set does not add to it.
                    loadedCount++;
                }
            }
        }

        // The status line reports the number of models loaded, not the number of files.
        _scanNote = loadedCount > 0
            ? $"Loaded {loadedCount} external I/V file(s) from tube-iv/"
            : "No external .utd in tube-iv/ — using embedded measurement-class points";
    }

    /// <summary>
    /// Returns null for blank stems and for any name no rule below recognizes, and EnsureScanned
    /// then skips the file.
    /// </summary>
    public static TubeModelId? InferModelId(string stem)
    {
        if (string.IsNullOrWhiteSpace(stem))
            return null;

        // Trims, lower-cases and removes spaces, underscores and hyphens. For example,
        // "12AX7_uTracer" becomes "12ax7utracer".
        var key = stem.Trim().ToLowerInvariant()
            .Replace(" ", "")
            .Replace("_", "")
            .Replace("-", "");

        // Suffixes are tried once each in list order, so several can be stripped in turn. For
        // example, "12ax7utracer" loses "utracer" and becomes "12ax7". With "el84measureddata",
        // "measured" does not match yet, so only "data" is removed.
        foreach (var suffix in new[] { "tubemodels", "utracerjs", "utracer", "measured", "digitized", "datasheet", "triode", "pentode", "iv", "plate", "data", "nos", "rca", "ge", "sylvania" })
        {
            // A suffix is only stripped if at least three characters remain. "ax7plate" (8 > 5 +
            // 2) becomes "ax7", but "a3iv" (4 is not > 4) stays "a3iv" and maps to no model.
            if (key.EndsWith(suffix, StringComparison.Ordinal) && key.Length > suffix.Length + 2)
                key = key[..^suffix.Length];
        }

        // The DJ8 family is resolved before the main switch, first by exact alias, then by prefix,
        // so names such as "6922ei" still map to Dj8.
        if (key is "6dj8" or "6922" or "6n23" or "7308" or "dj8" or "ecc88" or "e88cc" or "6n23p" or "e188cc")
            return TubeModelId.Dj8;

        if (key.StartsWith("6n23", StringComparison.Ordinal)
            || key.StartsWith("6dj8", StringComparison.Ordinal)
            || key.StartsWith("ecc88", StringComparison.Ordinal)
            || key.StartsWith("e88cc", StringComparison.Ordinal)
            || key.StartsWith("6922", StringComparison.Ordinal))
            return TubeModelId.Dj8;

        // Arms are tried top to bottom: exact aliases first, each prefix guard after the exact
        // arms for its family. A name such as "6l6gcstr" matches no exact alias and falls to the
        // last guarded arm.
        return key switch
        {
            "12au7" or "12au7a" or "au7" or "ecc82" or "5814" or "5963" => TubeModelId.Au7,
            "12at7" or "12at7a" or "at7" or "ecc81" or "6201" => TubeModelId.At7,
            "12ax7" or "ecc83" or "12ax7a" or "ecc803" or "ax7" or "ecc803s" or "7025" or "5751"
                => TubeModelId.Ax7,
            "300b" or "b300" or "we300b" => TubeModelId.B300,
            "2a3" or "a3" or "2a3c" => TubeModelId.A3,
            "el34" or "6ca7" or "el34b" => TubeModelId.El34,
            "kt88" or "kt88ll" => TubeModelId.Kt88,
            "6550" or "6550a" or "6550c" or "kt90" => TubeModelId.U6550,
            "el84" or "6bq5" or "7189" or "e84l" or "6p14p" or "el84m"
                or "6p14pev" or "6p14per" or "6p14ppen" or "6p14ppenVs250vcda" or "6p14ppenVs250vc" => TubeModelId.El84,
            _ when key.StartsWith("6p14p", StringComparison.Ordinal) || key.StartsWith("el84", StringComparison.Ordinal)
                || key.StartsWith("6bq5", StringComparison.Ordinal) => TubeModelId.El84,
            "6sn7" or "5692" or "6n8s" or "6n8p" or "6h8c" or "6sn7gt" or "6sn7gta" or "6sn7gtb"
                or "sn7" or "6n8" or "cv181" => TubeModelId.Sn7,
            "ef86" or "6267" or "z729" or "cv2901" or "pf86" or "ef86a" => TubeModelId.Ef86,
            _ when key.StartsWith("ef86", StringComparison.Ordinal) || key.StartsWith("pf86", StringComparison.Ordinal)
                || key.StartsWith("6267", StringComparison.Ordinal) => TubeModelId.Ef86,
            "kt66" or "cv1075" or "kt66g" => TubeModelId.Kt66,
            "6l6" or "6p3" or "6l6g" or "5881" or "l6gc" or "6p3s" or "6p3p" or "6n3c" or "6l6ga"
                or "6l6gb" or "6l6gc" or "6p3se" => TubeModelId.L6Gc,
            "6sl7" or "5691" or "6n9s" or "6n9p" or "6h9c" or "6sl7gt" or "6sl7gta" or "sl7" or "6n9"
                => TubeModelId.Sl7,
            "845" or "b845" or "vt43" or "cv1067" => TubeModelId.B845,
            "5687" or "5687wb" or "ecc99" or "e99cc" or "e5687" => TubeModelId.E5687,
            "7591" or "7591a" or "7868" or "u7591" => TubeModelId.U7591,
            _ when key.StartsWith("6sn7", StringComparison.Ordinal) || key.StartsWith("ef86", StringComparison.Ordinal)
                || key.StartsWith("kt66", StringComparison.Ordinal) || key.StartsWith("6l6", StringComparison.Ordinal)
                || key.StartsWith("6550", StringComparison.Ordinal) || key.StartsWith("6sl7", StringComparison.Ordinal)
                || key.StartsWith("5687", StringComparison.Ordinal) || key.StartsWith("7591", StringComparison.Ordinal)
                || key.StartsWith("845", StringComparison.Ordinal) || key.StartsWith("ecc99", StringComparison.Ordinal)
                || key.StartsWith("6n8", StringComparison.Ordinal) || key.StartsWith("6n9", StringComparison.Ordinal)
                || key.StartsWith("6p3", StringComparison.Ordinal)
                => key.StartsWith("6sn7", StringComparison.Ordinal) || key.StartsWith("6n8", StringComparison.Ordinal) ? TubeModelId.Sn7
                    : key.StartsWith("ef86", StringComparison.Ordinal) ? TubeModelId.Ef86
                    : key.StartsWith("kt66", StringComparison.Ordinal) ? TubeModelId.Kt66
                    : key.StartsWith("6l6", StringComparison.Ordinal) || key.StartsWith("6p3", StringComparison.Ordinal) ? TubeModelId.L6Gc
                    : key.StartsWith("6550", StringComparison.Ordinal) ? TubeModelId.U6550
                    : key.StartsWith("6sl7", StringComparison.Ordinal) || key.StartsWith("6n9", StringComparison.Ordinal) ? TubeModelId.Sl7
                    : key.StartsWith("5687", StringComparison.Ordinal) || key.StartsWith("ecc99", StringComparison.Ordinal) ? TubeModelId.E5687
                    : key.StartsWith("7591", StringComparison.Ordinal) ? TubeModelId.U7591
                    : key.StartsWith("845", StringComparison.Ordinal) ? TubeModelId.B845
                    : null,
            _ => null
        };
    }

    /// <summary>
    /// Datasheet points merged with typical-operation anchors, skipping anchors that lie close
    /// to an existing datasheet point.
    /// </summary>
    public static KorenCurveFit.CurvePoint[] EmbeddedMeasurementClassPoints(TubeModelId id)
    {
        // Every datasheet point is kept. An anchor is dropped when it lies within 8 V of plate and
        // 0.35 V of grid of any datasheet point. For example, an anchor at (250, -1) is kept
        // beside a datasheet point at (250, -2) because the grids differ by 1 V.
        var baseDs = KorenCurveFit.DatasheetPoints(id);
        var extra = TypicalOperationAnchors(id);
        // Tubes without anchors get the datasheet points back as the same array, without copying.
        if (extra.Length == 0)
            return baseDs;

        var merged = new List<KorenCurveFit.CurvePoint>(baseDs.Length + extra.Length);
        merged.AddRange(baseDs);
        foreach (var p in extra)
        {
            var dup = false;
            // Anchors are checked only against datasheet points, not against each other, so two
            // close anchors are both kept.
            foreach (var d in baseDs)
            {
                if (Math.Abs(d.Vp - p.Vp) < 8f && Math.Abs(d.Vg - p.Vg) < 0.35f)
                {
                    dup = true;
                    break;
                }
            }

            if (!dup)
                merged.Add(p);
        }

        return merged.ToArray();
    }

    /// <summary>
    /// Each entry gives a plate voltage, grid voltage and plate current. Models without an entry
    /// get an empty array, and EmbeddedMeasurementClassPoints then returns the datasheet points
    /// alone.
    /// </summary>
    private static KorenCurveFit.CurvePoint[] TypicalOperationAnchors(TubeModelId id) => id switch
    {
        TubeModelId.Ax7 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 100, Vg = -1f, Ip = 0.0005f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -2f, Ip = 0.0012f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -1f, Ip = 0.0023f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -2f, Ip = 0.0021f },
            new KorenCurveFit.CurvePoint { Vp = 180, Vg = -1.5f, Ip = 0.00085f },
            new KorenCurveFit.CurvePoint { Vp = 330, Vg = -2.5f, Ip = 0.0014f }
        },
        TubeModelId.Au7 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 100, Vg = 0f, Ip = 0.0115f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -8.5f, Ip = 0.0105f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -4f, Ip = 0.0125f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = -4f, Ip = 0.007f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -10f, Ip = 0.0075f },
            new KorenCurveFit.CurvePoint { Vp = 200, Vg = -6f, Ip = 0.008f }
        },
        TubeModelId.At7 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -2f, Ip = 0.010f },
            new KorenCurveFit.CurvePoint { Vp = 100, Vg = -1f, Ip = 0.0035f },
            new KorenCurveFit.CurvePoint { Vp = 180, Vg = -1.5f, Ip = 0.0065f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -3f, Ip = 0.0055f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = 0f, Ip = 0.012f }
        },
        TubeModelId.Dj8 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 90, Vg = -1f, Ip = 0.015f },
            new KorenCurveFit.CurvePoint { Vp = 120, Vg = -1.3f, Ip = 0.015f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = -1.5f, Ip = 0.018f },
            new KorenCurveFit.CurvePoint { Vp = 100, Vg = -2f, Ip = 0.010f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = -2f, Ip = 0.014f }
        },
        TubeModelId.B300 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -61f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -61f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -70f, Ip = 0.055f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -45f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -74f, Ip = 0.040f }
        },
        TubeModelId.A3 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 200, Vg = -35f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -40f, Ip = 0.070f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -45f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -50f, Ip = 0.045f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -45f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -55f, Ip = 0.040f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -40f, Ip = 0.072f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -50f, Ip = 0.050f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -60f, Ip = 0.032f },
            new KorenCurveFit.CurvePoint { Vp = 280, Vg = -48f, Ip = 0.055f }
        },
        TubeModelId.El34 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 200, Vg = -8f, Ip = 0.075f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -10f, Ip = 0.070f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -14f, Ip = 0.052f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -12f, Ip = 0.068f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -15f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -18f, Ip = 0.048f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -15f, Ip = 0.072f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -18f, Ip = 0.070f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -22f, Ip = 0.048f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -18f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -20f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -25f, Ip = 0.042f },
            new KorenCurveFit.CurvePoint { Vp = 425, Vg = -18f, Ip = 0.052f },
            new KorenCurveFit.CurvePoint { Vp = 450, Vg = -22f, Ip = 0.048f }
        },
        TubeModelId.Kt88 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 200, Vg = -12f, Ip = 0.090f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -15f, Ip = 0.080f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -20f, Ip = 0.055f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -18f, Ip = 0.078f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -20f, Ip = 0.075f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -22f, Ip = 0.075f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -28f, Ip = 0.050f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -25f, Ip = 0.070f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -28f, Ip = 0.070f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -32f, Ip = 0.052f },
            new KorenCurveFit.CurvePoint { Vp = 450, Vg = -28f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 450, Vg = -30f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 450, Vg = -35f, Ip = 0.045f },
            new KorenCurveFit.CurvePoint { Vp = 500, Vg = -32f, Ip = 0.050f }
        },
        TubeModelId.El84 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -7.3f, Ip = 0.048f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -5f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 200, Vg = -7.3f, Ip = 0.038f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -8f, Ip = 0.050f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = -4f, Ip = 0.055f }
        },
        TubeModelId.Sn7 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 100, Vg = 0f, Ip = 0.010f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -8f, Ip = 0.009f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -4f, Ip = 0.0125f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -10f, Ip = 0.007f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = -4f, Ip = 0.008f }
        },
        TubeModelId.Ef86 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 100, Vg = -1f, Ip = 0.004f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -2.2f, Ip = 0.003f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -1f, Ip = 0.0055f },
            new KorenCurveFit.CurvePoint { Vp = 200, Vg = -2f, Ip = 0.0025f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -3f, Ip = 0.002f }
        },
        TubeModelId.Kt66 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -20f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -32f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -25f, Ip = 0.065f },
            new KorenCurveFit.CurvePoint { Vp = 450, Vg = -35f, Ip = 0.050f }
        },
        TubeModelId.U6550 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -15f, Ip = 0.085f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -28f, Ip = 0.075f },
            new KorenCurveFit.CurvePoint { Vp = 450, Vg = -30f, Ip = 0.070f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -22f, Ip = 0.080f }
        },
        TubeModelId.L6Gc => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -14f, Ip = 0.072f },
            new KorenCurveFit.CurvePoint { Vp = 360, Vg = -22.5f, Ip = 0.054f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -18f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -25f, Ip = 0.048f }
        },
        TubeModelId.Sl7 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 100, Vg = -1f, Ip = 0.0008f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -2f, Ip = 0.0023f },
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -1f, Ip = 0.0038f },
            new KorenCurveFit.CurvePoint { Vp = 300, Vg = -2.5f, Ip = 0.0018f },
            new KorenCurveFit.CurvePoint { Vp = 180, Vg = -1.5f, Ip = 0.0015f }
        },
        TubeModelId.B845 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 750, Vg = -80f, Ip = 0.055f },
            new KorenCurveFit.CurvePoint { Vp = 1000, Vg = -100f, Ip = 0.060f },
            new KorenCurveFit.CurvePoint { Vp = 1000, Vg = -90f, Ip = 0.075f },
            new KorenCurveFit.CurvePoint { Vp = 1250, Vg = -110f, Ip = 0.050f },
            new KorenCurveFit.CurvePoint { Vp = 900, Vg = -95f, Ip = 0.058f }
        },
        TubeModelId.E5687 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 90, Vg = -3f, Ip = 0.022f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = -5.5f, Ip = 0.022f },
            new KorenCurveFit.CurvePoint { Vp = 150, Vg = -3f, Ip = 0.030f },
            new KorenCurveFit.CurvePoint { Vp = 200, Vg = -7f, Ip = 0.018f },
            new KorenCurveFit.CurvePoint { Vp = 120, Vg = -4f, Ip = 0.025f }
        },
        TubeModelId.U7591 => new[]
        {
            new KorenCurveFit.CurvePoint { Vp = 250, Vg = -12f, Ip = 0.055f },
            new KorenCurveFit.CurvePoint { Vp = 350, Vg = -15f, Ip = 0.055f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -17f, Ip = 0.050f },
            new KorenCurveFit.CurvePoint { Vp = 400, Vg = -20f, Ip = 0.038f },
            new KorenCurveFit.CurvePoint { Vp = 450, Vg = -19f, Ip = 0.045f }
        },
        _ => Array.Empty<KorenCurveFit.CurvePoint>()
    };
}

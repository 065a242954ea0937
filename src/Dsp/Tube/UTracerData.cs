/*
 * Reads tube plate measurements from loosely formatted text into samples, and writes fitted curves
 * back out as a tab-delimited table. Parse splits each line into columns. It maps columns from the
 * first header line or, with no header yet, guesses the layout from column count and value ranges;
 * once a header is seen, every later row is read through its column map. MeasurementSet filters
 * samples into curve points for fitting, and FormatUtd emits rows in the eight-column order that
 * Parse's headerless path reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Parser for uTracer / AVA calibration table text.
/// Accepted column shapes:
///   Ia_mA  Is_mA  Vg_V  Va_V  [Vs_V]  [Vf_V]   (uTracer "I/V table" style)
///   Point  Curve  Ia(mA)  Is  Vg(V)  Va(V)  ... (some AVA reports)
///   Va Vg Ia  /  Vg Va Ia
/// </summary>
public static class UTracerData
{
    /// <summary>
    /// Voltages are in volts and currents in milliamps; fields a row lacks stay at 0.
    /// </summary>
    public readonly struct Sample
    {
        public float Va { get; init; }
        public float Vg { get; init; }
        public float Vs { get; init; }
        public float IaMa { get; init; }
        public float IsMa { get; init; }
        public float Vf { get; init; }
    }

    public sealed class MeasurementSet
    {
        public string Path { get; init; } = "";
        public string SourceNote { get; init; } = "";
        public Sample[] Samples { get; init; } = Array.Empty<Sample>();

        public int Count => Samples.Length;

        /// <summary>Convert to KorenCurveFit points (plate I/V evidence).</summary>
        public KorenCurveFit.CurvePoint[] ToCurvePoints(bool requirePositiveIp = true,
            float minIpMa = 0.02f)
        {
            var list = new List<KorenCurveFit.CurvePoint>(Samples.Length);
            foreach (var s in Samples)
            {
                // Implausible points are dropped: Va below 5 V or above 1200 V, Ia above 500 mA,
                // Vg above 5 V or below -200 V, and Ia below minIpMa when requirePositiveIp is
                // set.
                if (s.Va < 5f) continue;
                if (requirePositiveIp && s.IaMa < minIpMa) continue;
                if (s.IaMa > 500f) continue;
                if (s.Va > 1200f) continue;
                if (s.Vg > 5f || s.Vg < -200f) continue;
                // Ip is converted from milliamps to amps, so 16.8 mA becomes 0.0168.
                list.Add(new KorenCurveFit.CurvePoint
                {
                    Vp = s.Va,
                    Vg = s.Vg,
                    Ip = s.IaMa * 0.001f,
                });
            }
            return list.ToArray();
        }
    }

    public static MeasurementSet Parse(string text, string path = "", string sourceNote = null)
    {
        // Blank input returns an empty set rather than null, noted as "empty" unless a note was
        // passed.
        if (string.IsNullOrWhiteSpace(text))
            return new MeasurementSet { Path = path, SourceNote = sourceNote ?? "empty", Samples = Array.Empty<Sample>() };

        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var samples = new List<Sample>(Math.Max(32, lines.Length));
        bool headerSeen = false;
        int iVa = -1, iVg = -1, iIa = -1, iIs = -1, iVs = -1, iVf = -1;

        foreach (var raw in lines)
        {
            string line = raw.Trim();
            // Lines starting with # or // are comments. This includes the column line FormatUtd
            // writes, so its output is read back through the headerless path.
            if (line.Length == 0 || line[0] == '#' || line.StartsWith("//", StringComparison.Ordinal))
                continue;

            string[] cols = SplitCols(line);
            // Rows with fewer than three columns can't hold Va, Vg and Ia and are skipped.
            if (cols.Length < 3) continue;

            // Only the first header-like row is mapped; later ones go to the mapped branch and are
            // dropped when their cells don't parse.
            if (!headerSeen && LooksLikeHeader(cols))
            {
                headerSeen = true;
                MapHeader(cols, out iVa, out iVg, out iIa, out iIs, out iVs, out iVf);
                continue;
            }

            // MapHeader always leaves these three indexes set, so after a header every row takes
            // this branch and the headerless guesses below never run; rows whose required cells
            // don't parse are dropped.
            if (headerSeen && iVa >= 0 && iVg >= 0 && iIa >= 0)
            {
                if (TryF(cols, iVa, out float va) && TryF(cols, iVg, out float vg)
                    && TryF(cols, iIa, out float ia))
                {
                    TryF(cols, iIs, out float isv);
                    TryF(cols, iVs, out float vs);
                    TryF(cols, iVf, out float vf);
                    samples.Add(new Sample { Va = va, Vg = vg, Vs = vs, IaMa = ia, IsMa = isv, Vf = vf });
                }
                continue;
            }

            // No header: common AVA "point curve Ia Is Vg Va Vs Vf" row (8 cols)
            if (cols.Length >= 8
                && TryF(cols, 2, out float ia2) && TryF(cols, 4, out float vg2)
                && TryF(cols, 5, out float va2))
            {
                TryF(cols, 3, out float is2);
                TryF(cols, 6, out float vs);
                TryF(cols, 7, out float vf);
                // Rows with Va outside 10 to 1000 V, or with |Vg| of 200 V or more, fall through
                // to the shorter layouts below.
                if (va2 > 10f && va2 < 1000f && Math.Abs(vg2) < 200f)
                {
                    samples.Add(new Sample { IaMa = ia2, IsMa = is2, Vg = vg2, Va = va2, Vs = vs, Vf = vf });
                    continue;
                }
            }

            // The six-column layout reads Ia, Vg and Va from columns 2, 3 and 4 and Vs from column
            // 5, with no screen current.
            if (cols.Length >= 6
                && TryF(cols, 2, out float ia3) && TryF(cols, 3, out float vg3)
                && TryF(cols, 4, out float va3)
                && va3 > 10f && Math.Abs(vg3) < 200f)
            {
                TryF(cols, 5, out float vs);
                samples.Add(new Sample { IaMa = ia3, Vg = vg3, Va = va3, Vs = vs });
            }
            else if (cols.Length >= 3
                && TryF(cols, 0, out float c0) && TryF(cols, 1, out float c1) && TryF(cols, 2, out float c2))
            {
                // Ambiguous — prefer Va Vg Ia, e.g. "220 -5 16.8"
                if (c0 >= 20f && c0 <= 800f && Math.Abs(c1) <= 120f && c2 >= 0f && c2 < 400f)
                    samples.Add(new Sample { Va = c0, Vg = c1, IaMa = c2 });
                else if (Math.Abs(c0) <= 120f && c1 >= 20f && c1 <= 800f && c2 >= 0f && c2 < 400f)
                    samples.Add(new Sample { Vg = c0, Va = c1, IaMa = c2 });
            }
        }

        return new MeasurementSet
        {
            Path = path,
            SourceNote = sourceNote ?? (string.IsNullOrEmpty(path) ? "parsed buffer" : Path.GetFileName(path)),
            Samples = samples.ToArray(),
        };
    }

    public static MeasurementSet LoadFile(string path)
    {
        // Missing files and any exception while reading or parsing both return an empty set whose
        // SourceNote says why, instead of throwing.
        if (!File.Exists(path))
            return new MeasurementSet { Path = path, SourceNote = "missing", Samples = Array.Empty<Sample>() };
        try
        {
            string text = File.ReadAllText(path);
            return Parse(text, path, "uTracer file: " + Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            return new MeasurementSet
            {
                Path = path,
                SourceNote = "read error: " + ex.Message,
                Samples = Array.Empty<Sample>()
            };
        }
    }

    /// <summary>Serialize fitted curve samples to uTracer tab-delimited I/V table.</summary>
    public static string FormatUtd(IEnumerable<KorenCurveFit.CurvePoint> points, string comment = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# uTracer-compatible I/V table (IxvoTo)");
        if (!string.IsNullOrWhiteSpace(comment))
            sb.AppendLine("# " + comment.Replace('\n', ' '));
        sb.AppendLine("# Point\tCurve\tIa (mA)\tIs (mA)\tVg (V)\tVa (V)\tVs (V)\tVf (V)");

        int pointNum = 0;
        int curveNum = 0;
        float lastVg = float.NaN;
        // Sorting by grid voltage keeps each curve's points together, ordered by plate voltage.
        var sorted = points.OrderBy(x => x.Vg).ThenBy(x => x.Vp);
        foreach (var p in sorted)
        {
            // A grid step over 0.05 V starts a new curve and restarts point numbering. Grid
            // voltages -4, -2 and -2 V become curve 0 point 0, then curve 1 points 0 and 1.
            if (!float.IsNaN(lastVg) && Math.Abs(p.Vg - lastVg) > 0.05f)
            {
                curveNum++;
                pointNum = 0;
            }

            lastVg = p.Vg;
            // Ip in amps is written as mA; Is and Vs are written as 0 and Vf as a fixed 6.3, with
            // invariant formatting so the decimal point is always a dot.
            float iaMa = p.Ip * 1000f;
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"{pointNum}\t{curveNum}\t{iaMa:0.####}\t0\t{p.Vg:0.###}\t{p.Vp:0.###}\t0\t6.3"));
            pointNum++;
        }

        return sb.ToString();
    }

    // ---------------------------------------------------------------- parsing

    private static string[] SplitCols(string line)
    {
        string[] cols;
        if (line.Contains('\t'))
            cols = line.Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        else if (LooksLikeCsv(line))
            cols = line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        else
            cols = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Attach a standalone unit token such as "(V)" or "(mA)" to the preceding value
        if (cols.Length == 0)
            return cols;
        var merged = new List<string>(cols.Length);
        for (int i = 0; i < cols.Length; i++)
        {
            string c = cols[i];
            // A bracketed unit token joins the previous column. "Va (V)" split on spaces becomes
            // the single header "Va(V)", which keeps column indexes aligned with the data rows.
            if (c.StartsWith('(') && c.EndsWith(')') && merged.Count > 0)
            {
                merged[^1] = merged[^1] + c;
                continue;
            }
            merged.Add(c);
        }
        return merged.ToArray();
    }

    private static bool LooksLikeHeader(string[] cols)
    {
        // Header tokens are alphabetic column names; numeric rows are not headers.
        string joined = string.Join(' ', cols).ToLowerInvariant();
        // A row whose first and third columns parse as numbers is data even if it contains
        // letters.
        if (cols.Length >= 3
            && float.TryParse(cols[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            && float.TryParse(cols[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return false;
        return joined.Contains("ia") || joined.Contains("va") || joined.Contains("vg")
            || joined.Contains("anode") || joined.Contains("plate")
            || joined.Contains("point");
    }

    private static void MapHeader(string[] cols,
        out int iVa, out int iVg, out int iIa, out int iIs, out int iVs, out int iVf)
    {
        iVa = iVg = iIa = iIs = iVs = iVf = -1;
        for (int i = 0; i < cols.Length; i++)
        {
            // Spaces and brackets are removed before matching, so "Ia (mA)" becomes "iama".
            string h = cols[i].ToLowerInvariant().Replace(" ", "").Replace("(", "").Replace(")", "");
            if (h is "va" or "vp" or "anode" or "plate" or "va(v)" or "vp(v)" or "vav" or "vpv")
                iVa = i;
            else if (h is "vg" or "grid" or "vg(v)" or "vgv")
                iVg = i;
            else if (h is "ia" or "ip" or "ia(ma)" or "ip(ma)" or "iama" or "ipma" or "anodecurrent" or "platecurrent")
                iIa = i;
            else if (h is "is" or "is(ma)" or "isma" or "screen" or "ig2")
                iIs = i;
            else if (h is "vs" or "vg2" or "vs(v)" or "vsv")
                iVs = i;
            else if (h is "vf" or "vh" or "filament" or "heater" or "vf(v)" or "vfv" or "vhv")
                iVf = i;
        }
        // If any of Ia, Va or Vg has no recognised name, all four core indexes revert to the
        // default uTracer order, overriding names that did match.
        if (iIa < 0 || iVa < 0 || iVg < 0)
        {
            // default uTracer column order
            iIa = 2; iIs = 3; iVg = 4; iVa = 5;
            if (cols.Length > 6) iVs = 6;
            if (cols.Length > 7) iVf = 7;
        }
    }

    // Treat commas as separators only when the line looks columnar (2+ commas, no double spaces)
    private static bool LooksLikeCsv(string line)
    {
        if (!line.Contains(','))
            return false;
        if (line.Contains("  "))
            return false;
        // Requiring two commas and no double spaces lets a lone decimal comma such as "220,4" stay
        // inside one column.
        return line.Count(c => c == ',') >= 2;
    }

    private static bool TryF(string[] cols, int i, out float v)
    {
        v = 0;
        // An out-of-range index, including the -1 of an unmapped column, returns false with v = 0.
        if (i < 0 || i >= cols.Length) return false;
        // Trailing unit letters are stripped, so "16.8mA" reads as 16.8 and "220V" as 220.
        string t = cols[i].Trim().TrimEnd('m', 'A', 'a', 'V', 'v');
        // European CSV: "220,4" or "1.234,5"
        if (t.Contains(',') && !t.Contains('.'))
            t = t.Replace(',', '.');
        else if (t.Contains(',') && t.Contains('.'))
            t = t.Replace(".", "").Replace(',', '.');
        // Invariant culture is tried first, so dot decimals parse the same on any machine; the
        // current culture is only a fallback.
        return float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            || float.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v);
    }
}

/*
 * Builds approximate plate-current point sets for power tubes from other data.
 * FamilyTransferFromEl84 rescales measured EL84 points into a target tube's plate-voltage,
 * grid-voltage and current range, then adds the target's embedded class points that no mapped
 * point already covers. SyntheticFromKorenSeed makes a regular grid of analytic points, either
 * from the catalog mesh or from Koren parameters. The two merge methods keep every anchor and add
 * every second generated point that is not near an anchor. All methods are static and share no
 * state.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Approximate tube IV point sets.
/// ────────────────────────────────────────────────────────────────────────
/// • EL84/6BQ5 → EL34/KT88/etc: <b>family-warped transfer</b> of MEASURED _Dig.csv points.
///   Scales the <i>actual</i> uTracer data into the target's published OP box (Vb, rated Vg).
/// • Optional dense fill: <b>Koren seed</b> analytic I(Vg,Vp) with canonical OP mesh,
///   still LUT-compatible.
/// </summary>
public static class TubeIvApproximate
{
    /// <summary>
    /// Targets outside this set make FamilyTransferFromEl84 return an empty array.
    /// </summary>
    public static bool CanFamilyTransferFromEl84(TubeModelId id) => id is
        TubeModelId.El34 or TubeModelId.Kt88 or TubeModelId.U6550
        or TubeModelId.Kt66 or TubeModelId.L6Gc or TubeModelId.U7591;

    /// <summary>
    /// Warp measured El84 _Dig.csv points onto target's published OP scale,
    /// then add the target's embedded measurement-class points that are not already covered.
    /// </summary>
    public static KorenCurveFit.CurvePoint[] FamilyTransferFromEl84(
        KorenCurveFit.CurvePoint[] el84Measured,
        TubeModelId targetId)
    {
        // Fewer than eight measured points, or an unsupported target, gives an empty result.
        if (el84Measured.Length < 8 || !CanFamilyTransferFromEl84(targetId))
            return [];

        var targetOp = TubePublishedData.DefaultOp(targetId);
        var el84Dev = TubePublishedData.Device(TubeModelId.El84);
        var tgtDev = TubePublishedData.Device(targetId);

        // Seeding the extremes away from zero, together with the floors applied after the loop,
        // keeps the later divisions by el84MaxVp and el84MinVg finite and correctly signed.
        float el84MaxVp = 1f, el84MinVg = -1f, el84MaxIp = 1e-6f;
        foreach (var p in el84Measured)
        {
            if (p.Vp > el84MaxVp) el84MaxVp = p.Vp;
            if (p.Vg < el84MinVg) el84MinVg = p.Vg;
            if (p.Ip > el84MaxIp) el84MaxIp = p.Ip;
        }
        el84MaxVp = Math.Max(el84MaxVp, 50f);
        el84MinVg = Math.Min(el84MinVg, -1f);
        el84MaxIp = Math.Max(el84MaxIp, 1e-4f);

        // For example, Vb 400 and bias -20 give a target window of 460 V plate and -27 V grid.
        float targetMaxVp = Math.Max(targetOp.Vb * 1.15f, 200f);
        float targetMinVg = Math.Min(targetOp.VgBias * 1.35f, -4f);

        // Power-tube Ip level by dissipation class
        float ipScale = targetId switch
        {
            TubeModelId.El34 => 0.070f,
            TubeModelId.Kt88 => 0.080f,
            TubeModelId.U6550 => 0.090f,
            TubeModelId.Kt66 => 0.060f,
            TubeModelId.L6Gc => 0.072f,
            TubeModelId.U7591 => 0.055f,
            _ => 0.050f,
        };
        // Kt88 gives 0.080 / 0.048 ≈ 1.667 before the μ adjustment.
        float ipNormTarget = 0.048f;
        float ipScaleFactor = ipScale / ipNormTarget;
        // μ ratio between El84 and target scales the plate current
        float muClass = (float)Math.Sqrt(el84Dev.Mu / Math.Max(1f, tgtDev.Mu));
        muClass = Math.Clamp(muClass, 0.7f, 1.35f);
        ipScaleFactor *= muClass;

        var mapped = new List<KorenCurveFit.CurvePoint>(el84Measured.Length);
        foreach (var m in el84Measured)
        {
            // Points with near-zero current or below 15 V plate are dropped before warping.
            if (m.Ip < 2e-5f || m.Vp < 15f) continue;
            // Each point keeps its fraction of the EL84 extremes. Vp 150 against a maximum of 300
            // is 0.5, which becomes 230 V in a 460 V window. Dividing Vg by the negative minimum
            // gives a positive fraction. A positive Vg clamps to fraction 0 and then to -0.05 V.
            float vpFrac = Math.Clamp(m.Vp / el84MaxVp, 0.05f, 1.05f);
            float vgFrac = Math.Clamp(m.Vg / el84MinVg, 0f, 1.15f);
            float tVp = Math.Clamp(vpFrac * targetMaxVp, 20f, 650f);
            float tVg = Math.Clamp(vgFrac * targetMinVg, -80f, -0.05f);
            float tIp = Math.Clamp(m.Ip * ipScaleFactor, 1e-5f, 0.28f);
            // Drops currents above 220 mA at plate voltages below 40 V.
            if (tIp > 0.22f && tVp < 40f) continue;
            mapped.Add(new KorenCurveFit.CurvePoint { Vp = tVp, Vg = tVg, Ip = tIp });
        }

        var cls = TubeMeasuredIv.EmbeddedMeasurementClassPoints(targetId);
        for (int i = 0; i < cls.Length; i++)
        {
            var a = cls[i];
            // A class point is skipped when any mapped point lies within 12 V plate and 1 V grid
            // of it, so warped points take precedence.
            if (mapped.Count > 0 && mapped.Exists(q =>
                    Math.Abs(q.Vp - a.Vp) < 12f && Math.Abs(q.Vg - a.Vg) < 1f))
                continue;
            mapped.Add(a);
        }

        return [.. mapped];
    }

    /// <summary>Dig + every second family-transfer point that is not near a Dig anchor.</summary>
    public static KorenCurveFit.CurvePoint[] MergeDigWithFamilyTransfer(
        KorenCurveFit.CurvePoint[] digAnchors,
        KorenCurveFit.CurvePoint[] familyTransfer)
    {
        // When one input is empty, the other array is returned as is, not copied.
        if (digAnchors.Length == 0) return familyTransfer;
        if (familyTransfer.Length == 0) return digAnchors;

        var merged = new List<KorenCurveFit.CurvePoint>(digAnchors.Length + familyTransfer.Length / 2);
        merged.AddRange(digAnchors);
        // Only even indices (0, 2, 4, …) are considered. Each is checked against the Dig anchors
        // alone, not against transfer points already added.
        for (int i = 0; i < familyTransfer.Length; i += 2)
        {
            var t = familyTransfer[i];
            bool dup = false;
            foreach (var d in digAnchors)
            {
                if (Math.Abs(d.Vp - t.Vp) < 18f && Math.Abs(d.Vg - t.Vg) < 1.2f)
                {
                    dup = true;
                    break;
                }
            }
            if (!dup) merged.Add(t);
        }
        return [.. merged];
    }

    public static bool IsPowerMultiGrid(TubeModelId id) => id switch
    {
        TubeModelId.El34 or TubeModelId.Kt88 or TubeModelId.El84
        or TubeModelId.Kt66 or TubeModelId.U6550 or TubeModelId.L6Gc or TubeModelId.U7591 => true,
        _ => false,
    };

    /// <summary>
    /// Dense triode IV mesh: Koren/SPICE catalog mesh when available, otherwise
    /// analytic I(Vg,Vp) over the published operating point window.
    /// </summary>
    public static KorenCurveFit.CurvePoint[] SyntheticFromKorenSeed(
        TubeModelId id,
        int vaSteps = 14,
        int vgSteps = 10)
    {
        // Aliases are normalized first so they also reach the EL84 check. For EL84 the result is
        // empty, and DensifyWithSynthetic then returns its anchors unchanged.
        id = TubeModelProfile.Normalize(id);
        if (id == TubeModelId.El84)
            return [];

        var spiceMesh = KorenSpiceCatalog.AnalyticMesh(id, vaSteps, vgSteps);
        // The catalog mesh wins whenever it has at least eight points.
        if (spiceMesh.Length >= 8)
            return spiceMesh;

        var k = KorenParams.ForPublished(id);
        var op = TubePublishedData.DefaultOp(id);
        // For example, Vb 300 spans 75 V to 360 V.
        float vaMin = Math.Max(40f, op.Vb * 0.25f);
        float vaMax = Math.Max(op.Vb * 1.2f, vaMin + 50f);
        // Bias -10 spans -16 V to -1.5 V. The fallback below runs only when the bias is 1.95 V or
        // more, where the first range would be empty or inverted.
        float vgAtShd = Math.Min(op.VgBias * 1.6f, op.VgBias - 2f);
        float vgAtNeg = Math.Min(-0.05f, op.VgBias * 0.15f);
        if (vgAtShd >= vgAtNeg)
        {
            vgAtShd = op.VgBias * 1.5f;
            vgAtNeg = op.VgBias * 0.2f;
        }

        var pts = new List<KorenCurveFit.CurvePoint>(vaSteps * vgSteps);
        for (int ig = 0; ig < vgSteps; ig++)
        {
            // A single step places its only point at the start of the range.
            float gt = vgSteps <= 1 ? 0f : ig / (float)(vgSteps - 1);
            float vg = vgAtShd + (vgAtNeg - vgAtShd) * gt;
            for (int ia = 0; ia < vaSteps; ia++)
            {
                float pt = vaSteps <= 1 ? 0f : ia / (float)(vaSteps - 1);
                float vp = vaMin + (vaMax - vaMin) * pt;
                float ip = KorenParams.AnalyticIp(in k, vg, vp);
                // Currents outside 5 µA to 300 mA are skipped, so the mesh can hold fewer than
                // vaSteps × vgSteps points.
                if (ip < 5e-6f || ip > 0.30f) continue;
                pts.Add(new KorenCurveFit.CurvePoint { Vp = vp, Vg = vg, Ip = ip });
            }
        }
        return [.. pts];
    }

    public static KorenCurveFit.CurvePoint[] DensifyWithSynthetic(
        KorenCurveFit.CurvePoint[] anchors,
        TubeModelId id)
    {
        var synthetic = SyntheticFromKorenSeed(id);
        if (synthetic.Length == 0) return anchors;

        var merged = new List<KorenCurveFit.CurvePoint>(anchors.Length + synthetic.Length / 2);
        merged.AddRange(anchors);
        // Uses the same every-second thinning as the Dig merge, but with a tighter 15 V / 0.8 V
        // duplicate window.
        for (int i = 0; i < synthetic.Length; i += 2)
        {
            var s = synthetic[i];
            bool dup = false;
            foreach (var m in anchors)
            {
                if (Math.Abs(m.Vp - s.Vp) < 15f && Math.Abs(m.Vg - s.Vg) < 0.8f)
                {
                    dup = true;
                    break;
                }
            }
            if (!dup) merged.Add(s);
        }
        return [.. merged];
    }

    public static string FamilyTransferNote(TubeModelId targetId) =>
        $"family-transfer from real 6P14P/EL84 uTracer → {TubeModelProfile.Get(targetId).ShortName} " +
        $"(warped OP domain + datasheet anchors; not a direct measurement of this bottle)";
}

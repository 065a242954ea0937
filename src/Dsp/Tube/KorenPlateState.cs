using System;
using System.Runtime.CompilerServices;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Per-voice dynamic plate model (Koren SPICE). Vp is integrated per sample so load-line
/// vibration and gain stage loading (separation) emerge from the actual plate current —
/// not a pinned quiescent point. Settle Vp to operating level before visualizer/FR analysis.
/// </summary>
public struct KorenPlateState
{
    /// <summary>
    /// Current plate voltage, carried between samples as the seed for the next load-line solve.
    /// </summary>
    public float Vp;
    /// <summary>
    /// Quiescent plate voltage from the first solve; the output is measured as the swing away from
    /// it.
    /// </summary>
    public float VpQ;
    /// <summary>
    /// Grid-current bias offset in volts, held within -3.5..0.05 and decaying slowly back toward
    /// zero.
    /// </summary>
    public float BiasShift;
    /// <summary>
    /// Plate current from the previous sample; it drives cathode drift, sag and screen sag one
    /// sample late.
    /// </summary>
    public float LastIp;
    /// <summary>
    /// Screen supply multiplier, 1 at rest and held within 0.72..1; triodes keep it at 1.
    /// </summary>
    public float G2Rail;
    /// <summary>Auto-cathode self-bias (negative, volts). Slow-follows average plate current.
    /// Reproduces bias-point drift and cathode IR-drop AGC.</summary>
    public float CathodeDrop;
    public bool Initialized;

    /// <summary>
    /// Runs once; later calls return at once until Initialized is cleared, so changed params do not
    /// move VpQ by themselves.
    /// </summary>
    public void EnsureInit(in KorenParams p)
    {
        if (Initialized)
            return;
        // Seeds the solve at 55% of Vb with the unloaded Rl and the full supply.
        VpQ = SolveVp(p.VgBias, p.Vg2, p.Vb * 0.55f, in p, p.Rl, p.Vb, out float ip);
        LastIp = ip;
        Vp = VpQ;
        BiasShift = 0f;
        G2Rail = 1f;
        CathodeDrop = 0f;
        Initialized = true;
    }

    /// <param name="cathodeBypass">-1 (default) derives the bypass state from the
    /// boolean <paramref name="cathodeBias"/>: bypassed (cathode AC-grounded by
    /// Cka) when false, fully-followed when true. 0 = unbypassed (Cathode Bias
    /// mode: drift + IR-drop AGC), 1 = bypassed (fixed Vgk). Fractional values
    /// model a partial bypass: IR-drop and drift are scaled by (1 - bypass).</param>
    public float Process(
        float audioIn,
        in KorenParams p,
        float drive,
        float loadScale,
        float vbScale,
        float ulTapOverride = -1f,
        float g2Sag = 0f,
        float bassLoad = 0f,
        float speakerZ = 1f,
        bool cathodeBias = false,
        float cathodeBypass = -1f)
    {
        EnsureInit(in p);
        // Clamping every control keeps out-of-range caller values from pushing the solve into
        // unstable regions.
        drive = Math.Clamp(drive, 0.5f, 1.6f);
        loadScale = Math.Clamp(loadScale, 0.65f, 1.4f);
        vbScale = Math.Clamp(vbScale, 0.82f, 1f);
        g2Sag = Math.Clamp(g2Sag, 0f, 0.35f);
        bassLoad = Math.Clamp(bassLoad, 0f, 1f);
        speakerZ = Math.Clamp(speakerZ, 0.65f, 1.55f);

        float bypass;
        if (cathodeBypass >= 0f)
            bypass = Math.Clamp(cathodeBypass, 0f, 1f);
        else
            bypass = cathodeBias ? 0f : 1f;

        // Auto-cathode dynamics: the self-bias follows the plate current with a
        // time-constant set by the bypass amount. Fully bypassed (fixed bias) the
        // stored drop just decays away.
        if (bypass >= 0.995f)
        {
            // Fixed bias: the stored drop decays by 0.5% per sample and no new drop builds up.
            CathodeDrop *= 0.995f;
        }
        else
        {
            // Target is the bias rail dropped by the plate current that would develop
            // (Ip * cathode R) — clipped so it can never run away negative.
            float dropTarget = -Math.Clamp(LastIp * 420f, 0f, 4.5f);
            // The residual self-bias rate scales with the bypass amount — heavily
            // bypassed leaves only a slow tail after the loudest transient.
            float cz = 0.018f * (1f - 0.88f * bypass);
            // Floor keeps the drop moving; at bypass 1 the raw rate would be 0.018*0.12 = 0.00216,
            // still above it.
            cz = Math.Max(cz, 1.5e-3f);
            CathodeDrop += cz * (dropTarget - CathodeDrop);
            // Upper bound 0.05 allows a tiny positive overshoot; -4.5 matches the target clip.
            CathodeDrop = AudioMath.FlushDenormal(Math.Clamp(CathodeDrop, -4.5f, 0.05f));
        }
        // The dynamic drop is mostly gone as bypass->1 (Cka behaves as a short).
        float cathodeDyn = CathodeDrop * (1f - 0.92f * bypass);

        // The grid voltage sums fixed bias, grid-current shift, cathode drift and the scaled
        // input.
        float vg = p.VgBias + BiasShift + cathodeDyn + audioIn * p.GridScale * drive;

        // Grid conduction (Rg1 modeling): positive grid draws grid current whose
        // average pulls the operating point toward cutoff over time — the classic
        // sag/compression seen when a tube is overdriven.
        float gridI = 0f;
        if (vg > 0f)
        {
            float rgi = Math.Max(200f, p.Rgi);
            // Grid current grows faster than linearly with positive grid voltage; Rgi is floored
            // at 200 so the division stays bounded.
            gridI = MathF.Pow(vg, 1.35f) / rgi;
            // Positive grid swing is squashed: vg=1 gives 1/3.2*0.55 ≈ 0.17 V.
            vg = vg / (1.0f + vg * 2.2f) * 0.55f;
        }

        if (gridI > 1e-9f)
            BiasShift -= gridI * 18f;
        // Per-sample leak of about 0.018%, so the grid-current shift recovers slowly after
        // overdrive ends.
        BiasShift *= 0.99982f;
        if (BiasShift > 0.05f)
            BiasShift = 0.05f;
        if (BiasShift < -3.5f)
            BiasShift = -3.5f;
        BiasShift = AudioMath.FlushDenormal(BiasShift);

        // 800 scales the previous current to a 0..1 load index; 1.25 mA or more saturates it.
        float ipNorm = Math.Clamp(LastIp * 800f, 0f, 1f);
        float zLoad;
        if (p.IsMultiGrid)
        {
            // Multi-grid tubes are stiffer (screen anchors bias) — less compression.
            // bassLoad: at low frequency the output transformer Z reflected to the plate
            // falls, so the stage sags less in the bass region.
            zLoad = loadScale * (1f - 0.09f * ipNorm * ipNorm - 0.06f * bassLoad);
        }
        else
        {
            // Triodes: more sag + more bass-region relief.
            zLoad = loadScale * (1f - 0.14f * ipNorm * ipNorm - 0.12f * bassLoad);
        }

        // Speaker impedance peaks make the load a moving target. A high point
        // loads the output stage harder (more sag); a valley relaxes it.
        zLoad *= speakerZ;
        // Caps the combined sag, bass and speaker factors to 0.55..1.55 of Rl.
        zLoad = Math.Clamp(zLoad, 0.55f, 1.55f);
        float rlLoaded = p.Rl * zLoad;
        float vbBias = p.Vb * vbScale;

        if (p.IsMultiGrid)
        {
            // Screen-grid sag under load, smoothed so it never zippers.
            float g2Target = 1f - g2Sag * (0.55f + 0.45f * ipNorm);
            // Recovery is faster than the drop (0.04 vs 0.012 per sample).
            float g2Rate = g2Target > G2Rail ? 0.04f : 0.012f;
            G2Rail += g2Rate * (g2Target - G2Rail);
            G2Rail = Math.Clamp(AudioMath.FlushDenormal(G2Rail), 0.72f, 1f);
        }
        else
        {
            G2Rail = 1f;
        }
        float vg2 = p.Vg2 * G2Rail;

        if (p.IsMultiGrid)
        {
            float ul = ulTapOverride >= 0f ? Math.Clamp(ulTapOverride, 0f, 1f) : Math.Clamp(p.UlTap, 0f, 1f);
            float ulSwing = p.DeviceClass == TubeDeviceClass.Beam ? 0.78f : 0.88f;
            // Ultra-linear feedback: the screen follows a fraction of the plate swing about VpQ.
            vg2 = p.Vg2 * G2Rail + ul * (Vp - VpQ) * ulSwing;
            // Floor keeps screen conduction sane at high Vp; ceiling tracks supply.
            float g2Hi = vbBias * (p.DeviceClass == TubeDeviceClass.Beam ? 0.95f : 0.98f);
            if (vg2 < 15f)
                vg2 = 15f;
            if (vg2 > g2Hi)
                vg2 = g2Hi;
        }

        Vp = SolveVp(vg, vg2, Vp, in p, rlLoaded, vbBias, out float ip);
        LastIp = ip;
        // Plate voltage falls as conduction rises, so the output is inverted around VpQ.
        float v = (VpQ - Vp) * p.OutScale;
        // Multi-grid stages get a slightly higher clip knee than triodes.
        return SoftClip(v, p.IsMultiGrid ? 2.55f : 2.35f);
    }

    // Passes the signal unchanged up to lim; the excess above it is compressed
    // hyperbolically.
    private static float SoftClip(float x, float lim)
    {
        float a = MathF.Abs(x);
        if (a <= lim)
            return x;
        int sign = MathF.Sign(x);
        float excess = a - lim;
        // Example with lim 2.35 and x 3.35: excess 1 gives 2.35 + 1/2.8 ≈ 2.71; the output stays
        // below lim + 1/1.8.
        return sign * (lim + excess / (1f + excess * 1.8f));
    }

    // Damped fixed-point iteration on the load line Vp = Vb - Ip(Vp) * Rl.
    private static float SolveVp(
        float vg,
        float vg2,
        float vpGuess,
        in KorenParams p,
        float rl,
        float vb,
        out float ipOut)
    {
        // Parameters are floored or clamped so the divisions and powers below stay finite.
        float mu = Math.Max(1f, p.Mu);
        float ex = Math.Clamp(p.Ex, 1.1f, 1.8f);
        float kg1 = Math.Max(1f, p.Kg1);
        float kpP = Math.Max(1f, p.Kp);
        float kvbP = Math.Max(1f, p.Kvb);
        float muG2 = Math.Max(1f, p.MuG2);
        bool multiGrid = p.IsMultiGrid;
        float vp = vpGuess;
        // A guess that is too low or at or above the supply is replaced so the iteration starts
        // inside the load line.
        if (vp < 5f)
            vp = vb * 0.5f;
        if (vp > vb)
            vp = vb * 0.9f;
        float ip = 0f;

        // Multi-grid tubes get a couple more iterations than triodes.
        int iterations = multiGrid ? 10 : 8;
        for (int i = 0; i < iterations; i++)
        {
            float e1;
            if (multiGrid)
                e1 = KorenE1Multi(vp, vg, vg2, mu, muG2, kpP, kvbP);
            else
                e1 = KorenE1(vp, vg, mu, kpP, kvbP);
            if (e1 < -0.05f)
            {
                ip = 0f;
            }
            else if (e1 < 0.2f)
            {
                // Smoothstep over e1 in -0.05..0.2 blends into cutoff without a corner in Ip.
                float t = (e1 + 0.05f) / 0.25f;
                t = Math.Clamp(t, 0f, 1f);
                t = t * t * (3f - 2f * t);
                float base_ = Math.Max(e1, 0.00001f);
                ip = t * MathF.Pow(base_, ex) / kg1;
            }
            else
            {
                ip = MathF.Pow(e1, ex) / kg1;
            }

            // Beam conduction drops when Vp sags low (the "close to cutoff"
            // cliff a beam tube exhibits).
            if (multiGrid && p.DeviceClass == TubeDeviceClass.Beam && vp < kvbP * 8f)
            {
                float sag = Math.Clamp(vp / (kvbP * 8f), 0f, 1f);
                ip *= 0.88f + 0.12f * sag;
            }

            float vpNew = vb - ip * rl;
            // Damping at 0.65 of the new estimate avoids oscillation with steep load lines; the
            // iteration count is fixed, so the result may be only partly converged.
            vp = vp * 0.35f + vpNew * 0.65f;
            // Keeps Vp between 2 V and Vb-1 V, so the result never sits at zero or at the supply.
            if (vp < 2f)
                vp = 2f;
            if (vp > vb - 1f)
                vp = vb - 1f;
        }

        // Ip is from the last iteration's Vp, before the final damping step.
        ipOut = ip;
        return vp;
    }

    /// <summary>Public entry for validation probes.</summary>
    public static float KorenE1Public(float vp, float vg, float mu, float kp, float kvb) =>
        KorenE1(vp, vg, mu, kp, kvb);

    public static float KorenE1MultiPublic(
        float vp,
        float vg,
        float vg2,
        float mu,
        float muG2,
        float kp,
        float kvb) =>
        KorenE1Multi(vp, vg, vg2, mu, muG2, kp, kvb);

    private static float KorenE1(float vp, float vg, float mu, float kp, float kvb)
    {
        // kvb smooths the sqrt near Vp=0; the 1e-6 floor guards the division.
        float r = MathF.Sqrt(kvb + vp * vp);
        if (r < 1e-6f)
            r = 1e-6f;
        float x = 1f / mu + vg / r;
        float arg = kp * x;
        float soft;
        // Softplus ln(1+e^x) is approximated by x above 30 and e^x below -30 to avoid overflow.
        if (arg > 30f)
            soft = arg;
        else if (arg < -30f)
            soft = MathF.Exp(arg);
        else
            soft = MathF.Log(1f + MathF.Exp(arg));
        return vp / kp * soft;
    }

    private static float KorenE1Multi(
        float vp,
        float vg,
        float vg2,
        float mu,
        float muG2,
        float kp,
        float kvb)
    {
        float r = MathF.Sqrt(kvb + vp * vp);
        if (r < 1e-6f)
            r = 1e-6f;
        // The screen voltage enters through muG2 alongside the control grid.
        float x = 1f / mu + (vg + vg2 / muG2) / r;
        float arg = kp * x;
        float soft;
        if (arg > 30f)
            soft = arg;
        else if (arg < -30f)
            soft = MathF.Exp(arg);
        else
            soft = MathF.Log(1f + MathF.Exp(arg));
        return vp / kp * soft;
    }
}

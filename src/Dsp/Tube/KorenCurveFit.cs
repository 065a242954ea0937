/*
 * Fits the Ex and Kg1 fields of a KorenParams seed so that KorenParams.AnalyticIp reproduces a
 * table of Vp/Vg/Ip points, leaving Mu, Kp and Kvb at the published seed. FitExKg1 takes its
 * points from ActivePoints, scans a fixed coarse grid, then refines greedily around the best pair,
 * scoring every candidate through RelRms. SanityScore runs the fit again and adds CurveSignature
 * checks into a 0 to 100 score: a one-step KorenPlateState run, an analytic Ip and a Kp/Mu ratio.
 * Every method is static and keeps no state between calls, so each caller repeats the full search.
 */
using System.Runtime.CompilerServices;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>Least-squares Ex / Kg1 fit to operating-point tables (Koren §4 validation).</summary>
public static class KorenCurveFit
{
    /// <summary>
    /// One table sample, immutable once built because the struct is readonly with init-only
    /// properties. RelRms passes Vg and Vp to KorenParams.AnalyticIp and compares the result with
    /// Ip; the tables write each Ip as a figure divided by 1000.
    /// </summary>
    public readonly struct CurvePoint
    {
        public float Vp { get; init; }
        public float Vg { get; init; }
        public float Ip { get; init; }
    }

    /// <summary>Datasheet-style Vp/Vg/Ip tables (µTracer $OP paste layout) for fit display.</summary>
    public static CurvePoint[] DatasheetPoints(TubeModelId id) => id switch
    {
        TubeModelId.Ax7 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = 0, Ip = 1.94f / 1000f },
            new() { Vp = 150, Vg = 0, Ip = 3.4f / 1000f },
            new() { Vp = 200, Vg = 0, Ip = 5.0f / 1000f },
            new() { Vp = 250, Vg = 0, Ip = 6.52f / 1000f },
            new() { Vp = 100, Vg = -0.5f, Ip = 0.85f / 1000f },
            new() { Vp = 150, Vg = -0.5f, Ip = 1.55f / 1000f },
            new() { Vp = 200, Vg = -1, Ip = 1.8f / 1000f },
            new() { Vp = 250, Vg = -1, Ip = 2.4f / 1000f },
            new() { Vp = 300, Vg = -1, Ip = 3.5f / 1000f },
            new() { Vp = 200, Vg = -1.5f, Ip = 0.91f / 1000f },
            new() { Vp = 250, Vg = -1.5f, Ip = 1.8f / 1000f },
            new() { Vp = 300, Vg = -1.5f, Ip = 3.18f / 1000f },
            new() { Vp = 250, Vg = -2, Ip = 1.1f / 1000f },
            new() { Vp = 300, Vg = -2, Ip = 2.0f / 1000f },
            new() { Vp = 350, Vg = -2, Ip = 2.9f / 1000f },
            new() { Vp = 300, Vg = -3, Ip = 0.4f / 1000f },
            new() { Vp = 360, Vg = -3, Ip = 1.28f / 1000f },
            new() { Vp = 350, Vg = -2.5f, Ip = 1.55f / 1000f },
            new() { Vp = 400, Vg = -3, Ip = 1.9f / 1000f },
            new() { Vp = 150, Vg = -1, Ip = 0.7f / 1000f },
        },
        TubeModelId.Au7 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = 0, Ip = 11.5f / 1000f },
            new() { Vp = 150, Vg = 0, Ip = 15.5f / 1000f },
            new() { Vp = 200, Vg = 0, Ip = 18.5f / 1000f },
            new() { Vp = 250, Vg = 0, Ip = 20.5f / 1000f },
            new() { Vp = 100, Vg = -2, Ip = 8f / 1000f },
            new() { Vp = 150, Vg = -2, Ip = 12f / 1000f },
            new() { Vp = 100, Vg = -4, Ip = 3.2f / 1000f },
            new() { Vp = 150, Vg = -4, Ip = 6.5f / 1000f },
            new() { Vp = 200, Vg = -4, Ip = 9.5f / 1000f },
            new() { Vp = 250, Vg = -4, Ip = 11.5f / 1000f },
            new() { Vp = 200, Vg = -6, Ip = 6.8f / 1000f },
            new() { Vp = 250, Vg = -6, Ip = 8.5f / 1000f },
            new() { Vp = 250, Vg = -8, Ip = 5.5f / 1000f },
            new() { Vp = 300, Vg = -8, Ip = 7.5f / 1000f },
            new() { Vp = 200, Vg = -8, Ip = 3.8f / 1000f },
            new() { Vp = 300, Vg = -10, Ip = 4f / 1000f },
            new() { Vp = 350, Vg = -10, Ip = 5.5f / 1000f },
            new() { Vp = 150, Vg = -6, Ip = 4.5f / 1000f },
            new() { Vp = 100, Vg = -6, Ip = 1.8f / 1000f },
            new() { Vp = 300, Vg = -4, Ip = 14f / 1000f },
        },
        TubeModelId.At7 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = 0, Ip = 10f / 1000f },
            new() { Vp = 150, Vg = 0, Ip = 11.5f / 1000f },
            new() { Vp = 200, Vg = 0, Ip = 13f / 1000f },
            new() { Vp = 250, Vg = 0, Ip = 15f / 1000f },
            new() { Vp = 100, Vg = -0.5f, Ip = 7f / 1000f },
            new() { Vp = 100, Vg = -1, Ip = 3.5f / 1000f },
            new() { Vp = 150, Vg = -1, Ip = 6.5f / 1000f },
            new() { Vp = 200, Vg = -1, Ip = 8.5f / 1000f },
            new() { Vp = 200, Vg = -1.5f, Ip = 6f / 1000f },
            new() { Vp = 250, Vg = -2, Ip = 7f / 1000f },
            new() { Vp = 300, Vg = -2, Ip = 9f / 1000f },
            new() { Vp = 150, Vg = -2, Ip = 4f / 1000f },
            new() { Vp = 200, Vg = -2.5f, Ip = 3.8f / 1000f },
            new() { Vp = 250, Vg = -3, Ip = 3.5f / 1000f },
            new() { Vp = 300, Vg = -3, Ip = 4.5f / 1000f },
            new() { Vp = 250, Vg = -4, Ip = 2.0f / 1000f },
            new() { Vp = 300, Vg = -4, Ip = 2.8f / 1000f },
            new() { Vp = 350, Vg = -4, Ip = 3.5f / 1000f },
            new() { Vp = 100, Vg = -2, Ip = 1.5f / 1000f },
            new() { Vp = 350, Vg = -3, Ip = 6f / 1000f },
        },
        TubeModelId.Dj8 => new CurvePoint[]
        {
            new() { Vp = 50, Vg = 0, Ip = 18f / 1000f },
            new() { Vp = 90, Vg = 0, Ip = 25f / 1000f },
            new() { Vp = 120, Vg = 0, Ip = 30f / 1000f },
            new() { Vp = 90, Vg = -1, Ip = 15f / 1000f },
            new() { Vp = 120, Vg = -1, Ip = 20f / 1000f },
            new() { Vp = 150, Vg = -1, Ip = 24f / 1000f },
            new() { Vp = 90, Vg = -1.5f, Ip = 10f / 1000f },
            new() { Vp = 120, Vg = -1.3f, Ip = 15f / 1000f },
            new() { Vp = 150, Vg = -1.5f, Ip = 18f / 1000f },
            new() { Vp = 100, Vg = -2, Ip = 8f / 1000f },
            new() { Vp = 150, Vg = -2, Ip = 14f / 1000f },
            new() { Vp = 180, Vg = -2, Ip = 18f / 1000f },
            new() { Vp = 120, Vg = -2.5f, Ip = 8f / 1000f },
            new() { Vp = 150, Vg = -3, Ip = 6f / 1000f },
            new() { Vp = 200, Vg = -2.5f, Ip = 14f / 1000f },
            new() { Vp = 100, Vg = -0.5f, Ip = 20f / 1000f },
        },
        TubeModelId.B300 => new CurvePoint[]
        {
            new() { Vp = 200, Vg = -40, Ip = 40f / 1000f },
            new() { Vp = 200, Vg = -50, Ip = 25f / 1000f },
            new() { Vp = 250, Vg = -45, Ip = 48f / 1000f },
            new() { Vp = 250, Vg = -55, Ip = 28f / 1000f },
            new() { Vp = 300, Vg = -45, Ip = 60f / 1000f },
            new() { Vp = 300, Vg = -50, Ip = 45f / 1000f },
            new() { Vp = 300, Vg = -61, Ip = 30f / 1000f },
            new() { Vp = 350, Vg = -55, Ip = 55f / 1000f },
            new() { Vp = 350, Vg = -60, Ip = 40f / 1000f },
            new() { Vp = 350, Vg = -61, Ip = 36f / 1000f },
            new() { Vp = 350, Vg = -70, Ip = 22f / 1000f },
            new() { Vp = 400, Vg = -60, Ip = 50f / 1000f },
            new() { Vp = 400, Vg = -70, Ip = 35f / 1000f },
            new() { Vp = 400, Vg = -80, Ip = 20f / 1000f },
            new() { Vp = 450, Vg = -70, Ip = 42f / 1000f },
            new() { Vp = 450, Vg = -75, Ip = 32f / 1000f },
            new() { Vp = 450, Vg = -85, Ip = 18f / 1000f },
            new() { Vp = 250, Vg = -40, Ip = 55f / 1000f },
            new() { Vp = 400, Vg = -55, Ip = 65f / 1000f },
            new() { Vp = 320, Vg = -58, Ip = 38f / 1000f },
        },
        TubeModelId.A3 => new CurvePoint[]
        {
            new() { Vp = 200, Vg = -30, Ip = 40f / 1000f },
            new() { Vp = 200, Vg = -35, Ip = 32f / 1000f },
            new() { Vp = 200, Vg = -40, Ip = 22f / 1000f },
            new() { Vp = 250, Vg = -35, Ip = 55f / 1000f },
            new() { Vp = 250, Vg = -40, Ip = 42f / 1000f },
            new() { Vp = 250, Vg = -45, Ip = 30f / 1000f },
            new() { Vp = 250, Vg = -50, Ip = 18f / 1000f },
            new() { Vp = 300, Vg = -40, Ip = 52f / 1000f },
            new() { Vp = 300, Vg = -45, Ip = 40f / 1000f },
            new() { Vp = 300, Vg = -55, Ip = 25f / 1000f },
            new() { Vp = 350, Vg = -50, Ip = 45f / 1000f },
            new() { Vp = 350, Vg = -55, Ip = 28f / 1000f },
            new() { Vp = 350, Vg = -60, Ip = 20f / 1000f },
            new() { Vp = 400, Vg = -55, Ip = 38f / 1000f },
            new() { Vp = 400, Vg = -60, Ip = 30f / 1000f },
            new() { Vp = 400, Vg = -70, Ip = 15f / 1000f },
            new() { Vp = 280, Vg = -45, Ip = 36f / 1000f },
            new() { Vp = 320, Vg = -48, Ip = 34f / 1000f },
            new() { Vp = 220, Vg = -38, Ip = 35f / 1000f },
            new() { Vp = 360, Vg = -58, Ip = 24f / 1000f },
        },
        TubeModelId.El34 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = -5, Ip = 80f / 1000f },
            new() { Vp = 150, Vg = -8, Ip = 72f / 1000f },
            new() { Vp = 200, Vg = -10, Ip = 65f / 1000f },
            new() { Vp = 200, Vg = -15, Ip = 38f / 1000f },
            new() { Vp = 250, Vg = -8, Ip = 78f / 1000f },
            new() { Vp = 250, Vg = -12, Ip = 60f / 1000f },
            new() { Vp = 300, Vg = -15, Ip = 55f / 1000f },
            new() { Vp = 300, Vg = -20, Ip = 35f / 1000f },
            new() { Vp = 350, Vg = -12, Ip = 70f / 1000f },
            new() { Vp = 350, Vg = -18, Ip = 50f / 1000f },
            new() { Vp = 350, Vg = -22, Ip = 30f / 1000f },
            new() { Vp = 400, Vg = -20, Ip = 45f / 1000f },
            new() { Vp = 400, Vg = -25, Ip = 32f / 1000f },
            new() { Vp = 425, Vg = -18, Ip = 52f / 1000f },
            new() { Vp = 450, Vg = -22, Ip = 40f / 1000f },
            new() { Vp = 450, Vg = -28, Ip = 28f / 1000f },
            new() { Vp = 150, Vg = -12, Ip = 45f / 1000f },
            new() { Vp = 300, Vg = -12, Ip = 68f / 1000f },
            new() { Vp = 400, Vg = -15, Ip = 62f / 1000f },
            new() { Vp = 500, Vg = -30, Ip = 22f / 1000f },
            new() { Vp = 275, Vg = -14, Ip = 62f / 1000f },
            new() { Vp = 325, Vg = -16, Ip = 60f / 1000f },
            new() { Vp = 375, Vg = -19, Ip = 52f / 1000f },
            new() { Vp = 425, Vg = -21, Ip = 46f / 1000f },
            new() { Vp = 225, Vg = -11, Ip = 70f / 1000f },
            new() { Vp = 350, Vg = -25, Ip = 35f / 1000f },
        },
        TubeModelId.Kt88 => new CurvePoint[]
        {
            new() { Vp = 150, Vg = -10, Ip = 85f / 1000f },
            new() { Vp = 200, Vg = -8, Ip = 90f / 1000f },
            new() { Vp = 200, Vg = -12, Ip = 78f / 1000f },
            new() { Vp = 250, Vg = -15, Ip = 70f / 1000f },
            new() { Vp = 250, Vg = -20, Ip = 48f / 1000f },
            new() { Vp = 300, Vg = -18, Ip = 62f / 1000f },
            new() { Vp = 300, Vg = -25, Ip = 40f / 1000f },
            new() { Vp = 350, Vg = -15, Ip = 75f / 1000f },
            new() { Vp = 350, Vg = -22, Ip = 55f / 1000f },
            new() { Vp = 400, Vg = -20, Ip = 65f / 1000f },
            new() { Vp = 400, Vg = -28, Ip = 48f / 1000f },
            new() { Vp = 450, Vg = -28, Ip = 50f / 1000f },
            new() { Vp = 450, Vg = -32, Ip = 42f / 1000f },
            new() { Vp = 450, Vg = -38, Ip = 28f / 1000f },
            new() { Vp = 500, Vg = -32, Ip = 45f / 1000f },
            new() { Vp = 500, Vg = -40, Ip = 30f / 1000f },
            new() { Vp = 350, Vg = -28, Ip = 38f / 1000f },
            new() { Vp = 300, Vg = -15, Ip = 72f / 1000f },
            new() { Vp = 400, Vg = -35, Ip = 32f / 1000f },
            new() { Vp = 550, Vg = -45, Ip = 22f / 1000f },
            new() { Vp = 275, Vg = -16, Ip = 68f / 1000f },
            new() { Vp = 325, Vg = -20, Ip = 60f / 1000f },
            new() { Vp = 375, Vg = -24, Ip = 55f / 1000f },
            new() { Vp = 425, Vg = -26, Ip = 52f / 1000f },
            new() { Vp = 475, Vg = -34, Ip = 38f / 1000f },
        },
        TubeModelId.El84 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = -2, Ip = 70f / 1000f },
            new() { Vp = 150, Vg = -4, Ip = 60f / 1000f },
            new() { Vp = 200, Vg = -5, Ip = 55f / 1000f },
            new() { Vp = 250, Vg = -7.3f, Ip = 48f / 1000f },
            new() { Vp = 250, Vg = -5, Ip = 65f / 1000f },
            new() { Vp = 250, Vg = -8, Ip = 40f / 1000f },
            new() { Vp = 300, Vg = -7, Ip = 55f / 1000f },
            new() { Vp = 300, Vg = -10, Ip = 32f / 1000f },
            new() { Vp = 350, Vg = -8, Ip = 48f / 1000f },
            new() { Vp = 350, Vg = -12, Ip = 25f / 1000f },
            new() { Vp = 200, Vg = -7.3f, Ip = 38f / 1000f },
            new() { Vp = 150, Vg = -7.3f, Ip = 28f / 1000f },
            new() { Vp = 100, Vg = -4, Ip = 45f / 1000f },
            new() { Vp = 400, Vg = -10, Ip = 40f / 1000f },
            new() { Vp = 250, Vg = -3, Ip = 80f / 1000f },
            new() { Vp = 300, Vg = -6, Ip = 60f / 1000f },
        },
        TubeModelId.Sn7 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = 0, Ip = 10f / 1000f },
            new() { Vp = 150, Vg = -4, Ip = 8.5f / 1000f },
            new() { Vp = 200, Vg = -6, Ip = 9f / 1000f },
            new() { Vp = 250, Vg = -8, Ip = 9f / 1000f },
            new() { Vp = 250, Vg = -4, Ip = 12.5f / 1000f },
            new() { Vp = 250, Vg = -10, Ip = 6.5f / 1000f },
            new() { Vp = 300, Vg = -8, Ip = 10f / 1000f },
            new() { Vp = 300, Vg = -12, Ip = 5.5f / 1000f },
            new() { Vp = 180, Vg = -6, Ip = 7.5f / 1000f },
            new() { Vp = 350, Vg = -12, Ip = 6f / 1000f },
        },
        TubeModelId.Ef86 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = -1, Ip = 4.5f / 1000f },
            new() { Vp = 150, Vg = -1.5f, Ip = 3.5f / 1000f },
            new() { Vp = 200, Vg = -2, Ip = 3f / 1000f },
            new() { Vp = 250, Vg = -2.2f, Ip = 3f / 1000f },
            new() { Vp = 250, Vg = -1, Ip = 5.5f / 1000f },
            new() { Vp = 250, Vg = -3, Ip = 1.8f / 1000f },
            new() { Vp = 300, Vg = -2.5f, Ip = 2.8f / 1000f },
            new() { Vp = 300, Vg = -3.5f, Ip = 1.5f / 1000f },
            new() { Vp = 180, Vg = -1.5f, Ip = 3.8f / 1000f },
            new() { Vp = 350, Vg = -3, Ip = 2f / 1000f },
        },
        TubeModelId.Kt66 => new CurvePoint[]
        {
            new() { Vp = 200, Vg = -15, Ip = 75f / 1000f },
            new() { Vp = 250, Vg = -20, Ip = 65f / 1000f },
            new() { Vp = 300, Vg = -25, Ip = 60f / 1000f },
            new() { Vp = 350, Vg = -28, Ip = 58f / 1000f },
            new() { Vp = 400, Vg = -32, Ip = 60f / 1000f },
            new() { Vp = 400, Vg = -25, Ip = 75f / 1000f },
            new() { Vp = 450, Vg = -35, Ip = 50f / 1000f },
            new() { Vp = 300, Vg = -18, Ip = 72f / 1000f },
            new() { Vp = 350, Vg = -22, Ip = 68f / 1000f },
            new() { Vp = 500, Vg = -40, Ip = 35f / 1000f },
        },
        TubeModelId.U6550 => new CurvePoint[]
        {
            new() { Vp = 150, Vg = -10, Ip = 95f / 1000f },
            new() { Vp = 200, Vg = -12, Ip = 90f / 1000f },
            new() { Vp = 200, Vg = -18, Ip = 60f / 1000f },
            new() { Vp = 250, Vg = -15, Ip = 85f / 1000f },
            new() { Vp = 250, Vg = -22, Ip = 55f / 1000f },
            new() { Vp = 300, Vg = -20, Ip = 78f / 1000f },
            new() { Vp = 300, Vg = -28, Ip = 48f / 1000f },
            new() { Vp = 350, Vg = -18, Ip = 90f / 1000f },
            new() { Vp = 350, Vg = -25, Ip = 75f / 1000f },
            new() { Vp = 350, Vg = -32, Ip = 42f / 1000f },
            new() { Vp = 400, Vg = -28, Ip = 75f / 1000f },
            new() { Vp = 400, Vg = -35, Ip = 50f / 1000f },
            new() { Vp = 400, Vg = -40, Ip = 35f / 1000f },
            new() { Vp = 450, Vg = -30, Ip = 70f / 1000f },
            new() { Vp = 450, Vg = -38, Ip = 45f / 1000f },
            new() { Vp = 500, Vg = -35, Ip = 55f / 1000f },
            new() { Vp = 500, Vg = -42, Ip = 38f / 1000f },
            new() { Vp = 275, Vg = -16, Ip = 82f / 1000f },
            new() { Vp = 325, Vg = -22, Ip = 72f / 1000f },
            new() { Vp = 375, Vg = -26, Ip = 68f / 1000f },
            new() { Vp = 425, Vg = -32, Ip = 58f / 1000f },
            new() { Vp = 550, Vg = -45, Ip = 28f / 1000f },
        },
        TubeModelId.L6Gc => new CurvePoint[]
        {
            new() { Vp = 200, Vg = -12, Ip = 80f / 1000f },
            new() { Vp = 250, Vg = -14, Ip = 72f / 1000f },
            new() { Vp = 300, Vg = -18, Ip = 60f / 1000f },
            new() { Vp = 360, Vg = -22.5f, Ip = 54f / 1000f },
            new() { Vp = 360, Vg = -18, Ip = 70f / 1000f },
            new() { Vp = 400, Vg = -25, Ip = 48f / 1000f },
            new() { Vp = 400, Vg = -30, Ip = 35f / 1000f },
            new() { Vp = 280, Vg = -16, Ip = 65f / 1000f },
            new() { Vp = 320, Vg = -20, Ip = 58f / 1000f },
            new() { Vp = 450, Vg = -28, Ip = 40f / 1000f },
        },
        TubeModelId.Sl7 => new CurvePoint[]
        {
            new() { Vp = 100, Vg = -1, Ip = 0.8f / 1000f },
            new() { Vp = 150, Vg = -1.5f, Ip = 1.2f / 1000f },
            new() { Vp = 200, Vg = -1.5f, Ip = 1.8f / 1000f },
            new() { Vp = 250, Vg = -2, Ip = 2.3f / 1000f },
            new() { Vp = 250, Vg = -1, Ip = 3.8f / 1000f },
            new() { Vp = 250, Vg = -3, Ip = 1.2f / 1000f },
            new() { Vp = 300, Vg = -2, Ip = 2.8f / 1000f },
            new() { Vp = 300, Vg = -2.5f, Ip = 1.8f / 1000f },
            new() { Vp = 180, Vg = -1.5f, Ip = 1.5f / 1000f },
            new() { Vp = 330, Vg = -2.5f, Ip = 2.0f / 1000f },
        },
        TubeModelId.B845 => new CurvePoint[]
        {
            new() { Vp = 600, Vg = -70, Ip = 50f / 1000f },
            new() { Vp = 750, Vg = -80, Ip = 55f / 1000f },
            new() { Vp = 900, Vg = -90, Ip = 60f / 1000f },
            new() { Vp = 1000, Vg = -100, Ip = 60f / 1000f },
            new() { Vp = 1000, Vg = -90, Ip = 75f / 1000f },
            new() { Vp = 1000, Vg = -110, Ip = 45f / 1000f },
            new() { Vp = 1100, Vg = -105, Ip = 55f / 1000f },
            new() { Vp = 1250, Vg = -110, Ip = 50f / 1000f },
            new() { Vp = 1250, Vg = -120, Ip = 38f / 1000f },
            new() { Vp = 800, Vg = -85, Ip = 58f / 1000f },
            new() { Vp = 850, Vg = -95, Ip = 52f / 1000f },
            new() { Vp = 950, Vg = -98, Ip = 58f / 1000f },
            new() { Vp = 1050, Vg = -102, Ip = 56f / 1000f },
            new() { Vp = 1150, Vg = -108, Ip = 48f / 1000f },
            new() { Vp = 700, Vg = -75, Ip = 62f / 1000f },
        },
        TubeModelId.E5687 => new CurvePoint[]
        {
            new() { Vp = 75, Vg = -2, Ip = 25f / 1000f },
            new() { Vp = 100, Vg = -3, Ip = 24f / 1000f },
            new() { Vp = 120, Vg = -4, Ip = 25f / 1000f },
            new() { Vp = 150, Vg = -5.5f, Ip = 22f / 1000f },
            new() { Vp = 150, Vg = -3, Ip = 30f / 1000f },
            new() { Vp = 150, Vg = -7, Ip = 15f / 1000f },
            new() { Vp = 180, Vg = -6, Ip = 20f / 1000f },
            new() { Vp = 200, Vg = -7, Ip = 18f / 1000f },
            new() { Vp = 200, Vg = -5, Ip = 26f / 1000f },
            new() { Vp = 250, Vg = -8, Ip = 14f / 1000f },
        },
        TubeModelId.U7591 => new CurvePoint[]
        {
            new() { Vp = 200, Vg = -10, Ip = 60f / 1000f },
            new() { Vp = 250, Vg = -12, Ip = 55f / 1000f },
            new() { Vp = 300, Vg = -14, Ip = 55f / 1000f },
            new() { Vp = 350, Vg = -15, Ip = 55f / 1000f },
            new() { Vp = 400, Vg = -17, Ip = 50f / 1000f },
            new() { Vp = 400, Vg = -14, Ip = 65f / 1000f },
            new() { Vp = 400, Vg = -20, Ip = 38f / 1000f },
            new() { Vp = 450, Vg = -19, Ip = 45f / 1000f },
            new() { Vp = 450, Vg = -22, Ip = 32f / 1000f },
            new() { Vp = 320, Vg = -16, Ip = 50f / 1000f },
        },
        _ => Array.Empty<CurvePoint>(),
    };

    /// <summary>Active grid tap for sweep — µTracer OP curves when captured, else datasheet seed.</summary>
    public static (CurvePoint[] Points, string Source, bool FromMeasurement) ActivePoints(TubeModelId id) =>
        TubeMeasuredIv.PointsFor(id);

    /// <summary>
    /// Outcome of FitExKg1. Only Ex and Kg1 come from the search; Mu, Kp and Kvb are copied
    /// unchanged from KorenParams.ForPublished, in both the normal path and the too-few-points
    /// path.
    /// </summary>
    public readonly struct FitResult
    {
        public float Mu { get; init; }
        public float Ex { get; init; }
        public float Kg1 { get; init; }
        public float Kp { get; init; }
        public float Kvb { get; init; }
        /// <summary>
        /// Value from RelRms for the chosen Ex and Kg1, a ratio rather than a current: 0 is an
        /// exact match, and 1.0 is also what the fallback path reports.
        /// </summary>
        public double RelRmsError { get; init; }
        public int PointCount { get; init; }
        /// <summary>
        /// Either the fixed text "insufficient points" or a description giving the point count,
        /// whether the points were measured, and the source label from ActivePoints.
        /// </summary>
        public string Source { get; init; }
    }

    /// <summary>
    /// Two-stage least-squares search without derivatives: a 19 by 49 coarse grid (931 RelRms
    /// calls) followed by four shrinking 11 by 11 local passes (484 calls), so 1415 evaluations run
    /// on every call. Strict less-than comparisons keep the earlier candidate on equal error, so
    /// the result is deterministic for a given point table.
    /// </summary>
    public static FitResult FitExKg1(TubeModelId id)
    {
        // The seed supplies the fallback values and every parameter other than Ex and Kg1 that
        // RelRms holds fixed during the search.
        var seed = KorenParams.ForPublished(id);
        // fromMeasurement chooses both the coarse search window below and the wording of the
        // returned Source; baseSrc is carried into Source as is.
        var (pts, baseSrc, fromMeasurement) = ActivePoints(id);
        // With fewer than four points the two-parameter fit is not attempted and the seed is
        // returned as is with error 1.0, which is also what RelRms gives a model that predicts
        // zero current at every point.
        if (pts.Length < 4)
        {
            return new FitResult
            {
                Mu = seed.Mu, Ex = seed.Ex, Kg1 = seed.Kg1, Kp = seed.Kp, Kvb = seed.Kvb,
                RelRmsError = 1.0, PointCount = pts.Length, Source = "insufficient points",
            };
        }

        // Hold the best pair so far. They start at the seed values, but the first grid point with
        // a finite error replaces them because bestErr starts at double.MaxValue.
        float ex = seed.Ex;
        float kg1 = seed.Kg1;
        double bestErr = double.MaxValue;

        // Coarse grid (measured OP IV tap when captured, else datasheet).
        float exMin = fromMeasurement ? 1.12f : 1.2f;
        // Measured points get a wider window on both axes than datasheet points: Ex 1.12 to 1.65
        // against 1.2 to 1.55, and Kg1 200 to 8000 against 300 to 3500.
        float exMax = fromMeasurement ? 1.65f : 1.55f;
        float kg1Min = fromMeasurement ? 200f : 300f;
        float kg1Max = fromMeasurement ? 8_000f : 3_500f;
        // The grid takes 19 Ex values by 49 Kg1 values, both ends included. For datasheet points
        // Ex steps by 0.35/18 ≈ 0.0194 and Kg1 by 3200/48 ≈ 66.7; for measured points the steps
        // are 0.53/18 ≈ 0.0294 and 7800/48 = 162.5.
        for (int ei = 0; ei <= 18; ei++)
        {
            // Each value is computed from the index rather than by adding a step repeatedly, so
            // rounding does not build up across the row and the last index reaches exMax.
            float e = exMin + ei * (exMax - exMin) / 18f;
            for (int ki = 0; ki <= 48; ki++)
            {
                float k = kg1Min + ki * (kg1Max - kg1Min) / 48f;
                // Each candidate is scored against the whole point set, with every other seed
                // parameter unchanged.
                double err = RelRms(seed, pts, e, k);
                if (err < bestErr)
                {
                    // bestErr, ex and kg1 are only ever updated together, so the returned error
                    // always belongs to the returned pair.
                    bestErr = err;
                    ex = e;
                    kg1 = k;
                }
            }
        }

        // Local refine.
        for (int pass = 0; pass < 4; pass++)
        {
            // Step sizes shrink with each pass. Pass 0 uses 0.012 and 40 and pass 3 uses 0.003 and
            // 10, so the ±5-step window narrows from ±0.06 and ±200 to ±0.015 and ±50 around the
            // current best.
            float eStep = 0.012f / (pass + 1);
            float kStep = 40f / (pass + 1);
            // Float loop counters run over the eleven whole offsets from -5 to 5; these are exact
            // in float, so each inner loop runs exactly eleven times.
            for (float de = -5; de <= 5; de++)
            {
                for (float dk = -5; dk <= 5; dk++)
                {
                    // ex and kg1 are read afresh on each inner step and change whenever a better
                    // point is found, so later offsets within a pass are taken around the newest
                    // best pair rather than the pass's starting centre. The clamp range of 1.1 to
                    // 1.7 is wider than either coarse Ex range, so refinement can move slightly
                    // past the grid bounds.
                    float e = Math.Clamp(ex + de * eStep, 1.1f, 1.7f);
                    // Kg1 is kept between 120 and 9000, again a little outside the coarse ranges.
                    // Example: a best Kg1 of 8000 from the measured grid, with kStep 40, can reach
                    // 8200 in pass 0.
                    float k = Math.Clamp(kg1 + dk * kStep, 120f, 9_000f);
                    double err = RelRms(seed, pts, e, k);
                    // The centre offset (0, 0) re-scores the current best pair, and with strict
                    // less-than it never replaces itself.
                    if (err < bestErr)
                    {
                        bestErr = err;
                        ex = e;
                        kg1 = k;
                    }
                }
            }
        }

        return new FitResult
        {
            Mu = seed.Mu,
            Ex = ex,
            Kg1 = kg1,
            Kp = seed.Kp,
            Kvb = seed.Kvb,
            RelRmsError = bestErr,
            PointCount = pts.Length,
            Source = $"LS EX/KG1 on {pts.Length} pts ({(fromMeasurement ? "uTracer/external I/V" : "measurement-class / datasheet I/V")}: {baseSrc}); μ/KP/KVB fixed Koren seed",
        };
    }

    /// <summary>Legacy coarse report when no sweep runs.</summary>
    public static double SeedRelRmsError(TubeModelId id)
    {
        // Uses the same seed and point source as FitExKg1 but does no search, giving the error of
        // the unfitted published Ex and Kg1.
        var seed = KorenParams.ForPublished(id);
        var (pts, _, _) = ActivePoints(id);
        // The threshold here is two points, lower than the four FitExKg1 needs, because nothing is
        // being fitted.
        if (pts.Length < 2)
            return 1.0;
        // Same metric as the fit, so the result can be compared directly with
        // FitResult.RelRmsError.
        return RelRms(seed, pts, seed.Ex, seed.Kg1);
    }

    /// <summary>
    /// Relative RMS error: the square root of the summed squared prediction errors over the summed
    /// squared table values. Example: table values 0.002 and 0.004 with predictions 0.0022 and
    /// 0.0036 give squared errors 4e-8 + 1.6e-7 = 2e-7 and a reference of 4e-6 + 1.6e-5 = 2e-5. The
    /// ratio is 0.01 and the result is 0.1.
    /// </summary>
    private static double RelRms(in KorenParams seed, CurvePoint[] pts, float ex, float kg1)
    {
        // Builds a new parameter set, copied field by field from the seed with only Ex and Kg1
        // swapped in. The seed is an in parameter and is not modified, so one seed serves every
        // candidate.
        var p = new KorenParams
        {
            Mu = seed.Mu, Ex = ex, Kg1 = kg1, Kp = seed.Kp, Kvb = seed.Kvb, Vb = seed.Vb, Rl = seed.Rl,
            VgBias = seed.VgBias, GridScale = seed.GridScale, OutScale = seed.OutScale,
            Rgi = seed.Rgi, DeviceClass = seed.DeviceClass, Vg2 = seed.Vg2, MuG2 = seed.MuG2,
            UlTap = seed.UlTap, Source = seed.Source,
        };
        // Both sums start at zero; an empty table leaves them at zero and falls through to the
        // guard below.
        double sumSq = 0, sumRef = 0;
        foreach (var pt in pts)
        {
            // The argument order is Vg then Vp, the reverse of the order in which CurvePoint
            // declares them.
            float pred = KorenParams.AnalyticIp(in p, pt.Vg, pt.Vp);
            float diff = pred - pt.Ip;
            // Squares are computed in float and accumulated in double. The errors are absolute, so
            // points with larger Ip weigh more in the ratio.
            sumSq += diff * diff;
            sumRef += pt.Ip * pt.Ip;
        }
        // Guards the division when the table is empty or all its Ip values are zero; 1.0 matches
        // the error a zero prediction would give.
        if (sumRef < 1e-18)
            return 1.0;
        return Math.Sqrt(sumSq / sumRef);
    }

    /// <summary>Mid-bias Vp=Vb/2 quiescent Ip read from a zero-signal load-line sweep.</summary>
    public static float EstimateLoadLineIp(in KorenParams p)
    {
        // A fresh local state, so nothing carries over from an earlier call.
        var state = default(KorenPlateState);
        // The state is initialized from p before the single Process call.
        state.EnsureInit(in p);
        // One step with a zero first argument and fixed literal values for the rest; the resulting
        // current is read back through LastIp.
        state.Process(0f, in p, 1f, 1f, 1f, -1f, 0f, 0f, 1f, false, -1f);
        return state.LastIp;
    }

    /// <summary>Curve-derived signature: μ, rough EX hint from Kp/μ, Ip at Vg=0 Vp=Vb/2, load-line Iq in mA.</summary>
    public static (double Mu, double IpCurveMa, double ExEstimate, double IqLoadLineMa) CurveSignature(TubeModelId id)
    {
        // Reads KorenParams.For rather than ForPublished, which FitExKg1 uses as its seed, so the
        // signature describes the set For returns and not the fitted values.
        var p = KorenParams.For(id);
        float iq = EstimateLoadLineIp(in p);
        // Analytic current at Vg 0 and half of Vb; for example, Vb 300 gives Vp 150.
        float ipMid = KorenParams.AnalyticIp(in p, 0f, p.Vb * 0.5f);
        // Very rough EX hint: ratio of Kp/μ scales with device type.
        float exHint = p.Kp / Math.Max(1f, p.Mu);
        // The Math.Max above keeps the divisor at least 1, so a Mu of 0 or below 1 is divided by 1
        // instead. iq is multiplied by 1000 to fill the milliampere field.
        return (p.Mu, ipMid, exHint, iq * 1000.0);
    }

    /// <summary>
    /// Adds five parts: the Mu band gives 20 or 8, the load-line current 20 or 6, the analytic
    /// current 15 or 0, the Kp/Mu ratio 15 or 5, and the fit error 30, 22, 14 or 6. Example: all
    /// checks pass and a fit error of 0.18 gives 20 + 20 + 15 + 15 + 22 = 92.
    /// </summary>
    public static double SanityScore(TubeModelId id)
    {
        // Runs the full 1415-evaluation search, and CurveSignature below runs its own
        // KorenPlateState step; neither result is cached between calls.
        var fit = FitExKg1(id);
        var (mu, ipCurve, exHint, iq) = CurveSignature(id);
        double score = 0;

        // Plausibility vs typical class mid-bias (ballpark, not a strict range).
        double muOk = id switch
        {
            TubeModelId.Ax7 => mu is > 80 and < 120 ? 20 : 8,          // 12AX7/E88CC
            TubeModelId.At7 => mu is > 45 and < 75 ? 20 : 8,           // 12AT7
            TubeModelId.Au7 => mu is > 15 and < 28 ? 20 : 8,           // 12AU7
            TubeModelId.Dj8 => mu is > 25 and < 45 ? 20 : 8,           // 6CG7
            TubeModelId.B300 => mu is > 3 and < 5.5 ? 20 : 8,          // 300B
            TubeModelId.A3 => mu is > 3.5 and < 5.5 ? 20 : 8,          // 2A3
            TubeModelId.El34 => mu is > 8 and < 15 ? 20 : 8,          // EL34
            TubeModelId.Kt88 => mu is > 6 and < 12 ? 20 : 8,          // KT88
            TubeModelId.El84 => mu is > 14 and < 25 ? 20 : 8,         // EL84
            TubeModelId.Sn7 => mu is > 15 and < 28 ? 20 : 8,          // 6SN7 half
            TubeModelId.Ef86 => mu is > 28 and < 55 ? 20 : 8,         // EF86
            TubeModelId.Kt66 => mu is > 7 and < 14 ? 20 : 8,         // KT66 UL
            TubeModelId.U6550 => mu is > 6 and < 12 ? 20 : 8,        // 6550 UL triode
            TubeModelId.L6Gc => mu is > 6 and < 12 ? 20 : 8,         // 6L6GC UL
            TubeModelId.Sl7 => mu is > 55 and < 90 ? 20 : 8,         // 6SL7 half
            TubeModelId.B845 => mu is > 4 and < 7 ? 20 : 8,          // 845
            TubeModelId.E5687 => mu is > 12 and < 25 ? 20 : 8,       // 5687
            TubeModelId.U7591 => mu is > 12 and < 25 ? 20 : 8,       // 7591
            _ => 8,
        };

        // iq is the milliampere value from CurveSignature. Both bounds are exclusive, so exactly
        // 0.05 or 80 earns only the lower 6 points.
        if (iq > 0.05 && iq < 80)
            score += 20;
        else
            score += 6;

        // Only a positive analytic current earns points; zero, a negative value or NaN adds
        // nothing.
        if (ipCurve > 0)
            score += 15;

        // Example: Kp 600 and Mu 100 give a ratio of 6, inside the band, for 15 points; Kp 20 and
        // Mu 100 give 0.2 and only 5.
        if (exHint > 0.5 && exHint < 50)
            score += 15;
        else
            score += 5;

        // muOk is the mu band check. Any id not listed gets the floor value of 8.
        score += muOk;

        // Fit quality bonus.
        if (fit.RelRmsError < 0.12)
            score += 30;
        else if (fit.RelRmsError < 0.25)
            score += 22;
        else if (fit.RelRmsError < 0.40)
            score += 14;
        else
            score += 6;

        // With the weights above the sum always lies between 25 and 100, so the clamp leaves it
        // unchanged.
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Repeats the whole search only to return its error; callers that need several fields can call
    /// FitExKg1 once and read them from the result.
    /// </summary>
    public static double FitError(TubeModelId id) => FitExKg1(id).RelRmsError;
}

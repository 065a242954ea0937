/*
 * First-order coupling-capacitor highpass. Configure turns the RC time constant into a
 * coefficient, and Process runs y = a·(x - x[n-1] + y[n-1]), which blocks DC and rolls off below
 * 1/(2πRC).
 */
using System;
using System.Runtime.CompilerServices;

namespace IxvoTo.Core.Dsp.Tube;

public struct TubeWdfCoupling
{
    private float _x1, _y1, _a;
    private bool _init;

    public void Configure(double sampleRate, double cFarad, double rOhm)
    {
        sampleRate = Math.Max(8000, sampleRate);
        cFarad = Math.Clamp(cFarad, 1e-9, 1e-5);
        rOhm = Math.Clamp(rOhm, 1e3, 5e6);
        double T = 1.0 / sampleRate;
        double tau = rOhm * cFarad;
        // With the fallback 100 nF and 220 kΩ, tau = 22 ms, so a ≈ 0.9995 at 48 kHz and the corner
        // sits near 7.2 Hz.
        _a = (float)(2.0 * tau / (2.0 * tau + T));
        if (!_init)
        {
            _x1 = 0f;
            _y1 = 0f;
            _init = true;
        }
    }

    public static TubeWdfCoupling ForModel(TubeModelId id, double sampleRate)
    {
        var op = TubePublishedData.DefaultOp(id);
        // Published values at or below these thresholds are treated as absent and replaced with
        // 100 nF and 220 kΩ.
        double c = op.CoupleC > 1e-12f ? op.CoupleC : 1e-7;
        double r = op.CoupleR > 1000f ? op.CoupleR : 220_000;
        var m = default(TubeWdfCoupling);
        m.Configure(sampleRate, c, r);
        return m;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        float y = _a * (x - _x1 + _y1);
        _x1 = x;
        _y1 = AudioMath.FlushDenormal(y);
        return _y1;
    }

    public void Reset()
    {
        _x1 = 0f;
        _y1 = 0f;
    }
}

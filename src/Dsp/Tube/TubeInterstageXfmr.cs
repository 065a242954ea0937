/*
 * Models a transformer stage one sample at a time. A one-pole lowpass sets the high-frequency
 * rolloff, and a slower one-pole tracks the low band so most of it can be subtracted. A gain and a
 * soft knee then shape the result. Configure picks the corners and gain from the power tube and
 * must run before Process, which keeps two filter states between calls until Reset clears them.
 */
using System;
using System.Runtime.CompilerServices;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Interstage/output transformer behavior: HF rolloff + LF leakage + mild saturation.
/// </summary>
public struct TubeInterstageXfmr
{
    private float _lpHf, _lpMag;
    private float _aHf, _aMag, _gain;
    private bool _init;

    public void Configure(int sampleRate, TubeModelId powerId)
    {
        int sr = Math.Max(8000, sampleRate);
        float hf, mag, gain;
        switch (powerId)
        {
            case TubeModelId.El34:
                hf = 9000f;
                mag = 55f;
                gain = 1.08f;
                break;
            case TubeModelId.Kt88:
                hf = 9800f;
                mag = 50f;
                gain = 1.06f;
                break;
            case TubeModelId.El84:
                hf = 8500f;
                mag = 58f;
                gain = 1.07f;
                break;
            case TubeModelId.B300:
                hf = 7500f;
                mag = 40f;
                gain = 1.12f;
                break;
            case TubeModelId.A3:
                hf = 8000f;
                mag = 45f;
                gain = 1.10f;
                break;
            default:
                hf = 10000f;
                mag = 60f;
                gain = 1.05f;
                break;
        }

        // One-pole coefficient a = 1 - exp(-2π·f/sr); for El34 at 48 kHz, 2π·9000/48000 ≈ 1.178
        // gives a ≈ 0.69, and lower corners give a smaller a and slower tracking.
        _aHf = 1.0f - MathF.Exp(-2f * MathF.PI * Math.Clamp(hf, 2000f, 16000f) / sr);
        _aMag = 1.0f - MathF.Exp(-2f * MathF.PI * Math.Clamp(mag, 12f, 200f) / sr);
        _gain = gain;
        // State is zeroed only on the first Configure, so reconfiguring mid-stream keeps the
        // running filter state.
        if (!_init)
        {
            _lpHf = _lpMag = 0f;
            _init = true;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        _lpHf += _aHf * (x - _lpHf);
        _lpHf = AudioMath.FlushDenormal(_lpHf);
        float hf = _lpHf;
        _lpMag += _aMag * (hf - _lpMag);
        _lpMag = AudioMath.FlushDenormal(_lpMag);
        // Subtracting 88% of the low band leaves 12% of content below the magnetizing corner, a
        // shelf-like LF loss rather than a full cut.
        float y = (hf - _lpMag * 0.88f) * _gain;
        float a = MathF.Abs(y);
        // Above |y| = 1.4 the excess is compressed: |y| = 2.4 gives 1.4 + 1/(1 + 1.5) = 1.8, and
        // the output approaches about 2.07 as input grows.
        if (a > 1.4f)
            y = MathF.Sign(y) * (1.4f + (a - 1.4f) / (1f + (a - 1.4f) * 1.5f));
        return AudioMath.FlushDenormal(y);
    }

    public void Reset()
    {
        _lpHf = _lpMag = 0f;
        _init = false;
    }
}

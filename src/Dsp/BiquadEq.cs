/*
 * Builds and runs second-order IIR filters. BiquadDesign turns a frequency, gain and Q into
 * BiquadCoeffs that are divided through by a0. A caller keeps one BiquadState per channel and
 * passes each sample through Process with those coefficients. MagnitudeDb evaluates the same
 * coefficients at a given frequency. Coefficients and state are kept apart, so coefficients can be
 * replaced without clearing a channel's history.
 */
namespace IxvoTo.Core.Dsp;

/// <summary>Biquad coefficients (Audio EQ Cookbook, normalised by a0).</summary>
public struct BiquadCoeffs
{
    public double B0, B1, B2, A1, A2;

    /// <summary>
    /// B0 = 1 with everything else zero passes input unchanged; the gain-based designs return this
    /// when the gain is under 0.001 dB.
    /// </summary>
    public static BiquadCoeffs Identity => new() { B0 = 1, B1 = 0, B2 = 0, A1 = 0, A2 = 0 };

    /// <summary>Magnitude response |H(e^jω)| in dB at the given frequency.</summary>
    public double MagnitudeDb(double frequencyHz, double sampleRateHz)
    {
        // A non-positive frequency or sample rate reads as a flat 0 dB rather than failing.
        if (sampleRateHz <= 0 || frequencyHz <= 0) return 0;
        // H is evaluated at z = e^jω: e^-jω and e^-2jω split into cos and -sin terms, and the
        // denominator carries an implicit leading 1. Identity gives n2 = d2 = 1, so 0 dB.
        var w0 = 2.0 * Math.PI * frequencyHz / sampleRateHz;
        var c1 = Math.Cos(w0);
        var c2 = Math.Cos(2.0 * w0);
        var s1 = Math.Sin(w0);
        var s2 = Math.Sin(2.0 * w0);
        var nr = B0 + B1 * c1 + B2 * c2;
        var ni = -(B1 * s1 + B2 * s2);
        var dr = 1.0 + A1 * c1 + A2 * c2;
        var di = -(A1 * s1 + A2 * s2);
        var n2 = nr * nr + ni * ni;
        var d2 = dr * dr + di * di;
        // Both guards floor the result at -120 dB, which avoids a division by a near-zero
        // denominator and Log10 of zero.
        if (d2 < 1e-30) return -120.0;
        var mag = Math.Sqrt(n2 / d2);
        if (mag < 1e-12) return -120.0;
        return 20.0 * Math.Log10(mag);
    }
}

/// <summary>Per-channel biquad state (2 taps). Independent of coefficient mutation — double-buffer friendly.</summary>
public struct BiquadState
{
    public double Z1;
    public double Z2;

    /// <summary>
    /// Transposed direct form II: the output is the current input plus Z1, and then both taps are
    /// updated from x and y.
    /// </summary>
    public float Process(in BiquadCoeffs c, float x)
    {
        var y = c.B0 * x + Z1;
        // This reads the previous sample's Z2, so Z1 must be updated before Z2 is overwritten on
        // the next line.
        Z1 = c.B1 * x - c.A1 * y + Z2;
        Z2 = c.B2 * x - c.A2 * y;
        // Flushing the taps and output to zero keeps a decaying tail from lingering as denormal
        // values.
        Z1 = AudioMath.FlushDenormal(Z1);
        Z2 = AudioMath.FlushDenormal(Z2);
        y = AudioMath.FlushDenormal(y);
        return (float)y;
    }

    public void Reset() { Z1 = 0; Z2 = 0; }
}

/// <summary>RBJ cookbook designs at any sample rate.</summary>
public static class BiquadDesign
{
    /// <summary>Q of about 1.414 (one-octave bandwidth).</summary>
    public const double OctaveQ = 1.41421356237;

    /// <summary>Q from bandwidth in octaves (RBJ cookbook): Q = 1/(2·sinh(ln2·bw/2)).</summary>
    public static double QFromBandwidthOctaves(double bandwidthOctaves)
    {
        // Bandwidth is floored at 0.05 octave. For bw = 1, sinh(0.3466) ≈ 0.3536, which gives Q ≈
        // 1.414 (OctaveQ). For bw = 0.5, sinh(0.1733) ≈ 0.1742, which gives Q ≈ 2.87.
        bandwidthOctaves = Math.Max(0.05, bandwidthOctaves);
        return 1.0 / (2.0 * Math.Sinh(Math.Log(2.0) * 0.5 * bandwidthOctaves));
    }

    /// <summary>1/2-octave Q (Q≈2.87).</summary>
    public static double HalfOctaveQ => QFromBandwidthOctaves(0.5);

    /// <summary>RBJ peaking EQ. gainDb=0 → identity.</summary>
    public static BiquadCoeffs PeakingEq(double sampleRate, double centreHz, double gainDb, double q)
    {
        if (Math.Abs(gainDb) < 0.001) return BiquadCoeffs.Identity;
        // a is the square root of linear gain because the exponent uses /40. For example, +6 dB
        // gives a ≈ 1.413.
        var a = Math.Pow(10.0, gainDb / 40.0);
        var w0 = 2.0 * Math.PI * ClampFreq(centreHz, sampleRate) / sampleRate;
        var cosW = Math.Cos(w0);
        // Q is floored at 0.05 so alpha stays finite.
        var alpha = Math.Sin(w0) / (2.0 * Math.Max(0.05, q));
        var b0 = 1.0 + alpha * a;
        var b1 = -2.0 * cosW;
        var b2 = 1.0 - alpha * a;
        var a0 = 1.0 + alpha / a;
        var a1 = -2.0 * cosW;
        var a2 = 1.0 - alpha / a;
        return Normalize(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>RBJ low shelf. slope≈1 default.</summary>
    public static BiquadCoeffs LowShelf(double sampleRate, double cornerHz, double gainDb, double slope = 1.0)
    {
        if (Math.Abs(gainDb) < 0.001) return BiquadCoeffs.Identity;
        var a = Math.Pow(10.0, gainDb / 40.0);
        var w0 = 2.0 * Math.PI * ClampFreq(cornerHz, sampleRate) / sampleRate;
        var cosW = Math.Cos(w0);
        var sinW = Math.Sin(w0);
        var s = Math.Max(0.1, slope);
        // Slope is floored at 0.1. At slope 1 the (1/s - 1) term vanishes, so alpha = sinW/√2.
        var alpha = sinW / 2.0 * Math.Sqrt((a + 1.0 / a) * (1.0 / s - 1.0) + 2.0);
        var sqA2 = 2.0 * Math.Sqrt(a) * alpha;
        var b0 = a * ((a + 1.0) - (a - 1.0) * cosW + sqA2);
        var b1 = 2.0 * a * ((a - 1.0) - (a + 1.0) * cosW);
        var b2 = a * ((a + 1.0) - (a - 1.0) * cosW - sqA2);
        var a0 = (a + 1.0) + (a - 1.0) * cosW + sqA2;
        var a1 = -2.0 * ((a - 1.0) + (a + 1.0) * cosW);
        var a2 = (a + 1.0) + (a - 1.0) * cosW - sqA2;
        return Normalize(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>RBJ high shelf.</summary>
    public static BiquadCoeffs HighShelf(double sampleRate, double cornerHz, double gainDb, double slope = 1.0)
    {
        if (Math.Abs(gainDb) < 0.001) return BiquadCoeffs.Identity;
        var a = Math.Pow(10.0, gainDb / 40.0);
        var w0 = 2.0 * Math.PI * ClampFreq(cornerHz, sampleRate) / sampleRate;
        var cosW = Math.Cos(w0);
        var sinW = Math.Sin(w0);
        var s = Math.Max(0.1, slope);
        var alpha = sinW / 2.0 * Math.Sqrt((a + 1.0 / a) * (1.0 / s - 1.0) + 2.0);
        var sqA2 = 2.0 * Math.Sqrt(a) * alpha;
        // This mirrors LowShelf with the signs of the cosW terms flipped, which moves the boost to
        // the top of the band.
        var b0 = a * ((a + 1.0) + (a - 1.0) * cosW + sqA2);
        var b1 = -2.0 * a * ((a - 1.0) + (a + 1.0) * cosW);
        var b2 = a * ((a + 1.0) + (a - 1.0) * cosW - sqA2);
        var a0 = (a + 1.0) - (a - 1.0) * cosW + sqA2;
        var a1 = 2.0 * ((a - 1.0) - (a + 1.0) * cosW);
        var a2 = (a + 1.0) - (a - 1.0) * cosW - sqA2;
        return Normalize(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>RBJ high-pass with Q≈0.707.</summary>
    public static BiquadCoeffs HighPass1(double sampleRate, double cornerHz)
    {
        var w0 = 2.0 * Math.PI * ClampFreq(cornerHz, sampleRate) / sampleRate;
        var cosW = Math.Cos(w0);
        var sinW = Math.Sin(w0);
        // Dividing by √2 fixes Q at 1/√2; this design takes no Q parameter.
        var alpha = sinW / 1.41421356236;
        var b0 = (1.0 + cosW) / 2.0;
        var b1 = -(1.0 + cosW);
        var b2 = (1.0 + cosW) / 2.0;
        var a0 = 1.0 + alpha;
        var a1 = -2.0 * cosW;
        var a2 = 1.0 - alpha;
        return Normalize(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>RBJ low-pass LP (Q≈0.707).</summary>
    public static BiquadCoeffs LowPass(double sampleRate, double cornerHz, double q = 0.70710678118)
    {
        var w0 = 2.0 * Math.PI * ClampFreq(cornerHz, sampleRate) / sampleRate;
        var cosW = Math.Cos(w0);
        var alpha = Math.Sin(w0) / (2.0 * Math.Max(0.05, q));
        // After normalisation the numerator gives unity gain at DC.
        var b0 = (1.0 - cosW) / 2.0;
        var b1 = 1.0 - cosW;
        var b2 = (1.0 - cosW) / 2.0;
        var a0 = 1.0 + alpha;
        var a1 = -2.0 * cosW;
        var a2 = 1.0 - alpha;
        return Normalize(b0, b1, b2, a0, a1, a2);
    }

    public static BiquadCoeffs BandPass(double sampleRate, double centreHz, double q = 1.0)
    {
        var w0 = 2.0 * Math.PI * ClampFreq(centreHz, sampleRate) / sampleRate;
        var cosW = Math.Cos(w0);
        var alpha = Math.Sin(w0) / (2.0 * Math.Max(0.05, q));
        // With b1 = 0 and b2 = -b0 there are zeros at DC and Nyquist, and the peak gain at the
        // centre is 1.
        var b0 = alpha;
        var b1 = 0;
        var b2 = -alpha;
        var a0 = 1 + alpha;
        var a1 = -2 * cosW;
        var a2 = 1 - alpha;
        return Normalize(b0, b1, b2, a0, a1, a2);
    }

    private static double ClampFreq(double hz, double sampleRate)
    {
        // The upper limit is 0.49 of the sample rate; for example, 48000 Hz gives 23520 Hz. Below
        // a sample rate of about 10.2 Hz this limit falls under 5, and Math.Clamp throws
        // ArgumentException.
        var nyq = sampleRate * 0.49;
        return Math.Clamp(hz, 5.0, nyq);
    }

    private static BiquadCoeffs Normalize(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        // If a0 is near zero, 1 is used as the divisor, so the raw coefficients pass through
        // without a division by zero.
        if (Math.Abs(a0) < 1e-12) a0 = 1.0;
        return new BiquadCoeffs
        {
            B0 = b0 / a0,
            B1 = b1 / a0,
            B2 = b2 / a0,
            A1 = a1 / a0,
            A2 = a2 / a0,
        };
    }
}

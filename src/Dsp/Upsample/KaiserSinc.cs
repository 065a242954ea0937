using System;
using System.Runtime.CompilerServices;

namespace IxvoTo.Core.Dsp.Upsample;

/// <summary>
/// Kaiser-windowed sinc FIR design + minimum-phase conversion.
/// </summary>
public static class KaiserSinc
{
    /// <summary>Zeroth-order modified Bessel function I0(x).</summary>
    public static double BesselI0(double x)
    {
        // Series converges for typical beta in our designs (< ~15).
        double ax = x * x / 4.0;
        // Power series sum over k of ((x/2)^2)^k / (k!)^2, each term built from the previous one
        // by multiplying by (x^2/4)/k^2.
        double s = 1.0;
        double term = 1.0;
        for (int k = 1; k <= 32; k++)
        {
            term *= ax / (k * k);
            s += term;
            // Stops once a term adds less than 1e-14 of the running sum; 32 terms is the hard cap,
            // so very large x returns a truncated sum.
            if (term < 1e-14 * s) break;
        }
        return s;
    }

    /// <summary>Kaiser beta from desired stopband attenuation (Kaiser 1974).</summary>
    public static double KaiserBeta(double attenDb)
    {
        // Above 50 dB beta grows linearly with attenuation, e.g. 110 dB gives 0.1102 * 101.3 ≈
        // 11.16.
        if (attenDb > 50.0)
            return 0.1102 * (attenDb - 8.7);
        if (attenDb >= 21.0)
        {
            double a = attenDb - 21.0;
            return 0.5842 * Math.Pow(a, 0.4) + 0.07886 * a;
        }
        // Below 21 dB the window degenerates to rectangular (beta 0, I0(0) = 1).
        return 0.0;
    }

    /// <summary>
    /// Design an odd-length linear-phase lowpass at normalized cutoff fcNorm
    /// (fraction of Nyquist, clamped to 0.01..0.99).
    /// </summary>
    public static double[] DesignLowpass(int numTaps, double fcNorm, double attenDb)
    {
        if (numTaps < 3) numTaps = 3;
        // Odd length keeps an integer center tap, so the response is symmetric about a whole
        // sample.
        if ((numTaps & 1) == 0) numTaps++;
        fcNorm = Math.Clamp(fcNorm, 0.01, 0.99);
        double beta = KaiserBeta(attenDb);
        double I0beta = BesselI0(beta);
        int N = numTaps - 1;
        double center = N * 0.5;
        var h = new double[numTaps];

        double sum = 0.0;
        for (int n = 0; n < numTaps; n++)
        {
            double k = n - center;
            // Ideal lowpass impulse response for angular cutoff = fcNorm * π
            double ideal;
            // At the center sin(πfk)/(πk) is 0/0; its limit is fcNorm.
            if (Math.Abs(k) < 1e-12)
                ideal = fcNorm;
            else
                ideal = Math.Sin(Math.PI * fcNorm * k) / (Math.PI * k);

            // Kaiser window
            double u = 2.0 * k / N;
            // u runs from -1 at the first tap to +1 at the last, so the zero branch is only a
            // guard.
            double w = Math.Abs(u) <= 1.0
                ? BesselI0(beta * Math.Sqrt(1.0 - u * u)) / I0beta
                : 0.0;
            h[n] = ideal * w;
            sum += h[n];
        }

        // Unity DC gain
        if (Math.Abs(sum) > 1e-18)
        {
            for (int n = 0; n < numTaps; n++)
                h[n] /= sum;
        }
        return h;
    }

    /// <summary>
    /// Half-band lowpass for x2 upsampling (fcNorm = 0.5 of Nyquist).
    /// Returns an odd-length kernel with center tap 0.5 and odd-offset taps zeroed.
    /// </summary>
    public static double[] DesignHalfBand(int numTaps, double attenDb)
    {
        if (numTaps < 7) numTaps = 7;
        if ((numTaps & 1) == 0) numTaps++;
        double fcNorm = 0.5;
        // Cutoff is placed slightly below half of Nyquist (0.49) before the half-band structure is
        // forced.
        var h = DesignLowpass(numTaps, fcNorm * 0.98, attenDb);
        // Zero even-offset taps, center tap fixed at 0.5
        int mid = numTaps / 2;
        for (int n = 0; n < numTaps; n++)
        {
            int k = n - mid;
            // Odd offsets keep their designed value; even offsets are zeroed and the center
            // becomes 0.5, so even-indexed output phases pass input samples through.
            if (k == 0) h[n] = 0.5;
            else if ((k & 1) == 0) h[n] = 0.0;
        }
        // Symmetrize (numerical)
        for (int i = 0; i < mid; i++)
        {
            double avg = 0.5 * (h[i] + h[numTaps - 1 - i]);
            h[i] = avg;
            h[numTaps - 1 - i] = avg;
        }
        h[mid] = 0.5;
        double s = 0.0;
        for (int n = 0; n < numTaps; n++) s += h[n];
        // Only side taps are rescaled, keeping the center at 0.5 and the zero pattern intact, so
        // the total returns to 1.
        if (Math.Abs(s) > 1e-12 && Math.Abs(s - 1.0) > 1e-6)
        {
            // Rescale the side taps so the sum is 1 while h[mid] stays 0.5
            double others = s - 0.5;
            if (Math.Abs(others) > 1e-12)
            {
                double k2 = 0.5 / others;
                for (int n = 0; n < numTaps; n++)
                    if (n != mid) h[n] *= k2;
            }
            h[mid] = 0.5;
        }
        return h;
    }

    /// <summary>Places the first minimum-phase tap at the centre index, so centred indexing applies it without lead.</summary>
    public static double[] AlignMinimumPhase(double[] h)
    {
        var padded = new double[h.Length * 2 - 1];
        Array.Copy(h, 0, padded, h.Length - 1, h.Length);
        return padded;
    }

    /// <summary>
    /// Convert a linear-phase FIR impulse response to minimum phase via
    /// cepstral / homomorphic method: h_min = IFFT( exp( FFT( log(|H|) ) ) )
    /// with appropriate zero-padding and causal windowing. Group delay is removed.
    /// </summary>
    public static double[] ToMinimumPhase(double[] linearPhase, int fftSize = 0)
    {
        int len = linearPhase.Length;
        if (len < 3) return (double[])linearPhase.Clone();
        // Padding to at least four times the kernel length limits cepstral aliasing; sizes stay
        // powers of two, clamped to 256..65536.
        if (fftSize < len * 4)
        {
            fftSize = 1;
            while (fftSize < len * 4) fftSize <<= 1;
        }
        if (fftSize < 256) fftSize = 256;
        if (fftSize > 1 << 16) fftSize = 1 << 16;

        var re = new double[fftSize];
        var im = new double[fftSize];
        for (int i = 0; i < len; i++)
            re[i] = linearPhase[i];
        Fft(re, im, false);

        // log magnitude
        for (int k = 0; k < fftSize; k++)
        {
            double mag = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
            // The floor keeps Log finite where the spectrum has exact zeros.
            if (mag < 1e-18) mag = 1e-18;
            re[k] = Math.Log(mag);
            im[k] = 0.0;
        }
        Fft(re, im, true);
        double scale = 1.0 / fftSize;
        for (int i = 0; i < fftSize; i++)
        {
            im[i] = 0.0;
        }

        // Causal cepstrum windowing: c[0] *= 1, c[1..N/2) *= 2, c[N/2]*=1, rest 0
        re[0] *= 1.0;
        // Folding the anticausal half of the real cepstrum onto the causal half yields the
        // minimum-phase log spectrum.
        for (int i = 1; i < fftSize / 2; i++)
            re[i] *= 2.0;
        re[fftSize / 2] *= 1.0;
        for (int i = fftSize / 2 + 1; i < fftSize; i++)
            re[i] = 0.0;

        // This forward transform turns the folded cepstrum back into a complex log spectrum, whose
        // exponential is the minimum-phase spectrum.
        Fft(re, im, false);
        // complex exp in place
        for (int i = 0; i < fftSize; i++)
        {
            double er = Math.Exp(re[i]);
            double ei = im[i];
            re[i] = er * Math.Cos(ei);
            im[i] = er * Math.Sin(ei);
        }
        // Fft already divides by n on inverse, so scale multiplies by 1/fftSize a second time; the
        // final renormalization to sum 1 cancels this constant.
        Fft(re, im, true);
        scale = 1.0 / fftSize;

        // Only the first len samples are kept; the minimum-phase energy sits at the start.
        var outTaps = new double[len];
        double sum = 0.0;
        for (int i = 0; i < len; i++)
        {
            outTaps[i] = re[i] * scale;
            sum += outTaps[i];
        }
        if (Math.Abs(sum) > 1e-12)
        {
            for (int i = 0; i < len; i++) outTaps[i] /= sum;
        }
        return outTaps;
    }

    /// <summary>Iterative radix-2 FFT.</summary>
    public static void Fft(double[] re, double[] im, bool inverse)
    {
        // n must be a power of two; other lengths give a wrong result.
        int n = re.Length;
        // bit reverse
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // Increments j in bit-reversed order by clearing high set bits until a zero bit is
            // found.
            for (; (j & bit) != 0; bit >>= 1)
                j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = 2.0 * Math.PI / len * (inverse ? 1 : -1);
            double wlenRe = Math.Cos(ang);
            double wlenIm = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wRe = 1.0, wIm = 0.0;
                int half = len >> 1;
                for (int k = 0; k < half; k++)
                {
                    double uRe = re[i + k];
                    double uIm = im[i + k];
                    double vRe = re[i + k + half] * wRe - im[i + k + half] * wIm;
                    double vIm = re[i + k + half] * wIm + im[i + k + half] * wRe;
                    re[i + k] = uRe + vRe;
                    im[i + k] = uIm + vIm;
                    re[i + k + half] = uRe - vRe;
                    im[i + k + half] = uIm - vIm;
                    // Twiddle advanced by complex multiplication rather than recomputing Cos and
                    // Sin per butterfly.
                    double nwRe = wRe * wlenRe - wIm * wlenIm;
                    wIm = wRe * wlenIm + wIm * wlenRe;
                    wRe = nwRe;
                }
            }
        }

        if (inverse)
        {
            double invN = 1.0 / n;
            for (int i = 0; i < n; i++)
            {
                re[i] *= invN;
                im[i] *= invN;
            }
        }
    }
}

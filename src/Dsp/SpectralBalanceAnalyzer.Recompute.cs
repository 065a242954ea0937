using System;

namespace IxvoTo.Core.Dsp;

public sealed partial class SpectralBalanceAnalyzer
{
    /// <summary>
    /// Real-time constant of the slow power average taken over the band energies, so one block
    /// does not move the result.
    /// </summary>
    private const double SlowTauSec = 1.5;

    /// <summary>The suggestion undoes half of the smoothed deviation, within the EQ's range.</summary>
    private const double SuggestStrength = 0.5;

    private readonly double[] _slowEnergy = new double[BandCount];
    private long _slowSeen = long.MaxValue;
    /// <summary>Each band-pass's own reading of pink noise, in dB, for the rate it was built at.</summary>
    private readonly double[] _pinkRefDb = new double[BandCount];
    private int _pinkRefRate;

    /// <summary>
    /// Publishes the balance from the band energies. Constant-Q band-passes read pink noise (equal
    /// energy per octave) as flat, so the target is flat: the tilt is the least-squares slope of the
    /// relative band levels over octaves (white noise reads about +3 dB/oct), and the suggestion
    /// works against each band's deviation, averaged with its neighbours. Bands near Nyquist come
    /// out narrower (bilinear warping) and read low, so each band is taken against its own pink
    /// reading.
    /// </summary>
    private void Recompute()
    {
        if (_pinkRefRate != _rate)
        {
            // Pink noise has equal power per octave: sum |H|² over a log-spaced grid (1/48 octave).
            for (int i = 0; i < BandCount; i++)
            {
                double sum = 0;
                for (double f = 10.0; f < _rate * 0.499; f *= 1.0145453)
                    sum += Math.Pow(10.0, _bp[i].MagnitudeDb(f, _rate) / 10.0);
                _pinkRefDb[i] = 10.0 * Math.Log10(sum);
            }

            _pinkRefRate = _rate;
        }

        // Fewer samples than at the last call means Configure/Reset restarted the measurement.
        bool restart = _samplesSeen < _slowSeen;
        double k = restart ? 1.0 : Math.Min(1.0, (_samplesSeen - _slowSeen) / (_rate * SlowTauSec));
        _slowSeen = _samplesSeen;

        Span<double> rel = stackalloc double[BandCount];
        for (int i = 0; i < BandCount; i++)
        {
            _slowEnergy[i] += k * (_energy[i] - _slowEnergy[i]);
            rel[i] = 10.0 * Math.Log10(_slowEnergy[i] + 1e-20) - _pinkRefDb[i];
        }

        double mean = Mean(rel, 0, BandCount - 1);
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        for (int i = 0; i < BandCount; i++)
        {
            rel[i] -= mean;
            double x = Math.Log2(BandFrequencies[i] / 1000.0);
            sx += x; sy += rel[i]; sxx += x * x; sxy += x * rel[i];
        }

        double tilt = (BandCount * sxy - sx * sy) / (BandCount * sxx - sx * sx);

        Span<double> sugg = stackalloc double[BandCount];
        double sq = 0;
        for (int i = 0; i < BandCount; i++)
        {
            sq += rel[i] * rel[i];
            sugg[i] = Math.Clamp(-SuggestStrength * Mean(rel, Math.Max(0, i - 1), i + 1),
                GraphicEq.MinGainDb, GraphicEq.MaxGainDb);
        }

        // 0…100: 100 = on the flat target; each dB of RMS deviation costs 8 points.
        float score = (float)Math.Clamp(100.0 - 8.0 * Math.Sqrt(sq / BandCount), 0.0, 100.0);
        string word = tilt <= -1.5 ? "dark" : tilt <= -0.5 ? "warm" : tilt < 0.5 ? "neutral"
            : tilt < 1.5 ? "bright" : "harsh";

        lock (_gate)
        {
            for (int i = 0; i < BandCount; i++)
            {
                _bandDb[i] = rel[i];
                _suggestDb[i] = sugg[i];
            }

            _score = score;
            _tilt = (float)tilt;
            _bass = (float)Mean(rel, 0, 4);       // 31.5–125 Hz
            _lowMid = (float)Mean(rel, 5, 9);     // 175–700 Hz
            _presence = (float)Mean(rel, 12, 15); // 2–5.6 kHz
            _air = (float)Mean(rel, 16, 19);      // 8–16 kHz
            _summary = $"BALANCE · {score:0} · {word} ({tilt:+0.0;-0.0;0.0} dB/oct)";
        }
    }
}

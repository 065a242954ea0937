/*
 * Applies a fixed, gentle three-filter tone shape to interleaved float audio for Bluetooth output.
 * Configure must run first: it builds a 90 Hz low shelf at -1.2 dB, a 3.2 kHz peak at +1.1 dB and
 * a 9 kHz high shelf at +0.6 dB, and it allocates one state per channel for each filter. Until
 * then Process leaves the buffer untouched. Process then runs every sample, in place, through the
 * three sections in series, each channel keeping its own filter history from one block to the
 * next.
 */
using System;
using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp
{
    /// <summary>
    /// Gentle fixed EQ for Bluetooth output — bass-lite + slight presence so BT doesn't sound thin.
    /// </summary>
    public sealed class BluetoothToneEq
    {
        /// <summary>
        /// Defaults apply only until Configure runs, because Process does nothing while _ready is
        /// false.
        /// </summary>
        private int _sampleRate = 48000;
        private int _channels = 2;
        private bool _ready;
        private BiquadCoeffs _bass = BiquadCoeffs.Identity;
        private BiquadCoeffs _presence = BiquadCoeffs.Identity;
        private BiquadCoeffs _air = BiquadCoeffs.Identity;
        /// <summary>
        /// One BiquadState per channel for each filter, so channels never share history; Configure
        /// sizes these arrays.
        /// </summary>
        private BiquadState[] _bassSt = Array.Empty<BiquadState>();
        private BiquadState[] _presSt = Array.Empty<BiquadState>();
        private BiquadState[] _airSt = Array.Empty<BiquadState>();

        public void Configure(int sampleRate, int channels)
        {
            // Rates are clamped to 8–192 kHz and the channel count to at least 1 before the change
            // check, so out-of-range input is compared in its clamped form.
            sampleRate = Math.Clamp(sampleRate, 8000, 192000);
            channels = Math.Max(1, channels);
            // Repeating the same format keeps the current filter history, which avoids a
            // discontinuity when the audio path reconfigures with unchanged settings.
            if (_ready && _sampleRate == sampleRate && _channels == channels && _bassSt.Length == channels)
            {
                return;
            }

            _sampleRate = sampleRate;
            _channels = channels;
            _bass = BiquadDesign.LowShelf(sampleRate, 90d, -1.2d, 0.85d);
            _presence = BiquadDesign.PeakingEq(sampleRate, 3_200d, 1.1d, 0.85d);
            _air = BiquadDesign.HighShelf(sampleRate, 9_000d, 0.6d, 0.9d);
            // A real format change replaces every state array, so all three filters restart from
            // silence.
            _bassSt = new BiquadState[channels];
            _presSt = new BiquadState[channels];
            _airSt = new BiquadState[channels];
            _ready = true;
        }

        public void Process(Span<float> interleaved)
        {
            if (!_ready || interleaved.IsEmpty || _channels < 1)
            {
                return;
            }

            // Integer division drops a trailing partial frame; for example 7 stereo samples give 3
            // frames, and the last sample stays unprocessed.
            var frames = interleaved.Length / _channels;
            if (frames <= 0)
            {
                return;
            }

            for (var f = 0; f < frames; f++)
            {
                for (var ch = 0; ch < _channels; ch++)
                {
                    var idx = f * _channels + ch;
                    if (idx >= interleaved.Length)
                    {
                        return;
                    }

                    var x = interleaved[idx];
                    // Order is bass shelf, then presence peak, then air shelf; each call advances
                    // that channel's state for its filter.
                    x = _bassSt[ch].Process(_bass, x);
                    x = _presSt[ch].Process(_presence, x);
                    x = _airSt[ch].Process(_air, x);
                    interleaved[idx] = AudioMath.FlushDenormal(x);
                }
            }
        }
    }
}

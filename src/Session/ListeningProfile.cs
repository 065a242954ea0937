using IxvoTo.Core.Dsp;
using IxvoTo.Core.Dsp.Tube;
using IxvoTo.Core.Dsp.Upsample;

namespace IxvoTo.Core.Session;

/// <summary>User-facing composite modes — each applies a well-tested DSP constellation in one click.</summary>
public enum ListeningProfile
{
    /// <summary>Bit-exact decode, transparent sinc SRC and device-max rate — no EQ/tube/MIMI.
    /// Explicit Pure Path on the learning curve, never Preferences.UltraPureDirect alone.</summary>
    PureDirect,

    /// <summary>Volume/impedance personality during listening — tube path on, lean EIS tone (EIS7).
    /// Session tone only — does not auto-chain SCROLL learned wire cascades.</summary>
    ValveReference,

    /// <summary>Lossy artefact masking: LIVE98 engages the full master stack (MIMI + RAVEN + CORE×GLASS×SKETCH).</summary>
    LossyGlorious,

    /// <summary>16-bit FM masking: NVBIS + logic-guided bass.</summary>
    Lean,
}

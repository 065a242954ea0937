/*
 * Turns a speaker-load preset into three things: an AmpSpeakerModel holding resonance and tilt
 * values, a load amount, and an output-impedance swing scale. Each method is a separate pure
 * switch on the same preset, so callers read them independently with no shared state or call
 * order. Presets that are not listed fall back to the default 8 Ω two-way model, a load amount of
 * −1 and a swing scale of 1.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Presets for the *consequences* of a speaker load knob — not a speaker database.
/// Tube power hangs on Fs; solid-state there is nothing to hang (no class target yet).
/// </summary>
public static class TubeSpeakerLoadCatalog
{
    /// <summary>
    /// Hard4Ohm has the lowest Fs and highest Qts and bass boost, and Resistive8 has near-zero
    /// boost, dip and rise. Unlisted presets return the shared default model.
    /// </summary>
    public static AmpSpeakerModel ModelFor(TubeSpeakerLoadPreset preset) => preset switch
    {
        TubeSpeakerLoadPreset.Easy8Ohm => new AmpSpeakerModel
        {
            FsHz = 42f,
            Qts = 0.52f,
            BassBoost = 0.24f,
            MidDip = 0.10f,
            HfRise = 0.08f,
            Source = "Easy 8 Ω 2-way class (Fs≈42 · moderate hang · dual-mono Z(f))",
        },
        TubeSpeakerLoadPreset.Hard4Ohm => new AmpSpeakerModel
        {
            FsHz = 36f,
            Qts = 0.72f,
            BassBoost = 0.42f,
            MidDip = 0.15f,
            HfRise = 0.13f,
            Source = "Hard 4 Ω reactive class (deeper hang · more SE Zo swing · dual-mono)",
        },
        TubeSpeakerLoadPreset.Electrostat => new AmpSpeakerModel
        {
            FsHz = 55f,
            Qts = 0.34f,
            BassBoost = 0.07f,
            MidDip = 0.03f,
            HfRise = 0.24f,
            Source = "Electrostat-ish class (high-Z mid · HF rise · little Fs hang)",
        },
        TubeSpeakerLoadPreset.Resistive8 => new AmpSpeakerModel
        {
            FsHz = 50f,
            Qts = 0.38f,
            BassBoost = 0.03f,
            MidDip = 0.015f,
            HfRise = 0.015f,
            Source = "Resistive 8 Ω bench class (minimal Z(f))",
        },
        _ => AmpSpeakerModel.Default8Ohm2Way,
    };

    /// <summary>
    /// Listed presets return values inside 0..1, and any other preset returns −1, which falls
    /// outside that range and so can be told apart by callers.
    /// </summary>
    public static float LoadAmount01(TubeSpeakerLoadPreset preset) =>
        preset switch
        {
            TubeSpeakerLoadPreset.Easy8Ohm => 0.80f,
            TubeSpeakerLoadPreset.Hard4Ohm => 0.96f,
            TubeSpeakerLoadPreset.Electrostat => 0.72f,
            TubeSpeakerLoadPreset.Resistive8 => 0.16f,
            _ => -1f,
        };

    /// <summary>
    /// A multiplier around 1: Hard4Ohm widens the swing by 40%, Resistive8 cuts it to 38%, and
    /// unlisted presets leave it unchanged.
    /// </summary>
    public static float ZoSwingScale(TubeSpeakerLoadPreset preset) =>
        preset switch
        {
            TubeSpeakerLoadPreset.Hard4Ohm => 1.40f,
            TubeSpeakerLoadPreset.Electrostat => 0.88f,
            TubeSpeakerLoadPreset.Resistive8 => 0.38f,
            TubeSpeakerLoadPreset.Easy8Ohm => 1.05f,
            _ => 1f,
        };
}

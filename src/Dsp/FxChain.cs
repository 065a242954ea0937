/*
 * Owns a fixed sequence of effect stages and runs them in place on the same interleaved float
 * buffer, in the order that Process calls them. Configure passes the format to every stage in that
 * order. The class also forwards enable flags to the stages and keeps the Multipath stage matched
 * to the Stage stage: each change to strength, valve warmth or the tube link copies Stage's
 * strength, voicing and warmth into Multipath. Process returns at once when no stage reports
 * itself active. ProcessSoftCeilingOnly runs just the last stage.
 */
using System;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Dsp.Tube;

namespace IxvoTo.Core.Dsp;

/// <summary>Ordered DSP chain: StageFx → HolographicMultipathField → LoudnessContour → StereoImage → Bs2bCrossfeed → StudioDeEsser → TruePeakSoftCeiling.</summary>
public sealed class FxChain
{
    public StageFx Stage { get; } = new();
    public HolographicMultipathField Multipath { get; } = new();
    public LoudnessContour Night { get; } = new();
    public StereoImage Image { get; } = new();
    public Bs2bCrossfeed Crossfeed { get; } = new();
    public StudioDeEsser DeEsser { get; } = new();
    /// <summary>Final stage of the chain — intersample-peak soft ceiling.</summary>
    public TruePeakSoftCeiling SoftCeiling { get; } = new();

    /// <summary>
    /// The integer is cast to the StageStrength enum and passed through StageStrengthUtil.Normalize
    /// before it reaches Stage; Multipath is then re-synced.
    /// </summary>
    public int StageStrength
    {
        get => (int)Stage.Strength;
        set
        {
            Stage.Strength = StageStrengthUtil.Normalize((StageStrength)value);
            SyncMultipathFromStage();
        }
    }

    /// <summary>Valve warmth applied to both STAGE and Multipath.</summary>
    public float StageValveWarm
    {
        get => Stage.ValveWarm;
        set
        {
            Stage.ValveWarm = value;
            // Warmth is written to both stages directly and then passed again through
            // SyncMultipathFromStage, together with Stage's strength and voicing.
            Multipath.ValveWarm = value;
            SyncMultipathFromStage();
        }
    }

    /// <summary>Engine-owned tube link — Multipath follows STAGE.</summary>
    public void SetStageTubeLink(TubeModelId model, bool tubeActive)
    {
        Stage.SetTubeLink(model, tubeActive);
        SyncMultipathFromStage();
    }

    /// <summary>
    /// Any exception from Multipath.SyncFromStage is caught and ignored, so the setters and
    /// Configure carry on without stopping.
    /// </summary>
    private void SyncMultipathFromStage()
    {
        try
        {
            Multipath.SyncFromStage(Stage.Strength, Stage.CurrentVoicing, Stage.ValveWarm);
        }
        catch
        {
        }
    }

    public bool NightEnabled
    {
        get => Night.Enabled;
        set => Night.Enabled = value;
    }

    public bool SoftCeilingEnabled
    {
        get => SoftCeiling.Enabled;
        set => SoftCeiling.Enabled = value;
    }

    public bool DeEsserEnabled
    {
        get => DeEsser.Enabled;
        set => DeEsser.Enabled = value;
    }

    public bool CrossfeedEnabled
    {
        get => Crossfeed.Enabled;
        set => Crossfeed.Enabled = value;
    }

    public bool StereoImageEnabled
    {
        get => Image.Enabled;
        set => Image.Enabled = value;
    }

    /// <summary>
    /// True when any one of the seven stages is active; Process uses this to skip the whole chain.
    /// </summary>
    public bool IsActive =>
        Stage.IsActive ||
        Multipath.IsActive ||
        Night.IsActive ||
        Image.IsActive ||
        Crossfeed.IsActive ||
        DeEsser.IsActive ||
        SoftCeiling.IsActive;

    /// <summary>
    /// The same check as IsActive without SoftCeiling, so it reports whether any stage other than
    /// the peak ceiling is active.
    /// </summary>
    public bool HasColouringFx =>
        Stage.IsActive ||
        Multipath.IsActive ||
        Night.IsActive ||
        Image.IsActive ||
        Crossfeed.IsActive ||
        DeEsser.IsActive;

    public void Configure(int sampleRate, int channels)
    {
        Stage.Configure(sampleRate, channels);
        Multipath.Configure(sampleRate, channels);
        // The sync runs after Multipath is configured for the new format and before the remaining
        // stages are configured.
        SyncMultipathFromStage();
        Night.Configure(sampleRate, channels);
        Image.Configure(sampleRate, channels);
        Crossfeed.Configure(sampleRate, channels);
        DeEsser.Configure(sampleRate, channels);
        SoftCeiling.Configure(sampleRate, channels);
    }

    /// <summary>
    /// Configures every stage, then always sets SoftCeiling's light mode from bluetoothSafe, so a
    /// later call with false turns it off again.
    /// </summary>
    public void Configure(int sampleRate, int channels, bool bluetoothSafe)
    {
        Configure(sampleRate, channels);
        if (bluetoothSafe)
        {
            SoftCeiling.ForceLightMode(true);
        }
        else
        {
            SoftCeiling.ForceLightMode(false);
        }
    }

    /// <summary>
    /// Each stage is called even when it is inactive; each stage decides on its own whether to
    /// change the buffer.
    /// </summary>
    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty)
        {
            return;
        }

        Stage.Process(interleaved);
        Multipath.Process(interleaved);
        Night.Process(interleaved);
        Image.Process(interleaved);
        Crossfeed.Process(interleaved);
        DeEsser.Process(interleaved);
        SoftCeiling.Process(interleaved);
    }

    /// <summary>
    /// Runs only the final TruePeakSoftCeiling stage.
    /// </summary>
    public void ProcessSoftCeilingOnly(Span<float> interleaved)
    {
        // The other stages are bypassed completely here, and their filter states do not advance.
        if (!SoftCeiling.IsActive || interleaved.IsEmpty)
        {
            return;
        }

        SoftCeiling.Process(interleaved);
    }
}

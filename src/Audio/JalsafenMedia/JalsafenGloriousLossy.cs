namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Chains the lossy repair stages in a fixed order over one interleaved buffer, edited in place;
/// each stage sees the previous stage's output.
/// </summary>
public static class JalsafenGloriousLossy
{
    public readonly struct Result
    {
        public JalsafenCodecScarMap.Weights Scar { get; init; }
        public float MacScale { get; init; }
        public string Label { get; init; }
        public bool Applied { get; init; }
    }

    public static Result Apply(
        System.Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null,
        string? engineLabel = null)
    {
        if (!JalsafenLossyGate.AllowPolish(engineLabel, codecFamily))
        {
            return new Result
            {
                Scar = JalsafenCodecScarMap.Weights.Identity,
                MacScale = 1f,
                Label = "RGL · REFUSED (not lossy / lossless gate)",
                Applied = false
            };
        }

        // The skip result leaves Scar at its default rather than Identity and MacScale at 0, so
        // callers should check Applied before reading them.
        if (interleaved.IsEmpty || channels < 1 || sampleRate < 16000)
            return new Result { Label = "RGL · skip", Applied = false };

        var scar = JalsafenCodecScarMap.Resolve(bitrateKbps, codecFamily);
        // Below 0.06 the scar intensity is treated as too mild to repair, so the buffer is
        // returned untouched.
        if (scar.Intensity < 0.06f)
        {
            return new Result
            {
                Scar = scar,
                MacScale = 1f,
                Label = "RGL · hi-rate clean",
                Applied = false
            };
        }

        // Sum of squares before any stage runs, used at the end to restore overall energy.
        double entering = 0;
        for (int i = 0; i < interleaved.Length; i++)
            entering += (double)interleaved[i] * interleaved[i];

        var notes = new System.Collections.Generic.List<string>(12) { $"scar {scar.CodecKey}" };

        // 1) Attack/envelope — restores bite without adding bass
        var clarity = JalsafenLossyClarityEnhance.Apply(interleaved, channels, sampleRate, bitrateKbps, codecFamily);
        if (clarity.PreEchoApplied || clarity.TransientApplied)
            notes.Add($"clarity ({clarity.Note})");

        // 2) Metallic scar relock — restores the original attack geometry
        var tr = JalsafenTransientRelock.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily, scar.Transient, 1f, true);
        if (tr.Applied) notes.Add(tr.Note);

        // 3) Microdynamics bloom — original body/release between transients
        var blm = JalsafenMicrodynamicsBloom.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily, scar.Bloom, 1f, true);
        if (blm.Applied) notes.Add(blm.Note);

        // 4) Harmonic takeover — presence without making vocals boxy
        var harm = JalsafenHarmonicContinuity.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily, scar.Harmonic, 1f, true);
        if (harm.Applied) notes.Add(harm.Note);

        // 5) Formant/spike rescue — natural vocal/guitar texture
        var form = JalsafenVocalFormantRescue.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily, scar.Formant, 1f, true);
        if (form.Applied) notes.Add(form.Note);

        // MAC and macrodynamics (after tonal work so detection sees civilized signal)
        var mac = JalsafenMaskAwareContinuity.Analyze(interleaved, channels, sampleRate);
        float wet = mac.Scale;
        if (wet < 0.98f) notes.Add($"MAC {wet:0%}");

        // SILK must not pull the top end back down — cap it by presence’s needs
        float silkWet = System.Math.Clamp(wet * scar.Silk, 0.44f, 1.35f);
        float presenceWet = System.Math.Clamp(wet * scar.Presence, 0.44f, 1.35f);

        // 6) Presence lattice (research layer — small addition, never the main fix)
        var pres = JalsafenPresenceContinuity.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily, presenceWet);
        if (pres.Applied) notes.Add($"presence ({pres.Note})");

        var cont = JalsafenSpectralContinuity.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily, silkWet);
        if (cont.Applied)
            notes.Add($"SC-v3 (need {cont.Need:0%}, {cont.Note})");
        else if (cont.Need > 0f || cont.MidRms > 0f)
            notes.Add("SC-v3 skip");

        var stereo = JalsafenStereoCoherence.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily);
        if (stereo.Applied) notes.Add($"stereo coh ({stereo.Need:0%})");

        // 7) Imaging continuity — 3D width and depth
        var img = JalsafenImageDepthField.Apply(
            interleaved, channels, sampleRate, bitrateKbps, codecFamily,
            scar.Depth * (stereo.Applied ? 1.1f : 0.85f), wet, true);
        if (img.Applied) notes.Add(img.Note);

        // 8) Anti-crunch + safety
        var safety = JalsafenLossyMaster.Apply(interleaved, channels);
        float safetyGain = safety.PadLin;
        float safetyDb = JalsafenLossyMaster.GainToDb(safetyGain);
        if (safetyGain < 0.9995f)
            notes.Add($"TP pad {safetyDb:0.0} dB");
        else
            notes.Add("TP clean");

        // Hold LUFS-ish loudness against entry so the bars don't lose body
        double leaving = 0;
        for (int i = 0; i < interleaved.Length; i++)
            leaving += (double)interleaved[i] * interleaved[i];
        // When either energy is near zero the ratio is meaningless, so the loudness lock is
        // skipped.
        if (entering > 1e-12 && leaving > 1e-12)
        {
            // The correction is held to about ±0.6 dB, and a boost also to the headroom left under
            // the true-peak ceiling, so the safety stage holds; for example an energy ratio of 1.2
            // gives sqrt 1.095 (+0.79 dB), clamped to +0.6 dB (×1.072), or to 0 dB after a pad.
            double boostCap = System.Math.Min(Dsp.AudioMath.DbToLin(0.6), System.Math.Max(1.0,
                JalsafenLossyMaster.TargetTruePeakLin / System.Math.Max(safety.TruePeakBeforeApply * safetyGain, 1e-12)));
            float lufsLock = (float)System.Math.Clamp(
                System.Math.Sqrt(entering / leaving),
                Dsp.AudioMath.DbToLin(-0.6),
                boostCap);
            // Corrections under about 0.03 dB are not applied.
            if (System.MathF.Abs(lufsLock - 1f) > 0.003f)
            {
                for (int i = 0; i < interleaved.Length; i++)
                    interleaved[i] *= lufsLock;
                notes.Add($"LU lock {20f * System.MathF.Log10(lufsLock):0.0}dB");
            }
        }

        return new Result
        {
            Scar = scar,
            MacScale = wet,
            Label = "RGL · " + string.Join(" · ", notes),
            Applied = true
        };
    }
}

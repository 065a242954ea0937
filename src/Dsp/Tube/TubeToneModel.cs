/*
 * Builds a per-amp tone profile in dB from published lab data and adds a drive-dependent bass lift
 * and treble cut. For returns a clamped Profile. Line amps and reference-pre get the lab bands
 * with small fixed drive values, tight-bass amps get their low bands pulled down, and ValveKingAi
 * gets its own narrower limits. DriveTilt then scales a profile's drive fields by an envelope
 * value, so a profile is built once and the tilt is queried per envelope update.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Tube output circuit tone model. Line amps and reference-pre use the lab profile with
/// light drive tilt; tube amps carry lab profiles plus envelope-driven bass/treble tilt.
/// </summary>
public static class TubeToneModel
{
    /// <summary>dB gains applied during full-chain tube process.</summary>
    public readonly record struct Profile
    {
        public float BassDb { get; init; }
        public float LowMidDb { get; init; }
        public float MidDb { get; init; }
        public float PresenceDb { get; init; }
        public float TrebleDb { get; init; }
        /// <summary>Extra LF added as envelope rises.</summary>
        public float DriveBassExtra { get; init; }
        /// <summary>HF rolloff when envelope rises.</summary>
        public float DriveTrebleCut { get; init; }
        public string Source { get; init; }
    }

    public static Profile For(TubeAmpId amp, bool referencePre = false)
    {
        amp = TubeAmpCatalog.Normalize(amp);

        var lab = TubePublishedLabData.For(amp);
        // Line-amp and reference-pre profiles skip the per-amp drive table and the tight-bass
        // adjustment, and use fixed drive values of 0.04 bass extra and 0.03 treble cut.
        if (referencePre || TubeAmpCatalog.IsLineAmp(amp))
            return Tone(lab.BassDb, lab.LowMidDb, lab.MidDb, lab.PresenceDb, lab.TrebleDb, 0.04f, 0.03f,
                "Line · " + lab.Sources);

        float driveB, driveT;
        // Per-amp drive tilt: the first value becomes DriveBassExtra and the second
        // DriveTrebleCut; amps not listed get 0.10 and 0.08.
        switch (amp)
        {
            case TubeAmpId.We300bSe: (driveB, driveT) = (0.45f, 0.38f); break;
            case TubeAmpId.We845Se: (driveB, driveT) = (0.48f, 0.42f); break;
            case TubeAmpId.A3Se: (driveB, driveT) = (0.28f, 0.18f); break;
            case TubeAmpId.El34SeTriode: (driveB, driveT) = (0.32f, 0.22f); break;
            case TubeAmpId.Kt88SeTriode: (driveB, driveT) = (0.36f, 0.26f); break;
            case TubeAmpId.We300bPp: (driveB, driveT) = (0.20f, 0.15f); break;
            case TubeAmpId.A3Pp: (driveB, driveT) = (0.16f, 0.12f); break;
            case TubeAmpId.El34UlPp: (driveB, driveT) = (0.20f, 0.16f); break;
            case TubeAmpId.El84Leak: (driveB, driveT) = (0.22f, 0.22f); break;
            case TubeAmpId.Mullard520: (driveB, driveT) = (0.19f, 0.15f); break;
            case TubeAmpId.QuadII: (driveB, driveT) = (0.22f, 0.18f); break;
            case TubeAmpId.Marantz9: (driveB, driveT) = (0.02f, 0.05f); break;
            case TubeAmpId.ValveKingAi: (driveB, driveT) = (0.0f, -0.02f); break;
            case TubeAmpId.Mc275: (driveB, driveT) = (0.0f, 0.02f); break;
            case TubeAmpId.Mc1502: (driveB, driveT) = (0.0f, 0.02f); break;
            case TubeAmpId.Mc240: (driveB, driveT) = (0.01f, 0.03f); break;
            case TubeAmpId.Mc75: (driveB, driveT) = (0.0f, 0.02f); break;
            case TubeAmpId.Kt88UlPp: (driveB, driveT) = (0.02f, 0.04f); break;
            case TubeAmpId.ArcVtKt88:
            case TubeAmpId.Arc6550: (driveB, driveT) = (0.01f, 0.04f); break;
            case TubeAmpId.Mc6L6: (driveB, driveT) = (0.14f, 0.10f); break;
            case TubeAmpId.ZionMb: (driveB, driveT) = (0.15f, 0.11f); break;
            case TubeAmpId.Fisher7591: (driveB, driveT) = (0.16f, 0.14f); break;
            default: (driveB, driveT) = (0.10f, 0.08f); break;
        }

        float bass = lab.BassDb;
        float lowMid = lab.LowMidDb;
        float mid = lab.MidDb;
        float pres = lab.PresenceDb;
        float treble = lab.TrebleDb;
        // Tight-bass amps cap bass near zero and shift it down. Lab bass 0.5 gives min(0.1, 0.02)
        // - 0.08 = -0.06 dB, and lab bass -1 gives -0.28 dB.
        if (AmpSonicParity.IsTightBassClass(amp))
        {
            bass = Math.Min(bass * 0.2f, 0.02f) - 0.08f;
            // ValveKingAi keeps its lab low-mid within -0.20 to 0.15 dB; other tight-bass amps
            // scale low-mid to 35%, capped at 0.04 dB.
            if (amp == TubeAmpId.ValveKingAi)
                lowMid = Math.Clamp(lab.LowMidDb, -0.20f, 0.15f);
            else
                lowMid = Math.Min(lowMid * 0.35f, 0.04f);
        }

        // ValveKingAi bypasses Tone, so it gets tighter mid, presence and treble ceilings and no
        // drive bass. Its table value of -0.02 is negated into a 0.02 dB treble cut, which Tone's
        // floor of zero would have discarded.
        if (amp == TubeAmpId.ValveKingAi)
        {
            return new Profile
            {
                BassDb = Math.Clamp(bass, -1.6f, 1.6f),
                LowMidDb = Math.Clamp(lowMid, -1.0f, 1.0f),
                MidDb = Math.Clamp(mid, -0.8f, 0.55f),
                PresenceDb = Math.Clamp(pres, -0.8f, 0.75f),
                TrebleDb = Math.Clamp(treble, -1.6f, 0.15f),
                DriveBassExtra = 0f,
                DriveTrebleCut = Math.Clamp(-driveT, 0f, 0.08f),
                Source = "GOD MODE vocal · " + lab.Sources
            };
        }

        return Tone(bass, lowMid, mid, pres, treble, driveB, driveT, "Lab FR · " + lab.Sources);
    }

    /// <summary>Envelope-following bass/treble tilt.</summary>
    public static (float BassDb, float TrebleDb) DriveTilt(in Profile p, float env01)
    {
        env01 = Math.Clamp(env01, 0f, 1.2f);
        // Tilt ramps from zero at envelope 0.15 to full at 0.85 through a smoothstep. For env 0.5,
        // (0.5 - 0.15)/0.7 = 0.5, which the smoothstep keeps at 0.5, giving half the bass extra
        // and half the treble cut; anything from 0.85 up gives full tilt.
        float t = Math.Clamp((env01 - 0.15f) / 0.7f, 0f, 1f);
        t = t * t * (3f - 2f * t);
        float bass = p.DriveBassExtra * t;
        // DriveTrebleCut is stored positive, so it is negated here to become a cut.
        float treble = -p.DriveTrebleCut * t;
        return (bass, treble);
    }

    /// <summary>
    /// Clamps each band to its allowed range; the drive fields are floored at zero, so a negative
    /// table value yields no tilt.
    /// </summary>
    private static Profile Tone(
        float bass, float lowMid, float mid, float pres, float treble,
        float driveB, float driveT, string src) =>
        new()
        {
            BassDb = Math.Clamp(bass, -1.6f, 1.6f),
            LowMidDb = Math.Clamp(lowMid, -1f, 1f),
            MidDb = Math.Clamp(mid, -0.8f, 0.8f),
            PresenceDb = Math.Clamp(pres, -0.8f, 0.8f),
            TrebleDb = Math.Clamp(treble, -1.6f, 1.2f),
            DriveBassExtra = Math.Clamp(driveB, 0f, 0.55f),
            DriveTrebleCut = Math.Clamp(driveT, 0f, 0.45f),
            Source = src
        };
}

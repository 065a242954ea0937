/*
 * Looks up a per-amp triple of even, odd and 4H scale factors. For passes the id through
 * TubeAmpCatalog.Normalize, returns a fixed triple for each listed amp, and falls back to a shared
 * default for any other id. Listed triples are built through S, which clamps every axis into
 * 0.85..1.65.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Per-amp scale on the residual even/odd/4H harmonic axes, clamped to 0.85..1.65.
/// </summary>
public static class ResidualLiveSauce
{
    /// <summary>
    /// Fallback returned by the switch's discard arm; it is built directly rather than through S,
    /// so it is not clamped, though all three values already lie inside 0.85..1.65.
    /// </summary>
    private static readonly Scale Default = new()
    {
        Even = 1.12f,
        Odd = 1.12f,
        H4 = 1.10f,
    };

    /// <summary>
    /// Immutable once built: all three properties are init-only, so a returned Scale cannot be
    /// changed by the caller.
    /// </summary>
    public readonly struct Scale
    {
        public float Even { get; init; }
        public float Odd { get; init; }
        public float H4 { get; init; }
    }

    public static Scale For(TubeAmpId amp)
    {
        amp = TubeAmpCatalog.Normalize(amp);
        // The switch matches on the normalized id, not the caller's raw argument; ids with no arm
        // here get Default.
        return amp switch
        {
            TubeAmpId.We300bSe => S(1.14f, 1.16f, 1.16f),
            TubeAmpId.A3Se => S(0.96f, 1.12f, 0.95f),
            TubeAmpId.El34UlPp => S(1.15f, 1.18f, 1.12f),
            TubeAmpId.El84Leak => S(1.22f, 1.18f, 1.16f),
            TubeAmpId.ValveKingAi => S(1.10f, 0.82f, 1.14f),
            TubeAmpId.Mc275 => S(1.04f, 0.98f, 1.0f),
            TubeAmpId.Mc1502 => S(1.04f, 0.98f, 1.0f),
            TubeAmpId.We845Se => S(1.48f, 1.08f, 1.48f),
            TubeAmpId.El34SeTriode => S(1.05f, 1.15f, 1.0f),
            TubeAmpId.Kt88SeTriode => S(1.1f, 1.18f, 1.2f),
            TubeAmpId.We300bPp => S(1.16f, 1.08f, 0.95f),
            TubeAmpId.A3Pp => S(1.14f, 1.12f, 0.92f),
            TubeAmpId.Mullard520 => S(1.26f, 1.20f, 1.16f),
            TubeAmpId.QuadII => S(1.28f, 1.26f, 1.22f),
            TubeAmpId.Marantz9 => S(1.04f, 1.04f, 1.0f),
            TubeAmpId.Kt88UlPp => S(1.16f, 1.14f, 1.16f),
            TubeAmpId.ArcVtKt88 => S(1.14f, 1.06f, 1.12f),
            TubeAmpId.Arc6550 => S(1.14f, 1.08f, 1.12f),
            TubeAmpId.Mc6L6 => S(1.18f, 1.16f, 1.16f),
            TubeAmpId.ZionMb => S(1.14f, 1.14f, 1.16f),
            TubeAmpId.Fisher7591 => S(1.12f, 1.14f, 1.10f),
            TubeAmpId.Mc240 => S(1.08f, 1.02f, 1.05f),
            TubeAmpId.Mc75 => S(1.0f, 0.98f, 0.98f),
            TubeAmpId.Dj8Line => S(1.10f, 1.18f, 1.22f),
            TubeAmpId.Au7Buffer => S(1.14f, 1.14f, 1.16f),
            TubeAmpId.At7DriverLine => S(1.10f, 1.16f, 1.12f),
            TubeAmpId.Ax7Marantz7 => S(1.14f, 1.18f, 1.16f),
            TubeAmpId.Sn7Line => S(1.16f, 1.24f, 1.28f),
            TubeAmpId.Ef86Line => S(1.18f, 1.18f, 1.26f),
            TubeAmpId.Sl7Line => S(1.14f, 1.16f, 1.16f),
            TubeAmpId.E5687Line => S(1.08f, 1.08f, 1.04f),
            _ => Default,
        };
    }

    /// <summary>
    /// Each axis is clamped independently, so an out-of-range table entry is silently pulled to the
    /// nearest bound; e.g. ValveKingAi's odd value 0.82 comes out as 0.85 while its even 1.10 and
    /// 4H 1.14 pass unchanged.
    /// </summary>
    private static Scale S(float e, float o, float h4) => new()
    {
        Even = Math.Clamp(e, 0.85f, 1.65f),
        Odd = Math.Clamp(o, 0.85f, 1.65f),
        H4 = Math.Clamp(h4, 0.85f, 1.65f),
    };
}

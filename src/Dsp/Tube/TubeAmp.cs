/*
 * Declares the tube selectors: a device model, an amplifier voicing that may be None, and a
 * two-level strength; the code holds only the names and their integer values.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>Device-level triode/pentode/beam personality selector.</summary>
public enum TubeModelId
{
    /// <summary>
    /// Each value is written out, so reordering members leaves every name's integer unchanged.
    /// </summary>
    Dj8 = 0,
    Au7 = 1,
    At7 = 2,
    Ax7 = 3,
    B300 = 4,
    A3 = 5,
    El34 = 6,
    Kt88 = 7,
    El84 = 8,
    Sn7 = 9,
    Ef86 = 10,
    Kt66 = 11,
    U6550 = 12,
    L6Gc = 13,
    Sl7 = 14,
    B845 = 15,
    E5687 = 16,
    U7591 = 17,
}

/// <summary>Amplifier voicing selector.</summary>
public enum TubeAmpId
{
    /// <summary>
    /// None is zero, so an unset TubeAmpId selects no amplifier voicing.
    /// </summary>
    None = 0,
    We300bSe = 1,
    El34UlPp = 2,
    Kt88UlPp = 3,
    Dj8Line = 4,
    Au7Buffer = 5,
    At7DriverLine = 6,
    Ax7Marantz7 = 7,
    A3Se = 8,
    El84Leak = 9,
    We300bPp = 10,
    Kt88SeTriode = 11,
    El34SeTriode = 12,
    ArcVtKt88 = 13,
    A3Pp = 14,
    Sn7Line = 15,
    Mullard520 = 16,
    QuadII = 17,
    Arc6550 = 18,
    Mc6L6 = 19,
    Ef86Line = 20,
    Sl7Line = 21,
    We845Se = 22,
    E5687Line = 23,
    Fisher7591 = 24,
    Mc275 = 25,
    Mc1502 = 26,
    Mc240 = 27,
    Mc75 = 28,
    ZionMb = 29,
    Marantz9 = 30,
    ValveKingAi = 31,
}

public enum TubeStrength
{
    /// <summary>
    /// Subtle is zero, so an unset TubeStrength reads as Subtle.
    /// </summary>
    Subtle = 0,
    Medium = 1,
}

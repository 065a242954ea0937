namespace IxvoTo.Core.Dsp.Tube;

/// <summary>Feedback behaviour of the line (REF PRE) amps.</summary>
public static class TubePreampNfbProfiles
{
    /// <summary>
    /// Scale on how fast a line stage's feedback collapses at high frequency. High-μ stages (lower
    /// Miller corner, less loop gain left at HF) collapse more than low-μ buffers; 1 is the
    /// average line stage.
    /// </summary>
    public static float HfCollapseMul(TubeAmpId amp) => TubeAmpCatalog.Normalize(amp) switch
    {
        TubeAmpId.Au7Buffer => 0.75f,
        TubeAmpId.Dj8Line => 0.85f,
        TubeAmpId.E5687Line => 0.85f,
        TubeAmpId.Sn7Line => 1.0f,
        TubeAmpId.At7DriverLine => 1.1f,
        TubeAmpId.Ef86Line => 1.25f,
        TubeAmpId.Sl7Line => 1.45f,
        TubeAmpId.Ax7Marantz7 => 1.5f,
        _ => 1f,
    };
}

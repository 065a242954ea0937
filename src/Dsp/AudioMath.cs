namespace IxvoTo.Core.Dsp;

/// <summary>Shared sample math: anti-denormal, saturation, smooth gain curves.</summary>
public static class AudioMath
{
    public const float DenormFloorF = 1e-15f;
    public const double DenormFloorD = 1e-18;

    /// <summary>Aggressive denormal flush: any magnitude below 1e-15 (silent-noise band) reads as hard zero.</summary>
    public static float FlushDenormal(float x) => (x > -DenormFloorF && x < DenormFloorF) ? 0f : x;
    public static double FlushDenormal(double x) => (x > -DenormFloorD && x < DenormFloorD) ? 0d : x;

    /// <summary>Tanh saturation. Cheap, musical, monotonic.</summary>
    public static float SoftSaturate(float x) => MathF.Tanh(x);

    public static double DbToLin(double db) => Math.Pow(10.0, db / 20.0);
    public static float DbToLinF(double db) => (float)DbToLin(db);
    /// <summary>
    /// Values at or below 1e-12 (-240 dB) return -240 instead of taking the log of zero or a
    /// negative.
    /// </summary>
    public static double LinToDb(double lin) => lin <= 1e-12 ? -240.0 : 20.0 * Math.Log10(lin);

    /// <summary>Smooth ramp from 0..1 using cubic Hermite.</summary>
    public static float SmoothStep(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // The slope is zero at both ends. Example: t = 0.5 gives 0.5, and t = 0.25 gives 0.15625.
        return t * t * (3f - 2f * t);
    }

    /// <summary>Passes signal below 0.985 and caps the magnitude at 0.995.</summary>
    public static float SoftLimit(float x)
    {
        var a = MathF.Abs(x);
        if (a <= 0.985f) return x;
        var sign = MathF.Sign(x);
        if (a >= 0.995f) return sign * 0.995f;
        // Between 0.985 and 0.995 this maps linearly onto the same range, so the output equals the
        // input until the cap.
        var u = (a - 0.985f) / (0.995f - 0.985f);
        return sign * (0.985f + (0.995f - 0.985f) * u);
    }
}

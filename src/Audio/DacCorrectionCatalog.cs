namespace IxvoTo.Core.Audio;

/// <summary>
/// Built-in catalog hints (match names to preset ids) and user correction import docs.
/// </summary>
public static class DacCorrectionCatalog
{
    /// <summary>Map free-text DAC name to a correction preset id suggestion ("flat" if unknown).</summary>
    public static string SuggestBuiltin(string brand, string model, string displayName)
    {
        // Matching is a plain substring test on the joined, lowercased names, so short tokens such
        // as "may" or "nos" can match inside unrelated words.
        string n = $"{brand} {model} {displayName}".ToLowerInvariant();
        if (n.Contains("holo") || n.Contains("spring") || n.Contains("may") || n.Contains("cyan")
            || n.Contains("denafrips") || n.Contains("ares") || n.Contains("pontus") || n.Contains("venus")
            || n.Contains("terminator") || n.Contains("r2r") || n.Contains("nos"))
            return "nos-sinc-mild";

        return "flat";
    }

    public static string UserHelpText =>
        "Level 3 DAC FR: drop REW/AutoEQ .txt or short mono .wav FIR in " + DacFrCorrection.UserCorrectionsDir
        + " named after your DAC (e.g. Topping_D70_Pro.txt). Modern DS DACs usually need no correction. "
        + "NOS/R2R may use built-in mild inverse-sinc. Never applied in Pure Direct.";
}

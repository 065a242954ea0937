namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Single place that classifies a Jalsafen **codec family** / engine label string as
/// "already lossless" vs "lossy / weak program".
///
/// IMPORTANT (stated project contract): IxvoTo does **not** use music *genre*,
/// artist, or editorial tags as DSP switches. <b>Codec</b> strings from the decoder
/// chain are a different thing — they identify the *carrier* quality floor. This
/// gate is what lets fat/lossy/weak playback use the same diagnostics, loudness
/// alignment and optional tone polish while lossless stays a **no-op**.
///
/// Callers should prefer codec family strings, or engine labels that still contain
/// "lossless" / "pure" for pure chains.
/// </summary>
public static class JalsafenLossyGate
{
    /// <summary>True when the string clearly names a lossless program.</summary>
    public static bool LooksLossless(string codecOrLabel)
    {
        // Null or blank is treated as unknown, not lossless, so callers with no codec still reach
        // the lossy paths.
        if (string.IsNullOrWhiteSpace(codecOrLabel)) return false;
        var s = codecOrLabel.AsSpan().Trim();
        // Checks are substring matches: any label containing one of these anywhere (e.g. "dop" in
        // a longer word) is classed lossless.
        if (ContainsIgnoreCase(s, "flac")) return true;
        if (ContainsIgnoreCase(s, "alac")) return true;
        if (ContainsIgnoreCase(s, "aiff") || ContainsIgnoreCase(s, "aifc")) return true;
        if (ContainsIgnoreCase(s, "wavpack")) return true;
        if (ContainsIgnoreCase(s, "dsd") || ContainsIgnoreCase(s, "dop")) return true;
        // PCM wav — but not e.g. "mp3" codec labels.
        if (ContainsIgnoreCase(s, "wav") && !ContainsIgnoreCase(s, "wavpack")) return true;
        // A pcm label that also mentions mp3 falls through here, and can still match later checks.
        if (ContainsIgnoreCase(s, "pcm") && !ContainsIgnoreCase(s, "mp3")) return true;
        // Engine labels that already mean pure path
        if (ContainsIgnoreCase(s, "lossless")) return true;
        if (ContainsIgnoreCase(s, "integer pure")) return true;
        if (ContainsIgnoreCase(s, "pure stream")) return true;
        if (ContainsIgnoreCase(s, "live hr")) return true;
        return false;
    }

    /// <summary>
    /// True when the string clearly names a lossy carrier (MP3/AAC/Opus/Vorbis/…).
    /// False if we cannot tell.
    /// </summary>
    public static bool LooksLossy(string codecOrLabel)
    {
        if (string.IsNullOrWhiteSpace(codecOrLabel)) return false;
        // Lossless wins: a label matching both lists is never reported as lossy.
        if (LooksLossless(codecOrLabel)) return false;
        var s = codecOrLabel.AsSpan().Trim();
        if (ContainsIgnoreCase(s, "mp3")) return true;
        // Any label containing "mpeg" counts as lossy.
        if (ContainsIgnoreCase(s, "mpeg")) return true; // mpeg audio, not video path
        if (ContainsIgnoreCase(s, "aac")) return true;
        if (ContainsIgnoreCase(s, "m4a")) return true;
        if (ContainsIgnoreCase(s, "opus")) return true;
        if (ContainsIgnoreCase(s, "vorbis")) return true;
        if (ContainsIgnoreCase(s, "ogg") || ContainsIgnoreCase(s, "oga")) return true;
        if (ContainsIgnoreCase(s, "lossy")) return true;
        return false;
    }

    /// <summary>
    /// Polish is allowed only when neither string looks lossless and at least one
    /// looks lossy (or explicitly "lossy chain").
    /// Use when no explicit *codec* is available but label still looks fat.
    /// </summary>
    public static bool AllowPolish(string engineLabel, string codecFamily)
    {
        // Either string looking lossless vetoes polish, even when the other looks lossy.
        if (LooksLossless(engineLabel) || LooksLossless(codecFamily))
            return false;
        return LooksLossy(engineLabel) || LooksLossy(codecFamily);
    }

    /// <summary>
    /// Preferred call-site helper: prefer codec strings
    /// (mp3, aac, opus, vorbis, flac, wav …). If codec is empty (unknown chain)
    /// allow polish only when <paramref name="trustCaller"/> is true.
    /// </summary>
    public static bool AllowPolishCodec(string codecFamily, bool trustCaller = false)
    {
        if (LooksLossless(codecFamily)) return false;
        if (LooksLossy(codecFamily)) return true;
        // truly unknown carrier: do not amplify unknown streams
        if (!trustCaller || string.IsNullOrWhiteSpace(codecFamily)) return trustCaller;
        return false;
    }

    private static bool ContainsIgnoreCase(ReadOnlySpan<char> hay, string needle)
    {
        // Cheap length pre-check; the comparison below allocates a string from the span on each
        // call.
        if (needle.Length == 0 || hay.Length < needle.Length) return false;
        var cmp = StringComparison.OrdinalIgnoreCase;
        return hay.ToString().Contains(needle, cmp);
    }
}

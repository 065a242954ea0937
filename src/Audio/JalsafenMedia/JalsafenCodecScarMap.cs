/*
 * Turns a bitrate and a codec family string into a Weights set of multipliers. Resolve first gets
 * an intensity from JalsafenLossyClarityEnhance.IntensityScale. When that intensity is below 0.06
 * it returns the neutral Identity set with only the intensity, note and key changed. Otherwise it
 * picks one of four fixed tables by substring match on the lowercased family. A bitrate-dependent
 * factor then scales every table entry except Intensity and Deharsh.
 */
using System;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Codec-aware DAP weights (silk, harsh, transient bite, bloom, harmonic).
/// Lossy tails scale with bitrate.
/// </summary>
public static class JalsafenCodecScarMap
{
    /// <summary>
    /// Immutable set of multipliers, built with init setters or a `with` expression so callers get
    /// modified copies rather than shared state.
    /// </summary>
    public readonly struct Weights
    {
        public float Intensity { get; init; }
        public float PreEcho { get; init; }
        public float Transient { get; init; }
        public float Bloom { get; init; }
        public float Harmonic { get; init; }
        public float Formant { get; init; }
        public float Presence { get; init; }
        public float Silk { get; init; }
        public float Stereo { get; init; }
        public float Deharsh { get; init; }
        public float Depth { get; init; }
        public string CodecKey { get; init; }
        public string Note { get; init; }

        /// <summary>
        /// Every multiplier is 1, so this is the neutral set. Each access builds a new value.
        /// </summary>
        public static Weights Identity => new()
        {
            Intensity = 1f,
            PreEcho = 1f,
            Transient = 1f,
            Bloom = 1f,
            Harmonic = 1f,
            Formant = 1f,
            Presence = 1f,
            Silk = 1f,
            Stereo = 1f,
            Deharsh = 1f,
            Depth = 1f,
            CodecKey = "none",
            Note = "idle"
        };
    }

    public static Weights Resolve(int bitrateKbps, string codecFamily)
    {
        // A null family becomes empty, and an empty family matches no Contains check, so it ends
        // in the generic "lossy" table.
        string fam = (codecFamily ?? "").Trim().ToLowerInvariant();
        // The untrimmed, original-case codecFamily is passed here, not the normalised fam.
        float emo = JalsafenLossyClarityEnhance.IntensityScale(bitrateKbps, codecFamily);
        // Low intensity keeps every other multiplier at 1. Only the key and note record the codec.
        if (emo < 0.06f)
        {
            return Weights.Identity with
            {
                Intensity = emo,
                Note = "hi-rate clean",
                CodecKey = Key(fam)
            };
        }

        // The first matching band wins. For example 128 kbps gives 1.12, 200 gives 1, 256 gives
        // 0.92 (the test is below 256, not up to it), and 320 or more gives 0.82.
        float sc = bitrateKbps > 0 && bitrateKbps < 160 ? 1.12f
            : bitrateKbps > 0 && bitrateKbps < 256 ? 1f
            : bitrateKbps > 0 && bitrateKbps < 320 ? 0.92f
            : 0.82f;
        // A non-positive bitrate would reach the 0.82 fallback above, so it is overridden here to
        // 1.05.
        if (bitrateKbps <= 0) sc = 1.05f;

        // Opus is tested first, so a family such as "ogg opus" resolves to opus, not vorbis.
        if (fam.Contains("opus"))
        {
            // Deharsh is a fixed value in each table and is not multiplied by sc.
            return new Weights
            {
                Intensity = emo,
                PreEcho = 0.62f * sc,
                Transient = 1.05f * sc,
                Bloom = 1.22f * sc,
                Harmonic = 1.18f * sc,
                Formant = 1.12f * sc,
                Presence = 1.05f * sc,
                Silk = 0.95f * sc,
                Stereo = 0.9f * sc,
                Deharsh = 0.88f,
                Depth = 0.95f * sc,
                CodecKey = "opus",
                Note = $"opus {bitrateKbps}k"
            };
        }

        if (fam.Contains("vorbis") || fam.Contains("ogg"))
        {
            return new Weights
            {
                Intensity = emo,
                PreEcho = 0.85f * sc,
                Transient = 1.0f * sc,
                Bloom = 1.1f * sc,
                Harmonic = 1.05f * sc,
                Formant = 1.08f * sc,
                Presence = 1.1f * sc,
                Silk = 1.0f * sc,
                Stereo = 1.15f * sc,
                Deharsh = 1.1f,
                Depth = 1.08f * sc,
                CodecKey = "vorbis",
                Note = $"vorbis {bitrateKbps}k"
            };
        }

        // This branch also accepts "mp4", which the Key helper does not test.
        if (fam.Contains("aac") || fam.Contains("m4a") || fam.Contains("mp4"))
        {
            return new Weights
            {
                Intensity = emo,
                PreEcho = 1.18f * sc,
                Transient = 1.08f * sc,
                Bloom = 1.08f * sc,
                Harmonic = 0.95f * sc,
                Formant = 1.1f * sc,
                Presence = 1.12f * sc,
                Silk = 0.9f * sc,
                Stereo = 1.05f * sc,
                Deharsh = 0.95f,
                Depth = 1.0f * sc,
                CodecKey = "aac",
                Note = $"aac {bitrateKbps}k"
            };
        }

        // Fallback for any other family. The key and note read "mp3" only when the family contains
        // it, and "lossy" otherwise.
        return new Weights
        {
            Intensity = emo,
            PreEcho = 1.2f * sc,
            Transient = 1.1f * sc,
            Bloom = 1.12f * sc,
            Harmonic = 1.08f * sc,
            Formant = 1.15f * sc,
            Presence = 1.18f * sc,
            Silk = 1.12f * sc,
            Stereo = 1.2f * sc,
            Deharsh = 1.0f,
            Depth = 1.1f * sc,
            CodecKey = fam.Contains("mp3") ? "mp3" : "lossy",
            Note = $"{(fam.Contains("mp3") ? "mp3" : "lossy")} {bitrateKbps}k"
        };
    }

    /// <summary>
    /// Used only by the low-intensity path to label the codec. The checks follow the same order as
    /// Resolve's branches, so opus still takes precedence.
    /// </summary>
    private static string Key(string fam)
    {
        if (fam.Contains("opus")) return "opus";
        if (fam.Contains("vorbis") || fam.Contains("ogg")) return "vorbis";
        if (fam.Contains("aac") || fam.Contains("m4a")) return "aac";
        if (fam.Contains("mp3")) return "mp3";
        return "lossy";
    }
}

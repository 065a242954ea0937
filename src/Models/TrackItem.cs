/*
 * Holds one library track's path, display strings and audio format, and builds it from a file
 * path. FromPathFast uses only the path: the file name becomes the title and the containing folder
 * the artist. FromFile starts from the same values, returns fixed DSD entries for SACD virtual
 * paths and ISO images, probes DSD files natively, overlays tag data and finally asks the PCM
 * decoder for whatever rate, depth or duration is still missing. The label properties turn zero
 * values into a dash.
 */
using System.IO;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Models;

/// <summary>One library track: file path plus metadata read on import.</summary>
public sealed class TrackItem
{
    public required string Path { get; init; }

    /// <summary>Display title (tag or filename without extension).</summary>
    public required string Title { get; init; }

    public string Artist { get; init; } = "";

    public string DisplayLine =>
        string.IsNullOrWhiteSpace(Artist) ? Title : $"{Artist} — {Title}";

    /// <summary>
    /// Zero in any of these means unknown; the label properties then show a dash.
    /// </summary>
    public TimeSpan Duration { get; init; }
    public int SampleRateHz { get; init; }
    public int BitsPerSample { get; init; }
    public bool IsDsd { get; init; }

    /// <summary>
    /// 3725 seconds gives 1:02:05 and 245 seconds gives 4:05; zero or negative durations show the
    /// placeholder.
    /// </summary>
    public string DurationLabel =>
        Duration <= TimeSpan.Zero
            ? "—:——"
            : Duration.TotalHours >= 1
                ? $"{(int)Duration.TotalHours}:{Duration.Minutes:D2}:{Duration.Seconds:D2}"
                : $"{(int)Duration.TotalMinutes}:{Duration.Seconds:D2}";

    public string BitDepthLabel =>
        IsDsd || BitsPerSample == 1 ? "1-bit" : BitsPerSample > 0 ? $"{BitsPerSample}-bit" : "—";

    public string SampleRateLabel
    {
        get
        {
            if (SampleRateHz <= 0) return "—";
            // Rates of 1,000,000 Hz or more get the DSD label even when IsDsd is false.
            if (IsDsd || SampleRateHz >= 1_000_000)
                return DsdNativeDecoder.DsdRateLabel(SampleRateHz);
            if (SampleRateHz >= 1000)
            {
                var khz = SampleRateHz / 1000.0;
                // 48000 gives "48 kHz" and 44100 gives "44.1 kHz".
                return khz == Math.Floor(khz) ? $"{(int)khz} kHz" : $"{khz:0.###} kHz";
            }
            return $"{SampleRateHz} Hz";
        }
    }

    /// <summary>Path validation + filename/folder fallback only.</summary>
    public static TrackItem FromPathFast(string path)
    {
        if (!PathSecurity.TryNormalizePath(path, out var full))
            full = path.Trim();
        var title = PathSecurity.SanitizeUserString(System.IO.Path.GetFileNameWithoutExtension(full), 256);
        // The artist is the containing folder's name, e.g. Music/Artist/Album/01.flac gives Album.
        var artist = PathSecurity.SanitizeUserString(
            System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(full) ?? "") ?? "", 256);
        return new TrackItem
        {
            Path = full,
            Title = string.IsNullOrEmpty(title) ? "Unknown" : title,
            Artist = artist,
        };
    }

    public static TrackItem FromFile(string path)
    {
        // A path that cannot be normalized still yields a track, built from the path alone.
        if (!PathSecurity.TryNormalizePath(path, out var full))
            return FromPathFast(path);

        var title = PathSecurity.SanitizeUserString(System.IO.Path.GetFileNameWithoutExtension(full), 256);
        var artist = PathSecurity.SanitizeUserString(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(full) ?? "") ?? "", 256);
        var duration = TimeSpan.Zero;
        var sampleRate = 0;
        var bits = 0;

        // Virtual SACD paths return at once with a fixed 2,822,400 Hz, 1-bit format and no
        // duration, so their duration label is the placeholder.
        if (SacdIsoService.TryParseVirtualPath(full, out _, out _))
            return new TrackItem
            {
                Path = full,
                Title = title,
                Artist = "SACD",
                SampleRateHz = 2822400,
                BitsPerSample = 1,
                IsDsd = true,
            };

        var isDsdFile = DsdNativeDecoder.IsDsdPath(full);
        if (isDsdFile)
        {
            bits = 1;
            // bits is set to 1 before probing, so a DSD file keeps 1 bit even if the probe fails.
            if (DsdNativeDecoder.TryProbe(full, out var dsdRate, out _, out var dsdSec))
            {
                sampleRate = dsdRate;
                if (dsdSec > 0) duration = TimeSpan.FromSeconds(dsdSec);
            }
        }

        // ISO images return fixed values like virtual paths and discard any DSD probe result.
        if (SacdIsoService.IsSacdIsoPath(full))
            return new TrackItem
            {
                Path = full,
                Title = title,
                Artist = "SACD ISO",
                SampleRateHz = 2822400,
                BitsPerSample = 1,
                IsDsd = true,
            };

        // Tag failures are ignored; the file-name title and folder artist then stay.
        try
        {
            var tags = JalsafenTags.Read(full, true);
            if (!string.IsNullOrWhiteSpace(tags.Title))
                title = PathSecurity.SanitizeUserString(tags.Title, 256);
            var artMeta = !string.IsNullOrWhiteSpace(tags.Artist) ? tags.Artist : tags.AlbumArtist;
            if (!string.IsNullOrWhiteSpace(artMeta))
                artist = PathSecurity.SanitizeUserString(artMeta, 256);
            // For DSD files the tag rate and depth are ignored, so the probe's DSD rate and 1 bit
            // stand.
            if (!isDsdFile)
            {
                if (tags.SampleRate > 0) sampleRate = tags.SampleRate;
                if (tags.BitsPerSample > 0) bits = tags.BitsPerSample;
            }
            if (tags.DurationSeconds > 0 && duration <= TimeSpan.Zero)
                duration = TimeSpan.FromSeconds(tags.DurationSeconds);
        }
        catch
        {
        }

        // The PCM probe runs only when some value is still missing and fills only the missing
        // ones; it never sets bits for DSD files.
        if (sampleRate <= 0 || bits <= 0 || duration <= TimeSpan.Zero)
        {
            if (JalsafenPcmDecoder.TryProbePublic(full, out var fr, out var fch, out var fb, out var fsec))
            {
                if (sampleRate <= 0 && fr > 0) sampleRate = fr;
                if (bits <= 0 && fb > 0 && !isDsdFile) bits = fb;
                if (duration <= TimeSpan.Zero && fsec > 0) duration = TimeSpan.FromSeconds(fsec);
            }
        }

        if (isDsdFile && bits <= 0)
            bits = 1;

        return new TrackItem
        {
            Path = full,
            Title = title,
            Artist = artist,
            Duration = duration,
            SampleRateHz = sampleRate,
            BitsPerSample = bits,
            IsDsd = isDsdFile,
        };
    }
}

/*
 * Holds one scanned album's metadata and track paths for JSON storage, plus display-only labels
 * marked JsonIgnore that are computed from the stored numbers. Each label falls back to a dash
 * placeholder when its value is zero or negative. DetailLine joins the track-count, format and
 * duration labels into one summary string.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxvoTo.Core.Models;

public sealed class AlbumEntry
{
    public string Key { get; set; } = "";
    public string Album { get; set; } = "Unknown Album";
    public string Artist { get; set; } = "Unknown Artist";
    public int Year { get; set; }
    public string FolderPath { get; set; } = "";
    public string FormatHint { get; set; } = "";
    public List<string> TrackPaths { get; set; } = new();
    public int TrackCount { get; set; }
    public int SampleRateHz { get; set; }
    public int BitsPerSample { get; set; }
    public bool IsDsd { get; set; }
    public double DurationSeconds { get; set; }
    public bool IsNetwork { get; set; }
    public string CoverCachePath { get; set; } = "";
    public DateTime ScannedUtc { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    public string SampleRateLabel
    {
        get
        {
            if (SampleRateHz <= 0)
                return "—";
            // Rates of one million Hz or more count as DSD even when IsDsd is false, and their
            // text comes from DsdRateLabel.
            if (IsDsd || SampleRateHz >= 1_000_000)
                return Core.Audio.DsdNativeDecoder.DsdRateLabel(SampleRateHz);
            if (SampleRateHz >= 1000)
            {
                // Whole kilohertz values print without decimals (48000 gives "48 kHz"). Others
                // keep up to three decimals with trailing zeros dropped (44100 gives "44.1 kHz").
                double kh = SampleRateHz / 1000.0;
                if (kh == Math.Floor(kh))
                    return $"{(int)kh} kHz";
                return $"{kh:0.###} kHz";
            }
            return $"{SampleRateHz} Hz";
        }
    }

    [JsonIgnore]
    public string BitDepthLabel
    {
        get
        {
            // The DSD test comes before the unknown-depth test, so a DSD album with BitsPerSample
            // 0 still reads "1-bit DSD".
            if (IsDsd || BitsPerSample == 1)
                return "1-bit DSD";
            if (BitsPerSample <= 0)
                return "—";
            return $"{BitsPerSample}-bit";
        }
    }

    [JsonIgnore]
    public string FormatLine
    {
        get
        {
            // Only known parts are joined. For example, a hint plus 96000 Hz and 24 bits gives
            // "hint · 96 kHz · 24-bit", and nothing known gives "—".
            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(FormatHint))
                parts.Add(FormatHint);
            if (SampleRateHz > 0)
                parts.Add(SampleRateLabel);
            if (BitsPerSample > 0 || IsDsd)
                parts.Add(BitDepthLabel);
            return parts.Count > 0 ? string.Join(" · ", parts) : "—";
        }
    }

    [JsonIgnore]
    public string TrackCountLabel
    {
        get
        {
            if (TrackCount <= 0)
                return "—";
            // Singular only for exactly one track: 1 gives "1 track", 12 gives "12 tracks".
            return $"{TrackCount} track{(TrackCount == 1 ? "" : "s")}";
        }
    }

    [JsonIgnore]
    public string DurationLabel
    {
        get
        {
            if (DurationSeconds <= 0)
                return "—:——";
            var ts = TimeSpan.FromSeconds(DurationSeconds);
            // An hour or more uses h:mm:ss (3725 s gives "1:02:05"). Shorter durations use total
            // minutes and seconds (245 s gives "4:05").
            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
        }
    }

    [JsonIgnore]
    public string DetailLine => $"{TrackCountLabel} · {FormatLine} · {DurationLabel}";
}

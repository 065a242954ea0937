/*
 * Keeps probed sample rates, formats and labels per output device key, in memory and in a JSON
 * file under the application data folder. EnsureLoaded reads the file lazily on the first Get or
 * Put, and every access to the map happens under one lock. Put replaces the entry for its key,
 * evicts the oldest entries once more than 64 are held, and rewrites the whole file through a
 * temporary file. Keys are trimmed and compared ignoring case, and read or write failures are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IxvoTo.Core.Audio;

/// <summary>
/// Persisted hardware-param probe results, keyed by output device id (e.g. hw:0,0 or Core Audio UID).
/// Merged into <see cref="DacPlaybackHints"/> resolver before catalog when present.
/// </summary>
public static class DacProbeCache
{
    /// <summary>
    /// Guards both the lazy load and every read or write of _map.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null until EnsureLoaded runs and never null afterwards, which is why Get and Put use the !
    /// operator.
    /// </summary>
    private static Dictionary<string, Entry>? _map;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public sealed class Entry
    {
        public string Key { get; set; } = "";
        public int[] RatesHz { get; set; } = Array.Empty<int>();
        public int MaxPcmHz { get; set; }
        public string[] Formats { get; set; } = Array.Empty<string>();
        public long UpdatedUtcTicks { get; set; }
        public string DacLabel { get; set; } = "";
    }

    private static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxvoTo.Linux");

    private static string CachePath => Path.Combine(ConfigDir, "dac-probe-cache.json");

    public static Entry? Get(string? deviceKey)
    {
        if (string.IsNullOrWhiteSpace(deviceKey))
            return null;
        EnsureLoaded();
        lock (Gate)
        {
            return _map!.TryGetValue(NormalizeKey(deviceKey), out var e) ? e : null;
        }
    }

    public static void Put(string? deviceKey, int[] ratesHz, int maxPcmHz, string[]? formats, string? dacLabel)
    {
        if (string.IsNullOrWhiteSpace(deviceKey) || ratesHz is null || ratesHz.Length == 0)
            return;
        EnsureLoaded();
        string key = NormalizeKey(deviceKey);
        // Rates are sorted and de-duplicated; when maxPcmHz is not positive the highest rate is
        // used, so {48000, 44100, 48000} gives [44100, 48000] with max 48000.
        int[] sorted = ratesHz.OrderBy(static r => r).Distinct().ToArray();
        var e = new Entry
        {
            Key = key,
            RatesHz = sorted,
            MaxPcmHz = maxPcmHz > 0 ? maxPcmHz : sorted.Max(),
            Formats = formats ?? Array.Empty<string>(),
            UpdatedUtcTicks = DateTime.UtcNow.Ticks,
            DacLabel = dacLabel ?? "",
        };
        lock (Gate)
        {
            _map![key] = e;
            // Keep cache bounded
            if (_map.Count > 64)
            {
                // Adding a 65th entry removes the 17 entries with the oldest timestamps, leaving
                // 48.
                foreach (var old in _map.Values.OrderBy(static x => x.UpdatedUtcTicks)
                             .Take(_map.Count - 48).ToList())
                    _map.Remove(old.Key);
            }

            try
            {
                Directory.CreateDirectory(ConfigDir);
                var list = _map.Values.ToList();
                string json = JsonSerializer.Serialize(list, JsonOpts);
                // Writing to a temporary file and moving it over the cache replaces the file
                // whole, so a failed write leaves the previous file in place.
                string tmp = CachePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, CachePath, overwrite: true);
            }
            catch { /* ignore */ }
        }
    }

    private static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_map is not null)
                return;
            // The map is assigned before the file is read, so a missing or bad file still leaves
            // an empty map and loading is not retried.
            _map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(CachePath))
                    return;
                string json = File.ReadAllText(CachePath);
                var list = JsonSerializer.Deserialize<List<Entry>>(json, JsonOpts);
                if (list is null)
                    return;
                foreach (var e in list)
                {
                    // Entries with no key or no rates are skipped.
                    if (string.IsNullOrWhiteSpace(e.Key))
                        continue;
                    if (e.RatesHz is null || e.RatesHz.Length == 0)
                        continue;
                    _map[NormalizeKey(e.Key)] = e;
                }
            }
            catch
            {
                // A parse error discards any entries already added.
                _map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Only whitespace is trimmed; case differences are handled by the dictionary's comparer.
    /// </summary>
    private static string NormalizeKey(string k) => k.Trim();
}

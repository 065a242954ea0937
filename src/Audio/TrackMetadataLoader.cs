/*
 * Gathers per-track playback metadata: ReplayGain values and peaks, lyrics, embedded or folder
 * cover art, and a DSD note. Load reads tags with JalsafenTags, falls back to a sibling .lrc file
 * and to the first matching cover file in the track's folder, and packs the results into an
 * init-only TrackMetadata. Each source that fails is skipped and leaves its fields null.
 * TrackMetadata then turns the gain and peak tags into a summary string, a gain to apply and a
 * peak in dBFS.
 */
using System;
using System.IO;
using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio
{
    /// <summary>
    /// ReplayGain volume policy + lyrics + embedded/folder art + DSD policy hints.
    /// </summary>
    public sealed class TrackMetadata
    {
        public float? TrackGainDb { get; init; }
        public float? AlbumGainDb { get; init; }
        public float? TrackPeak { get; init; }
        public float? AlbumPeak { get; init; }
        public string? Lyrics { get; init; }
        public bool IsDsdSource { get; init; }
        /// <summary>Embedded cover picture MIME type.</summary>
        public string? EmbeddedArtMime { get; init; }
        public byte[]? EmbeddedArtBytes { get; init; }
        /// <summary>Sibling folder cover path if found.</summary>
        public string? FolderArtPath { get; init; }

        public bool HasReplayGain => TrackGainDb.HasValue || AlbumGainDb.HasValue;

        /// <summary>
        /// With track gain -6.5, no album gain and track peak 0.98, this gives "RG T -6.5 dB · pk
        /// 0.980". Album peak is never shown, and a zero gain prints as +0.0.
        /// </summary>
        public string ReplayGainSummary
        {
            get
            {
                if (!HasReplayGain) return "RG — (no tags)";
                var parts = new System.Collections.Generic.List<string>();
                if (TrackGainDb is { } t) parts.Add($"T {t:+0.0;-0.0} dB");
                if (AlbumGainDb is { } a) parts.Add($"A {a:+0.0;-0.0} dB");
                if (TrackPeak is { } p) parts.Add($"pk {p:0.000}");
                return "RG " + string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// The fallback order is album gain if preferred and present, then track gain, then album
        /// gain, then 0 dB, so missing tags mean no adjustment.
        /// </summary>
        public float ResolveGainDb(bool preferAlbum)
        {
            if (preferAlbum && AlbumGainDb.HasValue) return AlbumGainDb.Value;
            if (TrackGainDb.HasValue) return TrackGainDb.Value;
            if (AlbumGainDb.HasValue) return AlbumGainDb.Value;
            return 0f;
        }

        /// <summary>
        /// Peak in dBFS when tags exist; NaN if unknown.
        /// </summary>
        public float ResolvePeakDb(bool preferAlbum)
        {
            // The linear peak is picked in the same order as the gain. Preferring album when there
            // is no album peak falls back to the track peak.
            float? linear = null;
            if (preferAlbum && AlbumPeak is { } ap) linear = ap;
            else if (TrackPeak is { } tp) linear = tp;
            else if (AlbumPeak is { } ap2) linear = ap2;

            // Null, zero and negative peaks all return NaN.
            if (linear is not > 1e-9f) return float.NaN;
            float v = linear.Value;
            // This branch cannot be reached, because the check above has already returned for every
            // value that is not positive.
            if (v < 0f) return v;
            // Peaks are clamped to 8 before conversion. A peak of 0.5 gives about -6.02 dB, 1.0
            // gives 0 dB, and anything above 8 gives about 18.06 dB.
            return 20f * MathF.Log10(Math.Clamp(v, 1e-9f, 8f));
        }

        public string DsdPolicyNote { get; init; } = "";
    }

    public static class TrackMetadataLoader
    {
        private static readonly string[] FolderArtNames =
        {
            "cover.jpg", "cover.jpeg", "cover.png",
            "folder.jpg", "folder.jpeg", "folder.png",
            "front.jpg", "front.jpeg", "front.png",
            "AlbumArt.jpg", "AlbumArtSmall.jpg",
        };

        public static TrackMetadata Load(string path)
        {
            // A blank path gives all-null metadata. A path whose File.Exists check is false or
            // throws is still read when it looks like a network or FUSE path.
            if (string.IsNullOrWhiteSpace(path)) return new TrackMetadata();

            bool hasFile = false;
            try { hasFile = File.Exists(path); } catch { }
            if (!hasFile && !PathSecurity.LooksLikeNetworkOrFusePath(path))
                return new TrackMetadata();

            float? tg = null, ag = null, tp = null, ap = null;
            string? lyr = null;
            byte[]? artBytes = null;
            string? artMime = null;

            var ext = Path.GetExtension(path).ToLowerInvariant();
            bool isDsdFile = ext is ".dsf" or ".dff" or ".dsd" or ".sacd";
            // A track counts as DSD by extension, by being an SACD ISO, or by being a virtual
            // track path inside one.
            bool isDsd = isDsdFile || SacdIsoService.IsSacdIsoPath(path)
                || SacdIsoService.TryParseVirtualPath(path, out _, out _);

            try
            {
                var info = JalsafenTags.Read(path, includePicture: true);
                tg = info.TrackGainDb;
                ag = info.AlbumGainDb;
                tp = info.TrackPeak;
                ap = info.AlbumPeak;
                lyr = info.Lyrics;
                if (info.PictureData is { Length: > 0 })
                {
                    artBytes = info.PictureData;
                    artMime = info.PictureMime;
                }
            }
            catch { /* RG optional */ }

            // The .lrc file shares the track's name and is read only when the tags gave no lyrics.
            if (string.IsNullOrWhiteSpace(lyr))
            {
                try
                {
                    var lrc = Path.ChangeExtension(path, ".lrc");
                    if (File.Exists(lrc))
                        lyr = File.ReadAllText(lrc);
                }
                catch { }
            }

            string? folder = null;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    // Names are tried in list order and the first existing file wins, so cover.jpg
                    // beats folder.jpg.
                    foreach (var name in FolderArtNames)
                    {
                        var p = Path.Combine(dir, name);
                        if (File.Exists(p)) { folder = p; break; }
                    }
                }
            }
            catch { }

            // The ISO note is chosen by the .iso extension or a virtual SACD path alone. Other DSD
            // sources get the DSD note, and everything else gets an empty string.
            string note = ext == ".iso" || SacdIsoService.TryParseVirtualPath(path, out _, out _)
                ? "SACD ISO (decrypted) — JalsafenSacd TOC + plain DSD→DSF; DST via sacd_extract. Plays native DSD, DoP, or JalsafenMedia DSD→PCM."
                : isDsd ? "DSD source — native DSD_U32 → DoP → JalsafenMedia DSD→PCM if the DAC has no DSD." : "";

            // Blank lyrics become null and kept lyrics are trimmed. Art bytes are set only when
            // non-empty.
            return new TrackMetadata
            {
                TrackGainDb = tg,
                AlbumGainDb = ag,
                TrackPeak = tp,
                AlbumPeak = ap,
                Lyrics = string.IsNullOrWhiteSpace(lyr) ? null : lyr.Trim(),
                IsDsdSource = isDsd,
                DsdPolicyNote = note,
                EmbeddedArtBytes = artBytes is { Length: > 0 } ? artBytes : null,
                EmbeddedArtMime = artMime,
                FolderArtPath = folder,
            };
        }
    }
}

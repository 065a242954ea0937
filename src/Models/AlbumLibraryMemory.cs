/*
 * Keeps a persistent index of albums found under user-chosen music folders, stored as one JSON
 * file plus a directory of cached cover images. ScanRoot walks a folder and reads tags in
 * parallel. It groups tracks into albums by compilation-folder rules, 'Artist - Album' folder
 * names, tags, cover fingerprints or folder identity, then caches a cover per album key.
 * MergeAlbums folds a scan into a Store, replacing what was stored under the rescanned root. Load,
 * Save and MergeAlbums each run HealCompilationSteals so tracks from compilation folders end up in
 * 'Various Artists' entries. The normalization helpers turn disc, edition and spelling variants
 * into the same album key, so keys stay stable between scans and each cover file stays bound to
 * its key.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Models;

/// <summary>
/// Durable album library index. PowerAMP-style: pick a root once, remembers albums
/// (metadata-grouped, embedded art or folder cover) next launch without rescanning.
/// </summary>
public static class AlbumLibraryMemory
{
    /// <summary>
    /// FindFolderArt tries these names in this order; the first existing file no larger than
    /// MaxCoverBytes becomes the folder cover.
    /// </summary>
    private static readonly string[] FolderArtNames =
    {
        "cover.jpg", "cover.jpeg", "cover.png", "folder.jpg", "folder.jpeg", "folder.png",
        "front.jpg", "front.jpeg", "front.png", "AlbumArt.jpg", "AlbumArtSmall.jpg"
    };

    /// <summary>
    /// Compact camelCase JSON that skips null members; Load and Save share these options so
    /// property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The whole persisted index. RootEntries is the authoritative root list: Load, Save and
    /// MergeAlbums each rebuild Roots from it. Load also turns any path found only in Roots into a
    /// RootEntry.
    /// </summary>
    public sealed class Store
    {
        public List<string> Roots { get; set; } = new();
        public List<RootEntry> RootEntries { get; set; } = new();
        public List<AlbumEntry> Albums { get; set; } = new();
        /// <summary>
        /// Save overwrites this with the current time just before serializing.
        /// </summary>
        public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
    }

    public sealed class RootEntry
    {
        public string Path { get; set; } = "";
        /// <summary>
        /// Set from PathSecurity.IsRemoteSharePath when Load converts a bare root, or from the
        /// caller's flag in MergeAlbums. FilterRoots splits on it.
        /// </summary>
        public bool IsNetwork { get; set; }
    }

    /// <summary>Memory bounds so one idiot folder or a network scan can't OOM the box.</summary>
    public const int MaxAlbums = 2500;
    /// <summary>
    /// MergeAlbums drops the oldest roots beyond this count, and Save keeps only the first 32.
    /// </summary>
    public const int MaxRoots = 32;
    /// <summary>
    /// Passed to the file enumerator; a scan that lists this many files or more is reported as
    /// capped in its final progress.
    /// </summary>
    public const int MaxFilesPerScan = 12000;
    /// <summary>
    /// One byte limit shared by embedded pictures, folder-art files and cached covers.
    /// </summary>
    public const int MaxCoverBytes = 4_000_000;

    /// <summary>
    /// The application data folder plus IxvoTo.Linux/library; the index file and the covers
    /// directory both live below it.
    /// </summary>
    public static string LibraryDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxvoTo.Linux", "library");
    public static string CoversDir =>
        Path.Combine(LibraryDir, "covers");
    /// <summary>
    /// Save writes it through a .tmp sibling and a move.
    /// </summary>
    public static string IndexPath =>
        Path.Combine(LibraryDir, "library.json");

    /// <summary>
    /// Returns an empty Store when the file is missing, larger than 32 MiB or unparsable, or when
    /// any step throws. After deserializing it fills null lists and turns bare Roots into
    /// RootEntries, skipping blanks and case-insensitive duplicates. It then recomputes each
    /// album's network flag, clears cover paths that are missing or not the album's own slot, and
    /// heals compilation tracks.
    /// </summary>
    public static Store Load()
    {
        try
        {
            if (!File.Exists(IndexPath))
                return new Store();
            var fi = new FileInfo(IndexPath);
            // 32 * 1024 * 1024 = 33,554,432 bytes; a larger index is ignored rather than read into
            // memory.
            if (fi.Length > 32 * 1024 * 1024)
                return new Store();
            var json = File.ReadAllText(IndexPath);
            var store = JsonSerializer.Deserialize<Store>(json, JsonOpts) ?? new Store();
            store.Roots ??= new List<string>();
            store.RootEntries ??= new List<RootEntry>();
            store.Albums ??= new List<AlbumEntry>();
            foreach (var r in store.Roots)
            {
                if (string.IsNullOrWhiteSpace(r))
                    continue;
                // Only paths not already in RootEntries (ignoring case) are added, so a root
                // listed in both places is kept once, with its stored IsNetwork.
                if (!store.RootEntries.Any(x => string.Equals(x.Path, r, StringComparison.OrdinalIgnoreCase)))
                    store.RootEntries.Add(new RootEntry { Path = r, IsNetwork = PathSecurity.IsRemoteSharePath(r) });
            }
            // From here on RootEntries wins, and Roots mirrors its paths in the same order.
            store.Roots = store.RootEntries.Select(x => x.Path).ToList();
            foreach (var a in store.Albums)
            {
                a.TrackPaths ??= new List<string>();
                // Network status is recomputed from FolderPath on every load instead of being
                // taken from the file.
                a.IsNetwork = PathSecurity.IsRemoteSharePath(a.FolderPath);
                // A cover is kept only if its file exists and its full path equals CoverPathForKey
                // for this album's key, so a stored path pointing anywhere else is cleared.
                if (string.IsNullOrEmpty(a.CoverCachePath) || !File.Exists(a.CoverCachePath) || !IsBoundCoverPath(a.CoverCachePath, a.Key))
                    a.CoverCachePath = "";
            }
            HealCompilationSteals(store);
            return store;
        }
        catch { return new Store(); }
    }

    /// <summary>
    /// Mutates the store before writing it: heals compilation tracks, stamps SavedUtc, keeps the
    /// first 2500 albums and first 32 roots in current list order, rebuilds Roots, and cuts each
    /// album to its first 500 track paths. Every exception is swallowed, so the caller gets no
    /// signal when saving fails.
    /// </summary>
    public static void Save(Store store)
    {
        try
        {
            Directory.CreateDirectory(LibraryDir);
            Directory.CreateDirectory(CoversDir);
            HealCompilationSteals(store);
            store.SavedUtc = DateTime.UtcNow;
            if (store.Albums.Count > MaxAlbums)
                store.Albums = store.Albums.Take(MaxAlbums).ToList();
            store.RootEntries ??= new List<RootEntry>();
            if (store.RootEntries.Count > MaxRoots)
                store.RootEntries = store.RootEntries.Take(MaxRoots).ToList();
            store.Roots = store.RootEntries.Select(x => x.Path).ToList();
            foreach (var a in store.Albums)
            {
                // 500 is the same per-album cap used when merging and healing.
                if (a.TrackPaths.Count > 500)
                    a.TrackPaths = a.TrackPaths.Take(500).ToList();
            }
            var json = JsonSerializer.Serialize(store, JsonOpts);
            // The JSON goes to a sibling temp file that is then moved over the index, so the index
            // itself is never left half-written; a failure before the move leaves the previous
            // index in place.
            var tmp = IndexPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, IndexPath, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Builds a stable album id: 'a' followed by the first 8 bytes of a SHA-256 as 16 lowercase hex
    /// digits. With a known album title, the hash covers the normalized artist and album, so 'The
    /// Band' / 'Record (Disc 2)' and 'band' / 'Record' both hash 'meta', 'band', 'record' joined by
    /// newlines. Without a title, the artist is ignored and the hash covers the disc-collapsed,
    /// lowercased folder instead.
    /// </summary>
    public static string MakeAlbumKey(string artist, string album, string folder)
    {
        var a = NormalizeArtistKey(artist);
        var al = NormalizeAlbumKey(album);
        string basis;
        // NormalizeAlbumKey turns blank input into 'unknown album', so this branch covers untitled
        // tracks.
        if (string.IsNullOrEmpty(al) || al == "unknown album")
        {
            // ResolveAlbumFolder runs first, so the CD1 and CD2 subfolders of one album give the
            // same folder key.
            var fk = ResolveAlbumFolder(folder).Trim().ToLowerInvariant();
            basis = "folder\n" + fk;
        }
        else
            basis = "meta\n" + a + "\n" + al;
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis));
        // The 'a' prefix keeps these keys apart from the 'c' keys that HealCompilationSteals makes
        // and later uses to recognise its own entries.
        return "a" + Convert.ToHexString(bytes.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>
    /// Null or whitespace gives ''. NFKC folds compatibility forms such as fullwidth letters into
    /// plain ones; the text is then trimmed and every whitespace run becomes one space, e.g. '
    /// Ａｂｃ\t\tdef ' -&gt; 'Abc def'.
    /// </summary>
    public static string CollapseWs(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";
        s = s.Normalize(System.Text.NormalizationForm.FormKC).Trim();
        return Regex.Replace(s, @"\s+", " ");
    }

    /// <summary>
    /// Merge CD1/CD2, Deluxe, Remaster etc. into one album grid card.
    /// </summary>
    public static string NormalizeAlbumKey(string album)
    {
        // Produces the lowercase comparison key used for grouping and by MakeAlbumKey; blank input
        // becomes 'unknown album'.
        var s = CollapseWs(album);
        if (s.Length == 0)
            return "unknown album";
        // Trailing disc/side markers only.
        s = Regex.Replace(s,
            @"\s*[\(\[{]\s*(cd|disc|disk|side)\s*[-._]?\s*[0-9a-d]+\s*[\)\]}]\s*$",
            "", RegexOptions.IgnoreCase);
        // Second disc form, with a dash, colon or bar before the marker, e.g. 'Record - CD2' ->
        // 'Record'. Both disc rules run once, before the edition loop.
        s = Regex.Replace(s,
            @"\s*[-–—:|]\s*(cd|disc|disk|side)\s*[-._]?\s*[0-9a-d]+\s*$",
            "", RegexOptions.IgnoreCase);
        // Up to four passes strip stacked edition suffixes from the end, and the loop stops early
        // when a pass changes nothing. 'Record (Remastered 2009) [CD 1]' loses ' [CD 1]' above,
        // then ' (Remastered 2009)' in pass one; pass two changes nothing, so the key is 'record'.
        for (int pass = 0; pass < 4; pass++)
        {
            // Removes a trailing bracketed group with an edition or format word anywhere inside
            // it, e.g. '(2011 Deluxe Edition)' or '[24bit FLAC]'.
            var t = Regex.Replace(s,
                @"\s*[\(\[{][^\)\]}]*?\b(deluxe|super\s+deluxe|expanded|remaster(?:ed)?|anniversary|legacy|bonus\s+tracks?|hi-?res|hd\s+remaster|24[\s\-]*bit|\d{2,3}[\s\-]*khz|flac|pmedia)\b[^\)\]}]*[\)\]}]\s*$",
                "", RegexOptions.IgnoreCase);
            // Removes an unbracketed suffix after a dash or colon, e.g. 'Record - Super Deluxe
            // Edition' or 'Record - Remastered 2011'.
            t = Regex.Replace(t,
                @"\s*[-–—:]\s*(deluxe(\s+edition)?|super\s+deluxe(\s+edition)?|(digital\s+)?remaster(?:ed)?(\s+\d{4})?(\s+version)?|expanded(\s+edition)?|\d{0,4}\s*anniversary(\s+edition)?|hi-?res(\s+version)?)\s*$",
                "", RegexOptions.IgnoreCase);
            t = t.Trim();
            if (t == s)
                break;
            s = t;
        }
        // A last collapse tidies spaces left by removed groups; an empty result falls back to
        // 'unknown album'.
        s = CollapseWs(s);
        return s.Length == 0 ? "unknown album" : s.ToLowerInvariant();
    }

    /// <summary>
    /// Builds the artist comparison key. Blank input becomes 'unknown artist', a leading 'The ' is
    /// dropped, fullwidth and spaced ampersands become 'and', and the result is lowercased: 'The
    /// Band &amp; Friends' -&gt; 'band and friends'. An ampersand without spaces, as in 'A&amp;B',
    /// stays as it is.
    /// </summary>
    public static string NormalizeArtistKey(string artist)
    {
        var s = CollapseWs(artist);
        if (s.Length == 0)
            return "unknown artist";
        // After CollapseWs, a lone 'The' has no trailing space, so it does not match and is kept
        // whole.
        if (s.StartsWith("The ", StringComparison.OrdinalIgnoreCase) && s.Length > 4)
            s = s[4..].Trim();
        s = s.Replace('＆', '&');
        s = Regex.Replace(s, @"\s+&\s+", " and ", RegexOptions.IgnoreCase);
        return s.ToLowerInvariant();
    }

    /// <summary>
    /// "Artist - Album" folder names. Requires artist+album; compilation dirs are rejected.
    /// </summary>
    public static bool TryParseFolderArtistAlbum(string dir, out string artist, out string album)
    {
        // Both outputs start empty, so every false return hands back ''.
        artist = "";
        album = "";
        try
        {
            // Parsing uses the disc-collapsed folder, so '/m/Band - Record/CD1' parses the leaf
            // 'Band - Record'.
            var folder = ResolveAlbumFolder(dir);
            var leaf = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(leaf))
                return false;
            // Symbols and dingbats in U+2600–U+27BF, plus the U+FE0F variation selector, become
            // spaces before matching.
            var name = CollapseWs(Regex.Replace(leaf, @"[\u2600-\u27BF\uFE0F]+", " "));
            // The artist part is lazy, so the first spaced dash splits: 'A - B - C' gives artist
            // 'A' and album 'B - C'. A dash without spaces around it, as in 'Jay-Z', never splits.
            var m = Regex.Match(name, @"^(?<art>.+?)\s+[-–—]\s+(?<alb>.+)$");
            if (!m.Success) return false;
            artist = CollapseWs(m.Groups["art"].Value);
            album = CollapseWs(m.Groups["alb"].Value);
            // Up to four passes strip release noise from the album's end: a bracketed bit depth, a
            // bracketed rate or format tag, a bracketed four-digit year, then an unbracketed
            // format word and everything after it. 'Record [1999] (FLAC)' loses ' (FLAC)' and then
            // ' [1999]' in pass one; pass two changes nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                var t = Regex.Replace(album,
                    @"\s*[\(\[{][^\)\]}]*\b(24|32|16)[\s\-]*bit[^\)\]}]*[\)\]}]\s*$",
                    "", RegexOptions.IgnoreCase);
                t = Regex.Replace(t,
                    @"\s*[\(\[{][^\)\]}]*\b(\d{2,3}[\s\-]*khz|flac|hi-?res|pmedia|vinyl)[^\)\]}]*[\)\]}]\s*$",
                    "", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, @"\s*[\(\[{]\s*\d{4}\s*[\)\]}]\s*$", "", RegexOptions.IgnoreCase);
                t = Regex.Replace(t,
                    @"\s+(24[\s\-]*bit|96\s*khz|flac|hi-?res|pmedia|vinyl)\b.*$",
                    "", RegexOptions.IgnoreCase);
                t = CollapseWs(t);
                if (t == album)
                    break;
                album = t;
            }
            if (artist.Length < 1 || album.Length < 1)
                return false;
            // Various-artists names are refused so a compilation folder never yields a single
            // artist; 'Various' is a prefix test, so 'Various Artists - Hits' is refused too.
            if (artist.Equals("VA", StringComparison.OrdinalIgnoreCase) ||
                artist.Equals("V.A.", StringComparison.OrdinalIgnoreCase) ||
                artist.StartsWith("Various", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Folders that look like a multi-artist release (VA, hits, OST, &quot;vol.N&quot; without artist).</summary>
    public static bool LooksLikeCompilationFolder(string dir)
    {
        // Only the last path segment is tested; parent folders play no part. Trailing separators
        // are trimmed first, so '/m/VA - Hits/' still tests 'VA - Hits', and null or empty input
        // returns false.
        try
        {
            var leaf = Path.GetFileName((dir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(leaf))
                return false;
            // A leading VA, V.A. or Various marks a compilation, e.g. 'VA - Summer' or 'Various
            // Artists 2'.
            if (Regex.IsMatch(leaf, @"^(VA|V\.A\.?|Various(\s+Artists)?)\b", RegexOptions.IgnoreCase))
                return true;
            if (Regex.IsMatch(leaf, @"\bVarious\s+Artists\b", RegexOptions.IgnoreCase))
                return true;
            // Known compilation words anywhere in the leaf, such as 'Best Of', 'OST' or 'Now
            // That's What'; the '.?' accepts any single apostrophe character or none.
            if (Regex.IsMatch(leaf,
                    @"\b(Greatest\s+Hits|Hit\s+Parade|Pop\s+Hits|Masters|Compilation|Anthology|Best\s+Of|Now\s+That.?s\s+What|Sampler|Mixtape|Soundtrack|OST|100\s+Tracks|Test\s+Your\s+Speakers|Speakers?\s+Test)\b",
                    RegexOptions.IgnoreCase))
                return true;
            // 'Hits' alone is not enough: it counts only together with a quality or source word.
            // 'Club Hits 24 Bit' matches, but 'Hits of the Day' does not.
            if (Regex.IsMatch(leaf, @"\bHits\b", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(leaf, @"\b(hi-?res|24|bit|flac|masters)\b", RegexOptions.IgnoreCase))
                return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Merge-time healing: if a stored album had compilation tracks parsed into its artist folder
    /// (common on VA/hits folder names), split them into Various Artists / folder Album.
    /// </summary>
    public static int HealCompilationSteals(Store store)
    {
        // Moves tracks in compilation-looking folders out of single-artist albums into one
        // 'Various Artists' entry per folder, and returns how many tracks moved. For an album
        // 'Band' holding '/m/Band - Record/01.flac' and '/m/VA - Summer/07.flac', the first track
        // stays. The second goes to an entry with album 'Summer' and key 'c' plus the hash of the
        // folder basis. When nothing moves, 0 is returned and the list is neither filtered nor
        // reordered.
        if (store.Albums == null || store.Albums.Count == 0)
            return 0;
        int repaired = 0;
        var draftByFolder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in store.Albums)
        {
            a.TrackPaths ??= new List<string>();
            if (a.TrackPaths.Count == 0)
                continue;
            // Entries already filed under Various Artists, and entries this method made (the 'c'
            // keys), are never split again.
            if (string.Equals(a.Artist, "Various Artists", StringComparison.OrdinalIgnoreCase))
                continue;
            if (a.Key.StartsWith('c'))
                continue;
            var keep = new List<string>(a.TrackPaths.Count);
            bool stole = false;
            foreach (var p in a.TrackPaths)
            {
                if (string.IsNullOrWhiteSpace(p))
                    continue;
                // Each track is judged by its own disc-collapsed folder, so one album can lose
                // some tracks and keep others.
                var folder = ResolveAlbumFolder(Path.GetDirectoryName(p) ?? "");
                if (!LooksLikeCompilationFolder(folder))
                {
                    keep.Add(p);
                    continue;
                }
                // Tracks from one compilation folder, taken from any number of albums, collect in
                // a single list keyed by folder, ignoring case.
                if (!draftByFolder.TryGetValue(folder, out var list))
                {
                    list = new List<string>(MaxRoots);
                    draftByFolder[folder] = list;
                }
                list.Add(p);
                repaired++;
                stole = true;
            }
            if (stole)
            {
                // The kept tracks are deduplicated and sorted, and TrackCount is updated to match
                // the new list.
                a.TrackPaths = keep.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                a.TrackCount = a.TrackPaths.Count;
            }
        }
        if (draftByFolder.Count == 0)
            return 0;
        // Albums whose tracks all moved are dropped before the key index is built.
        store.Albums.RemoveAll(a => a.TrackPaths == null || a.TrackPaths.Count == 0);
        var index = store.Albums.ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, paths) in draftByFolder)
        {
            // Per folder, the tracks are deduplicated, sorted and capped at 500; the title comes
            // from the folder leaf.
            var trackList = paths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(500).ToList();
            if (trackList.Count == 0)
                continue;
            var leaf = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var albumTitle = string.IsNullOrWhiteSpace(leaf) ? "Compilation" : leaf;
            // A leading VA/Various prefix and its separator are removed: 'VA - Summer Hits' ->
            // 'Summer Hits'. If that leaves nothing, as for the leaf 'VA -', the raw leaf is used.
            albumTitle = Regex.Replace(albumTitle,
                @"^(VA|V\.A\.?|Various(\s+Artists)?)\s*[-–—:]\s*", "", RegexOptions.IgnoreCase).Trim();
            if (albumTitle.Length == 0)
                albumTitle = leaf ?? "Compilation";
            // The basis is the same folder form MakeAlbumKey uses, but with a 'c' prefix, so
            // repeated heals land on one entry per folder.
            var basis = "folder\n" + folder.Trim().ToLowerInvariant();
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis));
            var key = "c" + Convert.ToHexString(bytes.AsSpan(0, 8)).ToLowerInvariant();
            var fmts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in trackList)
            {
                // The extension is uppercased without its dot ('.flac' -> 'FLAC'), and FormatHint
                // joins the sorted set, e.g. 'FLAC/MP3'.
                var ex = Path.GetExtension(p).TrimStart('.').ToUpperInvariant();
                if (ex.Length > 0)
                    fmts.Add(ex);
            }
            // An existing 'c' entry for this folder absorbs the new tracks and is relabelled;
            // otherwise a new entry is added and indexed.
            if (index.TryGetValue(key, out var existing))
            {
                existing.TrackPaths = existing.TrackPaths.Concat(trackList).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(500).ToList();
                existing.TrackCount = existing.TrackPaths.Count;
                existing.Artist = "Various Artists";
                existing.Album = PathSecurity.SanitizeUserString(albumTitle, 200);
                existing.FolderPath = folder;
                existing.IsNetwork = PathSecurity.IsRemoteSharePath(folder);
                if (fmts.Count > 0)
                    existing.FormatHint = string.Join("/", fmts.OrderBy(x => x));
            }
            else
            {
                var built = new AlbumEntry
                {
                    Key = key,
                    Artist = "Various Artists",
                    Album = PathSecurity.SanitizeUserString(albumTitle, 200),
                    FolderPath = folder,
                    TrackPaths = trackList,
                    TrackCount = trackList.Count,
                    FormatHint = fmts.Count == 0 ? "" : string.Join("/", fmts.OrderBy(x => x)),
                    ScannedUtc = DateTime.UtcNow,
                    IsNetwork = PathSecurity.IsRemoteSharePath(folder)
                };
                store.Albums.Add(built);
                index[key] = built;
            }
        }
        // The list is sorted again by artist then album and capped at MaxAlbums, because new
        // entries were appended at the end.
        store.Albums = store.Albums
            .OrderBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Album, StringComparer.OrdinalIgnoreCase)
            .Take(MaxAlbums)
            .ToList();
        return repaired;
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so the cover filename gets no separators or dots
    /// from the key. Keys from MakeAlbumKey pass through unchanged, and null or fully stripped
    /// input becomes 'cover'.
    /// </summary>
    public static string SanitizeCoverKey(string albumKey)
    {
        var safe = new string((albumKey ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return safe.Length == 0 ? "cover" : safe;
    }

    /// <summary>
    /// Each album key maps to one cover file, covers/&lt;key&gt;.c2.img, and caching a new cover
    /// for that key overwrites it.
    /// </summary>
    public static string CoverPathForKey(string albumKey)
    {
        return Path.Combine(CoversDir, SanitizeCoverKey(albumKey) + ".c2.img");
    }

    /// <summary>
    /// True only when the path resolves to the same full path as the key's cover slot, compared
    /// ignoring case. Null or empty arguments, or a path GetFullPath rejects, give false; Load uses
    /// this to drop cover paths that point anywhere else.
    /// </summary>
    public static bool IsBoundCoverPath(string path, string albumKey)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(albumKey))
            return false;
        try
        {
            var expect = Path.GetFullPath(CoverPathForKey(albumKey));
            return string.Equals(Path.GetFullPath(path), expect, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes image bytes to the key's cover slot and returns its path. It returns '' when the data
    /// is under 32 bytes or over MaxCoverBytes, when the key is empty, or when any I/O step fails.
    /// </summary>
    public static string TryCacheCoverBytes(string albumKey, byte[] bytes)
    {
        if (bytes == null || bytes.Length < 32 || string.IsNullOrEmpty(albumKey))
            return "";
        if (bytes.Length > MaxCoverBytes)
            return "";
        try
        {
            Directory.CreateDirectory(CoversDir);
            var path = CoverPathForKey(albumKey);
            // The temp name carries the process and thread ids, so each parallel cover worker in
            // ScanRoot writes its own temp file before the move replaces the slot.
            var tmp = path + ".tmp." + Environment.ProcessId + "." +
                Environment.CurrentManagedThreadId;
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
            return path;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Copies an image file into the key's cover slot. The size is read from file metadata first,
    /// so an empty file or one over MaxCoverBytes is never loaded.
    /// </summary>
    public static string TryCacheCoverFile(string albumKey, string sourceImagePath)
    {
        if (string.IsNullOrEmpty(sourceImagePath) || !File.Exists(sourceImagePath))
            return "";
        try
        {
            var fi = new FileInfo(sourceImagePath);
            if (fi.Length <= 0 || fi.Length > MaxCoverBytes)
                return "";
            var bytes = File.ReadAllBytes(sourceImagePath);
            return TryCacheCoverBytes(albumKey, bytes);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Builds album entries for one folder without touching any Store; MergeAlbums is what folds
    /// them in. Each phase is reported through progress: list files, read tags in parallel, group
    /// tracks into albums, attach folder covers, fetch embedded covers for local roots only, then
    /// sort by artist and album. An empty list is returned when the folder fails validation or
    /// holds no audio files.
    /// </summary>
    public static List<AlbumEntry> ScanRoot(string folder, CancellationToken ct = default, Action<ScanProgress> progress = null)
    {
        var result = new List<AlbumEntry>();
        // A null from TryValidateDirectory is treated as an invalid folder and ends the scan.
        folder = PathSecurity.TryValidateDirectory(folder) ?? "";
        if (folder.Length == 0)
            return result;
        // Roots flagged here get two tag readers, no decoder probes and no embedded-cover pass.
        var netRoot = PathSecurity.IsRemoteSharePath(folder) || PathSecurity.LooksLikeNetworkOrFusePath(folder);
        progress?.Invoke(new ScanProgress
        {
            Phase = "enumerate",
            Message = netRoot ? "Listing network files… (can take a while)" : "Listing files…"
        });
        var truncated = false;

        var files = LibraryScan.EnumerateAudioFiles(folder, out _, out _, MaxFilesPerScan, null, 40);
        if (files.Count == 0)
            return result;
        // A count at or above MaxFilesPerScan marks the result as capped in the final report.
        truncated = files.Count >= MaxFilesPerScan;

        // Read tags in parallel so a network mount / fat root doesn't take forever.
        var lites = new TrackLite[files.Count];
        int doneTags = 0;
        // Locally, the logical processor count is clamped to 2..8, so 16 processors give 8 and 1
        // gives 2.
        int par = netRoot ? 2 : Math.Clamp(Environment.ProcessorCount, 2, 8);
        var opts = new ParallelOptions { MaxDegreeOfParallelism = par, CancellationToken = ct };
        // With d & 31 == 0, progress is reported every 32nd file on network roots; with d & 127 ==
        // 0, every 128th locally; the last file is always reported.
        int tagProgressMask = netRoot ? 31 : 127;
        try
        {
            // Each worker writes only its own slot in lites, so no lock is needed; the shared
            // counter goes through Interlocked.
            System.Threading.Tasks.Parallel.For(0, files.Count, opts, i =>
            {
                try { lites[i] = ReadLite(files[i], includePicture: false, skipProbes: netRoot); }
                catch { lites[i] = PathLite(files[i]); }
                int d = Interlocked.Increment(ref doneTags);
                if ((d & tagProgressMask) == 0 || d == files.Count)
                {
                    progress?.Invoke(new ScanProgress
                    {
                        Phase = "tags",
                        FilesSeen = d,
                        FilesTotal = files.Count,
                        Message = netRoot ? $"Network tags… {d}/{files.Count}" : $"Reading tags… {d}/{files.Count}"
                    });
                }
            });
        }
        catch (OperationCanceledException)
        {
            // On cancellation, files never reached leave null slots in lites, and both grouping
            // loops skip those.
            truncated = true;
        }

        // groups maps 'meta', 'cover' or 'folder' prefixed keys to their tracks. dirCompCache
        // holds FindFolderArt results per directory, with '' for none. dirTrackCount counts tracks
        // per disc-collapsed folder.
        var groups = new Dictionary<string, List<TrackLite>>(StringComparer.OrdinalIgnoreCase);
        var dirCompCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var dirTrackCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // This first pass only counts tracks per album folder, because the folder-name rule below
        // needs a track's sibling count before grouping it.
        foreach (var lite in lites)
        {
            if (lite == null) continue;
            var dir0 = Path.GetDirectoryName(lite.Path) ?? folder;
            var f0 = ResolveAlbumFolder(dir0);
            dirTrackCount[f0] = dirTrackCount.TryGetValue(f0, out var c0) ? c0 + 1 : 1;
        }
        for (int fi = 0; fi < lites.Length; fi++)
        {
            var lite = lites[fi];
            if (lite == null) continue;
            var dir = Path.GetDirectoryName(lite.Path) ?? folder;
            var albumFolder = ResolveAlbumFolder(dir);
            dirTrackCount.TryGetValue(albumFolder, out var siblings);
            // Rule 1: a compilation folder overrides tags entirely, and all its tracks are grouped
            // by folder path.
            if (LooksLikeCompilationFolder(albumFolder))
            {
                // Never steal one track into another artist's album key — group as Various + folder.
                var leaf = Path.GetFileName(albumFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // Clearing both tag flags lets PickDisplayAlbum and PickDisplayArtist fall back to
                // these folder-derived values.
                lite.Artist = "Various Artists";
                lite.HasArtistTag = false;
                lite.Album = PathSecurity.SanitizeUserString(String.IsNullOrWhiteSpace(leaf) ? "Compilation" : leaf, 200);
                lite.HasAlbumTag = false;
                var cvKey = "folder\n" + albumFolder.Trim().ToLowerInvariant();
                if (!groups.TryGetValue(cvKey, out var cvList))
                {
                    cvList = new List<TrackLite>(MaxRoots);
                    groups[cvKey] = cvList;
                }
                cvList.Add(lite);
                continue;
            }
            // Rule 2: a folder with at least two tracks and an 'Artist - Album' name wins over
            // tags that disagree, compared by normalized key. In 'Band - Record', a track tagged
            // 'Record (Remastered)' keeps its tag, while one tagged 'Other' is renamed 'Record'
            // and loses its tag flag. All such tracks share the folder's meta key.
            if (siblings >= 2 && TryParseFolderArtistAlbum(albumFolder, out var fArt, out var fAlb))
            {
                if (!lite.HasAlbumTag || NormalizeAlbumKey(lite.Album) != NormalizeAlbumKey(fAlb))
                {
                    lite.Album = PathSecurity.SanitizeUserString(fAlb, 200);
                    lite.HasAlbumTag = false;
                }
                if (!lite.HasArtistTag || NormalizeArtistKey(lite.Artist) != NormalizeArtistKey(fArt))
                {
                    lite.Artist = PathSecurity.SanitizeUserString(fArt, 200);
                    lite.HasArtistTag = false;
                }
                if (string.IsNullOrWhiteSpace(lite.Artist))
                    lite.Artist = PathSecurity.SanitizeUserString(fArt, 200);
                if (string.IsNullOrWhiteSpace(lite.Album))
                    lite.Album = PathSecurity.SanitizeUserString(fAlb, 200);
                var fk = "meta\n" + NormalizeArtistKey(fArt) + "\n" + NormalizeAlbumKey(fAlb);
                if (!groups.TryGetValue(fk, out var fList))
                {
                    fList = new List<TrackLite>(16);
                    groups[fk] = fList;
                }
                fList.Add(lite);
                continue;
            }
            // The rest covers lone tracks in 'Artist - Album' folders and every other folder.
            // Tagged albums are left alone, while untagged ones borrow the parsed folder name.
            if (!lite.HasAlbumTag || string.IsNullOrWhiteSpace(lite.Album))
            {
                if (TryParseFolderArtistAlbum(albumFolder, out var fArt2, out var fAlb2))
                {
                    if (!lite.HasAlbumTag || string.IsNullOrWhiteSpace(lite.Album))
                    {
                        lite.Album = PathSecurity.SanitizeUserString(fAlb2, 200);
                        lite.HasAlbumTag = false;
                    }
                    // The artist is replaced only when it is missing, untagged or 'Unknown
                    // Artist'; HasArtistTag is left as it was.
                    if (!lite.HasArtistTag || string.IsNullOrWhiteSpace(lite.Artist)
                        || lite.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase))
                    {
                        lite.Artist = PathSecurity.SanitizeUserString(fArt2, 200);
                    }
                }
            }
            // Last-resort names: the folder leaf, or 'Unknown Album' at a filesystem root, and
            // 'Unknown Artist'.
            if (string.IsNullOrWhiteSpace(lite.Album))
            {
                var leaf = Path.GetFileName(albumFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                lite.Album = PathSecurity.SanitizeUserString(
                    string.IsNullOrWhiteSpace(leaf) ? "Unknown Album" : leaf, 200);
            }
            if (string.IsNullOrWhiteSpace(lite.Artist))
                lite.Artist = "Unknown Artist";
            // Untagged albums without embedded art can still group by a folder-art file; the
            // fingerprint is 'file:' plus the lowercased art path.
            if (!lite.HasAlbumTag && string.IsNullOrEmpty(lite.CoverFingerprint))
            {
                if (!dirCompCache.TryGetValue(dir, out var art))
                {
                    art = FindFolderArt(dir);
                    dirCompCache[dir] = art ?? "";
                }
                if (!string.IsNullOrEmpty(art))
                    lite.CoverFingerprint = "file:" + art.ToLowerInvariant();
            }
            // Rule 4: tracks are grouped by tags, then by cover fingerprint, then by folder.
            var key = BuildGroupKey(lite, albumFolder);
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<TrackLite>(16);
                groups[key] = list;
            }
            list.Add(lite);
        }

        progress?.Invoke(new ScanProgress
        {
            Phase = "albums",
            FilesSeen = files.Count,
            FilesTotal = files.Count,
            AlbumsBuilt = groups.Count,
            Message = $"Building {groups.Count} albums…"
        });

        // Builds one AlbumEntry per group. The loop stops on cancellation or once MaxAlbums
        // entries exist, and marks the result capped in the latter case.
        foreach (var list in groups.Values)
        {
            if (ct.IsCancellationRequested)
                break;
            if (list.Count == 0)
                continue;
            if (result.Count >= MaxAlbums)
            {
                truncated = true;
                break;
            }
            // The entry's folder is the disc-collapsed folder holding most of the group's tracks;
            // on a tie, the path that sorts first ignoring case wins. For example, 7 tracks in
            // '/m/A' and 3 in '/m/B' give '/m/A'.
            var albumFolder = list.GroupBy(t => ResolveAlbumFolder(Path.GetDirectoryName(t.Path) ?? folder),
                    StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .First().Key;
            var album = PickDisplayAlbum(list);
            var artist = PickDisplayArtist(list);
            // Album quality is the highest sample rate and bit depth among its tracks, DSD if any
            // track is DSD, and the sum of track durations.
            int hz = 0, bits = 0;
            bool dsd = false;
            double dur = 0;
            var fmts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in list)
            {
                if (t.SampleRateHz > hz)
                    hz = t.SampleRateHz;
                if (t.BitsPerSample > bits)
                    bits = t.BitsPerSample;
                if (t.IsDsd)
                    dsd = true;
                dur += t.DurationSec;
                var ex = Path.GetExtension(t.Path).TrimStart('.').ToUpperInvariant();
                if (ex.Length > 0)
                    fmts.Add(ex);
            }
            var paths = list.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            // The key comes from the chosen display artist and album, not from the group key, so
            // two groups that pick the same names get one key; MergeAlbums then combines entries
            // with equal keys.
            var stableKey = MakeAlbumKey(artist, album, albumFolder);
            var entry = new AlbumEntry
            {
                Key = stableKey,
                Album = album,
                Artist = artist,
                FolderPath = albumFolder,
                TrackCount = paths.Count,
                SampleRateHz = hz,
                BitsPerSample = bits,
                IsDsd = dsd,
                FormatHint = fmts.Count == 0 ? "" : string.Join("/", fmts.OrderBy(x => x)),
                DurationSeconds = dur,
                TrackPaths = paths,
                ScannedUtc = DateTime.UtcNow,
                IsNetwork = PathSecurity.IsRemoteSharePath(albumFolder)
            };
            result.Add(entry);
        }
        // A folder holding several albums doesn't hand its folder cover to any of them.
        var dirMulti = new HashSet<string>(
            result.GroupBy(a => a.FolderPath, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key),
            StringComparer.OrdinalIgnoreCase);
        // For each remaining album, folder art already found during grouping is reused from
        // dirCompCache; otherwise the folder is searched once and the result, including none, is
        // cached. A found file is copied into the album's cover slot.
        foreach (var a in result)
        {
            if (ct.IsCancellationRequested)
                break;
            if (dirMulti.Contains(a.FolderPath))
                continue;
            try
            {
                var dir = a.FolderPath;
                if (!dirCompCache.TryGetValue(dir, out var art))
                {
                    art = FindFolderArt(dir);
                    dirCompCache[dir] = art ?? "";
                }
                if (!string.IsNullOrEmpty(art))
                    a.CoverCachePath = TryCacheCoverFile(a.Key, art);
            }
            catch { }
        }
        // Albums still without a cover: local roots read embedded pictures, while network roots
        // only report that covers were deferred.
        var needArt = result.Where(a => string.IsNullOrEmpty(a.CoverCachePath)).ToList();
        if (needArt.Count > 0 && !ct.IsCancellationRequested && !netRoot)
        {
            progress?.Invoke(new ScanProgress
            {
                Phase = "covers",
                FilesSeen = files.Count,
                FilesTotal = files.Count,
                AlbumsBuilt = result.Count,
                Message = $"Fetching covers… 0/{needArt.Count}"
            });
            int coverDone = 0;
            // The cover pass uses the processor count clamped to 2..6.
            var po = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 6),
                CancellationToken = ct
            };
            try
            {
                System.Threading.Tasks.Parallel.ForEach(needArt, po, entry =>
                {
                    try
                    {
                        var paths = entry.TrackPaths;
                        // At most the first 8 tracks, in sorted path order, are opened per album;
                        // the first embedded picture over 64 bytes that caches successfully wins.
                        int max = Math.Min(paths.Count, 8);
                        for (int i = 0; i < max; i++)
                        {
                            var info = JalsafenTags.Read(paths[i], includePicture: true);
                            if (info.PictureData is { Length: > 64 })
                            {
                                var cached = TryCacheCoverBytes(entry.Key, info.PictureData);
                                if (!string.IsNullOrEmpty(cached))
                                {
                                    entry.CoverCachePath = cached;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                    // Counted even when reading fails, so progress reaches the total; every 16th
                    // album (d & 15 == 0) and the last are reported.
                    int d = Interlocked.Increment(ref coverDone);
                    if ((d & 15) == 0 || d == needArt.Count)
                    {
                        progress?.Invoke(new ScanProgress
                        {
                            Phase = "covers",
                            FilesSeen = files.Count,
                            FilesTotal = files.Count,
                            AlbumsBuilt = result.Count,
                            Message = $"Fetching covers… {d}/{needArt.Count}"
                        });
                    }
                });
            }
            catch (OperationCanceledException)
            {
                truncated = true;
            }
        }
        else if (netRoot && needArt.Count > 0)
        {
            progress?.Invoke(new ScanProgress
            {
                Phase = "covers",
                FilesSeen = files.Count,
                FilesTotal = files.Count,
                AlbumsBuilt = result.Count,
                Message = $"Covers deferred ({needArt.Count}) — shelf ready first"
            });
        }

        // Final order is artist then album, ignoring case. The 'done' report carries the truncated
        // flag set by the file cap, the album cap or cancellation.
        result.Sort((a, b) =>
        {
            var c = string.Compare(a.Artist, b.Artist, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a.Album, b.Album, StringComparison.OrdinalIgnoreCase);
        });
        progress?.Invoke(new ScanProgress
        {
            Phase = "done",
            FilesSeen = files.Count,
            FilesTotal = files.Count,
            AlbumsBuilt = result.Count,
            Truncated = truncated,
            Message = truncated ? $"Done · {result.Count} albums (capped / partial)" : $"Done · {result.Count} albums"
        });
        return result;
    }

    /// <summary>
    /// A known album title gives a meta key when the title came from a tag or the artist is known,
    /// so a tagged 'Record' with no artist still groups as unknown artist / record. An untagged,
    /// artist-less title such as a folder leaf falls through to the cover fingerprint instead.
    /// Tracks with equal fingerprints then combine even across folders; failing that, the key is
    /// the lowercased folder path.
    /// </summary>
    private static string BuildGroupKey(TrackLite lite, string albumFolder)
    {
        var a = NormalizeAlbumKey(lite.Album);
        var ar = NormalizeArtistKey(lite.Artist);
        if (a != "unknown album" && (lite.HasAlbumTag || ar != "unknown artist"))
            return "meta\n" + ar + "\n" + a;
        if (!string.IsNullOrEmpty(lite.CoverFingerprint))
            return "cover\n" + lite.CoverFingerprint;
        return "folder\n" + albumFolder.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Votes on tagged tracks if there are any, else on all tracks. The most frequent title,
    /// ignoring case and outer spaces, wins, and a tie goes to the longer title: 5 'Record' and 5
    /// 'Record (Deluxe)' show 'Record (Deluxe)'. Casing comes from the first track in the winning
    /// group, and 'Unknown Album' applies only to an empty list.
    /// </summary>
    private static string PickDisplayAlbum(List<TrackLite> list)
    {
        var tagged = list.Where(t => t.HasAlbumTag && !string.IsNullOrWhiteSpace(t.Album)).ToList();
        return (tagged.Count > 0 ? tagged : list)
            .GroupBy(t => t.Album.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length)
            .Select(g => g.First().Album.Trim())
            .FirstOrDefault() ?? "Unknown Album";
    }

    /// <summary>
    /// Same vote for the artist, except that 'Unknown Artist' tags do not count as tagged and a tie
    /// goes to the shorter name, so 'Band' beats 'Band feat. Guest' at equal counts.
    /// </summary>
    private static string PickDisplayArtist(List<TrackLite> list)
    {
        var tagged = list.Where(t => t.HasArtistTag && !string.IsNullOrWhiteSpace(t.Artist)
            && !t.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase)).ToList();
        return (tagged.Count > 0 ? tagged : list)
            .GroupBy(t => t.Artist.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key.Length)
            .Select(g => g.First().Artist.Trim())
            .FirstOrDefault() ?? "Unknown Artist";
    }

    /// <summary>Many Hi-Res downloads do not embed PictureData — fall back to folder art.</summary>
    private static string FindFolderArt(string dir)
    {
        // Returns the first FolderArtNames file in dir within MaxCoverBytes, or null when the
        // folder is missing, nothing qualifies or the lookup throws. A file whose size cannot be
        // read is returned anyway. Only dir itself is searched, not its parents or children.
        try
        {
            if (!Directory.Exists(dir)) return null;
            foreach (var name in FolderArtNames)
            {
                var p = Path.Combine(dir, name);
                if (File.Exists(p))
                {
                    try { if (new FileInfo(p).Length <= MaxCoverBytes) return p; }
                    catch { return p; }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Tag-less placeholder: ReadLite starts from it, and the scan uses it when a tag read throws.
    /// DSD is judged from the path alone and gets a 1-bit depth.
    /// </summary>
    private static TrackLite PathLite(string f)
    {
        var isDsd = DsdNativeDecoder.IsDsdPath(f);
        return new TrackLite
        {
            Path = f, Album = "", Artist = "", HasAlbumTag = false, HasArtistTag = false,
            IsDsd = isDsd, BitsPerSample = isDsd ? 1 : 0
        };
    }

    /// <summary>Tag-only walk — no PCM spawn per file (real libraries = thousands of files).</summary>
    private static TrackLite ReadLite(string f, bool includePicture = false, bool skipProbes = false)
    {
        // Tag values fill the placeholder one field at a time, each only when present, so a failed
        // or partial tag read still returns a usable track. Album artist is preferred over track
        // artist.
        var isDsd = DsdNativeDecoder.IsDsdPath(f);
        var lite = PathLite(f);
        try
        {
            var tags = JalsafenTags.Read(f, includePicture: includePicture);
            if (!string.IsNullOrWhiteSpace(tags.Album))
            {
                lite.Album = PathSecurity.SanitizeUserString(tags.Album, 200);
                lite.HasAlbumTag = true;
            }
            var art = !string.IsNullOrWhiteSpace(tags.AlbumArtist) ? tags.AlbumArtist : tags.Artist;
            if (!string.IsNullOrWhiteSpace(art))
            {
                lite.Artist = PathSecurity.SanitizeUserString(art, 200);
                lite.HasArtistTag = true;
            }
            // For DSD files, the tag sample rate and depth are ignored and the depth stays 1; the
            // rate comes only from the DSD probe below.
            if (!isDsd)
            {
                if (tags.SampleRate > 0)
                    lite.SampleRateHz = tags.SampleRate;
                if (tags.BitsPerSample > 0)
                    lite.BitsPerSample = tags.BitsPerSample;
            }
            else
            {
                lite.BitsPerSample = 1;
                lite.IsDsd = true;
            }
            if (tags.DurationSeconds > 0)
                lite.DurationSec = tags.DurationSeconds;
            // Embedded pictures of 65 bytes up to MaxCoverBytes give a size-plus-hash fingerprint
            // for grouping; the bytes themselves are kept only when includePicture is set.
            if (tags.PictureData is { } pd && pd.Length > 64 && pd.Length <= MaxCoverBytes)
            {
                if (includePicture)
                    lite.Picture = tags.PictureData;
                lite.CoverFingerprint = FingerprintCover(tags.PictureData);
            }
        }
        catch { }

        // Network scans return here and skip decoder probes over the mount.
        if (skipProbes)
            return lite;

        if (isDsd && lite.SampleRateHz <= 0)
        {
            try
            {
                if (DsdNativeDecoder.TryProbe(f, out var sr, out _, out var dur) && sr > 0)
                {
                    lite.SampleRateHz = sr;
                    if (lite.DurationSec <= 0 && dur > 0)
                        lite.DurationSec = dur;
                }
            }
            catch { }
        }

        // A PCM probe runs only when tags gave neither a sample rate nor a duration; either one
        // alone is taken as enough.
        if (!isDsd && lite.SampleRateHz <= 0 && lite.DurationSec <= 0)
        {
            try
            {
                if (JalsafenPcmDecoder.TryProbePublic(f, out var hz, out _, out var b, out var dur))
                {
                    if (hz > 0) lite.SampleRateHz = hz;
                    if (b > 0) lite.BitsPerSample = b;
                    if (dur > 0) lite.DurationSec = dur;
                }
            }
            catch { }
        }

        return lite;
    }

    /// <summary>
    /// Returns '&lt;byte length&gt;:&lt;first 8 SHA-256 bytes as 16 lowercase hex&gt;', so
    /// identical embedded images in different files give the same group key. Input under 64 bytes
    /// gives ''.
    /// </summary>
    private static string FingerprintCover(byte[] bytes)
    {
        if (bytes.Length < 64)
            return "";
        try
        {
            var h = System.Security.Cryptography.SHA256.HashData(bytes);
            return bytes.Length + ":" + Convert.ToHexString(h.AsSpan(0, 8)).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>
    /// With a root, registers it by appending it (dropping the oldest beyond MaxRoots) or updating
    /// its network flag. It first removes every stored album under that root, so a rescan replaces
    /// rather than adds. A scanned entry then replaces any stored entry with the same key,
    /// absorbing the old track paths that survived the removal. Finally the albums are sorted,
    /// capped at MaxAlbums and healed.
    /// </summary>
    public static void MergeAlbums(Store store, IEnumerable<AlbumEntry> scanned, string root = null,
        bool? rootIsNetwork = null)
    {
        store.RootEntries ??= new List<RootEntry>();
        if (!string.IsNullOrWhiteSpace(root))
        {
            // A root that fails validation is still stored, trimmed; album paths are matched
            // against its form without a trailing separator.
            var norm = PathSecurity.TryValidateDirectory(root) ?? root.Trim();
            var rootNorm = norm.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // An explicit caller flag wins over PathSecurity.IsRemoteSharePath.
            var isNet = rootIsNetwork ?? PathSecurity.IsRemoteSharePath(norm);
            var existing = store.RootEntries.FirstOrDefault(r =>
                string.Equals(r.Path, norm, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                store.RootEntries.Add(new RootEntry { Path = norm, IsNetwork = isNet });
                // Removing index 0 drops the earliest-added roots first; albums under a dropped
                // root stay in the store.
                while (store.RootEntries.Count > MaxRoots)
                    store.RootEntries.RemoveAt(0);
            }
            else
                existing.IsNetwork = isNet;
            store.Roots = store.RootEntries.Select(r => r.Path).ToList();

            // A rescan of a root re-lists every album under it. Anything we left out is
            // part of this scan's picture (nested split tracks, untagged hi-res stubs, etc.)
            // Keeping stale parents vs new children for the same physical folder = "some but not all".
            store.Albums.RemoveAll(a => AlbumBelongsUnderRoot(a, rootNorm));
        }

        // ToDictionary throws on a duplicate key, so store.Albums must hold one entry per key;
        // this method's own output, built from a dictionary, keeps that rule.
        var index = store.Albums.ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var a in scanned)
        {
            // A scanned entry also meets an earlier scanned entry with the same key here, and the
            // newer object is the one kept.
            if (index.TryGetValue(a.Key, out var old))
            {
                // Keep everything we already know about (other discs of the same album),
                // but pick up fresh covers / formats from this scan.
                var paths = old.TrackPaths.Concat(a.TrackPaths)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .Take(500)
                    .ToList();
                a.TrackPaths = paths;
                a.TrackCount = paths.Count;
                // Duration keeps the larger of old and new, because the merged list can hold
                // tracks from both.
                a.DurationSeconds = Math.Max(old.DurationSeconds, a.DurationSeconds);
                // An old cover survives when this scan found none.
                if (string.IsNullOrEmpty(a.CoverCachePath))
                    a.CoverCachePath = old.CoverCachePath;
                // Prefer the physical folder that holds the most of these tracks (real
                // album container), instead of whatever the last track in the loop was.
                var bestDir = paths
                    .Select(p => ResolveAlbumFolder(Path.GetDirectoryName(p) ?? ""))
                    .Where(d => d.Length > 0)
                    .GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault();
                if (!string.IsNullOrEmpty(bestDir))
                    a.FolderPath = bestDir;
                if (old.TrackCount > a.TrackCount && a.TrackPaths.Count == old.TrackCount
                    && !string.IsNullOrWhiteSpace(old.Album))
                {
                    a.Album = old.Album;
                    a.Artist = old.Artist;
                }
            }
            index[a.Key] = a;
        }

        // Sorting and capping happen before healing; HealCompilationSteals sorts and caps again
        // only when it moves tracks.
        store.Albums = index.Values
            .OrderBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Album, StringComparer.OrdinalIgnoreCase)
            .Take(MaxAlbums)
            .ToList();
        HealCompilationSteals(store);
    }
    /// <summary>True if this entry lives under the root that was just (re)scanned.</summary>
    private static bool AlbumBelongsUnderRoot(AlbumEntry a, string rootNorm)
    {
        // An album is under the root if its folder equals the root, any one of its tracks lies
        // under or directly in the root, or its folder lies below the root. A separator is
        // appended before each prefix test, so root '/music' does not claim '/music2/Band'.
        // Comparisons ignore case, and an empty root or folder gives false.
        if (string.IsNullOrEmpty(rootNorm))
            return false;
        try
        {
            var fk = (a.FolderPath ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (fk.Length == 0)
                return false;
            if (string.Equals(fk, rootNorm, StringComparison.OrdinalIgnoreCase))
                return true;
            if (a.TrackPaths is { Count: > 0 })
            {
                foreach (var tp in a.TrackPaths)
                {
                    if (string.IsNullOrEmpty(tp))
                        continue;
                    if (!tp.StartsWith(rootNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && !tp.StartsWith(rootNorm + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Path.GetDirectoryName(tp), rootNorm, StringComparison.OrdinalIgnoreCase))
                        continue;
                    return true;
                }
            }
            return fk.StartsWith(rootNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || fk.StartsWith(rootNorm + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }


    /// <summary>
    /// Albums whose network flag equals networkOnly, so false yields local albums.
    /// </summary>
    public static IEnumerable<AlbumEntry> FilterAlbums(Store store, bool networkOnly)
        => store.Albums.Where(a => a.IsNetwork == networkOnly);

    /// <summary>
    /// Same split for roots; a null RootEntries list yields nothing.
    /// </summary>
    public static IEnumerable<RootEntry> FilterRoots(Store store, bool networkOnly)
        => (store.RootEntries ?? new List<RootEntry>()).Where(r => r.IsNetwork == networkOnly);

    /// <summary>Collapse CD1/CD2 and split tracks to the album folder.</summary>
    public static string ResolveAlbumFolder(string dir)
    {
        // Returns the full path with up to three disc-named folders climbed off the end:
        // '/m/Record/CD1' -> '/m/Record', and leaves like 'Disc 2', 'cd_03' or 'Side B' are
        // treated the same. Blank input gives '', and a path GetFullPath rejects is only trimmed.
        // The climb stops at the first leaf that is not a disc name, or at the filesystem root.
        if (string.IsNullOrWhiteSpace(dir))
            return "";
        try { dir = Path.GetFullPath(dir.Trim()); }
        catch { dir = dir.Trim(); }
        for (int i = 0; i < 3; i++)
        {
            var leaf = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(leaf))
                break;
            // The first pattern needs a word break or separator after the number, so 'Disc 1
            // (Live)' counts while 'CD1x' does not.
            bool disc = Regex.IsMatch(leaf,
                @"^(cd|disc|disk|side)\s*[-._]?\s*[0-9a-d]+(\b|[_\s\-–—:(])",
                RegexOptions.IgnoreCase)
                || Regex.IsMatch(leaf, @"^(cd|disc|disk)\s*[0-9]{1,2}$", RegexOptions.IgnoreCase);
            if (!disc)
                break;
            var parent = Path.GetDirectoryName(dir);
            if (string.IsNullOrEmpty(parent) || parent == dir)
                break;
            dir = parent;
        }
        return dir;
    }

    /// <summary>
    /// Per-file scan record. Album and Artist start as tag values, but the grouping rules can
    /// overwrite them. The Has*Tag flags then say whether a value still comes from a tag, which
    /// BuildGroupKey, PickDisplayAlbum and PickDisplayArtist rely on.
    /// </summary>
    private sealed class TrackLite
    {
        public required string Path;
        public string Album = "";
        public string Artist = "";
        public bool HasAlbumTag;
        public bool HasArtistTag;
        /// <summary>0 = unknown; real rates only (never guess 48k).</summary>
        public int SampleRateHz;
        /// <summary>
        /// 1 for DSD; otherwise the tag or probe value, or 0 when unknown.
        /// </summary>
        public int BitsPerSample;
        public bool IsDsd;
        public double DurationSec;
        /// <summary>
        /// Either '&lt;size&gt;:&lt;hash&gt;' from embedded art or 'file:' plus a lowercased
        /// folder-art path; '' when neither applies.
        /// </summary>
        public string CoverFingerprint = "";
        /// <summary>
        /// Filled only when ReadLite is called with includePicture.
        /// </summary>
        public byte[] Picture;
    }

    /// <summary>Live scan telemetry — keep UI "loading" copy in parity with real work.</summary>
    public sealed class ScanProgress
    {
        /// <summary>
        /// Phase is one of 'enumerate', 'tags', 'albums', 'covers' or 'done' as sent by ScanRoot;
        /// only the 'done' report sets Truncated.
        /// </summary>
        public string Phase { get; init; } = "";
        public string Message { get; init; } = "";
        public int FilesSeen { get; init; }
        public int FilesTotal { get; init; }
        public int AlbumsBuilt { get; init; }
        public bool Truncated { get; init; }
    }
}

/*
 * Holds the player's persisted settings, per-device DAC preferences and playlist, and round-trips
 * them as camelCase JSON in a session file under the user's application-data folder. Load reads
 * the file only when its size is within MaxSessionJsonBytes, deserializes it, and then runs
 * Sanitize. Save runs Sanitize and writes through a temporary file. Sanitize clamps numeric
 * settings to fixed ranges, passes paths and the device ID through PathSecurity, and caps and
 * de-duplicates the playlist. Any exception during Load or Save is swallowed: Load falls back to
 * defaults and Save leaves the previous file in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Session;

/// <summary>Per-output-device DAC preferences.</summary>
public sealed class DacDevicePref
{
    public int DeviceMaxSoftCapHz { get; set; }
    public int UpsampleTarget { get; set; } = -1;
    public int SrcProgram { get; set; } = -1;
}

/// <summary>Persisted player settings and playlist.</summary>
public sealed class PlayerSession
{
    /// <summary>Volume 0-100.</summary>
    public double Volume { get; set; } = 100;
    public bool HiResDirect { get; set; } = true;
    /// <summary>Mode: 0 Pure Direct · 1 Valve Reference · 2 Lossy Glorious · 3 Lean.</summary>
    public int ListeningProfile { get; set; } = (int)IxvoTo.Core.Session.ListeningProfile.ValveReference;
    public bool DacHelpersEnabled { get; set; } = true;
    public bool DacCorrectionEnabled { get; set; }
    public double LossyMasterStrength { get; set; } = 0.8;
    public bool NoiseShape24Lossy { get; set; } = true;
    /// <summary>Lossy mastering stage enabled.</summary>
    public bool LossyMasterEnabled { get; set; }
    public bool LossyMasterAuto { get; set; }
    /// <summary>Headphone response target.</summary>
    public bool HeadphoneTargetEnabled { get; set; }
    /// <summary>Speaker target EQ.</summary>
    public bool SpeakerTargetEnabled { get; set; } = true;
    public string SpeakerProfileId { get; set; } = "bw-707-s2-asw610";
    public bool LookaheadTruePeakEnabled { get; set; } = true;
    public bool TransientAwareTubeEnabled { get; set; } = true;
    /// <summary>Per-output-device DAC preferences (keyed by device ID).</summary>
    public Dictionary<string, DacDevicePref> DacDevicePrefs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Tube AI drive 0-1.</summary>
    public double TubeDrive { get; set; } = 0.72;
    /// <summary>
    /// Sanitize restricts this to 0 or 1.
    /// </summary>
    public int TubeStrength { get; set; } = 1;
    /// <summary>Ultralinear tap percentage 0-100.</summary>
    public float TubeUlTapPercent { get; set; } = 43f;
    /// <summary>
    /// Sanitize allows 0 to 1.25, so this scale may exceed its default of 1.
    /// </summary>
    public float TubeNfbScale { get; set; } = 1f;
    public float TubeSpeakerLoad { get; set; } = 1f;
    public bool TubeHighFidelityOs { get; set; } = true;
    /// <summary>Single master: tube amp active.</summary>
    public bool TubeAmpEnabled { get; set; } = true;
    /// <summary>Pro engine mode; forced on when absent from the stored session.</summary>
    public bool ProEngineMode { get; set; } = true;
    public bool TubeEnabled { get; set; }
    /// <summary>Tube model index.</summary>
    public int TubeModel { get; set; }
    /// <summary>UL routing mode.</summary>
    public int TubeUlMode { get; set; }
    /// <summary>Bias setting.</summary>
    public int TubeBiasMode { get; set; }
    /// <summary>Interstage style.</summary>
    public int TubeInterstageMode { get; set; }
    /// <summary>A/B bypass.</summary>
    public bool ValveOnly { get; set; }
    /// <summary>Pre-stage only A/B.</summary>
    public bool ReferencePre { get; set; }
    /// <summary>Coarse amp selector.</summary>
    public int TubeAmp { get; set; }
    /// <summary>Built-in pro EQ enabled.</summary>
    public bool EqEnabled { get; set; }
    /// <summary>Built-in pro linear-phase EQ.</summary>
    public bool EqLinearPhase { get; set; }
    /// <summary>EQ purity mode.</summary>
    public bool EqPurityMode { get; set; }
    /// <summary>Upsample target rate.</summary>
    public int UpsampleTarget { get; set; }
    /// <summary>Upsampling quality (0-2).</summary>
    public int UpsampleQuality { get; set; }
    /// <summary>Upsampling phase (0-1).</summary>
    public int UpsamplePhase { get; set; } = 0;
    /// <summary>SRC program index.</summary>
    public int SrcProgram { get; set; }
    /// <summary>DSD processing program (0-4).</summary>
    public int DsdProgram { get; set; }
    /// <summary>EQ preamp (dB).</summary>
    public double EqPreampDb { get; set; }
    /// <summary>EQ band gains (dB).</summary>
    public double[] EqGainsDb { get; set; } = new double[20];
    public bool Gapless { get; set; }
    public bool Shuffle { get; set; }
    /// <summary>Repeat off / one / all.</summary>
    public int RepeatMode { get; set; }
    /// <summary>ReplayGain mode.</summary>
    public int ReplayGainMode { get; set; }
    public string? LastFolder { get; set; }
    public string? LastTrack { get; set; }
    public string? DeviceId { get; set; }
    public List<string> Playlist { get; set; } = new();
    /// <summary>
    /// Sanitize keeps the width within 400 to 10000 and the height within 300 to 10000.
    /// </summary>
    public int WindowWidth { get; set; } = 920;
    public int WindowHeight { get; set; } = 720;

    /// <summary>
    /// CamelCase naming makes the stored key "proEngineMode", which Load searches for by name.
    /// Comments and trailing commas are accepted in the file, and nesting deeper than 32 makes
    /// deserialization throw, which Load turns into defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        MaxDepth = 32,
    };

    /// <summary>Upper bound on stored playlist entries (DoS / session tamper guard).</summary>
    public const int MaxPlaylistEntries = 2000;
    /// <summary>Reject larger session JSON before parse (hostile config on disk).</summary>
    public const int MaxSessionJsonBytes = 2 * 1024 * 1024;

    private static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxvoTo.Linux");

    private static string SessionPath => Path.Combine(ConfigDir, "session.json");

    /// <summary>
    /// Returns a usable session in every case, falling back to a fresh default instance whenever
    /// the file is absent, out of bounds or unreadable.
    /// </summary>
    public static PlayerSession Load()
    {
        try
        {
            if (!File.Exists(SessionPath))
                return new PlayerSession();

            var fi = new FileInfo(SessionPath);
            // A zero-length file or one over 2 MiB yields defaults without being read.
            if (fi.Length <= 0 || fi.Length > MaxSessionJsonBytes)
                return new PlayerSession();

            var json = File.ReadAllText(SessionPath);
            // Repeats the cap on the character count of the text that was actually read.
            if (json.Length > MaxSessionJsonBytes)
                return new PlayerSession();
            // A JSON literal null gives defaults. Properties absent from the file keep their
            // initializer values, because the object is constructed before the stored properties
            // are set.
            var s = JsonSerializer.Deserialize<PlayerSession>(json, JsonOpts) ?? new PlayerSession();
            // The test is a case-insensitive substring search over the whole text, so the key name
            // appearing anywhere, even inside a value, counts as present.
            if (json.IndexOf("proEngineMode", StringComparison.OrdinalIgnoreCase) < 0)
                s.ProEngineMode = true;
            s.Sanitize();
            return s;
        }
        catch
        {
            // Malformed JSON, I/O errors and path failures all land here; the file on disk is left
            // untouched.
            return new PlayerSession();
        }
    }

    /// <summary>
    /// Sanitize changes this instance itself, so the in-memory values match what is written.
    /// </summary>
    public void Save()
    {
        try
        {
            Sanitize();
            Directory.CreateDirectory(ConfigDir);
            var json = JsonSerializer.Serialize(this, JsonOpts);
            // Output over the size cap is not written, and the previous session file remains.
            if (json.Length > MaxSessionJsonBytes)
                return;
            // The content goes to a .tmp file first and is then moved over session.json, so
            // session.json is replaced in one step rather than being left partly written.
            var tmp = SessionPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, SessionPath, overwrite: true);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>Clamp values from disk — never trust startup state.</summary>
    public void Sanitize()
    {
        Volume = Math.Clamp(Volume, 0, 100);
        // Goes through FromInt, so a stored 9 becomes 3 and a stored -1 becomes 0, and then
        // normalizes the result.
        ListeningProfile = (int)IxvoTo.Core.Session.ListeningProfileUtil.FromInt(ListeningProfile);
        LossyMasterStrength = Math.Clamp(LossyMasterStrength, 0, 1);
        TubeDrive = Math.Clamp(TubeDrive, 0, 1);
        // Allows 17 model indices, 0 through 16.
        TubeModel = Math.Clamp(TubeModel, 0, 16);
        TubeStrength = Math.Clamp(TubeStrength, 0, 1);
        TubeUlMode = Math.Clamp(TubeUlMode, 0, 2);
        TubeUlTapPercent = Math.Clamp(TubeUlTapPercent, 0f, 100f);
        TubeBiasMode = Math.Clamp(TubeBiasMode, 0, 1);
        TubeInterstageMode = Math.Clamp(TubeInterstageMode, 0, 1);
        TubeNfbScale = Math.Clamp(TubeNfbScale, 0f, 1.25f);
        TubeSpeakerLoad = Math.Clamp(TubeSpeakerLoad, 0f, 1f);
        UpsampleQuality = Math.Clamp(UpsampleQuality, 0, 2);
        UpsamplePhase = Math.Clamp(UpsamplePhase, 0, 1);
        SrcProgram = Math.Clamp(SrcProgram, 0, 3);
        DsdProgram = Math.Clamp(DsdProgram, 0, 4);
        RepeatMode = Math.Clamp(RepeatMode, 0, 2);
        ReplayGainMode = Math.Clamp(ReplayGainMode, 0, 2);
        EqPreampDb = Math.Clamp(EqPreampDb, -12, 12);
        WindowWidth = Math.Clamp(WindowWidth, 400, 10000);
        WindowHeight = Math.Clamp(WindowHeight, 300, 10000);

        DeviceId = PathSecurity.TryValidateAudioDeviceId(DeviceId);
        DacDevicePrefs ??= new(StringComparer.OrdinalIgnoreCase);
        // Keeps the first 48 entries in the dictionary's enumeration order and rebuilds it with a
        // case-insensitive key comparer.
        if (DacDevicePrefs.Count > 48)
            DacDevicePrefs = DacDevicePrefs.Take(48)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

        // Replaced by whatever TryValidateDirectory returns for the stored folder.
        if (LastFolder != null)
            LastFolder = PathSecurity.TryValidateDirectory(LastFolder, false);

        if (LastTrack != null)
        {
            // A path that fails normalization clears LastTrack; otherwise the normalized form is
            // stored.
            if (!PathSecurity.TryNormalizePath(LastTrack, out var track))
                LastTrack = null;
            else
                LastTrack = track;
        }

        // A null or empty array becomes 20 zero bands. An array longer than 64 is cut to its first
        // 20 bands, and lengths from 1 to 64 are kept, so 30 bands stay 30 while 100 bands become
        // 20.
        if (EqGainsDb == null || EqGainsDb.Length == 0)
            EqGainsDb = new double[20];
        else if (EqGainsDb.Length > 64)
            EqGainsDb = EqGainsDb.AsSpan(0, 20).ToArray();

        // Every remaining band gain is limited to plus or minus 12 dB, the same range as the
        // preamp.
        for (var i = 0; i < EqGainsDb.Length; i++)
            EqGainsDb[i] = Math.Clamp(EqGainsDb[i], -12, 12);

        // A null playlist becomes empty. The early return skips only the playlist cleanup below,
        // since all other settings are already handled.
        if (Playlist == null)
        {
            Playlist = new List<string>();
            return;
        }

        var clean = new List<string>(Math.Min(Playlist.Count, MaxPlaylistEntries));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Playlist)
        {
            // The cap counts kept entries, so rejected or duplicate paths do not use up any of the
            // 2000 slots.
            if (clean.Count >= MaxPlaylistEntries)
                break;
            if (!PathSecurity.TryNormalizePath(item, out var norm))
                continue;
            // De-duplication compares normalized paths case-insensitively, and the first
            // occurrence wins with order preserved: "/m/A.flac" followed by "/m/a.flac" keeps only
            // the first.
            if (seen.Add(norm))
                clean.Add(norm);
        }

        Playlist = clean;
    }
}

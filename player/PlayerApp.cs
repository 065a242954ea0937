/*
 * Runs a line-driven audio player over one engine and a playlist. The constructor loads the saved
 * session and playlist, builds the engine over ALSA output and applies the session. Run plays any
 * paths given as arguments, then consumes a single queue, _inbox, that a stdin reader thread fills
 * with lines and the engine's end-of-track event fills with a marker, so commands and track
 * changes are handled one at a time on Run's thread. Execute tries the on/off switch table first,
 * then its own commands, then the tone and media groups in the other partial files. Quit or end of
 * input saves the session.
 */
using System.Collections.Concurrent;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Licensing;
using IxvoTo.Core.Models;
using IxvoTo.Core.Security;
using IxvoTo.Core.Session;

namespace IxvoTo.Player;

/// <summary>
/// The player: one engine over the ALSA output, the playlist, and one typed command a line. Engine
/// events arrive on the pump thread and are queued for this loop, which starts the next track.
/// </summary>
public sealed partial class PlayerApp : IDisposable
{
    /// <summary>
    /// Run compares these markers by reference, not by text.
    /// </summary>
    private const string EndedMarker = "\u0001ended";
    private const string EofMarker = "\u0001eof";

    private readonly TextWriter _out;
    private readonly DirectAudioEngine _engine;
    private readonly PlayerSession _session;
    private readonly List<string> _playlist;
    /// <summary>
    /// One queue shared by the stdin thread and the engine event; Run is its only consumer.
    /// </summary>
    private readonly BlockingCollection<string> _inbox = new();
    private readonly Random _random = new();
    /// <summary>
    /// Index into _playlist of the selected track, or -1 for none.
    /// </summary>
    private int _current = -1;

    public PlayerApp(TextWriter output)
    {
        // Wrapped because the engine's Failed handler and the live feed thread write alongside
        // Run's thread.
        _out = TextWriter.Synchronized(output);
        _session = PlayerSession.Load();
        _playlist = new List<string>(_session.Playlist);
        _engine = new DirectAudioEngine(() => new AlsaDirectOutput(), AlsaDirectOutput.ListDevices);
        // Only a marker is queued here, so OnTrackEnded runs later on Run's thread and not in the
        // event handler.
        _engine.MediaEnded += () => _inbox.Add(EndedMarker);
        _engine.Failed += msg => _out.WriteLine("error: " + msg);
        ApplySession();
    }

    /// <summary>Adds the command-line paths, starts playback, then runs commands until quit or end of input.</summary>
    public int Run(string[] args, TextReader input)
    {
        // Only the newly added paths start playing: with 5 saved entries and two new files,
        // playback starts at index 5.
        var firstNew = _playlist.Count;
        foreach (var a in args) AddPath(a);
        if (_playlist.Count > firstNew) PlayIndex(firstNew);

        var reader = new Thread(() =>
        {
            try
            {
                string? line;
                while ((line = input.ReadLine()) != null) _inbox.Add(line);
            }
            catch (IOException) { }
            // The marker is added even after an IOException, so Run leaves its loop whenever input
            // ends.
            _inbox.Add(EofMarker);
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();

        foreach (var item in _inbox.GetConsumingEnumerable())
        {
            if (ReferenceEquals(item, EofMarker)) break;
            if (ReferenceEquals(item, EndedMarker)) { OnTrackEnded(); continue; }
            // Execute returns false only for quit or exit.
            if (!Execute(item)) break;
        }
        // Reached both by quit and by end of input, so the session is saved in either case.
        SaveSession();
        return 0;
    }

    /// <summary>Runs one command line; false for quit.</summary>
    public bool Execute(string line)
    {
        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        try
        {
            // Switches come first, so "tube on" is taken by the table before "tube" can reach
            // ExecuteTone.
            if (TrySwitch(w)) return true;
            switch (w[0].ToLowerInvariant())
            {
                case "quit": case "exit": return false;
                case "help": _out.WriteLine(Help); break;
                // Takes the raw text after the 3 letters of "add", so paths may contain spaces.
                case "add": AddCommand(line.Trim()[3..].Trim()); break;
                case "list": ListPlaylist(); break;
                case "play": Play(w); break;
                case "pause": _engine.Pause(); _out.WriteLine("paused"); break;
                case "stop": Stop(); break;
                case "next": Step(+1); break;
                case "prev": Step(-1); break;
                case "seek": Seek(w); break;
                case "vol": Volume(w); break;
                case "repeat": Repeat(w); break;
                case "info": Info(); break;
                case "trust": Trust(); break;
                case "wave": Wave(w); break;
                case "devices": Devices(); break;
                case "device": Device(w); break;
                case "dsd": Dsd(w); break;
                default:
                    if (!ExecuteTone(w) && !ExecuteMedia(w, line))
                        _out.WriteLine($"unknown command '{w[0]}' (help lists them)");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a handler, such as a parse error or a missing argument, becomes
            // one error line, and the loop carries on.
            _out.WriteLine("error: " + ex.Message);
        }
        return true;
    }

    private const string Help =
        "add PATH | list | play [N] | pause | stop | next | prev | seek SEC | vol 0-100 | gapless/shuffle on|off | repeat off|one|all\n" +
        "info | trust | wave [N] | devices | device ID | hires on|off | dsd auto|native|dop|pcm|ref176\n" +
        "eq [on|off|flat|suggest] | eq BAND DB | eq preamp DB | eq linear|purity on|off | balance\n" +
        "tube [on|off|drive X|strength|ul|bias|interstage|nfb] | amps | amp ID | bottles | bottle ID | valve on|off\n" +
        "fx stage|multipath|night|image|crossfeed|deesser|ceiling on|off | hpa on|off | speaker on|off|ID | z\n" +
        "src off|reflin|anlgmin|custom | upsample off|max|96k|192k|384k|768k | rg off|track|album | lossy on|off|auto\n" +
        "glorious on|off | g | ms on|off | lookahead on|off | ab on|off | pro on|off | dac on|off | dac correction on|off\n" +
        "profile [pure|valve|lossy|lean] | live RATE CH PATH|- | sacd ISO [N [dsf]] | library [scan DIR] | license | activate EMAIL SERIAL | quit";

    // ---- on/off switches: one table of (name, getter, setter, tone/engine gate) ----

    private (string Name, Func<bool> Get, Action<bool> Set, bool ToneGate)[]? _switches;

    /// <summary>
    /// Built on first use from the engine and session fields set in the constructor; ToneGate marks
    /// the entries that the trial lock blocks.
    /// </summary>
    private (string Name, Func<bool> Get, Action<bool> Set, bool ToneGate)[] Switches => _switches ??= new (string, Func<bool>, Action<bool>, bool)[]
    {
        ("gapless", () => _engine.GaplessEnabled, v => _engine.GaplessEnabled = v, false),
        ("shuffle", () => _session.Shuffle, v => _session.Shuffle = v, false),
        ("hires", () => _engine.HiResDirect, v => _engine.HiResDirect = v, false),
        ("eq", () => _engine.Equalizer.Enabled, v => _engine.Equalizer.Enabled = v, true),
        ("eq linear", () => _engine.EqLinearPhase, v => _engine.EqLinearPhase = v, true),
        ("eq purity", () => _engine.EqPurityMode, v => _engine.EqPurityMode = v, true),
        ("tube", () => _engine.Tube.Enabled, v => _engine.Tube.Enabled = v, true),
        ("valve", () => _engine.Tube.ValveOnly, v => _engine.Tube.ValveOnly = v, true),
        ("fx stage", () => _engine.Fx.Stage.IsActive,
            v => _engine.Fx.StageStrength = (int)(v ? IxvoTo.Core.Dsp.StageStrength.Subtle : IxvoTo.Core.Dsp.StageStrength.Off), true),
        ("fx multipath", () => _engine.Fx.Multipath.Enabled, v => _engine.Fx.Multipath.Enabled = v, true),
        ("fx night", () => _engine.Fx.NightEnabled, v => _engine.Fx.NightEnabled = v, true),
        ("fx image", () => _engine.Fx.StereoImageEnabled, v => _engine.Fx.StereoImageEnabled = v, true),
        ("fx crossfeed", () => _engine.Fx.CrossfeedEnabled, v => _engine.Fx.CrossfeedEnabled = v, true),
        ("fx deesser", () => _engine.Fx.DeEsserEnabled, v => _engine.Fx.DeEsserEnabled = v, true),
        ("fx ceiling", () => _engine.Fx.SoftCeilingEnabled, v => _engine.Fx.SoftCeilingEnabled = v, true),
        ("hpa", () => _engine.HeadphoneTargetEnabled, v => _engine.HeadphoneTargetEnabled = v, true),
        ("speaker", () => _engine.SpeakerTargetEnabled, v => _engine.SpeakerTargetEnabled = v, true),
        ("lossy", () => _engine.LossyMasterEnabled, v => _engine.LossyMasterEnabled = v, true),
        ("glorious", () => _engine.GloriousLossyEnabled, v => _engine.GloriousLossyEnabled = v, true),
        ("ms", () => _engine.MidSideEqEnabled, v => _engine.MidSideEqEnabled = v, true),
        ("lookahead", () => _engine.LookaheadTruePeakEnabled, v => _engine.LookaheadTruePeakEnabled = v, true),
        ("ab", () => _engine.LoudnessAbBypass, v => _engine.LoudnessAbBypass = v, true),
        ("pro", () => _engine.ProEngineMode, v => _engine.ProEngineMode = v, true),
        ("dac", () => _engine.DacHelpersEnabled, v => _engine.DacHelpersEnabled = v, true),
        ("dac correction", () => _engine.DacCorrectionEnabled, v => _engine.DacCorrectionEnabled = v, true),
    };

    private bool TrySwitch(string[] w)
    {
        // Needs at least two words ending in on or off; the earlier words joined and lowercased
        // form the name, so "EQ Linear ON" matches "eq linear".
        var last = w[^1].ToLowerInvariant();
        if (w.Length < 2 || last is not ("on" or "off")) return false;
        var name = string.Join(' ', w[..^1]).ToLowerInvariant();
        foreach (var s in Switches)
        {
            if (s.Name != name) continue;
            // A gated switch under the lock is consumed with the refusal; returning false would
            // let it fall through to ExecuteTone.
            if (s.ToneGate && ToneLocked()) return true;
            s.Set(last == "on");
            // Prints the value read back, which can differ from the request: "fx stage" reports
            // whether the stage is active.
            _out.WriteLine($"{s.Name}: {(s.Get() ? "on" : "off")}");
            return true;
        }
        // No name matched, so the words go on to the other handlers, as "foo on" does.
        return false;
    }

    // ---- trial gates, applied where each job starts ----

    private bool Refuse(bool gate)
    {
        // Prints the trial status when gated and returns the flag, so callers can write if
        // (Refuse(...)) return.
        if (gate) _out.WriteLine("refused: " + TrialGuard.StatusLine());
        return gate;
    }

    private bool ToneLocked() => Refuse(TrialGuard.LockToneAndEngine);

    // ---- playlist ----

    private void AddCommand(string arg)
    {
        var before = _playlist.Count;
        AddPath(arg);
        _out.WriteLine($"added {_playlist.Count - before} · {_playlist.Count} in playlist");
    }

    private void AddPath(string arg)
    {
        // A rejected path is reported and nothing is added.
        if (!PathSecurity.TryNormalizePath(arg, out var full))
        {
            _out.WriteLine($"error: path rejected: {arg}");
            return;
        }
        // A directory is scanned for audio files up to the library's file limit, an SACD ISO adds
        // one virtual path per track, and a plain file is added as is.
        if (Directory.Exists(full))
            _playlist.AddRange(LibraryScan.EnumerateAudioFiles(full, out _, out _, AlbumLibraryMemory.MaxFilesPerScan, null, 40));
        else if (SacdIsoService.IsSacdIsoPath(full))
            _playlist.AddRange(SacdIsoService.ListTracks(full).Select(t => t.Path));
        else if (File.Exists(full))
            _playlist.Add(full);
        else
            _out.WriteLine($"error: not found: {arg}");
    }

    private void ListPlaylist()
    {
        for (var i = 0; i < _playlist.Count; i++)
            _out.WriteLine($"{(i == _current ? '>' : ' ')}{i + 1,4}  {_playlist[i]}");
        _out.WriteLine($"{_playlist.Count} tracks");
    }

    private void Play(string[] w)
    {
        if (w.Length > 1)
        {
            // The user's number is 1-based, and PlayIndex takes a 0-based index.
            PlayIndex(int.Parse(w[1]) - 1);
            return;
        }
        // Resumes an open track that is not playing; with nothing open, starts the current track
        // or the first; while playing, does nothing.
        if (_engine.IsOpen && !_engine.IsPlaying)
        {
            _engine.Play();
            _out.WriteLine("playing");
        }
        else if (!_engine.IsPlaying)
            PlayIndex(Math.Max(0, _current));
    }

    private void PlayIndex(int index)
    {
        // The message converts back to the 1-based number the user typed.
        if (index < 0 || index >= _playlist.Count)
        {
            _out.WriteLine($"no track {index + 1} ({_playlist.Count} in playlist)");
            return;
        }
        var path = _playlist[index];
        var isSacd = SacdIsoService.TryParseVirtualPath(path, out var iso, out var track);
        // Under the restriction, SACD and lossless or hi-res tracks are refused before _current
        // changes.
        if (Refuse(TrialGuard.RestrictToLossyPlaylist && (isSacd || TrialGuard.IsLosslessOrHiResPath(path))))
            return;
        // _current and LastTrack are updated before the open, so they keep pointing at this track
        // even if it fails to open.
        _current = index;
        _session.LastTrack = path;
        _engine.BeginTrackChange();
        // An SACD virtual path is turned into a playable file by EnsureTrackPlayable before
        // opening.
        _engine.Open(isSacd ? SacdIsoService.EnsureTrackPlayable(iso, track) : path);
        if (!_engine.IsOpen)
            return;
        _engine.Play();
        _out.WriteLine($"playing {index + 1}/{_playlist.Count}: {Path.GetFileName(path)} · {_engine.FormatLabel}");
    }

    private void Stop()
    {
        if (_engine.IsLiveStream)
        {
            StopLive();
            return;
        }
        _engine.Stop();
        _out.WriteLine("stopped");
    }

    private void Step(int delta)
    {
        if (_playlist.Count == 0) { _out.WriteLine("playlist empty"); return; }
        // Shuffle applies only to forward steps; prev always goes back one.
        var next = _session.Shuffle && delta > 0
            ? _random.Next(_playlist.Count)
            : _current + delta;
        // Repeat all wraps: past the end of 4 tracks gives (4 + 4) % 4 = 0, and before the start
        // gives (-1 + 4) % 4 = 3.
        if (_session.RepeatMode == 2) next = (next + _playlist.Count) % _playlist.Count;
        // Without repeat all, stepping off either end stops playback.
        if (next < 0 || next >= _playlist.Count)
        {
            _engine.Stop();
            _out.WriteLine("end of playlist");
            return;
        }
        PlayIndex(next);
    }

    /// <summary>MediaEnded, handed over from the pump thread: repeat one, or move on.</summary>
    private void OnTrackEnded()
    {
        // Live stream endings are skipped here; FeedLive reports its own end.
        if (_engine.IsLiveStream) return;
        _out.WriteLine("ended");
        // Repeat one restarts the same index; with no track selected it moves on like the other
        // modes.
        if (_session.RepeatMode == 1 && _current >= 0)
            PlayIndex(_current);
        else
            Step(+1);
    }

    private void Seek(string[] w)
    {
        // Seconds parsed with invariant culture; a missing argument throws and is caught by
        // Execute.
        _engine.Position = TimeSpan.FromSeconds(double.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture));
        _out.WriteLine($"position {_engine.Position:mm\\:ss\\.f} / {_engine.Duration:mm\\:ss\\.f}");
    }

    private void Volume(string[] w)
    {
        if (w.Length > 1)
            _engine.Volume = Math.Clamp(double.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture), 0, 100) / 100.0;
        _out.WriteLine($"volume {_engine.Volume * 100:0}");
    }

    private static readonly string[] RepeatNames = { "off", "one", "all" };

    private void Repeat(string[] w)
    {
        if (w.Length > 1)
        {
            // The index in RepeatNames is the stored RepeatMode: off 0, one 1, all 2, the values
            // Step and OnTrackEnded test.
            var i = Array.IndexOf(RepeatNames, w[1].ToLowerInvariant());
            if (i < 0) { _out.WriteLine("repeat off|one|all"); return; }
            _session.RepeatMode = i;
        }
        _out.WriteLine("repeat " + RepeatNames[_session.RepeatMode]);
    }

    // ---- now playing ----

    private void Info()
    {
        var path = _engine.CurrentPath;
        if (string.IsNullOrEmpty(path)) { _out.WriteLine("nothing open"); return; }
        // Tags are read only for a file on disk; live streams skip straight to the engine fields.
        if (!_engine.IsLiveStream && File.Exists(path))
        {
            var tags = JalsafenTags.Read(path, includePicture: false);
            _out.WriteLine($"title: {tags.Title ?? Path.GetFileNameWithoutExtension(path)}");
            _out.WriteLine($"artist: {tags.Artist ?? ""}");
            _out.WriteLine($"album: {tags.Album ?? ""}");
        }
        _out.WriteLine($"path: {path}");
        _out.WriteLine($"format: {_engine.FormatLabel}");
        _out.WriteLine($"engine: {_engine.EngineLabel}");
        _out.WriteLine($"rate: {_engine.SampleRateLabel} · {_engine.BitDepthLabel}");
        if (_engine.IsDsdStream) _out.WriteLine($"dsd: {_engine.DsdProgramLabel}");
        _out.WriteLine($"replaygain: {_engine.CurrentMetadata.ReplayGainSummary} · {_engine.ReplayGainMode}");
        _out.WriteLine($"path mode: {_engine.PathModeLabel}");
        if (_engine.IsLiveStream)
            _out.WriteLine($"live buffer: {_engine.LiveBufferedMs} / {_engine.LiveBufferCapacityMs} ms");
        else
            _out.WriteLine($"position: {_engine.Position:mm\\:ss} / {_engine.Duration:mm\\:ss} · {(_engine.IsPlaying ? "playing" : "paused")}");
    }

    private void Trust()
    {
        var r = _engine.BuildPathTrust();
        _out.WriteLine($"{r.PureDirectBadge} · {r.PathMode} · purity {r.PurityScore} · headroom {r.HeadroomDb:0.0} dB");
        _out.WriteLine($"device: {r.DeviceLabel} · {r.VerifierLine}");
        _out.WriteLine($"exclusive {r.IsExclusiveHardware} · hi-res direct {r.IsHiResDirect} · dsp {r.DspActive} · replaygain {r.ReplayGainActive}");
        foreach (var s in new[] { r.TrustSummary, r.PurityStatusLine, r.DitherSrcPolicy, r.ValveOriginalityNote, r.DacHelperLine, r.DacCorrectionLine, r.LiveLevelLine })
            if (!string.IsNullOrEmpty(s)) _out.WriteLine(s);
    }

    private void Wave(string[] w)
    {
        var path = _engine.CurrentPath;
        if (string.IsNullOrEmpty(path) || _engine.IsLiveStream) { _out.WriteLine("nothing open"); return; }
        // Defaults to 64 peaks when no count is given.
        var peaks = WaveformAnalyzer.ExtractPeaks(path, w.Length > 1 ? int.Parse(w[1]) : 64);
        const string bars = " ▁▂▃▄▅▆▇█";
        // Each peak is clamped to 0-1 and mapped onto the 9 bar characters: 0.5 * 8 = 4 selects
        // index 4.
        _out.WriteLine(peaks.Length == 0 ? "no waveform for this file"
            : new string(peaks.Select(p => bars[(int)Math.Round(Math.Clamp(p, 0f, 1f) * (bars.Length - 1))]).ToArray()));
    }

    // ---- output device ----

    private void Devices()
    {
        foreach (var d in _engine.ListDevices())
            _out.WriteLine($"{d.Id}  {d.Name}");
    }

    private void Device(string[] w)
    {
        if (w.Length > 1)
        {
            // Null means the id was rejected; an accepted id goes to both the session and the
            // engine.
            var id = PathSecurity.TryValidateAudioDeviceId(w[1]);
            if (id is null) { _out.WriteLine("error: device id rejected"); return; }
            _session.DeviceId = id;
            _engine.SetOutputDevice(id);
        }
        _out.WriteLine($"device: {_session.DeviceId ?? "default"} (opens with the next track)");
    }

    private static readonly string[] DsdNames = { "auto", "native", "dop", "pcm", "ref176" };

    private void Dsd(string[] w)
    {
        if (w.Length > 1)
        {
            var i = Array.IndexOf(DsdNames, w[1].ToLowerInvariant());
            if (i < 0) { _out.WriteLine("dsd auto|native|dop|pcm|ref176"); return; }
            // The index is cast straight to DsdProgram, so this relies on DsdNames being in the
            // enum's order.
            _engine.DsdProgram = (DsdProgram)i;
        }
        _out.WriteLine("dsd: " + _engine.DsdProgramLabel);
    }

    public void Dispose()
    {
        // Stops any live feed before disposing the engine it writes into.
        StopLive();
        _engine.Dispose();
    }
}

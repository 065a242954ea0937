/*
 * Parses the tone and engine commands, sets the matching engine, equaliser and tube properties,
 * and then prints the resulting state. ExecuteTone claims a word by name before the trial lock
 * check, so a refused command still counts as handled and never falls through to ExecuteMedia or
 * the unknown-command message. Unknown amp, bottle or profile names throw ArgumentException, and
 * bad numbers throw parse exceptions; Execute catches both and prints them as errors. The on/off
 * forms of eq, tube, speaker and lossy never arrive here, because TrySwitch handles them first.
 * ApplyProfile sets several engine switches together and records the profile in the session.
 */
using System.Globalization;
using IxvoTo.Core.Dsp;
using IxvoTo.Core.Dsp.Tube;
using IxvoTo.Core.Dsp.Upsample;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Session;

namespace IxvoTo.Player;

/// <summary>Tone and engine commands: equaliser, tube amp, effects and targets, engine paths, listening profile.</summary>
public sealed partial class PlayerApp
{
    /// <summary>
    /// Invariant culture, so "1.5" parses the same in every locale.
    /// </summary>
    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>False when the word is not a tone or engine command.</summary>
    private bool ExecuteTone(string[] w)
    {
        var cmd = w[0].ToLowerInvariant();
        // Keep this list in step with the switch below: a word missing here never reaches its
        // case.
        if (cmd is not ("eq" or "balance" or "tube" or "amps" or "amp" or "bottles" or "bottle" or "speaker" or "z"
            or "src" or "upsample" or "rg" or "lossy" or "g" or "profile"))
            return false;
        // Returns true even when refused, so the command ends after the refusal line.
        if (ToneLocked()) return true;
        switch (cmd)
        {
            case "eq": Eq(w); break;
            case "balance":
                _out.WriteLine($"balance: {_engine.SpectralBalanceLabel} · score {_engine.SpectralBalanceScore:0}");
                break;
            case "tube": TubeCommand(w); break;
            case "amps":
                foreach (var a in TubeAmpCatalog.ListEntries)
                    _out.WriteLine($"{a.Id,-14} {a.ShortName,-14} {a.FullName}");
                break;
            case "amp":
                if (w.Length > 1) _engine.Tube.ActiveAmp = ParseAmp(w[1]);
                _out.WriteLine($"amp: {_engine.Tube.ActiveAmp}");
                break;
            case "bottles":
                foreach (var b in TubeModelProfile.All)
                    _out.WriteLine($"{b.Id,-8} {b.ShortName,-10} {b.FullName}");
                break;
            case "bottle":
                if (w.Length > 1) _engine.Tube.Model = ParseBottle(w[1]);
                _out.WriteLine($"bottle: {_engine.Tube.Model} · {_engine.Tube.Profile.FullName}");
                break;
            case "speaker":
                if (w.Length > 1 && !_engine.SetSpeakerProfile(w[1]))
                    _out.WriteLine($"error: no speaker profile '{w[1]}'");
                _out.WriteLine($"speaker: {_engine.SpeakerProfileId} · {_engine.SpeakerTargetLabel}");
                break;
            case "z":
                _engine.CycleSpeakerProfile();
                _out.WriteLine($"speaker: {_engine.SpeakerProfileId} · {_engine.SpeakerTargetLabel}");
                break;
            case "src":
                // Any unrecognised word selects Off instead of failing; with no word, the current
                // setting is only printed.
                if (w.Length > 1) _engine.SrcProgram = w[1].ToLowerInvariant() switch
                {
                    "reflin" => SrcProgram.RefLin,
                    "anlgmin" => SrcProgram.AnalogueMin,
                    "custom" => SrcProgram.Custom,
                    _ => SrcProgram.Off,
                };
                _out.WriteLine($"src: {_engine.SrcProgramLabel} · {UpsampleTargetUtil.Label(_engine.UpsampleTarget)}");
                break;
            case "upsample":
                // As with src, an unknown word selects Off.
                if (w.Length > 1) _engine.UpsampleTarget = w[1].ToLowerInvariant() switch
                {
                    "max" => UpsampleTarget.DeviceMax,
                    "96k" => UpsampleTarget.Rate96k,
                    "192k" => UpsampleTarget.Rate192k,
                    "384k" => UpsampleTarget.Rate384k,
                    "768k" => UpsampleTarget.Rate768k,
                    _ => UpsampleTarget.Off,
                };
                _out.WriteLine($"upsample: {UpsampleTargetUtil.Label(_engine.UpsampleTarget)}");
                break;
            case "rg":
                if (w.Length > 1) _engine.ReplayGainMode = w[1].ToLowerInvariant() switch
                {
                    "track" => ReplayGainMode.Track,
                    "album" => ReplayGainMode.Album,
                    _ => ReplayGainMode.Off,
                };
                _out.WriteLine($"replaygain: {_engine.ReplayGainMode}");
                break;
            case "lossy":
                // "lossy auto" toggles the auto flag; "lossy on" and "lossy off" are handled by
                // TrySwitch before this.
                if (w.Length > 1 && w[1].Equals("auto", StringComparison.OrdinalIgnoreCase))
                    _engine.LossyMasterAuto = !_engine.LossyMasterAuto;
                _out.WriteLine($"lossy: {(_engine.LossyMasterEnabled ? "on" : "off")} · auto {(_engine.LossyMasterAuto ? "on" : "off")} · {_engine.LossyMasterLabel}");
                break;
            case "g":
                _engine.LiveLevelGuardianEnabled = !_engine.LiveLevelGuardianEnabled;
                _out.WriteLine($"guardian: {(_engine.LiveLevelGuardianEnabled ? "on" : "off")} · {_engine.LiveLevelLabel}");
                break;
            case "profile":
                if (w.Length > 1) ApplyProfile(ParseProfile(w[1]));
                // Prints the profile stored in the session, which ApplyProfile updates; with no
                // argument it only shows it.
                _out.WriteLine(ListeningProfileUtil.StatusLine(ListeningProfileUtil.FromInt(_session.ListeningProfile)));
                break;
        }
        return true;
    }

    private void Eq(string[] w)
    {
        var eq = _engine.Equalizer;
        var sub = w.Length > 1 ? w[1].ToLowerInvariant() : "";
        // With no subcommand, or one not handled below, nothing changes and only the status line
        // prints.
        if (sub == "flat") eq.Flatten();
        else if (sub == "preamp" && w.Length > 2) eq.PreampDb = Num(w[2]);
        else if (sub == "suggest")
        {
            // One gain per band on the stack; the engine fills it, every band is set from it, and
            // the equaliser is switched on.
            Span<double> db = stackalloc double[GraphicEq.BandCount];
            _engine.CopySpectralBalanceEqSuggestion(db);
            for (var i = 0; i < db.Length; i++) eq.SetGainDb(i, db[i]);
            eq.Enabled = true;
        }
        else if (w.Length > 2)
        {
            // A band can be a label, with case ignored, or a 1-based number: "eq 3 -2" sets index
            // 2 to -2 dB.
            var band = Array.FindIndex(GraphicEq.BandLabels, l => l.Equals(w[1], StringComparison.OrdinalIgnoreCase));
            if (band < 0) band = int.Parse(w[1]) - 1;
            // Catches both a number out of range and a failed label lookup, since "0" gives -1.
            if (band < 0 || band >= GraphicEq.BandCount) { _out.WriteLine($"eq bands are 1-{GraphicEq.BandCount} or {string.Join(' ', GraphicEq.BandLabels)}"); return; }
            eq.SetGainDb(band, Num(w[2]));
        }
        // The section formats sign the values and print zero unsigned: a preamp of 2 shows as +2.0
        // and a band at -1.5 as -1.5.
        _out.WriteLine($"eq {(eq.Enabled ? "on" : "off")} · preamp {eq.PreampDb:+0.0;-0.0;0.0} dB · "
            + string.Join(' ', Enumerable.Range(0, GraphicEq.BandCount).Select(i => $"{GraphicEq.BandLabels[i]}:{eq.GetGainDb(i):+0.#;-0.#;0}")));
    }

    private void TubeCommand(string[] w)
    {
        var t = _engine.Tube;
        // A missing or unknown subword changes nothing and only prints the status.
        switch (w.Length > 1 ? w[1].ToLowerInvariant() : "")
        {
            // "drive" without a value falls out of the switch and only prints.
            case "drive" when w.Length > 2: t.Drive = (float)Num(w[2]); break;
            case "strength": t.CycleStrength(); break;
            case "ul": t.CycleUlMode(); break;
            case "bias": t.CycleBiasMode(); break;
            case "interstage": t.CycleInterstageMode(); break;
            case "nfb": t.CycleNfbScale(); break;
        }
        _out.WriteLine($"tube {(t.Enabled ? "on" : "off")} · amp {t.ActiveAmp} · bottle {t.Model} · drive {t.Drive:0.00} · strength {t.Strength}"
            + $" · ul {t.UlMode} {t.UlTapPercent:0}% · bias {t.BiasMode} · interstage {t.InterstageMode} · nfb {t.NfbScale:0.00} · valve only {(t.ValveOnly ? "on" : "off")}");
    }

    /// <summary>
    /// Matches the enum name or the short name, with case ignored; the first matching entry wins.
    /// </summary>
    private static TubeAmpId ParseAmp(string s)
    {
        foreach (var a in TubeAmpCatalog.ListEntries)
            if (a.Id.ToString().Equals(s, StringComparison.OrdinalIgnoreCase) || a.ShortName.Equals(s, StringComparison.OrdinalIgnoreCase))
                return a.Id;
        throw new ArgumentException($"no amp '{s}' (amps lists them)");
    }

    private static TubeModelId ParseBottle(string s)
    {
        foreach (var b in TubeModelProfile.All)
            if (b.Id.ToString().Equals(s, StringComparison.OrdinalIgnoreCase) || b.ShortName.Equals(s, StringComparison.OrdinalIgnoreCase))
                return b.Id;
        throw new ArgumentException($"no bottle '{s}' (bottles lists them)");
    }

    private static ListeningProfile ParseProfile(string s)
    {
        // Walks the profiles as ints from 0 to Count - 1 and matches on ShortName.
        for (var i = 0; i < ListeningProfileUtil.Count; i++)
        {
            var p = (ListeningProfile)i;
            if (ListeningProfileUtil.ShortName(p).Equals(s, StringComparison.OrdinalIgnoreCase)) return p;
        }
        throw new ArgumentException($"no profile '{s}' (pure, valve, lossy, lean)");
    }

    /// <summary>The DSP constellation that ListeningProfileUtil.StatusLine spells for each profile.</summary>
    private void ApplyProfile(ListeningProfile p)
    {
        // The valve and lossy profiles enable the tube with a fixed amp; the others disable it and
        // leave ActiveAmp as it was.
        var valves = p is ListeningProfile.ValveReference or ListeningProfile.LossyGlorious;
        if (valves) _engine.Tube.ActiveAmp = TubeAmpId.ValveKingAi;
        _engine.Tube.Enabled = valves;
        // Glorious lossy is on for every profile except PureDirect; the lossy master is on only
        // for LossyGlorious, at strength 0.8.
        _engine.GloriousLossyEnabled = p != ListeningProfile.PureDirect;
        _engine.LossyMasterEnabled = p == ListeningProfile.LossyGlorious;
        if (p == ListeningProfile.LossyGlorious) _engine.LossyMasterStrength = 0.8f;
        // Every profile turns SRC off.
        _engine.SrcProgram = SrcProgram.Off;
        // Only PureDirect changes the equaliser and hi-res settings; the other profiles leave them
        // as they were.
        if (p == ListeningProfile.PureDirect)
        {
            _engine.Equalizer.Enabled = false;
            _engine.HiResDirect = true;
        }
        // Stored so the status line printed by the caller reports the new profile.
        _session.ListeningProfile = (int)p;
    }
}

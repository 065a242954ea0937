/*
 * Applies a speaker correction curve to interleaved audio through one DacFrCorrection instance,
 * which holds the curve and does the filtering. A profile id picks the curve. SetProfile first
 * looks in the user folder for a file whose name matches the id or the catalog's model names, and
 * falls back to the built-in catalog points. Every loader copies _enabled into the curve's own
 * Enabled flag, so loading a profile never switches processing on by itself. Process passes audio
 * through only while both flags are set and the curve reports active.
 */
using System;
using System.IO;
using System.Linq;
using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Built-in + user speaker target (inverse of measured speaker response).
/// Layers on top of DAC correction — user FIRs win when present.
/// </summary>
public sealed class SpeakerTarget
{
    private readonly DacFrCorrection _curve = new();
    private bool _enabled;
    /// <summary>
    /// Holds "off", a catalog id, or "user:" followed by the loaded file's name without its
    /// extension.
    /// </summary>
    private string _profileId = "off";

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Stored before SetProfile runs because the loaders copy _enabled into the curve's
            // flag; in the other order the curve would stay disabled.
            _enabled = value;
            if (value)
            {
                // Switching on with no profile picks a default built-in. A "user:" id names a file
                // that is already loaded, not a catalog entry, so it is not resolved again and the
                // loaded curve is kept.
                if (string.IsNullOrEmpty(_profileId) || _profileId == "off")
                    SetProfile("bw-707-s2");
                else if (!_profileId.StartsWith("user:", StringComparison.Ordinal))
                    SetProfile(_profileId);
                _curve.Enabled = true;
            }
            else
                _curve.Enabled = false;
        }
    }

    public bool IsActive => _enabled && _curve.IsActive;
    public string ProfileId => _profileId;

    public string Label
    {
        get
        {
            if (!_enabled)
                return "SPEAKERS · OFF";
            if (_profileId == "off" && !_curve.IsActive)
                return "SPEAKERS · OFF";
            if (_curve.IsActive)
                return "SPK · " + _curve.Label.Replace("L3 ", "", StringComparison.Ordinal);
            var p = SpeakerProfileCatalog.Find(_profileId);
            return "SPEAKERS · " + (p?.DisplayName ?? _profileId);
        }
    }

    public string Detail => _curve.Detail;

    public void Configure(int sampleRate, int channels) => _curve.Configure(sampleRate, channels);

    public void Process(Span<float> interleaved)
    {
        if (!IsActive) return;
        _curve.Process(interleaved);
    }

    public bool SetProfile(string id)
    {
        // Null counts as "off". The id is stored before loading, so a user-file match can replace
        // it with its "user:" form and a built-in match with the catalog id.
        id ??= "off";
        _profileId = id;
        // "off" in any letter case clears the curve and also switches speakers off; any other id
        // leaves _enabled as it is.
        if (id.Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            _profileId = "off";
            _curve.Clear();
            _curve.Enabled = false;
            _enabled = false;
            return true;
        }

        // A matching user file takes precedence over the built-in profile with the same id.
        if (TryLoadUserForProfile(id))
        {
            _curve.Enabled = _enabled;
            return true;
        }

        var ok = ApplyBuiltIn(id);
        if (ok) _curve.Enabled = _enabled;
        return ok;
    }

    public void CycleNext()
    {
        var next = SpeakerProfileCatalog.Next(string.IsNullOrEmpty(_profileId) ? "off" : _profileId);
        if (next.Id == "off")
        {
            SetProfile("off");
            return;
        }

        // Cycling onto a real profile forces speakers on, and this is set before SetProfile so the
        // loaders enable the curve. The curve flag is then set again whether or not loading
        // succeeded.
        _enabled = true;
        SetProfile(next.Id);
        _curve.Enabled = true;
    }

    /// <summary>Load FIR/EQ text/wav from user speakers folder.</summary>
    public bool LoadUserFile(string path)
    {
        // Only a .wav extension, in any case, is read as an FIR; every other extension goes to the
        // text parser.
        bool ok = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            ? _curve.LoadFirWav(path)
            : _curve.LoadFromTextFile(path);
        if (ok)
        {
            // For example, BW_707_S2.txt becomes profile "user:BW_707_S2". The enabled state is
            // copied, not forced on.
            _profileId = "user:" + Path.GetFileNameWithoutExtension(path);
            _curve.Enabled = _enabled;
        }
        return ok;
    }

    public bool TryAutoLoadUserOnly()
    {
        EnsureUserDir();
        try
        {
            // Files are tried in case-insensitive name order with README files skipped, and the
            // first file with a listed extension that loads wins. Any exception ends the scan with
            // false.
            foreach (var f in Directory.EnumerateFiles(SpeakerProfileCatalog.UserDir)
                                       .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                if (Path.GetFileName(f).StartsWith("README", StringComparison.OrdinalIgnoreCase))
                    continue;
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext is ".txt" or ".geq" or ".csv" or ".wav")
                {
                    if (LoadUserFile(f))
                        return true;
                }
            }
        }
        catch { /* ignore */ }
        return false;
    }

    private bool ApplyBuiltIn(string id)
    {
        var p = SpeakerProfileCatalog.Find(id);
        // An unknown id, or a profile with no points, clears the curve so the previous profile
        // does not linger.
        if (p == null || p.Points.Length == 0)
        {
            _curve.Clear();
            return false;
        }

        double[] f = p.Points.Select(t => t.Item1).ToArray();
        double[] y = p.Points.Select(t => t.Item2).ToArray();
        // If the curve rejects the points, false is returned without clearing the curve or
        // changing the id.
        if (!_curve.LoadFromPoints(f, y,
                "builtin:spk:" + p.Id,
                "Speaker " + p.DisplayName,
                p.Note + " · house curve complement (not room correction)",
                -0.15))
            return false;

        _curve.Enabled = _enabled;
        _profileId = p.Id;
        return true;
    }

    private bool ApplyProfileId(string id) => SetProfile(id);

    private bool TryLoadUserForProfile(string id)
    {
        EnsureUserDir();
        var p = SpeakerProfileCatalog.Find(id);
        // Candidates are the raw id and, when the catalog knows the id, the model, brand plus
        // model, and the display name with spaces turned into underscores or removed.
        var models = new System.Collections.Generic.List<string> { id };
        if (p != null)
        {
            models.Add(p.Model);
            models.Add(p.Brand + " " + p.Model);
            models.Add(p.DisplayName.Replace(' ', '_'));
            models.Add(p.DisplayName.Replace(" ", ""));
        }

        try
        {
            foreach (var f in Directory.EnumerateFiles(SpeakerProfileCatalog.UserDir))
            {
                var name = Path.GetFileNameWithoutExtension(f);
                foreach (var m in models)
                {
                    // Blank candidates are skipped because an empty string is a substring of every
                    // file name.
                    if (string.IsNullOrWhiteSpace(m)) continue;
                    // Each candidate is tried with spaces as underscores, with spaces removed, and
                    // as it is, as a case-insensitive substring of the file name. For example, a
                    // model "707 S2" would match BW_707_S2.txt through its underscore form.
                    if (name.Contains(m.Replace(' ', '_'), StringComparison.OrdinalIgnoreCase)
                        || name.Contains(m.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                        || name.Contains(m, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first match is returned even if it fails to load, so no other file
                        // is tried. Files are taken in enumeration order, which is not sorted
                        // here.
                        return LoadUserFile(f);
                    }
                }
            }
        }
        catch { /* ignore */ }
        return false;
    }

    private static void EnsureUserDir()
    {
        try
        {
            // Creates the folder and writes a README only when none exists. Any failure is
            // ignored, so the scans that follow simply find nothing or catch their own error.
            Directory.CreateDirectory(SpeakerProfileCatalog.UserDir);
            var readme = Path.Combine(SpeakerProfileCatalog.UserDir, "README.txt");
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "Speaker house-curve targets for IxvoTo.\n\n" +
                    "Built-in profiles (SOUND → cycle SPEAKERS) include many global sellers\n" +
                    "£400–£20k class: B&W 707/606/603/705, KEF LS50/Q/Reference, DALI Oberon/Rubicon,\n" +
                    "Q Acoustics, Wharfedale EVO, ELAC, Dynaudio, Focal Kanta/Sopra, Sonus faber,\n" +
                    "JBL 4309/L100, PMC, Harbeth, ATC, Triangle, Fyne, Revel, Spendor, Klipsch, etc.\n\n" +
                    "Optional: drop your REW / AutoEQ / GraphicEQ .txt or short mono .wav FIR here.\n" +
                    "Name files after the model (e.g. BW_707_S2.txt) to override the built-in.\n\n" +
                    "These are NOT full room correction — mild complementary EQ for known\n" +
                    "speaker character. Measure your room with REW for real acoustic issues.\n");
            }
        }
        catch { /* ignore */ }
    }
}

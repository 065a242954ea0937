/*
 * Wraps a DacFrCorrection instance to apply a per-headphone correction curve, loaded from a file
 * in a per-user folder. Enable, configure, process and the reported labels are all passed through
 * to that instance. LoadFromFile picks the FIR WAV loader or the text-curve loader by file
 * extension. TryAutoLoad creates the folder and a README if they are missing, then tries a file
 * whose name matches a hint, and after that the first usable file in sorted order. Any exception
 * during the search returns false.
 */
using System;
using System.IO;
using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Per-model headphone target EQ (Level competition: frequency-response matching products).
/// Uses the DacFrCorrection FR-delta engine — not the room GraphicEq path.
/// Drop AutoEQ / oratory / REW GraphicEQ .txt (or short mono FIR .wav) into
/// ~/.config/IxvoTo.Linux/headphone-targets/ and pick the model in SOUND.
/// </summary>
public sealed class HeadphoneTarget
{
    private readonly DacFrCorrection _curve = new();

    /// <summary>
    /// Built from the platform's ApplicationData folder, so the exact path depends on the OS and
    /// user.
    /// </summary>
    public static string UserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IxvoTo.Linux", "headphone-targets");

    public bool Enabled
    {
        get => _curve.Enabled;
        set => _curve.Enabled = value;
    }

    public bool IsActive => _curve.IsActive;
    /// <summary>
    /// Three states: a curve is loaded and active, enabled with no curve, or disabled.
    /// </summary>
    public string Label => _curve.IsActive ? "HP · " + _curve.Label : (_curve.Enabled ? "HP target · no curve" : "HP target off");
    public string Detail => _curve.Detail;

    public void Configure(int sampleRate, int channels) => _curve.Configure(sampleRate, channels);
    public void Process(Span<float> interleaved) => _curve.Process(interleaved);

    public bool LoadFromFile(string path)
    {
        // Only the .wav extension, in any letter case, selects the FIR loader; every other file
        // goes to the text parser.
        if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            return _curve.LoadFirWav(path);
        }

        return _curve.LoadFromTextFile(path);
    }

    public bool TryAutoLoad(string? hintName = null)
    {
        try
        {
            Directory.CreateDirectory(UserDir);
            var readme = Path.Combine(UserDir, "README.txt");
            // The README is written only once and is never overwritten if it already exists.
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "Headphone target curves (Level competition feature).\n" +
                    "Drop AutoEQ / oratory1990 / REW GraphicEQ or freq-gain .txt here.\n" +
                    "Examples: AutoEQ_Sennheiser_HD600.txt, oratory_HD650.txt\n" +
                    "Also accepts short mono .wav FIR.\n" +
                    "Enable HP target in SOUND panel. Not applied in Pure Direct.\n");
            }

            if (!string.IsNullOrWhiteSpace(hintName))
            {
                // The hint pass checks every file in the folder, with no extension filter, in
                // enumeration order, and the first match that loads wins.
                foreach (var p in Directory.EnumerateFiles(UserDir))
                {
                    if (Path.GetFileName(p).Contains(hintName, StringComparison.OrdinalIgnoreCase) && LoadFromFile(p))
                    {
                        return true;
                    }
                }
            }

            // The fallback sorts names without regard to case, so the choice is the same on every
            // run, and keeps the first file that loads successfully.
            foreach (var p in System.Linq.Enumerable.OrderBy(Directory.EnumerateFiles(UserDir), f => f, StringComparer.OrdinalIgnoreCase))
            {
                var ext = Path.GetExtension(p).ToLowerInvariant();
                if (ext is not (".txt" or ".geq" or ".csv" or ".wav"))
                {
                    continue;
                }

                // Skips the generated README, which also has a .txt extension.
                if (Path.GetFileName(p).StartsWith("README", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (LoadFromFile(p))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        // Also reached when the loop finds no loadable file, or when the catch above ignored an IO
        // error.
        return false;
    }
}

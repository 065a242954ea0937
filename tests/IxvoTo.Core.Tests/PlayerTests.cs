/*
 * Runs the built player as a child process and checks what it prints and the files it leaves under
 * a temporary home. RunPlayerUnderFaketime points HOME and the XDG folders at that home and sends
 * input lines, treating "?TEXT" lines as waits on the merged stdout/stderr text. It then closes
 * stdin and waits for the process to exit. The tests cover playlist playback and session reload,
 * live capture through ALSA's file plugin, library scanning across launches, and refused commands
 * that leave state unchanged.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace IxvoTo.Core.Tests;

/// <summary>Runs the player program as a user does: commands on standard input, its own home folder.</summary>
public class PlayerTests
{
    /// <summary>
    /// A null offset runs dotnet directly, with no faketime.
    /// </summary>
    internal static string RunPlayer(string home, params string[] lines) => RunPlayerUnderFaketime(null, home, lines);

    /// <summary>
    /// Starts the player from a new working folder, as a new user whose home has no ~/.config yet
    /// (under Debian's faketime when an offset is given). Sends each line to the player; a line
    /// "?TEXT" waits (up to 30 s) until TEXT has been printed. Returns everything printed.
    /// </summary>
    internal static string RunPlayerUnderFaketime(string? offset, string home, params string[] lines)
    {
        var psi = new ProcessStartInfo(offset is null ? "dotnet" : "faketime")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = TestAudio.TempDir() };
        // With an offset the command becomes faketime, the offset, then dotnet and the player dll.
        if (offset is not null) { psi.ArgumentList.Add(offset); psi.ArgumentList.Add("dotnet"); }
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IxvoTo.Player.dll"));
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        using var p = Process.Start(psi)!;
        var output = new StringBuilder();
        // The events arrive on other threads, so both handlers and Printed lock the same builder.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        foreach (var line in lines)
        {
            if (line.StartsWith('?'))
            {
                var sw = Stopwatch.StartNew();
                while (!Printed(output, line[1..]) && sw.ElapsedMilliseconds < 30_000) Thread.Sleep(20);
                continue;
            }
            p.StandardInput.WriteLine(line);
        }
        // Closing stdin ends the input even when no "quit" line was sent.
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60_000), "player did not quit");
        // The parameterless wait also waits for the asynchronous output handlers to finish, so the
        // returned text is complete.
        p.WaitForExit();
        lock (output) return output.ToString();
    }

    private static bool Printed(StringBuilder sb, string text) { lock (sb) return sb.ToString().Contains(text); }

    internal static string NewHome() => TestAudio.TempDir();

    [Fact]
    public void CommandLoopPlaysThePlaylistAndSavesTheSession()
    {
        var dir = TestAudio.TempDir();
        var a = TestAudio.WriteWav(Path.Combine(dir, "a.wav"), TestAudio.Sine(44_100, 2, 2.0, 440), 44_100, 2);
        var b = TestAudio.WriteWav(Path.Combine(dir, "b.wav"), TestAudio.Sine(48_000, 2, 2.0, 440), 48_000, 2);
        var home = NewHome();

        // Each "?" wait makes the next command go only after the previous track has started.
        var output = RunPlayer(home, "device null", $"add {a}", $"add {b}", "play", "?playing 1/2", "next", "?playing 2/2", "vol 40", "quit");

        Assert.Contains("TRIAL", output);
        Assert.Contains("playing 1/2: a.wav", output);
        Assert.Contains("playing 2/2: b.wav", output);
        Assert.DoesNotContain("error", output);
        using var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, ".config", "IxvoTo.Linux", "session.json")));
        var root = session.RootElement;
        Assert.Equal(new[] { a, b }, root.GetProperty("playlist").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(40, root.GetProperty("volume").GetDouble(), 3);
        Assert.Equal("null", root.GetProperty("deviceId").GetString());

        // The next start, from another folder, applies the session saved under HOME and keeps the playlist.
        var again = RunPlayer(home, "vol", "list", "quit");
        Assert.Contains("volume 40", again);
        Assert.Contains("2 tracks", again);
    }

    [Fact]
    public void LiveStreamOfAToneIsCapturedThroughAlsa()
    {
        var home = NewHome();
        var raw = Path.Combine(home, "cap.raw");
        // Live streams open ALSA's default device: point it at the file plugin.
        File.WriteAllText(Path.Combine(home, ".asoundrc"),
            $"pcm.!default {{ type file; slave.pcm \"null\"; file \"{raw}\"; format \"raw\" }}\n");
        var pcm = Path.Combine(home, "tone.f32");
        // 1 s of interleaved 32-bit float stereo at 48 kHz, amplitude 0.25.
        File.WriteAllBytes(pcm, System.Runtime.InteropServices.MemoryMarshal.AsBytes(TestAudio.Sine(48_000, 2, 1.0, 1000, 0.25).AsSpan()).ToArray());

        var output = RunPlayer(home, $"live 48000 2 {pcm}", "?live: ended", "quit");

        Assert.Contains("live: LIVE", output);
        Assert.Contains("live: ended", output);
        var s = TestAudio.ReadChannel0(File.ReadAllBytes(raw), "S24_3LE", 2);
        // |sin| > 0.4 holds for 74 % of a whole sine's samples: most of the second must be there.
        var loud = s.Count(v => Math.Abs(v) > 0.1f);
        Assert.True(loud > 48_000 * 0.7, $"only {loud} samples of the tone captured");
        // The captured peak must stay within 0.02 of the written 0.25.
        Assert.InRange(s.Max(), 0.23f, 0.27f);
        // The 1 kHz bin must be over 20 times the 1.5 kHz bin.
        Assert.True(TestAudio.ToneLevel(s, 48_000, 1000) > 20 * TestAudio.ToneLevel(s, 48_000, 1500));
    }

    [Fact]
    public void LibraryScanRemembersTwoAlbumsAcrossLaunches()
    {
        var music = TestAudio.TempDir();
        foreach (var album in new[] { "Artist One - First Album", "Artist Two - Second Album" })
        {
            var d = Directory.CreateDirectory(Path.Combine(music, album)).FullName;
            for (var t = 1; t <= 2; t++)
                TestAudio.WriteWav(Path.Combine(d, $"0{t} Track.wav"), TestAudio.Sine(44_100, 2, 0.2, 440), 44_100, 2);
        }
        var home = NewHome();

        // The scan and the listing are separate launches, so the albums must have been saved
        // between them.
        var scan = RunPlayer(home, $"library scan {music}", "quit");
        var list = RunPlayer(home, "library", "quit");

        Assert.Contains("scanned 2 albums", scan);
        Assert.Contains("2 albums", list);
        Assert.Contains("First Album", list);
        Assert.Contains("Second Album", list);
    }

    [Fact]
    public void MistakenLibraryScanAndSacdTrackLeaveStateAsItWas()
    {
        var (iso, _) = SacdIsoTests.BuildIso();
        var missing = Path.Combine(TestAudio.TempDir(), "Nope");

        // The disc built by BuildIso has two tracks, so asking for track 5 must be refused.
        var output = RunPlayer(NewHome(), $"library scan {missing}", "library", $"sacd {iso} 5", "list", "quit");

        Assert.Contains($"error: not found: {missing}", output);
        Assert.DoesNotContain("scanned", output);
        Assert.Contains("0 albums", output);
        Assert.Contains("error: no track 5 on disc.iso (2 tracks)", output);
        Assert.Contains("0 tracks", output);
    }
}

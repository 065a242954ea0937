using System.Reflection;
using System.Text;
using IxvoTo.Core.Licensing;
using Xunit;

namespace IxvoTo.Core.Tests;

/// <summary>
/// Tests that point HOME / XDG_* / TMPDIR at a temp tree. .NET reads those variables on every
/// GetFolderPath/GetTempPath call (and returns "" for a folder that does not exist), but they are
/// process-wide, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(UserDirsCollection), DisableParallelization = true)]
public class UserDirsCollection;

/// <summary>
/// The trial and licence stores sit under XDG_CONFIG_HOME, XDG_DATA_HOME, HOME, TMPDIR and the
/// app folder.
/// </summary>
[Collection(nameof(UserDirsCollection))]
public class LicenceTests : IDisposable
{
    private static readonly string[] Vars = { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "TMPDIR" };
    private readonly Dictionary<string, string?> _saved = new();
    private readonly string _root = TestAudio.TempDir();

    public LicenceTests()
    {
        foreach (var v in Vars)
        {
            _saved[v] = Environment.GetEnvironmentVariable(v);
            var dir = Path.Combine(_root, v.ToLowerInvariant());
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable(v, dir);
        }
        // The app-folder mirror cannot be redirected; it is the test's bin folder.
        File.Delete(Path.Combine(AppContext.BaseDirectory, ".trial-state"));
    }

    public void Dispose()
    {
        foreach (var (v, val) in _saved) Environment.SetEnvironmentVariable(v, val);
        File.Delete(Path.Combine(AppContext.BaseDirectory, ".trial-state"));
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>TrialGuard loads once per process; clearing its flag stands for the next launch.</summary>
    private static void NextLaunch() =>
        typeof(TrialGuard).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

    [Fact]
    public void TrialSealWrittenByOneLaunchVerifiesOnTheNext()
    {
        NextLaunch();
        var first = TrialGuard.Touch();
        Assert.True(File.Exists(Path.Combine(_root, "xdg_config_home", "IxvoTo.Linux", "license", "trial.v2.seal")));

        Thread.Sleep(20);
        NextLaunch();
        var second = TrialGuard.Touch();

        Assert.Equal(first.FirstUtc, second.FirstUtc); // the 14 days were not restarted
        Assert.Equal(first.InstallId, second.InstallId);
        Assert.True(second.LastSeenUtc > first.LastSeenUtc);
        Assert.Equal("TRIAL · 14 days left · activate anytime", TrialGuard.StatusLine());
        Assert.False(TrialGuard.RestrictToLossyPlaylist || TrialGuard.LockToneAndEngine || TrialGuard.LibraryDisabled);
    }

    [Fact]
    public void MadeUpSerialIsRefused()
    {
        static string B64(byte[] b) => ProductLicense.Base64UrlEncode(b);
        var payload = Encoding.UTF8.GetBytes("{\"v\":1,\"p\":\"RVK\",\"ed\":\"full\",\"e\":\"me@example.com\",\"t\":1767225600,\"m\":\"*\"}");
        var serial = "VK1." + B64(payload) + "." + B64(new byte[256]);

        var r = ProductLicense.TryActivate("me@example.com", serial);

        Assert.False(r.Success);
        Assert.Equal("Serial signature is invalid.", r.Message);
        Assert.False(ProductLicense.IsLicensed);
        Assert.False(TrialHardening.ConfirmActivatedLicense());
        Assert.Equal("", ProductLicense.StatusLine());
    }

    /// <summary>The player's own run: a saved EQ boost is heard on the trial, not once it has ended.</summary>
    [Fact]
    public void EndedTrialPlaysWithoutTheSavedEqBoostAndKeepsIt()
    {
        var home = PlayerTests.NewHome();
        var mp3 = Path.Combine(AppContext.BaseDirectory, "fixtures", "sine1k_16k_mono.mp3");
        double Rms(string raw)
        {
            var s = TestAudio.ReadChannel0(File.ReadAllBytes(raw), "S24_3LE", 1);
            return Math.Sqrt(s.Average(v => (double)v * v));
        }
        var (boosted, plain) = (Path.Combine(home, "boosted.raw"), Path.Combine(home, "plain.raw"));

        var first = PlayerTests.RunPlayer(home, $"device file:FILE={boosted},FORMAT=raw", "eq on", "eq preamp 6", $"add {mp3}", "play", "?end of playlist", "quit");
        var ended = PlayerTests.RunPlayerUnderFaketime("+20 days", home, $"device file:FILE={plain},FORMAT=raw", "play", "?end of playlist", "quit");

        Assert.Contains("TRIAL ·", first);
        Assert.Contains("TRIAL ENDED", ended);
        Assert.Contains("playing 1/1: sine1k_16k_mono.mp3", ended);
        var (rmsBoosted, rmsPlain) = (Rms(boosted), Rms(plain));
        Assert.True(rmsBoosted > 1.3 * rmsPlain, $"rms {rmsBoosted:0.000} boosted, {rmsPlain:0.000} on the ended trial");
        var session = File.ReadAllText(Path.Combine(home, ".config", "IxvoTo.Linux", "session.json"));
        Assert.Contains("\"eqPreampDb\": 6", session);
    }
}

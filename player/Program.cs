using IxvoTo.Core.Audio;
using IxvoTo.Core.Licensing;

namespace IxvoTo.Player;

/// <summary>
/// Console start of the player: safety guard and trial first, then the engine over ALSA with the
/// saved session, paths from the command line into the playlist, one command a line from standard
/// input until quit or end of input.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // A missing ~/.config or ~/.local/share reads as "", which would put every per-user store
        // under the start folder: make both before anything reads them.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        ProcessSafetyGuard.Start();
        TrialGuard.Touch();
        Console.WriteLine(TrialGuard.StatusLine());
        using var app = new PlayerApp(Console.Out);
        return app.Run(args, Console.In);
    }
}

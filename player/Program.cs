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
        ProcessSafetyGuard.Start();
        TrialGuard.Touch();
        Console.WriteLine(TrialGuard.StatusLine());
        using var app = new PlayerApp(Console.Out);
        return app.Run(args, Console.In);
    }
}

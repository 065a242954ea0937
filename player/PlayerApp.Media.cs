/*
 * Handles the live-stream, SACD ISO, album library and licence commands, which Execute reaches
 * through ExecuteMedia only after the switch table, its own commands and the tone group have
 * declined the word. The live command opens a live stream on the engine and starts a background
 * thread that reads raw float samples from a file or standard input and writes them into the
 * engine until input ends or StopLive cancels it. _liveCts and _liveFeed are the only state shared
 * between the command side and that thread. SACD tracks join the shared playlist as virtual paths
 * and play through PlayIndex, while library scans are merged into the stored album list.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Licensing;
using IxvoTo.Core.Models;

namespace IxvoTo.Player;

/// <summary>Live stream, SACD ISO, album library and licence commands.</summary>
public sealed partial class PlayerApp
{
    /// <summary>
    /// Cancellation for the running feed thread; null when no feed is running, which is how
    /// StopLive knows there is nothing to stop.
    /// </summary>
    private CancellationTokenSource? _liveCts;
    private Thread? _liveFeed;

    /// <summary>False when the word is not one of these commands.</summary>
    private bool ExecuteMedia(string[] w, string line)
    {
        // w always has at least one word here, because Execute returns early on a blank line.
        switch (w[0].ToLowerInvariant())
        {
            case "live": Live(w); return true;
            case "sacd": Sacd(w); return true;
            case "library": Library(w, line); return true;
            case "license": case "licence":
                _out.WriteLine(TrialGuard.StatusLine());
                _out.WriteLine($"licence: {(ProductLicense.IsLicensed ? "valid" : "none")} · trial {(TrialGuard.IsExpired ? "ended" : "active")}");
                return true;
            case "activate":
                if (w.Length < 3) { _out.WriteLine("activate EMAIL SERIAL"); return true; }
                var r = ProductLicense.TryActivate(w[1], w[2]);
                // Trial status is refreshed whatever the result; the line says activated only when
                // activation succeeds and the confirmation also passes, and the confirmation is
                // skipped once activation has failed.
                TrialGuard.NotifyLicenseChanged();
                _out.WriteLine((r.Success && TrialHardening.ConfirmActivatedLicense() ? "activated: " : "refused: ") + r.Message);
                return true;
            default:
                return false;
        }
    }

    // ---- live stream: raw float32 interleaved PCM from a file or standard input ----

    private void Live(string[] w)
    {
        if (w.Length < 4) { _out.WriteLine("live RATE CH PATH|-"); return; }
        // A non-numeric rate or channel count throws, and Execute's catch turns that into an error
        // line.
        var rate = int.Parse(w[1], CultureInfo.InvariantCulture);
        var channels = int.Parse(w[2], CultureInfo.InvariantCulture);
        // The source is opened before the old feed is stopped, so a bad path throws while the
        // current stream is still untouched.
        var source = w[3] == "-" ? Console.OpenStandardInput() : File.OpenRead(w[3]);
        StopLive();
        _engine.BeginTrackChange();
        _engine.OpenLiveStream(rate, channels, w[3] == "-" ? "stdin" : Path.GetFileName(w[3]), isLossySource: false);
        _engine.Play();
        // The token is captured in a local so the thread keeps its own token even after StopLive
        // or a later live command replaces _liveCts.
        var cts = _liveCts = new CancellationTokenSource();
        _liveFeed = new Thread(() => FeedLive(source, channels, cts.Token)) { IsBackground = true, Name = "live-feed" };
        _liveFeed.Start();
        _out.WriteLine($"live: {_engine.FormatLabel}");
    }

    private void FeedLive(Stream source, int channels, CancellationToken ct)
    {
        using (source)
        {
            // Room for 4096 frames of 4-byte floats; with 2 channels that is 2 * 4 * 4096 = 32768
            // bytes.
            var bytes = new byte[channels * 4 * 4096];
            var floats = MemoryMarshal.Cast<byte, float>(bytes.AsSpan());
            int n;
            // ReadFull fills the whole buffer unless the stream ends, so only the final block can
            // be short, and a zero-length read ends the loop.
            while (!ct.IsCancellationRequested && (n = ReadFull(source, bytes)) > 0)
            {
                // Trims a short read to whole frames: 30 bytes in stereo is 7 floats, 7 - 7 % 2 =
                // 6 floats, which is 3 frames; the partial frame is dropped.
                var pending = floats[..(n / 4 - n / 4 % channels)];
                while (!pending.IsEmpty && !ct.IsCancellationRequested)
                {
                    var frames = _engine.WriteLivePcm(pending);
                    // The engine took no frames, so the thread waits briefly for the ring to drain
                    // instead of spinning.
                    if (frames == 0) { Thread.Sleep(10); continue; }
                    // Skips the accepted frames, which are frames * channels floats.
                    pending = pending[(frames * channels)..];
                }
            }
        }
        // At the end of input the ring plays out, then the stream stops.
        while (!ct.IsCancellationRequested && _engine.IsLiveStream && _engine.LiveBufferedMs > 0)
            Thread.Sleep(20);
        // Only a natural end stops the stream and reports it; after cancellation, StopLive handles
        // the shutdown and message.
        if (!ct.IsCancellationRequested)
        {
            _engine.StopLiveStream();
            _out.WriteLine("live: ended");
        }
    }

    /// <summary>
    /// Loops because one Read may return fewer bytes than asked; the total is short only when the
    /// stream ends.
    /// </summary>
    private static int ReadFull(Stream s, byte[] buf)
    {
        var total = 0;
        int n;
        while (total < buf.Length && (n = s.Read(buf, total, buf.Length - total)) > 0) total += n;
        return total;
    }

    private void StopLive()
    {
        if (_liveCts is null) return;
        _liveCts.Cancel();
        // Waits at most one second; a feed still blocked in a read is left running, but its token
        // is already cancelled.
        _liveFeed?.Join(1000);
        _liveCts = null;
        // The engine may already have ended the stream, as after FeedLive's natural end, so
        // "stopped" is printed only when it was still live.
        if (!_engine.IsLiveStream) return;
        _engine.StopLiveStream();
        _out.WriteLine("live: stopped");
    }

    // ---- SACD ISO ----

    private void Sacd(string[] w)
    {
        if (w.Length < 2) { _out.WriteLine("sacd ISO [N [dsf]]"); return; }
        var iso = Path.GetFullPath(w[1]);
        // With just the ISO the tracks are listed, and this path is not trial-gated.
        if (w.Length == 2)
        {
            foreach (var t in SacdIsoService.ListTracks(iso))
                _out.WriteLine($"{Path.GetFileName(t.Path)}  {t.DisplayLine}  {t.DurationLabel}");
            return;
        }
        // Playing or extracting a track is gated under the trial restriction; listing above is
        // not.
        if (Refuse(TrialGuard.RestrictToLossyPlaylist)) return;
        var n = int.Parse(w[2], CultureInfo.InvariantCulture);
        var count = SacdIsoService.ListTracks(iso).Count;
        // Track numbers are 1-based and checked against the ISO's track count.
        if (n < 1 || n > count) { _out.WriteLine($"error: no track {n} on {Path.GetFileName(iso)} ({count} tracks)"); return; }
        if (w.Length > 3 && w[3].Equals("dsf", StringComparison.OrdinalIgnoreCase))
        {
            _out.WriteLine("dsf: " + SacdIsoService.EnsureTrackDsf(iso, n));
            return;
        }
        var virtualPath = SacdIsoService.MakeVirtualPath(iso, n);
        // An existing playlist entry is reused, so repeating the command does not grow the
        // playlist.
        var index = _playlist.IndexOf(virtualPath);
        if (index < 0) { _playlist.Add(virtualPath); index = _playlist.Count - 1; }
        PlayIndex(index);
    }

    // ---- album library ----

    private void Library(string[] w, string line)
    {
        if (Refuse(TrialGuard.LibraryDisabled)) return;
        if (w.Length > 2 && w[1].Equals("scan", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the directory from the raw line so it may contain spaces: it trims, drops the
            // 7 characters of "library", trims, and drops the 4 of "scan".
            var dir = line.Trim()[7..].Trim()[4..].Trim();
            if (!Directory.Exists(dir)) { _out.WriteLine($"error: not found: {dir}"); return; }
            // The scan is merged into the loaded store and saved; the output gives the albums
            // found, then the library total.
            var store = AlbumLibraryMemory.Load();
            var albums = AlbumLibraryMemory.ScanRoot(dir);
            AlbumLibraryMemory.MergeAlbums(store, albums, dir);
            AlbumLibraryMemory.Save(store);
            _out.WriteLine($"scanned {albums.Count} albums · {store.Albums.Count} in library");
            return;
        }
        var lib = AlbumLibraryMemory.Load();
        foreach (var a in lib.Albums)
            _out.WriteLine($"{a.Artist} — {a.Album} · {a.DetailLine}");
        _out.WriteLine($"{lib.Albums.Count} albums");
    }
}

using System.Buffers.Binary;
using System.Text;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Audio.JalsafenMedia;
using Xunit;

namespace IxvoTo.Core.Tests;

/// <summary>
/// Builds a small plain-DSD (3-in-14, not DST) stereo SACD image the way the Scarlet Book lays it
/// out: Master TOC at LSN 510 (SACDMTOC, then SACDText per language, SACD_Man at 519), the 2-channel
/// Area TOC (TWOCHTOC, SACDTRL1 start/length LSNs, SACDTRL2 times, SACDTTxt titles), then audio
/// sectors of header byte, packet infos, 3-byte frame infos (time code), audio and padding packets.
/// The file is sparse below LSN 510, so it takes little disk.
/// </summary>
[Collection(nameof(UserDirsCollection))]
public class SacdIsoTests : IDisposable
{
    private readonly string? _savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = TestAudio.TempDir();

    /// <summary>Extracted tracks go to $XDG_DATA_HOME/IxvoTo.Linux/sacd-cache/&lt;hash&gt;/.</summary>
    public SacdIsoTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    private string CacheRoot => Path.Combine(_dataHome, "IxvoTo.Linux", "sacd-cache");

    private const int Sector = 2048, FrameBytes = 2 * 4704, AudioPerSector = FrameBytes * 3 / 14;
    private const uint AreaLsn = 540, AudioLsn = 560;

    /// <summary>Interleaved MSB-first DSD64 (ch0 byte, ch1 byte): a first-order sigma-delta of a sine.</summary>
    private static byte[] Dsd(int frames, double hz)
    {
        var data = new byte[frames * FrameBytes];
        for (int c = 0; c < 2; c++)
        {
            double integ = 0, y = 0;
            for (int i = 0; i < data.Length / 2; i++)
            {
                int b = 0;
                for (int k = 0; k < 8; k++)
                {
                    long n = i * 8L + k;
                    integ += 0.5 * Math.Sin(2 * Math.PI * hz * (c + 1) * n / 2_822_400) - y;
                    y = integ >= 0 ? 1 : -1;
                    b = (b << 1) | (y > 0 ? 1 : 0);
                }
                data[2 * i + c] = (byte)b;
            }
        }
        return data;
    }

    /// <summary>Writes one track's audio sectors (2016 audio bytes each, so 3 frames fill 14 sectors).</summary>
    private static void WriteAudio(FileStream fs, uint lsn, byte[] audio, int firstFrame)
    {
        var sec = new byte[Sector];
        for (int a0 = 0; a0 < audio.Length; a0 += AudioPerSector)
        {
            Array.Clear(sec);
            var pieces = new List<(int At, int Len, bool Start)>();
            for (int p = a0; p < a0 + AudioPerSector;)
            {
                int end = Math.Min(a0 + AudioPerSector, (p / FrameBytes + 1) * FrameBytes);
                pieces.Add((p, end - p, p % FrameBytes == 0));
                p = end;
            }
            int starts = pieces.Count(x => x.Start), packets = pieces.Count + 1;
            int o = 0;
            sec[o++] = (byte)((packets << 5) | (starts << 2)); // packet_info_count, frame_info_count, dst 0
            int pad = Sector - (1 + 2 * packets + 3 * starts + AudioPerSector);
            foreach (var x in pieces)
            {
                sec[o++] = (byte)((x.Start ? 0x80 : 0) | (2 << 3) | (x.Len >> 8)); // audio
                sec[o++] = (byte)x.Len;
            }
            sec[o++] = (byte)((7 << 3) | (pad >> 8)); // padding
            sec[o++] = (byte)pad;
            foreach (var x in pieces.Where(x => x.Start))
            {
                int f = firstFrame + x.At / FrameBytes; // time code mm:ss:ff of the frame
                sec[o++] = (byte)(f / 75 / 60); sec[o++] = (byte)(f / 75 % 60); sec[o++] = (byte)(f % 75);
            }
            foreach (var x in pieces) { Array.Copy(audio, x.At, sec, o, x.Len); o += x.Len; }
            fs.Position = (long)lsn++ * Sector;
            fs.Write(sec);
        }
    }

    private static void Ascii(byte[] b, int at, string s) => Encoding.ASCII.GetBytes(s).CopyTo(b, at);

    /// <summary>Two tracks: 6 frames (28 sectors) and 3 frames (14 sectors).</summary>
    internal static (string Iso, byte[][] Audio) BuildIso(byte frameFormat = 2)
    {
        var audio = new[] { Dsd(6, 1000), Dsd(3, 500) };
        var iso = Path.Combine(TestAudio.TempDir(), "disc.iso");
        using var fs = File.Create(iso);

        var mtoc = new byte[10 * Sector];
        Ascii(mtoc, 0, "SACDMTOC");
        mtoc[8] = 1; mtoc[9] = 20;                                      // version 1.20
        BinaryPrimitives.WriteUInt16BigEndian(mtoc.AsSpan(16), 1);      // album set size
        BinaryPrimitives.WriteUInt16BigEndian(mtoc.AsSpan(18), 1);      // album sequence number
        BinaryPrimitives.WriteUInt32BigEndian(mtoc.AsSpan(64), AreaLsn); // 2ch area TOC-1 start
        BinaryPrimitives.WriteUInt32BigEndian(mtoc.AsSpan(68), AreaLsn + 8); // 2ch area TOC-2 start
        BinaryPrimitives.WriteUInt16BigEndian(mtoc.AsSpan(84), 4);      // 2ch area TOC size
        mtoc[128] = 1;                                                  // text channel count
        Ascii(mtoc, 136, "en"); mtoc[138] = 2;                          // locale: ISO 8859-1
        int t = Sector;                                                 // SACDText (first language)
        Ascii(mtoc, t, "SACDText");
        Ascii(mtoc, t + 64, "Test Album\0");
        Ascii(mtoc, t + 80, "Test Artist\0");
        BinaryPrimitives.WriteUInt16BigEndian(mtoc.AsSpan(t + 16), 64); // album title
        BinaryPrimitives.WriteUInt16BigEndian(mtoc.AsSpan(t + 20), 80); // album artist
        Ascii(mtoc, 9 * Sector, "SACD_Man");
        fs.Position = 510L * Sector;
        fs.Write(mtoc);

        var area = new byte[4 * Sector];
        Ascii(area, 0, "TWOCHTOC");
        area[8] = 1; area[9] = 20;
        BinaryPrimitives.WriteUInt16BigEndian(area.AsSpan(10), 4);      // area TOC size in sectors
        area[20] = 4;                                                   // fs code: 64 × 44.1 kHz
        area[21] = frameFormat;                                         // 2: DSD 3-in-14, 0: DST
        area[32] = 2;                                                   // channel count
        area[69] = 2;                                                   // track count
        uint len1 = (uint)(audio[0].Length / AudioPerSector), len2 = (uint)(audio[1].Length / AudioPerSector);
        BinaryPrimitives.WriteUInt32BigEndian(area.AsSpan(72), AudioLsn);                    // track area start
        BinaryPrimitives.WriteUInt32BigEndian(area.AsSpan(76), AudioLsn + len1 + len2 - 1); // track area end
        int s = Sector;
        Ascii(area, s, "SACDTRL1");
        BinaryPrimitives.WriteUInt32BigEndian(area.AsSpan(s + 8), AudioLsn);
        BinaryPrimitives.WriteUInt32BigEndian(area.AsSpan(s + 12), AudioLsn + len1);
        BinaryPrimitives.WriteUInt32BigEndian(area.AsSpan(s + 8 + 1020), len1);
        BinaryPrimitives.WriteUInt32BigEndian(area.AsSpan(s + 12 + 1020), len2);
        s += Sector;
        Ascii(area, s, "SACDTRL2");                                     // start and length times
        area[s + 8 + 4 + 2] = 6;
        area[s + 8 + 1020 + 2] = 6; area[s + 12 + 1020 + 2] = 3;
        s += Sector;
        Ascii(area, s, "SACDTTxt");
        BinaryPrimitives.WriteUInt16BigEndian(area.AsSpan(s + 8), 64);  // track 1 text; track 2 none
        area[s + 64] = 2;                                               // two text items
        area[s + 68] = 1; Ascii(area, s + 70, "First Light\0\0");      // title
        area[s + 83] = 2; Ascii(area, s + 85, "The Players\0");        // performer
        fs.Position = AreaLsn * Sector;
        fs.Write(area);
        fs.Position = (AreaLsn + 8) * Sector;                           // TOC-2 copy
        fs.Write(area);

        WriteAudio(fs, AudioLsn, audio[0], 0);
        WriteAudio(fs, AudioLsn + len1, audio[1], 6);
        return (iso, audio);
    }

    [Fact]
    public void PlainDsdIsoListsItsTracksAndExtractsTheDsdBytes()
    {
        var (iso, audio) = BuildIso();

        var tracks = SacdIsoService.ListTracks(iso);
        Assert.Equal(2, tracks.Count);
        Assert.Equal(("First Light", "The Players"), (tracks[0].Title, tracks[0].Artist));
        Assert.Equal(("Track 02", "Test Artist"), (tracks[1].Title, tracks[1].Artist));
        Assert.Equal(TimeSpan.FromSeconds(6 / 75.0), tracks[0].Duration);
        Assert.EndsWith("disc.iso#sacd:2ch:2", tracks[1].Path);

        var dsf = SacdIsoService.EnsureTrackDsf(iso, 1);
        try
        {
            Assert.Equal(Path.Combine(CacheRoot, Path.GetFileName(Path.GetDirectoryName(dsf))!, "track_01.dsf"), dsf);
            var b = File.ReadAllBytes(dsf);
            Assert.Equal("DSD ", Encoding.ASCII.GetString(b, 0, 4));
            Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(52)));
            Assert.Equal(6UL * 4704 * 8, BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(64)));
            // DSF: 4096-byte blocks per channel, LSB-first; the disc is byte-interleaved, MSB-first.
            for (int i = 0; i < audio[0].Length / 2; i++)
                for (int c = 0; c < 2; c++)
                {
                    byte want = audio[0][2 * i + c], got = b[92 + (i / 4096 * 2 + c) * 4096 + i % 4096];
                    byte mirrored = 0;
                    for (int k = 0; k < 8; k++) mirrored |= (byte)(((got >> k) & 1) << (7 - k));
                    if (mirrored != want) Assert.Fail($"ch{c} byte {i}: {mirrored:x2} != {want:x2}");
                }
        }
        finally { Directory.Delete(Path.GetDirectoryName(iso)!, recursive: true); }
    }

    [Fact]
    public void PlayableTrackIsAWavOfTheTone()
    {
        var (iso, _) = BuildIso();

        var wav = SacdIsoService.EnsureTrackPlayable(iso, 2);
        try
        {
            Assert.Equal(Path.Combine(CacheRoot, Path.GetFileName(Path.GetDirectoryName(wav))!, "track_02.44100.s16.wav"), wav);
            var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(wav);
            Assert.NotNull(r);
            Assert.Equal((44_100, 2, 16), (r!.SampleRate, r.Channels, r.BitsPerSample));
            int frames = r.Interleaved.Length / 4;
            Assert.InRange(frames, 3 * 588 - 64, 3 * 588);
            // Channel 0 carries a 500 Hz sine at half scale: its RMS after the filter settles is about 0.35.
            double sq = 0;
            for (int i = frames / 2; i < frames; i++)
                sq += Math.Pow(BitConverter.ToInt16(r.Interleaved, i * 4) / 32768.0, 2);
            Assert.InRange(Math.Sqrt(sq / (frames - frames / 2)), 0.25, 0.45);
        }
        finally { Directory.Delete(Path.GetDirectoryName(iso)!, recursive: true); }
    }

    [Fact]
    public void DstDiscNamesSacdExtractWhenItIsMissing()
    {
        if (SacdIsoService.HasSacdExtractFallback) return; // the optional tool decodes DST instead
        var (iso, _) = BuildIso(frameFormat: 0);

        Assert.Equal(2, SacdIsoService.ListTracks(iso).Count);
        var ex = Assert.Throws<InvalidOperationException>(() => SacdIsoService.EnsureTrackPlayable(iso, 1));
        Assert.StartsWith("This SACD stereo area is DST-compressed. Install sacd/sacd_extract", ex.Message);
        Directory.Delete(Path.GetDirectoryName(iso)!, recursive: true);
    }
}

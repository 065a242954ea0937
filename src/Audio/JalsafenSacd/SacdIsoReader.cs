/*
 * Reads raw 2048-byte sectors from an SACD disc image by logical sector number and parses the
 * master TOC and stereo area TOC into disc and track metadata. The constructor opens one stream
 * that every read seeks and reads, so calls must not overlap. A known file length bounds every
 * read, and an unknown one (0) turns the check off. ParseStereoDisc reads the master TOC at sector
 * 510, finds the area TOC from it, then walks the area's sub-sectors by their eight-byte tags to
 * gather track start sectors, lengths, times and text. LooksLikeSacd is a separate quick test that
 * opens its own stream.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenSacd;

/// <summary>Read-only SACD ISO reader with LSN sector reads.</summary>
public sealed class SacdIsoReader : IDisposable
{
    private const int SectorSize = 2048;
    private const int SectorsPerRead = 112;
    private const uint MasterTocStartLsn = 510;
    private const int MasterTocSectors = 10;
    private const int FrameFormatDst = 0;

    private readonly FileStream _fs;
    private readonly string _path;
    /// <summary>
    /// File length in bytes, or 0 when it could not be found; 0 disables the past-end checks.
    /// </summary>
    private readonly long _length;
    private bool _disposed;

    public SacdIsoReader(string path)
    {
        _path = path;
        // Network / FUSE trees use buffered I/O.
        var fuseOverride = PathSecurity.LooksLikeNetworkOrFusePath(path);
        _fs = PathSecurity.OpenMediaReadStream(path, fuseOverride, preferSequential: true);
        try { _length = _fs.Length; }
        catch { _length = 0; }

        // Some streams report no length, so seeking to the end supplies it, and the position goes
        // back to 0.
        if (_length <= 0)
        {
            try
            {
                _fs.Seek(0, SeekOrigin.End);
                _length = _fs.Position;
                _fs.Seek(0, SeekOrigin.Begin);
            }
            catch
            {
                // ignore; LSN bounds checks will be skipped when length unknown
            }
        }
    }

    public string Path => _path;
    public long Length => _length;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _fs.Dispose();
    }

    /// <summary>
    /// Returns a new array of count × 2048 bytes starting at sector lsn, with count from 1 to 112
    /// (at most 229376 bytes). Example: lsn 510 and count 10 read bytes 1044480 through 1064959.
    /// </summary>
    public byte[] ReadSectors(uint lsn, int count)
    {
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count));
        if (count > SectorsPerRead)
            throw new ArgumentOutOfRangeException(nameof(count), "sector read too large");

        // lsn is widened to long before multiplying, so large sector numbers do not overflow 32
        // bits.
        var offset = lsn * (long)SectorSize;
        var need = count * SectorSize;
        // Never read past file end when length is known.
        if (offset < 0)
            throw new InvalidDataException($"SACD LSN {lsn}+{count} past end of ISO");
        // This check applies only when the length is known.
        if (_length > 0 && offset + need > _length)
            throw new InvalidDataException($"SACD LSN {lsn}+{count} past end of ISO");
        var buf = new byte[need];
        ReadAt(offset, buf, 0, need);
        return buf;
    }

    /// <summary>
    /// Follows the same bounds rules as ReadSectors but fills a caller's buffer and has no
    /// 112-sector cap; dest must hold count × 2048 bytes from destOffset.
    /// </summary>
    public void ReadSectorsInto(uint lsn, int count, byte[] dest, int destOffset = 0)
    {
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count));
        var need = count * SectorSize;
        if (dest.Length - destOffset < need)
            throw new ArgumentException("dest too small");
        var offset = lsn * (long)SectorSize;
        if (offset < 0)
            throw new InvalidDataException($"SACD LSN {lsn}+{count} past end of ISO");
        if (_length > 0 && offset + need > _length)
            throw new InvalidDataException($"SACD LSN {lsn}+{count} past end of ISO");
        ReadAt(offset, dest, destOffset, need);
    }

    /// <summary>
    /// Reads exactly need bytes from offset, looping because one read may return fewer bytes than
    /// asked.
    /// </summary>
    private void ReadAt(long offset, byte[] dest, int destOffset, int need)
    {
        _fs.Seek(offset, SeekOrigin.Begin);
        var total = 0;
        var retries = 0;
        while (total < need)
        {
            var read = _fs.Read(dest, destOffset + total, need - total);
            // A zero-byte read is retried after 50, 100, then 150 ms, re-seeking to the first
            // unread byte. Any successful read resets the count, so only four zero reads in a row
            // throw.
            if (read <= 0)
            {
                // Up to three short retries (intermittent ISO read errors).
                if (++retries <= 3)
                {
                    Thread.Sleep(50 * retries);
                    _fs.Seek(offset + total, SeekOrigin.Begin);
                    continue;
                }

                throw new EndOfStreamException(
                    $"SACD ISO truncated mid-sector (got {total}/{need} @ LSN offset {offset})");
            }

            total += read;
            retries = 0;
        }
    }

    /// <summary>
    /// Returns true only if the eight bytes at sector 510 read "SACDMTOC"; any failure to open,
    /// seek or read yields false instead of an exception.
    /// </summary>
    public static bool LooksLikeSacd(string path)
    {
        try
        {
            // Skip files too short to hold the master TOC.
            using var fs = PathSecurity.OpenMediaReadStream(path, null, preferSequential: false);
            var fileLen = 0L;
            try { fileLen = fs.Length; } catch { }
            // The 510 sectors before the master TOC plus its 10 sectors.
            const long minSacdBytes = 520L * SectorSize;
            // A length of 0 means unknown, so the signature read still decides.
            if (fileLen > 0 && fileLen < minSacdBytes)
                return false;

            fs.Seek(MasterTocStartLsn * (long)SectorSize, SeekOrigin.Begin);
            Span<byte> sig = stackalloc byte[8];
            var n = 0;
            while (n < 8)
            {
                var r = fs.Read(sig[n..]);
                if (r <= 0)
                {
                    return false;
                }
                n += r;
            }
            return AsciiEquals(sig, "SACDMTOC");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds SacdDiscInfo from the master TOC and the area TOC it points to. Throws
    /// InvalidDataException when a signature is missing, the area is not 2-channel, the track count
    /// is 0, or a multi-track area lacks a track list.
    /// </summary>
    public SacdDiscInfo ParseStereoDisc()
    {
        var mtoc = ReadSectors(MasterTocStartLsn, MasterTocSectors);
        if (!AsciiEquals(mtoc.AsSpan(0, 8), "SACDMTOC"))
            throw new InvalidDataException("Not a Scarlet Book SACD ISO (missing SACDMTOC)");

        // The area TOC's start sector (big-endian, byte 64) and its length in sectors (byte 84)
        // come from the master TOC.
        var areaStart = ReadU32Be(mtoc, 64);
        var areaLen = ReadU16Be(mtoc, 84);
        if (areaStart == 0 || areaLen == 0 || areaLen > ScarletBook.MaxAreaTocSectors)
            throw new InvalidDataException("SACD ISO has no stereo (2ch) area TOC");

        var albumTitle = "";
        var albumArtist = "";
        var discTitle = "";
        var discArtist = "";
        if (mtoc.Length >= 4096)
        {
            // Disc text sits in the master TOC's second sector, and each field is reached through
            // a big-endian offset measured from that sector's start.
            var sacdText = mtoc.AsSpan(SectorSize, 8);
            if (AsciiEquals(sacdText, "SACDText"))
            {
                const int t0 = SectorSize; // first text sector
                albumTitle = ReadTextAt(mtoc, t0, ReadU16Be(mtoc, t0 + 16));
                albumArtist = ReadTextAt(mtoc, t0, ReadU16Be(mtoc, t0 + 20));
                discTitle = ReadTextAt(mtoc, t0, ReadU16Be(mtoc, t0 + 32));
                discArtist = ReadTextAt(mtoc, t0, ReadU16Be(mtoc, t0 + 36));
            }
        }

        var area = ReadSectors(areaStart, areaLen);
        // Either area tag passes here, but the channel check below limits parsing to 2-channel
        // areas.
        if (!AsciiEquals(area.AsSpan(0, 8), "TWOCHTOC") && !AsciiEquals(area.AsSpan(0, 8), "MULCHTOC"))
            throw new InvalidDataException("Invalid area TOC (expected TWOCHTOC)");

        // The area size at byte 10 is used when it lies in 1..areaLen; otherwise the whole read
        // length is scanned.
        var areaSize = ReadU16Be(area, 10);
        if (areaSize == 0 || areaSize > areaLen)
            areaSize = areaLen;
        // The low nibble of byte 21 is the frame format, where 0 means DST coding (see
        // FrameFormatDst).
        var frameFormat = area[21] & 0x0F;
        var channelCount = area[32];
        var trackCount = (int)area[69];
        var inTrackStart = ReadU32Be(area, 72);
        var inTrackEnd = ReadU32Be(area, 76);

        if (channelCount != 2)
            throw new InvalidDataException($"Stereo area expected 2 channels, got {channelCount}");
        if (trackCount <= 0)
            throw new InvalidDataException($"Bad track_count {trackCount}");

        var trackStarts = new uint[trackCount];
        var trackLengths = new uint[trackCount];
        var titles = new string[trackCount];
        var performers = new string[trackCount];
        var durations = new TimeSpan[trackCount];

        // The scan starts at the area's second sector and advances by each recognized tag's size
        // in sectors; the first unknown tag, or the area's end, stops it.
        var off = SectorSize;
        var areaBytes = Math.Min(area.Length, (int)areaSize * SectorSize);
        while (off + 8 <= areaBytes)
        {
            var magic = Encoding.ASCII.GetString(area, off, 8);
            if (magic == "SACDTTxt")
            {
                ParseTrackTextSector(area, off, trackCount, titles, performers);
                off += SectorSize;
                continue;
            }
            if (magic == "SACD_IGL")
            {
                off += SectorSize * 2;
                continue;
            }
            if (magic == "SACD_ACC")
            {
                off += SectorSize * 32;
                continue;
            }
            if (magic == "SACDTRL1")
            {
                for (var i = 0; i < trackCount; i++)
                {
                    // Start sectors are four-byte entries from offset 8, and lengths start 1020
                    // bytes later. That leaves room for 255 entries, which the one-byte track
                    // count cannot exceed.
                    trackStarts[i] = ReadU32Be(area, off + 8 + i * 4);
                    trackLengths[i] = ReadU32Be(area, off + 8 + 1020 + i * 4);
                }
                off += SectorSize;
                continue;
            }
            if (magic == "SACDTRL2")
            {
                for (var i = 0; i < trackCount; i++)
                {
                    var marker = off + 8 + 1020 + i * 4;
                    if (marker + 3 > area.Length) break;
                    var mm = area[marker];
                    var ss = area[marker + 1];
                    var ff = area[marker + 2];
                    // Times are minutes, seconds and 1/75-second frames; for example, 3, 25, 30
                    // gives 205.4 s.
                    durations[i] = TimeSpan.FromSeconds(mm * 60.0 + ss + ff / 75.0);
                }
                off += SectorSize;
                continue;
            }
            break;
        }

        // Only the first track's entry is checked to decide whether a SACDTRL1 sector was found.
        var hasTrl1 = trackStarts[0] != 0 || trackLengths[0] != 0;
        if (!hasTrl1 && trackCount == 1)
        {
            trackStarts[0] = inTrackStart;
            // The end is inclusive: start 1000 and end 1999 give 1000 sectors.
            trackLengths[0] = inTrackEnd >= inTrackStart ? inTrackEnd - inTrackStart + 1 : 0;
        }
        else if (!hasTrl1)
        {
            throw new InvalidDataException("SACD stereo area missing SACDTRL1 track list");
        }

        var tracks = new List<SacdTrackInfo>(trackCount);
        for (var i = 0; i < trackCount; i++)
        {
            // Missing titles become "Track 01", "Track 02" and so on, while missing performers
            // stay empty.
            var title = string.IsNullOrWhiteSpace(titles[i]) ? $"Track {i + 1:D2}" : titles[i].Trim();
            var perf = string.IsNullOrWhiteSpace(performers[i]) ? "" : performers[i].Trim();
            var dur = durations[i];
            if (dur <= TimeSpan.Zero && trackLengths[i] > 0)
                dur = TimeSpan.Zero;
            tracks.Add(new SacdTrackInfo
            {
                TrackNumber = i + 1,
                Title = title,
                Performer = perf,
                Duration = dur,
                StartLsn = trackStarts[i],
                LengthLsn = trackLengths[i],
            });
        }

        return new SacdDiscInfo
        {
            AlbumTitle = albumTitle,
            AlbumArtist = albumArtist,
            DiscTitle = discTitle,
            DiscArtist = discArtist,
            IsDstEncoded = frameFormat == FrameFormatDst,
            FrameFormat = frameFormat,
            ChannelCount = channelCount,
            AreaTrackStartLsn = inTrackStart,
            AreaTrackEndLsn = inTrackEnd,
            Tracks = tracks,
        };
    }

    /// <summary>
    /// Fills titles and performers from a SACDTTxt sector. A table of big-endian two-byte offsets
    /// at byte 8, one per track, points within the sector to that track's text block, and an offset
    /// of 0 means no text. A block holds an item-count byte and three more header bytes, then items
    /// made of a type byte, one more byte and a NUL-ended string, with zero padding between items.
    /// </summary>
    private static void ParseTrackTextSector(byte[] area, int sectorBase, int trackCount, string[] titles, string[] performers)
    {
        const int byteOffset = 8;
        for (var t = 0; t < trackCount; t++)
        {
            var tp = sectorBase + byteOffset + t * 2;
            if (tp + 2 > area.Length) break;
            var position = ReadU16Be(area, tp);
            if (position == 0) continue;
            var abs = sectorBase + position;
            // Requires room for the four-byte block header.
            if (abs + 4 >= area.Length) continue;

            var tCount = area[abs];
            abs += 4;
            for (var i = 0; i < tCount && abs + 2 < area.Length; i++)
            {
                var type = area[abs];
                abs += 2;
                if (abs >= area.Length) break;
                // An item whose text starts with zero is skipped past its padding but still counts
                // toward tCount.
                if (area[abs] == 0)
                {
                    while (abs < area.Length && area[abs] == 0) abs++;
                    continue;
                }
                var text = ReadCString(area, abs);

                // type 1 => title, type 2 => performer; first wins
                if (type == ScarletBook.TrackTypeTitle && string.IsNullOrEmpty(titles[t]))
                    titles[t] = text;
                else if (type == ScarletBook.TrackTypePerformer && string.IsNullOrEmpty(performers[t]))
                    performers[t] = text;

                while (abs < area.Length && area[abs] != 0) abs++;
                while (abs < area.Length && area[abs] == 0) abs++;
            }
        }
    }

    /// <summary>
    /// Reads text at a position relative to sectorBase; position 0 or a spot outside data gives an
    /// empty string.
    /// </summary>
    private static string ReadTextAt(byte[] data, int sectorBase, int position)
    {
        if (position <= 0) return "";
        var abs = sectorBase + position;
        if (abs < 0 || abs >= data.Length) return "";
        return ReadCString(data, abs);
    }

    /// <summary>
    /// Decodes bytes up to the next NUL, or the array end, as Latin-1 with one char per byte.
    /// Control characters are dropped except whitespace ones such as tab and newline, which become
    /// spaces; DEL is dropped and the result is trimmed.
    /// </summary>
    private static string ReadCString(byte[] data, int offset)
    {
        var end = offset;
        while (end < data.Length && data[end] != 0)
            end++;
        if (end <= offset) return "";
        var raw = Encoding.Latin1.GetString(data, offset, end - offset);
        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            if (c >= ' ' && c != 127)
                sb.Append(c);
            else if (char.IsWhiteSpace(c))
                sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Big-endian read; AsSpan throws if fewer bytes remain than the value needs.
    /// </summary>
    private static uint ReadU32Be(byte[] b, int o) =>
        BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o, 4));

    private static ushort ReadU16Be(byte[] b, int o) =>
        BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(o, 2));

    /// <summary>
    /// Prefix match: true if span starts with the ASCII bytes of ascii, ignoring any bytes after
    /// them.
    /// </summary>
    private static bool AsciiEquals(ReadOnlySpan<byte> span, string ascii)
    {
        if (span.Length < ascii.Length)
            return false;
        for (var i = 0; i < ascii.Length; i++)
        {
            if (span[i] != (byte)ascii[i])
                return false;
        }

        return true;
    }
}

/// <summary>
/// StartLsn and LengthLsn are in 2048-byte sectors, and TrackNumber is 1-based.
/// </summary>
public sealed class SacdTrackInfo
{
    public int TrackNumber { get; init; }
    public string Title { get; init; } = "";
    public string Performer { get; init; } = "";
    public TimeSpan Duration { get; init; }
    public uint StartLsn { get; init; }
    public uint LengthLsn { get; init; }
}

public sealed class SacdDiscInfo
{
    public string AlbumTitle { get; init; } = "";
    public string AlbumArtist { get; init; } = "";
    public string DiscTitle { get; init; } = "";
    public string DiscArtist { get; init; } = "";
    /// <summary>
    /// Falls back from album title to disc title to the literal "SACD", and BestArtist does the
    /// same for artists.
    /// </summary>
    public string BestAlbum =>
        !string.IsNullOrWhiteSpace(AlbumTitle) ? AlbumTitle
        : !string.IsNullOrWhiteSpace(DiscTitle) ? DiscTitle
        : "SACD";
    public string BestArtist =>
        !string.IsNullOrWhiteSpace(AlbumArtist) ? AlbumArtist
        : !string.IsNullOrWhiteSpace(DiscArtist) ? DiscArtist
        : "SACD";
    /// <summary>True if frame_format == 0 (DST).</summary>
    public bool IsDstEncoded { get; init; }
    public int FrameFormat { get; init; }
    public int ChannelCount { get; init; }
    public uint AreaTrackStartLsn { get; init; }
    public uint AreaTrackEndLsn { get; init; }
    public IReadOnlyList<SacdTrackInfo> Tracks { get; init; } = Array.Empty<SacdTrackInfo>();
}

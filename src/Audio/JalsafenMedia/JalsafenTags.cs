/*
 * Reads title, artist, album artist, album, lyrics, ReplayGain values, embedded cover art and
 * basic stream format from audio files, choosing a parser by file extension in Read. The FLAC
 * reader walks a file stream; the ID3v2, MP4, Ogg and WAV/RIFF INFO readers parse a buffer read
 * from the file; WavPack tags come from JalsafenWavPackDecoder.ReadTags. Each reader returns a
 * nullable Info. The FLAC and Ogg paths share the Vorbis comment parser, and the ID3 and MP4
 * helpers fill ref locals where the first value found for a field wins. Read then fills missing
 * format fields from a PCM probe, with a per-thread depth counter so a probe that calls back into
 * Read gets an empty result instead of recursing.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// JalsafenTags — lecture des métadonnées : FLAC (Vorbis + PICTURE), MP3 ID3v2.3/2.4 (+ ID3v1), MP4/M4A (ilst + covr),
/// Ogg/Opus comments, WAV/AIFF LIST INFO.
/// </summary>
public static class JalsafenTags
{
    /// <summary>
    /// Anti-récursion : <see cref="Read"/> peut retomber sur <see cref="JalsafenPcmDecoder.TryProbePublic"/>
    /// qui rappelle <c>JalsafenTags.Read</c>.
    /// </summary>
    [ThreadStatic] private static int _readDepth;

    /// <param name="includePicture">
    /// False = ignore FLAC PICTURE and ID3 APIC bytes (huge alloc + GDI crash risk on big MP3 covers during library scan).
    /// </param>
    public static Info Read(string path, bool includePicture = true)
    {
        // The path goes through PathSecurity validation first; a null result becomes an empty
        // string, so the next check returns an empty Info without touching the file.
        path = IxvoTo.Core.Security.PathSecurity.TryValidateMediaFile(path, true)
               ?? "";
        if (path.Length == 0) return new Info();

        // The counter is per thread because of ThreadStatic. Only a nested call on the same
        // thread, such as one made from TryProbePublic during the fallback below, is cut short
        // with an empty Info; other threads reading in parallel are not affected.
        if (_readDepth > 0) return new Info();

        // Incremented before the try and decremented in its finally block, so the depth returns to
        // its prior value even when a reader throws.
        _readDepth++;
        // Any exception from a reader or from the probe is caught and turned into an empty Info,
        // so malformed files do not surface parse errors to callers.
        try
        {
        // Dispatch is on the lower-cased extension only, not on file content; an unlisted
        // extension gives null here.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var tags = ext switch
        {
            ".flac" => ReadFlac(path, includePicture),
            ".mp3" => ReadId3v2File(path, includePicture),
            ".m4a" or ".mp4" or ".m4b" => ReadMp4(path, includePicture),
            ".opus" or ".oga" or ".ogg" => ReadOggComments(path),
            ".wv" => ReadWavPackTags(path),
            ".wav" or ".aif" or ".aiff" or ".aifc" or ".rf64" or ".wave" => ReadWavAiffTags(path),
            _ => null
        };
        // The merge that follows keeps every tag value and takes a probe value only for a format
        // field that is still zero or negative. Because Info is init-only, the merge builds a new
        // instance and copies each field by hand, so a property added to Info must also be copied
        // there.
        tags ??= new Info();

        // Complète format / durée via JalsafenPcmDecoder quand les tags ne les fournissent pas
        // (ex. WAV / DSF sans en-tête exploitable ici).
        if (tags.SampleRate <= 0 || tags.DurationSeconds <= 0 || tags.BitsPerSample <= 0)
            if (JalsafenPcmDecoder.TryProbePublic(path, out var sr, out var ch, out var bits, out var dur))
                tags = new Info
                {
                    Title = tags.Title,
                    Artist = tags.Artist,
                    AlbumArtist = tags.AlbumArtist,
                    Album = tags.Album,
                Lyrics = tags.Lyrics,
                    TrackGainDb = tags.TrackGainDb,
                    AlbumGainDb = tags.AlbumGainDb,
                    TrackPeak = tags.TrackPeak,
                    AlbumPeak = tags.AlbumPeak,
                    PictureData = tags.PictureData,
                    PictureMime = tags.PictureMime,
                    SampleRate = tags.SampleRate > 0 ? tags.SampleRate : sr,
                    Channels = tags.Channels > 0 ? tags.Channels : ch,
                    BitsPerSample = tags.BitsPerSample > 0 ? tags.BitsPerSample : bits,
                    DurationSeconds = tags.DurationSeconds > 0 ? tags.DurationSeconds : dur,
                    EngineLabel = tags.EngineLabel
                };

        return tags;
        }
        catch { return new Info(); }
        finally { _readDepth--; }
    }

    /// <summary>
    /// Init-only result. Null text, gain or picture fields mean the tag was absent, and zero in the
    /// format fields means unknown, which is the condition Read uses to call the PCM probe.
    /// </summary>
    public sealed class Info
    {
        public string? Title { get; init; }
        public string? Artist { get; init; }
        public string? AlbumArtist { get; init; }
        public string? Album { get; init; }
        public string? Lyrics { get; init; }
        /// <summary>
        /// Gains come from strings such as "-6.48 dB" through ParseDb; a value written with a comma
        /// decimal separator stays null.
        /// </summary>
        public float? TrackGainDb { get; init; }
        public float? AlbumGainDb { get; init; }
        public float? TrackPeak { get; init; }
        public float? AlbumPeak { get; init; }
        /// <summary>
        /// Raw image bytes as stored in the file. The Ogg, WAV/AIFF and WavPack readers never set
        /// this field, and it also stays null whenever includePicture is false.
        /// </summary>
        public byte[]? PictureData { get; init; }
        public string? PictureMime { get; init; }
        /// <summary>
        /// SampleRate, Channels and BitsPerSample are set by the FLAC STREAMINFO block, and the
        /// first two also by MP4 sample entries; other readers leave them zero for the probe.
        /// </summary>
        public int SampleRate { get; init; }
        public int Channels { get; init; }
        public int BitsPerSample { get; init; }
        /// <summary>
        /// Set from the total sample count by the FLAC reader; for other formats only the probe in
        /// Read fills it.
        /// </summary>
        public double DurationSeconds { get; init; }

        /// <summary>Libellé du lecteur de tags qui a produit ces données.</summary>
        public string EngineLabel { get; init; } = "JalsafenTags";
    }

    // ── FLAC ──────────────────────────────────────────────────────────────
    private static Info? ReadFlac(string path, bool includePicture = true)
    {
        // FLAC is read as a stream, one metadata block at a time, so skipped picture blocks are
        // never loaded into memory.
        using var fs = IxvoTo.Core.Security.PathSecurity.OpenMediaReadStream(path, null, false);
        var sig = new byte[4];
        if (ReadFully(fs, sig, 0, 4) < 4) return null;
        // A leading ID3v2 tag is skipped: its 10-byte header holds a synchsafe body size at offset
        // 6, and after seeking past that body the next four bytes must be the FLAC marker.
        if (sig[0] == 'I' && sig[1] == 'D' && sig[2] == '3') // ID3 then fLaC
        {
            var h = new byte[10];
            Buffer.BlockCopy(sig, 0, h, 0, 4);
            if (ReadFully(fs, h, 4, 6) < 6) return null;
            int sz = Synchsafe(h, 6);
            fs.Seek(sz, SeekOrigin.Current);
            if (ReadFully(fs, sig, 0, 4) < 4) return null;
        }
        // Without the fLaC marker the file is not parsed as FLAC, and null lets Read fall back to
        // the probe.
        if (sig[0] != 'f' || sig[1] != 'L' || sig[2] != 'a' || sig[3] != 'C') return null;

        string? title = null, artist = null, albumArtist = null, album = null, lyrics = null;
        float? trackGain = null, albumGain = null, trackPeak = null, albumPeak = null;
        byte[]? pic = null;
        string? picMime = null;
        int sampleRate = 0, channels = 0, bits = 0;
        long totalSamples = 0;

        // Caps the walk at 256 metadata blocks even if no block ever sets the last-block flag.
        int guard = 0;
        while (guard++ < 256)
        {
            var hdr = new byte[4];
            if (ReadFully(fs, hdr, 0, 4) < 4) break;
            // Block header: bit 7 is the last-block flag, the low 7 bits the type, then a 24-bit
            // big-endian length. For example 84 00 00 28 is the last block, type 4
            // (VORBIS_COMMENT), 40 bytes long.
            bool last = (hdr[0] & 0x80) != 0;
            int type = hdr[0] & 0x7F;
            int len = (hdr[1] << 16) | (hdr[2] << 8) | hdr[3];
            // Block bodies above 64 MiB end the walk instead of being allocated.
            if (len < 0 || len > 67108864) break;

            // With pictures disabled, a PICTURE block (type 6) is skipped by seeking, so no buffer
            // of its size is allocated.
            if (type == 6 && !includePicture)
            {
                if (len > 0) fs.Seek(len, SeekOrigin.Current);
                if (last) break;
                continue;
            }

            var body = len > 0 ? new byte[len] : Array.Empty<byte>();
            // A short read means the file ends inside a block; the walk stops and whatever was
            // already parsed is returned.
            if (len > 0 && ReadFully(fs, body, 0, len) < len) break;

            // STREAMINFO (type 0) packs a 20-bit sample rate, 3-bit channels minus one, 5-bit bits
            // per sample minus one and a 36-bit total sample count from byte 10. Example: bytes 10
            // to 13 of 0A C4 42 F0 give 40960 + 3136 + 4 = 44100 Hz, ((0x42 & 0x0E) >> 1) + 1 = 2
            // channels and (0 | 0xF) + 1 = 16 bits.
            if (type == 0 && body.Length >= 34)
            {
                sampleRate = (body[10] << 12) | (body[11] << 4) | ((body[12] & 0xF0) >> 4);
                channels = ((body[12] & 0x0E) >> 1) + 1;
                bits = (((body[12] & 0x01) << 4) | ((body[13] & 0xF0) >> 4)) + 1;
                totalSamples = ((long)(body[13] & 0x0F) << 32) | ((long)body[14] << 24)
                              | ((long)body[15] << 16) | ((long)body[16] << 8) | body[17];
            }
            else if (type == 4) // VORBIS_COMMENT
                ParseVorbisComment(body, ref title, ref artist, ref albumArtist, ref album, ref lyrics,
                                   ref trackGain, ref albumGain, ref trackPeak, ref albumPeak);
            else if (type == 6 && includePicture && pic == null)
                TryParseFlacPicture(body, out pic, out picMime);

            if (last) break;
        }

        // Duration is total samples over sample rate, e.g. 13,230,000 / 44100 = 300 s; it stays 0
        // when either value is unknown, so Read can still take it from the probe.
        double dur = sampleRate > 0 && totalSamples > 0 ? (double)totalSamples / sampleRate : 0;
        return new Info
        {
            Title = title,
            Artist = artist,
            AlbumArtist = albumArtist,
            Album = album,
            Lyrics = lyrics,
            TrackGainDb = trackGain,
            AlbumGainDb = albumGain,
            TrackPeak = trackPeak,
            AlbumPeak = albumPeak,
            PictureData = pic,
            PictureMime = picMime,
            SampleRate = sampleRate,
            Channels = channels,
            BitsPerSample = bits,
            DurationSeconds = dur,
            EngineLabel = "JalsafenTags FLAC"
        };
    }

    /// <summary>
    /// PICTURE layout is big-endian picture type, MIME length and ASCII MIME, description length
    /// and text, four 32-bit image fields, then data length and image bytes. When a length runs
    /// past the block, the out values stay null or only mime is set.
    /// </summary>
    private static void TryParseFlacPicture(byte[] p, out byte[]? data, out string? mime)
    {
        data = null;
        mime = null;
        // 32 bytes is the size of the eight fixed 32-bit fields when MIME and description are both
        // empty.
        if (p.Length < 32) return;
        int o = 0;
        BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(o)); o += 4; // picture type
        int mimeLen = (int)BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(o)); o += 4;
        // A length above int.MaxValue turns negative after the cast and is rejected here, as is
        // one that runs past the block.
        if (mimeLen < 0 || o + mimeLen > p.Length) return;
        mime = Encoding.ASCII.GetString(p, o, mimeLen);
        o += mimeLen;
        int descLen = (int)BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(o)); o += 4;
        if (descLen < 0 || o + descLen > p.Length) return;
        o += descLen;
        // Width, height, colour depth and palette count are skipped without being read.
        o += 16; // width, height, depth, colors
        if (o + 4 > p.Length) return;
        int picLen = (int)BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(o)); o += 4;
        // An empty or overrunning picture leaves data null even though mime is already set.
        if (picLen <= 0 || o + picLen > p.Length) return;
        data = new byte[picLen];
        Buffer.BlockCopy(p, o, data, 0, picLen);
    }

    // ── MP3 / ID3v2 ──────────────────────────────────────────────────────
    private static Info? ReadId3v2File(string path, bool includePicture = true)
    {
        // At most the first 16 MiB are read, and every frame offset below indexes this buffer, so
        // a larger tag is cut at the buffer end.
        var head = IxvoTo.Core.Security.PathSecurity.ReadMediaHeadBytes(path, 16 * 1024 * 1024, out _);
        if (head.Length < 10) return null;
        // Without an ID3v2 header, the last 128 bytes of the buffer are tried as ID3v1; failing
        // that, an Info with only the engine label is returned and the probe in Read still
        // supplies the format.
        if (head[0] != 'I' || head[1] != 'D' || head[2] != '3')
            return ParseId3v1Fallback(head) is { } v1 ? v1 : new Info { EngineLabel = "JalsafenTags MP3" };

        // The major version decides between synchsafe sizes (2.4) and plain big-endian sizes (2.3)
        // for frames and the extended header.
        byte major = head[3];
        // The tag size excludes the 10-byte header; end is clamped to the buffer, so a tag
        // claiming more than was read is parsed up to what is present.
        int tagSize = Synchsafe(head, 6);
        int end = Math.Min(head.Length, 10 + tagSize);
        if (end < 11) return new Info { EngineLabel = "JalsafenTags ID3" };

        string? title = null, artist = null, albumArtist = null, album = null, lyrics = null;
        float? trackGain = null, albumGain = null, trackPeak = null, albumPeak = null;
        byte[]? pic = null;
        string? picMime = null;
        int pos = 10;
        // Flag 0x40 in the header flags byte marks an extended header, whose size is read the same
        // way as frame sizes for that version and then skipped.
        if ((head[5] & 0x40) != 0 && pos + 4 <= end) // extended header
        {
            int ext = major >= 4 ? Synchsafe(head, pos) : (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(pos));
            if (ext > 0) pos += ext;
        }

        int guard = 0;
        while (pos + 10 <= end && guard++ < 2000)
        {
            // A zero byte where a frame ID should start marks the padding after the last frame.
            if (head[pos] == 0) break; // padding
            string id = Encoding.ASCII.GetString(head, pos, 4);
            // Frame IDs must be four characters between 0x20 and 0x7A; anything else ends the
            // frame loop.
            if (id.Any(c => c < 0x20 || c > 0x7A)) break;
            int size;
            if (major >= 4) size = Synchsafe(head, pos + 4);
            else size = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(pos + 4));
            // A zero, negative or overrunning size stops the loop, keeping the fields already
            // found.
            if (size <= 0 || pos + 10 + size > end) break;
            byte flags = head[pos + 9];
            ReadOnlySpan<byte> body = head.AsSpan(pos + 10, size);
            // pos moves on before the flag checks, so a frame skipped by continue is not read
            // again.
            pos += 10 + size;

            // In 2.4, format flag 0x01 (data length indicator) adds a 4-byte prefix that is
            // dropped, and 0x02 marks an unsynchronised frame restored with DeUnsync. In 2.3,
            // flags 0x80 and 0x40 mark compressed or encrypted frames, which are skipped.
            if (major >= 4)
            {
                if ((flags & 0x01) != 0 && body.Length >= 4) body = body[4..];
                if ((flags & 0x02) != 0) body = DeUnsync(body);
            }
            else if ((flags & 0xC0) != 0) continue;

            // Each field keeps the first frame of its kind because of ??=.
            switch (id)
            {
                case "TIT2": title ??= ReadId3Text(body); break;
                case "TPE1": artist ??= ReadId3Text(body); break;
                case "TPE2": albumArtist ??= ReadId3Text(body); break;
                case "TALB": album ??= ReadId3Text(body); break;
                case "USLT": lyrics ??= ReadId3Uslt(body); break;
                case "APIC": if (includePicture && pic == null) TryParseApic(body, out pic, out picMime); break;
                // ReplayGain values live in TXXX frames; the description is upper-cased and
                // matched as a substring, so names with extra prefixes or suffixes still match.
                case "TXXX":
                    var (desc, val) = ReadId3Txxx(body);
                    var d = desc.ToUpperInvariant();
                    if (d.Contains("REPLAYGAIN_TRACK_GAIN")) trackGain ??= ParseDb(val);
                    else if (d.Contains("REPLAYGAIN_ALBUM_GAIN")) albumGain ??= ParseDb(val);
                    else if (d.Contains("REPLAYGAIN_TRACK_PEAK")) trackPeak ??= ParsePeak(val);
                    else if (d.Contains("REPLAYGAIN_ALBUM_PEAK")) albumPeak ??= ParsePeak(val);
                    else if (d == "LYRICS" || d == "UNSYNCEDLYRICS") lyrics ??= val;
                    break;
            }
        }

        return new Info
        {
            Title = title,
            Artist = artist,
            AlbumArtist = albumArtist,
            Album = album,
            Lyrics = lyrics,
            TrackGainDb = trackGain,
            AlbumGainDb = albumGain,
            TrackPeak = trackPeak,
            AlbumPeak = albumPeak,
            PictureData = pic,
            PictureMime = picMime,
            EngineLabel = "JalsafenTags ID3v2"
        };
    }

    /// <summary>
    /// ID3v1 is a fixed 128-byte block at the end of the data starting with TAG, followed by
    /// 30-byte Latin-1 title, artist and album fields at offsets 3, 33 and 63; blank fields become
    /// null.
    /// </summary>
    private static Info? ParseId3v1Fallback(byte[] file)
    {
        if (file.Length < 128) return null;
        int o = file.Length - 128;
        if (file[o] != 'T' || file[o + 1] != 'A' || file[o + 2] != 'G') return null;
        var t = Latin1Trim(file, o + 3, 30);
        var ar = Latin1Trim(file, o + 33, 30);
        var al = Latin1Trim(file, o + 63, 30);
        return new Info
        {
            Title = string.IsNullOrEmpty(t) ? null : t,
            Artist = string.IsNullOrEmpty(ar) ? null : ar,
            Album = string.IsNullOrEmpty(al) ? null : al,
            EngineLabel = "JalsafenTags ID3v1"
        };
    }

    // ── MP4 / M4A (atoms) ────────────────────────────────────────────────
    private static Info? ReadMp4(string path, bool includePicture = true)
    {
        // A file of known length up to 48 MiB is read whole, so moov is found wherever it sits. A
        // larger file, or one whose length cannot be read, gives only its first 32 MiB to the atom
        // search.
        byte[] file;
        try
        {
            // moov can sit AFTER mdat (huge) → must not cap at 32 MiB the whole file.
            using var full = IxvoTo.Core.Security.PathSecurity.OpenMediaReadStream(path, null, false);
            // Length is read in its own try because some streams cannot report it; -1 then selects
            // the head-only branch.
            long fi = -1;
            try { fi = full.Length; } catch { }
            if (fi > 0 && fi <= 48L * 1024 * 1024)
                file = IxvoTo.Core.Security.PathSecurity.ReadMediaFileBytes(path, maxBytes: 48L * 1024 * 1024, out _);
            else
            {
                file = IxvoTo.Core.Security.PathSecurity.ReadMediaHeadBytes(path, 32 * 1024 * 1024, out _);
                if (!ContainsFourCc(file, "moov") && fi > 0 && fi <= 48L * 1024 * 1024)
                    file = IxvoTo.Core.Security.PathSecurity.ReadMediaFileBytes(path, maxBytes: 48L * 1024 * 1024, out _);
            }
        }
        catch { return null; }
        // moov is searched at the top level and inside moov, udta and meta; without it null lets
        // Read fall back to the probe.
        if (file.Length < 16) return null;
        if (TryFindAtom(file, 0, file.Length, "moov", out int moovPos, out int moovLen) == false) return null;

        string? title = null, artist = null, albumArtist = null, album = null, lyrics = null;
        float? trackGain = null, albumGain = null, trackPeak = null, albumPeak = null;
        byte[]? pic = null;
        string? picMime = null;
        int rate = 0, ch = 0;
        // The walk starts at the moov body and writes through ref locals, so atoms nested at any
        // depth fill the same result.
        WalkMp4(file, moovPos, moovLen, ref title, ref artist, ref albumArtist, ref album, ref lyrics,
                ref trackGain, ref albumGain, ref trackPeak, ref albumPeak, ref pic, ref picMime,
                ref rate, ref ch, includePicture);

        return new Info
        {
            Title = title,
            Artist = artist,
            AlbumArtist = albumArtist,
            Album = album,
            Lyrics = lyrics,
            TrackGainDb = trackGain,
            AlbumGainDb = albumGain,
            TrackPeak = trackPeak,
            AlbumPeak = albumPeak,
            PictureData = pic,
            PictureMime = picMime,
            SampleRate = rate,
            Channels = ch,
            EngineLabel = "JalsafenTags MP4"
        };
    }

    /// <summary>
    /// Recursive walk over a range of sibling atoms. Container types are descended into, text items
    /// under ilst are decoded from their data child, covr and freeform atoms go to their own
    /// helpers, and audio sample entries supply channels and rate.
    /// </summary>
    private static void WalkMp4(
        byte[] file, int start, int length, ref string? title, ref string? artist, ref string? albumArtist, ref string? album,
        ref string? lyrics, ref float? tg, ref float? ag, ref float? tp, ref float? ap, ref byte[]? pic, ref string? picMime,
        ref int rate, ref int ch, bool includePicture = true)
    {
        int end = Math.Min(file.Length, start + length);
        int pos = start;
        int guard = 0;
        while (pos + 8 <= end && guard++ < 50000)
        {
            // A bad header ends the walk of this level only; the caller one level up carries on
            // after the container.
            if (!ReadAtomHeader(file, pos, end, out string type, out long hdr, out long atomSize)) break;

            int bodyPos = pos + (int)hdr;
            int bodyLen = (int)(atomSize - hdr);
            if (bodyLen < 0 || bodyPos + bodyLen > end) break;

            if (type is "udta" or "meta" or "mdia" or "ilst" or "moov" or "trak" or "minf" or "stbl" or "stsd")
            {
                int childStart = bodyPos;
                int childLen = bodyLen;
                // meta is a full box with 4 bytes of version and flags before its children, and
                // stsd adds a 4-byte entry count to those, so both are skipped to reach the first
                // child.
                if (type == "meta" && childLen >= 4) { childStart += 4; childLen -= 4; }
                if (type == "stsd" && childLen >= 8) { childStart += 8; childLen -= 8; }
                WalkMp4(file, childStart, childLen, ref title, ref artist, ref albumArtist, ref album, ref lyrics,
                        ref tg, ref ag, ref tp, ref ap, ref pic, ref picMime, ref rate, ref ch, includePicture);
            }
            else if (type == "mdhd" && bodyLen >= 24)
            {
                byte version = file[bodyPos];
                if (version == 1 && bodyLen >= 32)
                {
                    _ = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(bodyPos + 20));
                    _ = BinaryPrimitives.ReadUInt64BigEndian(file.AsSpan(bodyPos + 24));
                }
                else if (version == 0)
                    _ = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(bodyPos + 12));
            }
            else if (type is "mp4a" or "alac" or "Opus")
            {
                // sample entry body = 28 bytes of fixed fields before nested boxes
                if (bodyLen >= 28)
                {
                    // An audio sample entry starts with 16 bytes of reserved fields and data
                    // reference index, then channel count at 16 and a 16.16 fixed-point rate at
                    // 24, e.g. 0xAC440000 >> 16 = 44100. Channels take the last entry seen, while
                    // the rate keeps the first positive value.
                    ch = (int)BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(bodyPos + 16));
                    uint sr = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(bodyPos + 24));
                    if (rate <= 0) rate = (int)(sr >> 16);
                }
            }
            else if (IsAppleAtom(type, 'n', 'a', 'm') || type == "name") title ??= ReadMp4DataString(file, bodyPos, bodyLen);
            else if (IsAppleAtom(type, 'A', 'R', 'T') || IsAppleAtom(type, 'a', 'r', 't')) artist ??= ReadMp4DataString(file, bodyPos, bodyLen);
            else if (type == "aART") albumArtist ??= ReadMp4DataString(file, bodyPos, bodyLen);
            else if (IsAppleAtom(type, 'a', 'l', 'b')) album ??= ReadMp4DataString(file, bodyPos, bodyLen);
            else if (IsAppleAtom(type, 'l', 'y', 'r')) lyrics ??= ReadMp4DataString(file, bodyPos, bodyLen);
            else if (type == "covr" && includePicture && pic == null) TryReadMp4Covr(file, bodyPos, bodyLen, out pic, out picMime);
            else if (type == "----") ParseMp4Freeform(file, bodyPos, bodyLen, ref tg, ref ag, ref tp, ref ap, ref lyrics);

            // Advancing by the whole atom size means the boxes nested inside a sample entry are
            // never visited, since those types are not in the container list.
            pos += (int)atomSize;
        }
    }

    // ── WAV / AIFF (LIST INFO) ──────────────────────────────────────────
    private static Info? ReadWavAiffTags(string path)
    {
        // Only the first 4 MiB are searched, so INFO chunks placed after long audio data are not
        // seen.
        var file = IxvoTo.Core.Security.PathSecurity.ReadMediaHeadBytes(path, 4 * 1024 * 1024, out _);
        if (file.Length < 44) return null;
        string? title = null, artist = null, album = null;

        // RIFF LIST INFO : INAM, IART, IPRD
        for (int i = 0; i + 12 < file.Length; i++)
        {
            // The buffer is scanned byte by byte for LIST whose form type 8 bytes later is INFO,
            // instead of walking chunks; every match is parsed and each field keeps its first
            // value.
            if (file[i] == 'L' && file[i + 1] == 'I' && file[i + 2] == 'S' && file[i + 3] == 'T'
                && i + 8 < file.Length && file[i + 8] == 'I' && file[i + 9] == 'N'
                && file[i + 10] == 'F' && file[i + 11] == 'O')
            {
                // The LIST size counts the INFO form type and sub-chunks but not the 8-byte chunk
                // header, hence end = i + 8 + listSize, clamped to the buffer.
                int listSize = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(i + 4));
                int end = Math.Min(file.Length, i + 8 + listSize);
                int p = i + 12;
                while (p + 8 <= end)
                {
                    string cid = Encoding.ASCII.GetString(file, p, 4);
                    int csz = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(p + 4));
                    if (csz < 0 || p + 8 + csz > end) break;
                    // Values are decoded as UTF-8 and stripped of trailing NUL, space and
                    // line-break characters.
                    string val = Encoding.UTF8.GetString(file, p + 8, csz).TrimEnd('\0', ' ', '\r', '\n');
                    if (cid == "INAM") title ??= val;
                    else if (cid == "IART") artist ??= val;
                    else if (cid == "IPRD") album ??= val;
                    // Odd-sized sub-chunks are padded to an even length: a 5-byte value advances 8
                    // + 5 + 1 = 14 bytes.
                    p += 8 + csz + (csz & 1);
                }
            }
        }
        // Empty strings become null so they do not count as a found tag.
        return new Info
        {
            Title = string.IsNullOrEmpty(title) ? null : title,
            Artist = string.IsNullOrEmpty(artist) ? null : artist,
            Album = string.IsNullOrEmpty(album) ? null : album,
            EngineLabel = "JalsafenTags WAV/AIFF"
        };
    }

    // ── Ogg / Opus comments ─────────────────────────────────────────────
    private static Info? ReadOggComments(string path)
    {
        // Vorbis comments live in the 2nd/3rd page — 512 KiB head is enough.
        var file = IxvoTo.Core.Security.PathSecurity.ReadMediaHeadBytes(path, 512 * 1024, out _);
        if (file.Length < 64) return null;
        string? title = null, artist = null, albumArtist = null, album = null, lyrics = null;
        float? trackGain = null, albumGain = null, trackPeak = null, albumPeak = null;
        // Opus: "OpusTags" ; Vorbis: 0x03 "vorbis" ; FLAC: the VORBIS_COMMENT block (type 4) that
        // follows the 0x7F "FLAC" mapping packet.
        if (JalsafenOgg.TryReadPackets(file, out var streams, out _) && streams[0].Count > 1
            && streams[0][0].Length > 5 && streams[0][0][0] == 0x7F && Encoding.ASCII.GetString(streams[0][0], 1, 4) == "FLAC"
            && streams[0][1].Length > 4 && (streams[0][1][0] & 0x7F) == 4)
        {
            // For FLAC in Ogg, the second packet is a FLAC metadata block, so its 4-byte block
            // header is skipped before parsing; the type check masks off the last-block flag in
            // bit 7.
            ParseVorbisComment(streams[0][1].AsSpan(4).ToArray(), ref title, ref artist, ref albumArtist, ref album, ref lyrics,
                               ref trackGain, ref albumGain, ref trackPeak, ref albumPeak);
        }
        else
        for (int i = 0; i + 12 < file.Length; i++)
        {
            // Otherwise the raw bytes are scanned for the first Opus or Vorbis comment header, and
            // everything after its magic is passed on; the comment parser reads only as far as its
            // own length fields reach.
            if (i + 8 <= file.Length && Encoding.ASCII.GetString(file, i, 8) == "OpusTags")
            {
                ParseVorbisComment(file.AsSpan(i + 8).ToArray(), ref title, ref artist, ref albumArtist, ref album, ref lyrics,
                                   ref trackGain, ref albumGain, ref trackPeak, ref albumPeak);
                break;
            }
            // The Vorbis comment header is packet type 3 followed by the six ASCII bytes vorbis,
            // so the comment block starts 7 bytes after i.
            if (file[i] == 0x03 && i + 7 <= file.Length && Encoding.ASCII.GetString(file, i + 1, 6) == "vorbis")
            {
                ParseVorbisComment(file.AsSpan(i + 7).ToArray(), ref title, ref artist, ref albumArtist, ref album, ref lyrics,
                                   ref trackGain, ref albumGain, ref trackPeak, ref albumPeak);
                break;
            }
        }
        return new Info
        {
            Title = title,
            Artist = artist,
            AlbumArtist = albumArtist,
            Album = album,
            Lyrics = lyrics,
            TrackGainDb = trackGain,
            AlbumGainDb = albumGain,
            TrackPeak = trackPeak,
            AlbumPeak = albumPeak,
            EngineLabel = "JalsafenTags Ogg"
        };
    }

    // ── WavPack (APEv2 tags through libwavpack) ─────────────────────────
    private static Info? ReadWavPackTags(string path)
    {
        // The values are read back by position in the order of the keys passed, t[0] for Title
        // through t[8] for REPLAYGAIN_ALBUM_PEAK, so the key list and the indexes below must
        // change together.
        var t = JalsafenWavPackDecoder.ReadTags(path, "Title", "Artist", "Album Artist", "Album", "Lyrics",
            "REPLAYGAIN_TRACK_GAIN", "REPLAYGAIN_ALBUM_GAIN", "REPLAYGAIN_TRACK_PEAK", "REPLAYGAIN_ALBUM_PEAK");
        if (t is null) return null;
        return new Info
        {
            Title = t[0],
            Artist = t[1],
            AlbumArtist = t[2],
            Album = t[3],
            Lyrics = t[4],
            TrackGainDb = ParseDb(t[5]),
            AlbumGainDb = ParseDb(t[6]),
            TrackPeak = ParsePeak(t[7]),
            AlbumPeak = ParsePeak(t[8]),
            EngineLabel = "JalsafenTags WavPack"
        };
    }

    // ── Vorbis comment blocks ───────────────────────────────────────────
    private static void ParseVorbisComment(
        byte[] data, ref string? title, ref string? artist, ref string? albumArtist, ref string? album, ref string? lyrics,
        ref float? tg, ref float? ag, ref float? tp, ref float? ap)
    {
        // Vorbis comment layout, all little-endian: vendor length and vendor string, comment
        // count, then for each comment a length and a UTF-8 KEY=value string. A length that runs
        // past the buffer stops parsing and keeps what was found.
        if (data.Length < 8) return;
        int o = 0;
        int vendorLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o)); o += 4;
        if (vendorLen < 0 || o + vendorLen > data.Length) return;
        o += vendorLen;
        if (o + 4 > data.Length) return;
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o)); o += 4;
        // Counts above 100,000, or above int.MaxValue and so negative after the cast, are rejected
        // before looping.
        if (count < 0 || count > 100_000) return;
        for (int i = 0; i < count; i++)
        {
            if (o + 4 > data.Length) break;
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o)); o += 4;
            if (len < 0 || o + len > data.Length) break;
            string kv = Encoding.UTF8.GetString(data, o, len);
            o += len;
            int eq = kv.IndexOf('=');
            // Entries without '=' or with an empty key are skipped.
            if (eq <= 0) continue;
            // Keys compare case-insensitively: title=Foo and TITLE=Foo both set the title, and the
            // first one seen wins.
            string key = kv[..eq].ToUpperInvariant();
            string val = kv[(eq + 1)..];
            switch (key)
            {
                case "TITLE": title ??= val; break;
                case "ARTIST": artist ??= val; break;
                case "ALBUMARTIST": albumArtist ??= val; break;
                case "ALBUM": album ??= val; break;
                case "LYRICS": case "UNSYNCEDLYRICS": lyrics ??= val; break;
                // A later duplicate gain or peak takes effect only if the earlier one was missing
                // or failed to parse.
                case "REPLAYGAIN_TRACK_GAIN": if (tg == null) tg = ParseDb(val); break;
                case "REPLAYGAIN_ALBUM_GAIN": if (ag == null) ag = ParseDb(val); break;
                case "REPLAYGAIN_TRACK_PEAK": if (tp == null) tp = ParsePeak(val); break;
                case "REPLAYGAIN_ALBUM_PEAK": if (ap == null) ap = ParsePeak(val); break;
            }
        }
    }

    // ── IO / sync-safe helpers ──────────────────────────────────────────
    private static int ReadFully(Stream s, byte[] buf, int off, int count)
    {
        int got = 0;
        // Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive or
        // the stream ends; callers compare the result with count to detect a truncated file.
        while (got < count)
        {
            int r = s.Read(buf, off + got, count - got);
            if (r <= 0) break;
            got += r;
        }
        return got;
    }

    /// <summary>
    /// Decodes a 28-bit ID3 synchsafe integer from four bytes of 7 bits each, with the top bit
    /// ignored; for example 00 00 02 01 gives 2 &lt;&lt; 7 | 1 = 257.
    /// </summary>
    private static int Synchsafe(byte[] b, int o) =>
        ((b[o] & 0x7F) << 21) | ((b[o + 1] & 0x7F) << 14) | ((b[o + 2] & 0x7F) << 7) | (b[o + 3] & 0x7F);

    /// <summary>
    /// Undoes ID3 unsynchronisation by dropping each 0x00 that follows 0xFF, so FF 00 E0 becomes FF
    /// E0; the result is a new array sized to the bytes kept.
    /// </summary>
    private static ReadOnlySpan<byte> DeUnsync(ReadOnlySpan<byte> src)
    {
        if (src.IsEmpty) return src;
        var arr = new byte[src.Length];
        int o = 0;
        for (int i = 0; i < src.Length; i++)
        {
            arr[o++] = src[i];
            if (src[i] == 0xFF && i + 1 < src.Length && src[i + 1] == 0x00) i++;
        }
        return arr.AsSpan(0, o);
    }

    /// <summary>
    /// Text frames start with one encoding byte; the rest is decoded, then trimmed of whitespace
    /// and NUL.
    /// </summary>
    private static string ReadId3Text(ReadOnlySpan<byte> body)
    {
        if (body.Length < 1) return null!;
        byte enc = body[0];
        var data = body[1..];
        return DecodeId3String(enc, data).Trim().TrimEnd('\0');
    }

    private static string? ReadId3Uslt(ReadOnlySpan<byte> body)
    {
        // USLT holds an encoding byte, a 3-byte language code, a terminated content descriptor and
        // then the lyrics. The descriptor is skipped; with no terminator, all bytes after the
        // language are decoded.
        if (body.Length < 5) return null;
        byte enc = body[0];
        var data = body[4..];
        int term = FindId3Terminator(enc, data);
        if (term < 0) return DecodeId3String(enc, data).Trim();
        // Terminators are 1 byte for Latin-1 and UTF-8 (encodings 0 and 3) and 2 bytes for the
        // UTF-16 encodings.
        var text = data[(term + (enc == 0 || enc == 3 ? 1 : 2))..];
        return DecodeId3String(enc, text).Trim();
    }

    /// <summary>
    /// Splits a TXXX frame into description and value at the first terminator for its encoding;
    /// without a terminator the whole text becomes the description and the value is empty.
    /// </summary>
    private static (string key, string val) ReadId3Txxx(ReadOnlySpan<byte> body)
    {
        if (body.Length < 2) return ("", "");
        byte enc = body[0];
        var rest = body[1..];
        int term = FindId3Terminator(enc, rest);
        if (term < 0) return (DecodeId3String(enc, rest), "");
        string key = DecodeId3String(enc, rest[..term]);
        int after = term + (enc == 0 || enc == 3 ? 1 : 2);
        string val = after >= rest.Length ? "" : DecodeId3String(enc, rest[after..]);
        return (key, val);
    }

    private static int FindId3Terminator(byte enc, ReadOnlySpan<byte> data)
    {
        if (enc == 0 || enc == 3)
        {
            for (int i = 0; i < data.Length; i++) if (data[i] == 0) return i;
        }
        else
        {
            // For UTF-16 only double zeros at even offsets count, so in 41 00 00 00 the zero byte
            // of the character A is not taken as the end and the terminator is found at offset 2.
            for (int i = 0; i + 1 < data.Length; i += 2) if (data[i] == 0 && data[i + 1] == 0) return i;
        }
        return -1;
    }

    private static string DecodeId3String(byte enc, ReadOnlySpan<byte> data)
    {
        try
        {
            // Encoding byte 0 is Latin-1, 1 UTF-16 with a BOM, 2 UTF-16 big-endian without BOM and
            // 3 UTF-8; unknown values are decoded as UTF-8.
            return enc switch
            {
                0 => Encoding.Latin1.GetString(data).TrimEnd('\0'),
                // UTF-16 with BOM: the BOM picks the byte order and is dropped (GetString keeps it).
                1 => (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF
                    ? Encoding.BigEndianUnicode.GetString(data[2..])
                    : Encoding.Unicode.GetString(data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE ? data[2..] : data)).TrimEnd('\0'),
                2 => Encoding.BigEndianUnicode.GetString(data).TrimEnd('\0'),
                3 => Encoding.UTF8.GetString(data).TrimEnd('\0'),
                _ => Encoding.UTF8.GetString(data).TrimEnd('\0')
            };
        }
        catch
        {
            // If decoding throws, the bytes are decoded as UTF-8 instead.
            return Encoding.UTF8.GetString(data).TrimEnd('\0');
        }
    }

    /// <summary>
    /// APIC layout is encoding byte, NUL-terminated Latin-1 MIME type, one picture-type byte, a
    /// description terminated per the encoding, then the image bytes up to the end of the frame.
    /// </summary>
    private static void TryParseApic(ReadOnlySpan<byte> body, out byte[]? pic, out string? mime)
    {
        pic = null;
        mime = null;
        if (body.Length < 6) return;
        byte enc = body[0];
        int o = 1;
        int mimeEnd = -1;
        for (int i = o; i < body.Length; i++) if (body[i] == 0) { mimeEnd = i - o; break; }
        if (mimeEnd < 0) return;
        mime = Encoding.Latin1.GetString(body.Slice(o, mimeEnd));
        o += mimeEnd + 1;
        if (o >= body.Length) return;
        o++; // picture type
        if (o >= body.Length) return;
        int descEnd = FindId3Terminator(enc, body[o..]);
        // Without a description terminator, everything after the picture-type byte is taken as the
        // image.
        if (descEnd < 0) { pic = body[o..].ToArray(); return; }
        o += descEnd + (enc == 0 || enc == 3 ? 1 : 2);
        if (o >= body.Length) return;
        pic = body[o..].ToArray();
        // Normalise common forms
        if (pic is { Length: > 3 } && (string.IsNullOrEmpty(mime) || mime.Length < 3 || !mime.Contains('/')))
        {
            // JPEG data (FF D8) is labelled image/jpeg only when the stored MIME is empty, shorter
            // than three characters or has no slash, such as a bare JPG.
            if (pic[0] == 0xFF && pic[1] == 0xD8) mime = "image/jpeg";
        }
        // PNG data (89 50) is labelled image/png whatever MIME the frame declared.
        if (pic is { Length: > 4 } && pic[0] == 0x89 && pic[1] == 0x50) mime = "image/png";
    }

    /// <summary>
    /// Strips trailing NUL and space bytes before decoding, then trims whitespace, for the
    /// fixed-width ID3v1 fields.
    /// </summary>
    private static string? Latin1Trim(byte[] b, int o, int n)
    {
        int end = o + n;
        while (end > o && (b[end - 1] == 0 || b[end - 1] == 32)) end--;
        return Encoding.Latin1.GetString(b, o, end - o).Trim();
    }

    /// <summary>
    /// Atom types are decoded with Encoding.ASCII, which turns the leading 0xA9 byte of iTunes item
    /// atoms into '?', so the title atom arrives here as ?nam; the 0xA9 comparison covers types
    /// decoded another way.
    /// </summary>
    private static bool IsAppleAtom(string type, char a, char b, char c)
    {
        if (type.Length != 4) return false;
        return (type[0] == '?' || type[0] == (char)0xA9)
               && type[1] == a && type[2] == b && type[3] == c;
    }

    /// <summary>
    /// Raw byte search for a four-character code anywhere in the buffer, not only at atom
    /// boundaries, so a match inside payload data also counts.
    /// </summary>
    private static bool ContainsFourCc(byte[] file, string four)
    {
        byte c0 = (byte)four[0], c1 = (byte)four[1], c2 = (byte)four[2], c3 = (byte)four[3];
        for (int i = 0; i + 4 <= file.Length; i++)
            if (file[i] == c0 && file[i + 1] == c1 && file[i + 2] == c2 && file[i + 3] == c3)
                return true;
        return false;
    }

    // ── MP4 atoms ──────────────────────────────────────────────────────
    private static bool TryFindAtom(byte[] file, int start, int length, string want, out int off, out int len)
    {
        // Searches sibling atoms in a range and descends only into moov, udta and meta, skipping
        // meta's 4 version and flag bytes; on success off and len describe the atom body, not its
        // header.
        off = 0;
        len = 0;
        int end = Math.Min(file.Length, start + length);
        int pos = start;
        int guard = 0;
        while (pos + 8 <= end && guard++ < 10000)
        {
            if (!ReadAtomHeader(file, pos, end, out string type, out long hdr, out long atomSize)) break;
            if (type == want) { off = pos + (int)hdr; len = (int)(atomSize - hdr); return len >= 0; }
            if (type == "moov" || type == "udta" || type == "meta")
            {
                int childStart = pos + (int)hdr;
                int childLen = (int)(atomSize - hdr);
                if (type == "meta" && childLen >= 4) { childStart += 4; childLen -= 4; }
                if (TryFindAtom(file, childStart, childLen, want, out off, out len)) return true;
            }
            pos += (int)atomSize;
        }
        return false;
    }

    /// <summary>
    /// Atom header: 32-bit big-endian size and four-character type. Size 1 means a 64-bit size
    /// follows and the header is 16 bytes; size 0 means the atom runs to the end of the range.
    /// </summary>
    private static bool ReadAtomHeader(byte[] file, int pos, int end, out string type, out long header, out long atomSize)
    {
        type = "";
        header = 8;
        atomSize = 0;
        if (pos + 8 > end) return false;
        uint sz = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(pos));
        type = Encoding.ASCII.GetString(file, pos + 4, 4);
        atomSize = sz;
        if (sz == 1 && pos + 16 <= end)
        {
            atomSize = BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(pos + 8));
            header = 16;
        }
        else if (sz == 0)
            atomSize = end - pos;
        // Atoms smaller than their own header or reaching past end are rejected, so every accepted
        // atom moves the callers forward by at least 8 bytes.
        if (atomSize < header || pos + atomSize > end) return false;
        return true;
    }

    /// <summary>
    /// An item's payload normally holds a data atom: 4-byte size, data, a 4-byte type, 4 bytes of
    /// locale, then the value, 16 bytes in all before the text.
    /// </summary>
    private static string? ReadMp4DataString(byte[] file, int payload, int payLen)
    {
        if (payLen < 16) return null;
        if (payload + 8 <= file.Length && file[payload + 4] == 'd' && file[payload + 5] == 'a'
            && file[payload + 6] == 't' && file[payload + 7] == 'a')
        {
            int dlen = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(payload));
            if (dlen < 16 || payload + dlen > file.Length) return null;
            uint otype = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(payload + 8));
            int ds = payload + 16;
            int dl = dlen - 16;
            if (dl <= 0 || ds + dl > file.Length) return null;
            // Type 1 (UTF-8) and type 0 (implicit) are returned as text; other types, or a payload
            // with no data atom, fall through to decoding everything after the first 8 payload
            // bytes.
            if (otype == 1 || otype == 0) return Encoding.UTF8.GetString(file, ds, dl).TrimEnd('\0');
        }
        if (payLen > 8) return Encoding.UTF8.GetString(file, payload + 8, payLen - 8).TrimEnd('\0');
        return null;
    }

    /// <summary>
    /// Copies the image from the data atom at the start of covr; type 13 is labelled JPEG, 14 PNG,
    /// and any other type defaults to JPEG.
    /// </summary>
    private static void TryReadMp4Covr(byte[] file, int payload, int payLen, out byte[]? pic, out string? mime)
    {
        pic = null;
        mime = null;
        if (payLen < 16) return;
        if (file[payload + 4] != 'd' || file[payload + 5] != 'a') return;
        int dlen = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(payload));
        if (dlen < 16 || payload + dlen > file.Length) return;
        uint otype = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(payload + 8));
        int ds = payload + 16;
        int dl = dlen - 16;
        if (dl <= 0) return;
        pic = new byte[dl];
        Buffer.BlockCopy(file, ds, pic, 0, dl);
        mime = otype switch { 13 => "image/jpeg", 14 => "image/png", _ => "image/jpeg" };
    }

    /// <summary>
    /// Freeform atoms hold mean, name and data children. mean and name skip 4 bytes of version and
    /// flags, data skips its 8-byte type and locale, and the key is built as mean:name, e.g.
    /// com.apple.iTunes:replaygain_track_gain, then upper-cased.
    /// </summary>
    private static void ParseMp4Freeform(
        byte[] file, int payload, int payLen, ref float? tg, ref float? ag, ref float? tp, ref float? ap, ref string? lyrics)
    {
        int rEnd = payload + payLen;
        int p = payload;
        string? mean = null, name = null, dataStr = null;
        int guard = 0;
        while (p + 8 <= rEnd && guard++ < 32)
        {
            if (!ReadAtomHeader(file, p, rEnd, out string type, out long hdr, out long sz)) break;
            int bpos = p + (int)hdr;
            int blen = (int)(sz - hdr);
            if (type == "mean" && blen > 4) mean = Encoding.UTF8.GetString(file, bpos + 4, blen - 4);
            else if (type == "name" && blen > 4) name = Encoding.UTF8.GetString(file, bpos + 4, blen - 4);
            else if (type == "data" && blen > 8) dataStr = Encoding.UTF8.GetString(file, bpos + 8, blen - 8);
            p += (int)sz;
        }
        // Matching is by substring on the combined key; an atom without a data child sets nothing.
        var key = (mean + ":" + name).ToUpperInvariant();
        if (dataStr == null) return;
        // Each freeform atom yields at most one value, assigned only if that field is still null.
        if (key.Contains("REPLAYGAIN_TRACK_GAIN") || key.Contains("TRACKGAIN")) tg ??= ParseDb(dataStr);
        else if (key.Contains("REPLAYGAIN_ALBUM_GAIN") || key.Contains("ALBUMGAIN")) ag ??= ParseDb(dataStr);
        else if (key.Contains("REPLAYGAIN_TRACK_PEAK") || key.Contains("TRACKPEAK")) tp ??= ParsePeak(dataStr);
        else if (key.Contains("REPLAYGAIN_ALBUM_PEAK") || key.Contains("ALBUMPEAK")) ap ??= ParsePeak(dataStr);
        else if (key.Contains("LYRICS") && lyrics == null) lyrics = dataStr;
    }

    /// <summary>
    /// Removes a dB unit in any case and parses with the invariant culture, so "-6.48 dB" gives
    /// -6.48 and "+2.1 DB" gives 2.1; blank or unparsable input gives null.
    /// </summary>
    private static float? ParseDb(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Replace("dB", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (!float.TryParse(s, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float v)) return null;
        return v;
    }

    /// <summary>
    /// Same invariant-culture parse without removing a unit, so "0.988" gives 0.988 while "0.988
    /// dB" gives null.
    /// </summary>
    private static float? ParsePeak(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (!float.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float v)) return null;
        return v;
    }
}

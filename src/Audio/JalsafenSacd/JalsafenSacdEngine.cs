/*
 * Reads a decrypted SACD disc image directly. It validates the path, checks for the SACDMTOC
 * signature, parses the stereo area through SacdIsoReader, and then either lists the tracks or
 * extracts one. Extraction reads the track's sectors in fixed batches into a reused buffer and
 * hands each batch to SacdFrameDemux, which calls back once per frame into either a DSF writer or
 * a PCM WAV stream writer. Output goes to a ".partial" file, which is moved onto the final path
 * only after the frame and size checks pass. The three Try methods catch every exception, return
 * null on failure and report a JalsafenSacdFailReason plus detail text through out parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxvoTo.Core.Audio;
using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Models;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenSacd
{
    /// <summary>
    /// Native SACD ISO reader (no Python sacd_extract binary).
    /// Parses the Scarlet Book stereo TOC and streams raw DSD sectors → DSF or PCM WAV.
    /// </summary>
    public static class JalsafenSacdEngine
    {
        /// <summary>1 MiB per batch (512 sectors of 2048 bytes).</summary>
        public const int ExtractBatchSectors = 512;

        /// <summary>Per-track extract timeout (15 minutes).</summary>
        public const int ExtractTimeoutMs = 900_000;

        /// <summary>Default PCM rate for the fast SACD transcode.</summary>
        public const int FastPlayPcmRate = 44100;

        /// <summary>Absolute ceiling: never accept SACD track spans this large (2 GiB).</summary>
        public const long MaxTrackSectorBytes = 2_147_483_648L; // 2 GiB

        /// <summary>True when <paramref name="path"/> is a real .iso that begins with <c>SACDMTOC</c> at LSN 510.
        /// Plain disc ISOs return false.</summary>
        public static bool IsDecryptedSacdIso(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // The extension test runs before path validation, so a non-.iso path is rejected
            // without the file being opened.
            if (!path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) return false;
            // A rejected path reads as "not SACD" rather than as an error. The validated path
            // returned here is the one that is probed.
            var full = PathSecurity.TryValidateMediaFile(path, true);
            if (full == null) return false;
            return SacdIsoReader.LooksLikeSacd(full);
        }

        /// <summary>
        /// Lists the stereo-area tracks as TrackItems that point at per-track virtual paths inside
        /// the ISO. A null result means failure, and a rejected path is thrown and caught below, so
        /// it surfaces as IoError with the exception message rather than as NotSacd.
        /// </summary>
        public static IReadOnlyList<TrackItem>? TryListTracks(string isoPath,
            out JalsafenSacdFailReason reason, out string? detail)
        {
            reason = JalsafenSacdFailReason.None;
            detail = null;
            try
            {
                isoPath = PathSecurity.TryValidateMediaFile(isoPath, true)
                          ?? throw new FileNotFoundException("SACD ISO not found or path rejected", isoPath);
                // The signature probe runs before a reader is opened, so a plain data ISO ends as
                // NotSacd without reaching the TOC parser.
                if (!SacdIsoReader.LooksLikeSacd(isoPath))
                {
                    reason = JalsafenSacdFailReason.NotSacd;
                    detail = "Not a Scarlet Book SACD ISO (no SACDMTOC at LSN 510)";
                    return null;
                }
                using var reader = new SacdIsoReader(isoPath);
                var disc = reader.ParseStereoDisc();
                // An SACD with no stereo tracks is reported as NoStereoArea, so a successful call
                // never returns an empty list.
                if (disc.Tracks.Count == 0)
                {
                    reason = JalsafenSacdFailReason.NoStereoArea;
                    detail = "No stereo tracks in SACD ISO";
                    return null;
                }
                // The disc-level artist is the fallback for any track whose performer is blank.
                // Sample rate and bit depth are the ScarletBook constants, the same for every
                // track.
                string discArtist = disc.BestArtist;
                var list = new List<TrackItem>(disc.Tracks.Count);
                foreach (var t in disc.Tracks)
                    list.Add(new TrackItem
                    {
                        Path = SacdIsoService.MakeVirtualPath(isoPath, t.TrackNumber, false),
                        Title = t.Title,
                        Artist = string.IsNullOrWhiteSpace(t.Performer) ? discArtist : t.Performer,
                        Duration = t.Duration,
                        SampleRateHz = ScarletBook.SamplingFrequency,
                        BitsPerSample = ScarletBook.BitsPerSample,
                        IsDsd = true,
                    });
                return list;
            }
            catch (Exception ex)
            {
                reason = JalsafenSacdFailReason.IoError;
                detail = ex.Message;
                return null;
            }
        }

        /// <summary>Plain DSD_U32 stereo track → DSF. DST discs return DstEncoded.</summary>
        public static string? TryExtractTrackDsf(string isoPath, int trackNumber, string outputDsfPath,
            out JalsafenSacdFailReason reason, out string? detail, IProgress<string>? progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            reason = JalsafenSacdFailReason.None;
            detail = null;
            try
            {
                isoPath = PathSecurity.TryValidateMediaFile(isoPath, true)
                          ?? throw new FileNotFoundException("SACD ISO not found or path rejected", isoPath);
                // Cheap checks come before the ISO is opened. Here the number is held only to
                // ScarletBook.MaxTracks; the disc's real track count is checked after parsing.
                if (trackNumber < 1 || trackNumber > ScarletBook.MaxTracks)
                {
                    reason = JalsafenSacdFailReason.TrackOutOfRange;
                    detail = "track number out of range";
                    return null;
                }
                // The call refuses up front when the host reports memory pressure, and the same
                // check repeats inside the loop at most every two seconds.
                if (JalsafenHostGuard.IsMemoryPressureHigh())
                {
                    reason = JalsafenSacdFailReason.HostPressure;
                    detail = JalsafenHostGuard.LastRefuseReason;
                    return null;
                }

                using var reader = new SacdIsoReader(isoPath);
                var disc = reader.ParseStereoDisc();
                // A disc flagged as DST is refused before any output file is touched. DST found
                // only during demux is caught later from the demux failure text.
                if (disc.IsDstEncoded)
                {
                    reason = JalsafenSacdFailReason.DstEncoded;
                    detail = "Stereo area is DST-compressed — native Phase 1 extract unavailable";
                    return null;
                }
                if (trackNumber > disc.Tracks.Count)
                {
                    reason = JalsafenSacdFailReason.TrackOutOfRange;
                    detail = $"Track {trackNumber} not in disc ({disc.Tracks.Count} tracks)";
                    return null;
                }

                // Track numbers are 1-based, so track 1 is index 0. The two range checks above
                // keep this index valid.
                var track = disc.Tracks[trackNumber - 1];
                if (track.LengthLsn == 0)
                {
                    reason = JalsafenSacdFailReason.ExtractFailed;
                    detail = "Track has zero length LSN";
                    return null;
                }
                // A sector is 2048 bytes. The long math avoids overflow, and the 2 GiB ceiling
                // also keeps the int cast of LengthLsn below in range.
                long trackBytes = (long)track.LengthLsn * ScarletBook.SectorSize;
                // For example, a track of 1,048,577 sectors is 2,147,485,696 bytes, one sector
                // over the ceiling, and is refused.
                if (trackBytes > MaxTrackSectorBytes)
                {
                    reason = JalsafenSacdFailReason.HostPressure;
                    detail = $"Track span {trackBytes / (1024 * 1024)} MiB exceeds native extract ceiling";
                    return null;
                }

                var dir = Path.GetDirectoryName(outputDsfPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Output is written under a ".partial" name and renamed only after the checks at
                // the end, so this call never leaves a half-written file at the final path.
                var tmp = outputDsfPath + ".partial";
                try
                {
                    // Both the old partial file and any existing final file are removed first, so
                    // a failed run cannot leave an earlier result at the output path. A delete
                    // that fails is ignored here.
                    if (File.Exists(tmp)) File.Delete(tmp);
                    if (File.Exists(outputDsfPath)) File.Delete(outputDsfPath);
                }
                catch { /* best effort */ }

                progress?.Report($"JalsafenSacd · T{trackNumber} plain DSD…");

                long startTick = Environment.TickCount64;
                // One demux is created and reset per track and is fed every batch in order, with
                // the same buffer reused between batches.
                var demux = new SacdFrameDemux();
                demux.Reset();
                byte[] batchBuf = new byte[ExtractBatchSectors * ScarletBook.SectorSize];
                // The frame callback increments framesOut, and zero frames fails the call after
                // the loop even if every sector was read.
                int framesOut = 0;
                long lastProg = startTick;

                using (var writer = new SacdDsfWriter(tmp, disc.ChannelCount))
                {
                    // lsn walks forward from the track's first sector while remainingSectors
                    // counts down.
                    uint lsn = track.StartLsn;
                    int remainingSectors = (int)track.LengthLsn;

                    while (remainingSectors > 0)
                    {
                        // Cancellation is polled once per batch and surfaces as
                        // OperationCanceledException, which the handler below reports as
                        // Cancelled.
                        cancellationToken.ThrowIfCancellationRequested();
                        long now = Environment.TickCount64;
                        if (now - startTick > ExtractTimeoutMs)
                        {
                            // Early returns inside the loop leave the .partial file on disk. It is
                            // removed by the cleanup before the loop on the next attempt.
                            reason = JalsafenSacdFailReason.Timeout;
                            detail = $"native extract exceeded {ExtractTimeoutMs / 1000}s";
                            return null;
                        }
                        // Housekeeping runs at most once every two seconds: the process safety
                        // check, a fresh memory-pressure check that aborts as HostPressure, and a
                        // progress report.
                        if (now - lastProg > 2000)
                        {
                            lastProg = now;
                            ProcessSafetyGuard.CheckNow("jalsafen-sacd");
                            if (JalsafenHostGuard.IsMemoryPressureHigh())
                            {
                                reason = JalsafenSacdFailReason.HostPressure;
                                detail = JalsafenHostGuard.LastRefuseReason;
                                return null;
                            }
                            // For a 1300-sector track after two full batches, remainingSectors is
                            // 276 and done is 1024, so the report reads 79%.
                            int done = (int)track.LengthLsn - remainingSectors;
                            double pct = 100.0 * done / track.LengthLsn;
                            progress?.Report($"JalsafenSacd · T{trackNumber} {pct:0}% · {framesOut} frames");
                        }

                        // The last batch may be short. A 1300-sector track is read as 512, 512 and
                        // 276 sectors, and only the first chunk sectors of the buffer hold fresh
                        // data.
                        int chunk = Math.Min(remainingSectors, ExtractBatchSectors);
                        reader.ReadSectorsInto(lsn, chunk, batchBuf, 0);

                        // lastBatch is true only for the read that brings remainingSectors to
                        // zero, which is the 276-sector read in the example above.
                        bool lastBatch = remainingSectors - chunk <= 0;
                        // The callback writes each demuxed frame, with its channel argument, to
                        // the DSF writer and counts it. A false return ends the extract.
                        if (!demux.ProcessBlocks(batchBuf, chunk, lastBatch,
                                (buf, size, ch) =>
                                {
                                    writer.WriteFrame(buf.AsSpan(0, size), ch);
                                    framesOut++;
                                },
                                out var dstReason))
                        {
                            // Failure text that mentions DST is reported as DstEncoded, which
                            // covers DST data met in the stream on a disc not flagged as DST. Any
                            // other failure becomes ExtractFailed.
                            if (dstReason != null && dstReason.Contains("DST", StringComparison.OrdinalIgnoreCase))
                            {
                                reason = JalsafenSacdFailReason.DstEncoded;
                                detail = dstReason;
                                return null;
                            }
                            reason = JalsafenSacdFailReason.ExtractFailed;
                            detail = dstReason ?? "frame demux failed";
                            return null;
                        }

                        // Advancing both counters by chunk keeps them in step, so the loop stops
                        // after exactly LengthLsn sectors.
                        lsn += (uint)chunk;
                        remainingSectors -= chunk;
                    }

                    // The writer is closed inside the using block, so it has finished before the
                    // size check below reads the file's length.
                    writer.Close();
                }

                if (framesOut < 1)
                {
                    reason = JalsafenSacdFailReason.ExtractFailed;
                    detail = "No DSD frames demuxed (corrupt ISO or unexpected encoding)";
                    try { File.Delete(tmp); } catch { }
                    return null;
                }

                var outInfo = new FileInfo(tmp);
                // A file under 1024 bytes counts as empty output even when frames were counted,
                // and its partial file is deleted.
                if (!outInfo.Exists || outInfo.Length < 1024)
                {
                    reason = JalsafenSacdFailReason.ExtractFailed;
                    detail = "DSF output empty or too small";
                    try { File.Delete(tmp); } catch { }
                    return null;
                }

                // Overwrite covers an output that another writer created after the cleanup before
                // the loop.
                File.Move(tmp, outputDsfPath, overwrite: true);
                // The size reported is the partial file's length measured before the move, and
                // that file is now at the output path.
                progress?.Report($"JalsafenSacd · T{trackNumber} done ({outInfo.Length / (1024.0 * 1024):0.0} MiB)");
                return outputDsfPath;
            }
            catch (OperationCanceledException)
            {
                reason = JalsafenSacdFailReason.Cancelled;
                detail = "cancelled";
                return null;
            }
            catch (Exception ex)
            {
                reason = JalsafenSacdFailReason.IoError;
                detail = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Fast startup path: decode plain DSD stereo → PCM WAV in one streaming pass.
        /// Returns null for DST-encoded discs.
        /// </summary>
        public static string? TryExtractTrackWav(string isoPath, int trackNumber, string outputWavPath,
            out JalsafenSacdFailReason reason, out string? detail, IProgress<string>? progress = null,
            int pcmRate = FastPlayPcmRate,
            System.Threading.CancellationToken cancellationToken = default)
        {
            reason = JalsafenSacdFailReason.None;
            detail = null;
            try
            {
                isoPath = PathSecurity.TryValidateMediaFile(isoPath, true)
                          ?? throw new FileNotFoundException("SACD ISO not found or path rejected", isoPath);
                // This follows the same pipeline as the DSF extract, with three differences: no
                // memory-pressure check before or during the loop, a PCM stream writer instead of
                // the DSF writer, and progress that reports seconds of PCM written.
                if (trackNumber < 1 || trackNumber > ScarletBook.MaxTracks)
                {
                    reason = JalsafenSacdFailReason.TrackOutOfRange;
                    detail = "track number out of range";
                    return null;
                }

                using var reader = new SacdIsoReader(isoPath);
                var disc = reader.ParseStereoDisc();
                if (disc.IsDstEncoded)
                {
                    reason = JalsafenSacdFailReason.DstEncoded;
                    detail = "Stereo area is DST-compressed — use sacd_extract";
                    return null;
                }
                if (trackNumber > disc.Tracks.Count)
                {
                    reason = JalsafenSacdFailReason.TrackOutOfRange;
                    detail = $"Track {trackNumber} not in disc";
                    return null;
                }

                var track = disc.Tracks[trackNumber - 1];
                if (track.LengthLsn == 0)
                {
                    reason = JalsafenSacdFailReason.ExtractFailed;
                    detail = "Track has zero length LSN";
                    return null;
                }
                long trackBytes = (long)track.LengthLsn * ScarletBook.SectorSize;
                if (trackBytes > MaxTrackSectorBytes)
                {
                    reason = JalsafenSacdFailReason.HostPressure;
                    detail = $"Track span {trackBytes / (1024 * 1024)} MiB exceeds ceiling";
                    return null;
                }

                var dir = Path.GetDirectoryName(outputWavPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = outputWavPath + ".partial";
                try
                {
                    if (File.Exists(tmp)) File.Delete(tmp);
                    if (File.Exists(outputWavPath)) File.Delete(outputWavPath);
                }
                catch { /* best effort */ }

                // A pcmRate of 44100 prints as "44.1 kHz" and 48000 prints as "48 kHz".
                progress?.Report($"SACD fast · T{trackNumber} → {pcmRate / 1000.0:0.#} kHz…");

                long startTick = Environment.TickCount64;
                var demux = new SacdFrameDemux();
                demux.Reset();
                byte[] batchBuf = new byte[ExtractBatchSectors * ScarletBook.SectorSize];
                int framesOut = 0;
                long lastProg = startTick;

                // The writer receives the DSD input rate from ScarletBook and the requested PCM
                // rate. Its PcmFrames count drives the progress report below.
                using (var writer = new SacdPcmStreamWriter(tmp, disc.ChannelCount, ScarletBook.SamplingFrequency, pcmRate))
                {
                    uint lsn = track.StartLsn;
                    int remainingSectors = (int)track.LengthLsn;

                    while (remainingSectors > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        long now = Environment.TickCount64;
                        if (now - startTick > ExtractTimeoutMs)
                        {
                            reason = JalsafenSacdFailReason.Timeout;
                            detail = $"fast extract exceeded {ExtractTimeoutMs / 1000}s";
                            return null;
                        }
                        // Progress here runs at most every 1.5 seconds. For example, with pcmRate
                        // 44100 and 441,000 PCM frames written, the report shows 10.0s PCM.
                        if (now - lastProg > 1500)
                        {
                            lastProg = now;
                            ProcessSafetyGuard.CheckNow("jalsafen-sacd-fast");
                            int done = (int)track.LengthLsn - remainingSectors;
                            // Math.Max guards the division, although a zero-length track has
                            // already returned above.
                            double pct = 100.0 * done / Math.Max(1u, track.LengthLsn);
                            double t = (double)writer.PcmFrames / pcmRate;
                            progress?.Report($"SACD fast · T{trackNumber} {pct:0}% · {t:0.0}s PCM");
                        }

                        int chunk = Math.Min(remainingSectors, ExtractBatchSectors);
                        reader.ReadSectorsInto(lsn, chunk, batchBuf, 0);

                        bool lastBatch = remainingSectors - chunk <= 0;
                        if (!demux.ProcessBlocks(batchBuf, chunk, lastBatch,
                                (buf, size, ch) =>
                                {
                                    writer.WriteFrame(buf.AsSpan(0, size), ch);
                                    framesOut++;
                                },
                                out var dstReason))
                        {
                            if (dstReason != null && dstReason.Contains("DST", StringComparison.OrdinalIgnoreCase))
                            {
                                reason = JalsafenSacdFailReason.DstEncoded;
                                detail = dstReason;
                                return null;
                            }
                            reason = JalsafenSacdFailReason.ExtractFailed;
                            detail = dstReason ?? "frame demux failed";
                            return null;
                        }

                        lsn += (uint)chunk;
                        remainingSectors -= chunk;
                    }

                    writer.Close();
                }

                // As in the DSF path, zero frames or a file under 1024 bytes deletes the partial
                // file and fails as ExtractFailed.
                if (framesOut < 1)
                {
                    reason = JalsafenSacdFailReason.ExtractFailed;
                    detail = "No DSD frames demuxed";
                    try { File.Delete(tmp); } catch { }
                    return null;
                }

                var outInfo = new FileInfo(tmp);
                if (!outInfo.Exists || outInfo.Length < 1024)
                {
                    reason = JalsafenSacdFailReason.ExtractFailed;
                    detail = "WAV output empty";
                    try { File.Delete(tmp); } catch { }
                    return null;
                }

                File.Move(tmp, outputWavPath, overwrite: true);
                progress?.Report($"SACD fast · T{trackNumber} ready ({outInfo.Length / (1024.0 * 1024):0.0} MiB WAV)");
                return outputWavPath;
            }
            catch (OperationCanceledException)
            {
                reason = JalsafenSacdFailReason.Cancelled;
                detail = "cancelled";
                return null;
            }
            catch (Exception ex)
            {
                reason = JalsafenSacdFailReason.IoError;
                detail = ex.Message;
                return null;
            }
        }
    }
}

/*
 * Decodes an Ogg Opus file to interleaved float32 PCM with the Concentus library. TryDemuxOpus
 * splits the file with JalsafenOgg, picks the first stream whose first packet is an OpusHead,
 * reads channels, pre-skip and input rate, and returns the audio packets. TryDecodeFloat then
 * chooses a single-stream or multistream decoder and decodes packet by packet into a scratch
 * buffer. It drops the pre-skip frames and appends little-endian floats to a memory stream under
 * time, memory and size limits. TryProbe reuses only the demux step.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxvoTo.Core.Security;
using Concentus;
using Concentus.Structs;

namespace IxvoTo.Core.Audio.JalsafenMedia;

internal static class JalsafenOpusDecoder
{
    public static JalsafenDecodeResult? TryDecodeFloat(string path, out string error)
    {
        error = "";
        path = PathSecurity.TryValidateMediaFile(path, mustExist: true) ?? "";
        if (path.Length == 0) { error = "path rejected"; return null; }
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out var file, out error)) return null;
            if (!TryDemuxOpus(file, out int rate0, out int channels, out int preSkip, out var packets, out error, out var head))
                return null;

            // The header's input rate becomes the decode rate only when Opus can output it
            // directly; any other value decodes at 48000.
            int rate = rate0 switch
            {
                8000 or 12000 or 16000 or 24000 or 48000 => rate0,
                _ => 48000,
            };
            OpusCodecFactory.AttemptToUseNativeLibrary = true;
            // A mapping family other than 0 carries the stream count, coupled count and channel map
            // after byte 18; those files decode through the multistream decoder.
            var msDec = head[18] != 0 && head.Length >= 21 + channels
                ? OpusCodecFactory.CreateMultiStreamDecoder(rate, channels, head[19], head[20], head[21..(21 + channels)])
                : null;
            var dec = msDec is null ? OpusCodecFactory.CreateDecoder(rate, channels) : null;
            string engine = "JalsafenMedia Opus f32";

            // Leaves room for the longest Opus frame, 120 ms per channel, plus slack. At 48000 Hz
            // stereo that is 48·120·2 + 64 = 11584 floats, so maxFrame is 5792.
            var scratch = new float[((rate / 1000) * 120) * channels + 64];
            using var chunks = new MemoryStream();
            long started = Environment.TickCount64;
            long totalFrames = 0;
            // Pre-skip is counted at 48 kHz, so it is rescaled to the decode rate. For example,
            // 312 at 24000 Hz becomes 156.
            int toSkip = (int)((long)preSkip * rate / 48000);
            for (int pi = 0; pi < packets.Count; pi++)
            {
                // Every 32 packets the code checks the process guard, a 120-second time limit and
                // memory pressure; any of them aborts with null.
                if ((pi & 0x1F) == 0)
                {
                    ProcessSafetyGuard.CheckNow("opus-decode");
                    if (Environment.TickCount64 - started > 120_000) { error = "Opus decode timeout — host protected."; return null; }
                    if (JalsafenHostGuard.IsMemoryPressureHigh()) { error = JalsafenHostGuard.LastRefuseReason; return null; }
                }
                var pk = packets[pi];
                int maxFrame = scratch.Length / channels;
                int n;
                try
                {
                    n = msDec is not null
                        ? msDec.DecodeMultistream(pk, scratch.AsSpan(0, maxFrame * channels), maxFrame, false)
                        : dec!.Decode(pk, scratch.AsSpan(0, maxFrame * channels), maxFrame, false);
                }
                catch (Exception ex) { error = $"Opus packet {pi}: {ex.Message}"; return null; }
                if (n <= 0) continue;
                int total = n * channels;
                int start = 0;
                // Pre-skip may span several packets. Frames are dropped from the front until
                // toSkip reaches zero, and a packet consumed entirely produces no output.
                if (toSkip > 0)
                {
                    int drop = Math.Min(toSkip, n);
                    start = drop * channels;
                    toSkip -= drop;
                    total -= start;
                    if (total <= 0) continue;
                }
                if (chunks.Length + total * 4L > JalsafenPcmDecoder.MaxPcmBytes) { error = "Opus hit memory budget."; return null; }
                var seg = new byte[total * 4];
                for (int i = 0; i < total; i++)
                    BinaryPrimitives.WriteSingleLittleEndian(seg.AsSpan(i * 4), scratch[start + i]);
                chunks.Write(seg, 0, seg.Length);
                totalFrames += total / channels;
            }
            if (chunks.Length < 8 || rate <= 0 || channels <= 0) { error = "Opus produced no PCM."; return null; }

            double dur = totalFrames / (double)rate;
            // Approximates the bitrate from the whole file size over the decoded duration, clamped
            // to 16–512 kbps, and skips it below a quarter second. For example, 1,000,000 bytes
            // over 40 s gives 200 kbps.
            int kbps = dur > 0.25
                ? (int)Math.Clamp((file.Length * 8.0 / dur) / 1000.0, 16, 512) : 0;
            if (preSkip > 0) engine += " · pre-skip";
            if (kbps > 0) engine += $" · {kbps}k";
            return new JalsafenDecodeResult
            {
                Interleaved = chunks.ToArray(), SampleRate = rate, Channels = channels,
                BitsPerSample = 32, IsFloat32 = true, EngineLabel = engine,
                DurationSeconds = dur, IsNative = true, ApproximateBitrateKbps = kbps,
                CodecFamily = "opus", EncoderDelaySamples = preSkip, EncoderPaddingSamples = 0,
            };
        }
        catch (OutOfMemoryException) { error = "Opus OOM — host protected."; ProcessSafetyGuard.CheckNow("opus-oom"); return null; }
        catch (Exception ex) { error = "Opus: " + ex.Message; return null; }
    }

    public static bool TryProbe(string path, out int rate, out int ch, out int bits, out double dur, out string error)
    {
        bits = ch = rate = 0; dur = 0; error = "";
        path = PathSecurity.TryValidateMediaFile(path, mustExist: true) ?? "";
        if (path.Length == 0) return false;
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out var file, out error)) return false;
            if (!TryDemuxOpus(file, out rate, out ch, out int pre, out var pkts, out error, out _)) return false;
            bits = 32;
            // The duration estimate counts 20 ms per packet.
            if (rate > 0 && pkts.Count > 0) dur = pkts.Count * 0.020;
            return rate > 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    private static bool TryDemuxOpus(byte[] file, out int rate, out int channels, out int preSkip,
        out List<byte[]> packets, out string error, out byte[] head)
    {
        rate = 48000; channels = 2; preSkip = 0;
        packets = new List<byte[]>(); error = ""; head = Array.Empty<byte>();
        if (!JalsafenOgg.TryReadPackets(file, out var streams, out error)) return false;
        foreach (var packetList in streams)
        {
            if (packetList.Count == 0) continue;
            head = packetList[0];
            if (head.Length < 19 || System.Text.Encoding.ASCII.GetString(head, 0, 8) != "OpusHead")
                continue;
            channels = head[9];
            // OpusHead fields: channel count at byte 9, a little-endian 16-bit pre-skip at byte 10
            // and a 32-bit input rate at byte 12.
            preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(10));
            rate = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(12));
            if (rate <= 0) rate = 48000;
            // Starts at the third packet, skipping OpusHead and the comment header that follows
            // it.
            for (int i = 2; i < packetList.Count; i++) packets.Add(packetList[i]);
            if (packets.Count == 0) { error = "Opus has no audio packets."; return false; }
            if (channels < 1 || channels > 8) { error = "Opus bad channels"; return false; }
            return true;
        }
        // Reached only when no stream begins with an OpusHead packet.
        error = "No OpusHead in Ogg stream.";
        return false;
    }
}

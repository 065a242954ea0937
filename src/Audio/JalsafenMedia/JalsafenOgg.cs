/*
 * Splits an Ogg file into packets grouped by logical stream serial number. It scans for the "OggS"
 * capture pattern, reads each page's segment table, and appends segment bytes to a per-serial
 * partial packet. A lacing value below 255 closes the packet, while a run of 255s carries it on,
 * across pages if needed. A truncated page stops the scan, and only streams that produced at least
 * one packet are returned.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>Minimal Ogg page reader/demuxer.</summary>
internal static class JalsafenOgg
{
    public static bool TryReadPackets(byte[] file, out List<List<byte[]>> streams, out string error)
    {
        streams = new List<List<byte[]>>();
        error = "";
        var serials = new Dictionary<int, List<byte[]>>();
        var contFor = new Dictionary<int, List<byte>>();
        int pos = 0;
        int guard = 0;
        // The guard caps the scan at five million iterations.
        while (pos + 27 <= file.Length && guard++ < 5_000_000)
        {
            if (file[pos] != (byte)'O' || file[pos + 1] != (byte)'g' ||
                file[pos + 2] != (byte)'g' || file[pos + 3] != (byte)'S')
            {
                // Not a page start, so the scan resynchronises one byte at a time.
                pos++;
                continue;
            }
            _ = file[pos + 5];
            int serial = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(pos + 14));
            // Example: lacing values 255, 255, 10 give a 520-byte payload forming one packet.
            // Values 255, 0 give one 255-byte packet.
            int nseg = file[pos + 26];
            int segStart = pos + 27;
            // A page cut off by the end of the file ends the scan; packets already completed are
            // kept.
            if (segStart + nseg > file.Length) break;
            int payload = 0;
            for (int i = 0; i < nseg; i++) payload += file[segStart + i];
            int data = segStart + nseg;
            if (data + payload > file.Length) break;

            if (!serials.TryGetValue(serial, out var pktList))
            {
                pktList = new List<byte[]>();
                serials[serial] = pktList;
                contFor[serial] = new List<byte>();
            }

            int off = data;
            for (int i = 0; i < nseg; i++)
            {
                byte len = file[segStart + i];
                if (len > 0)
                {
                    var cont = contFor[serial];
                    for (int k = 0; k < len; k++) cont.Add(file[off + k]);
                }
                off += len;
                if (len < 255)
                {
                    pktList.Add(contFor[serial].ToArray());
                    contFor[serial].Clear();
                }
            }
            pos = data + payload;
        }
        foreach (var kv in serials)
        {
            if (kv.Value.Count > 0) streams.Add(kv.Value);
        }
        if (streams.Count == 0) error = "No Ogg packets found.";
        return streams.Count > 0;
    }
}

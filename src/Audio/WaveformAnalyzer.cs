/*
 * Builds a small array of peak magnitudes for a seek-bar waveform and caches it per path and
 * bucket count. On a cache miss, ExtractPeaks decodes the file to PCM with JalsafenPcmDecoder,
 * samples frames into buckets and smooths neighbouring buckets; callers always receive a fresh
 * array. DSD sources, files over a memory-dependent size limit, high memory pressure and
 * undecodable files all yield zeros. The cache is shared across threads and is trimmed in bulk
 * once it passes 12 or 48 entries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio
{
    /// <summary>
    /// Cached peak columns for waveform seek.
    /// DSD sources and large files are skipped and yield an empty strip.
    /// </summary>
    public static class WaveformAnalyzer
    {
        public const int DefaultBucketCount = 128;

        private static readonly ConcurrentDictionary<string, float[]> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        private static int MaxCacheEntries =>
            HostMemoryBudget.PreferAggressiveRelease ? 12 : 48;

        public static float[] ExtractPeaks(string path, int bucketCount = DefaultBucketCount)
        {
            // A bucket count under 8, a blank path or a missing file returns uncached zeros of
            // length max(8, bucketCount), so asking for 4 buckets yields 8.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || bucketCount < 8)
                return new float[Math.Max(8, bucketCount)];

            var key = path + "|" + bucketCount;
            // Cached arrays are cloned on the way out so callers cannot change the cached copy.
            if (Cache.TryGetValue(key, out var hit))
                return (float[])hit.Clone();

            try
            {
                var peaks = ScanViaJalsafen(path, bucketCount);
                TrimCacheIfNeeded();
                // Zero-filled results from skipped sources are cached too. Only an exception skips
                // caching.
                Cache[key] = peaks;
                return (float[])peaks.Clone();
            }
            catch
            {
                return new float[bucketCount];
            }
        }

        public static Task<float[]> ExtractPeaksAsync(string path, int bucketCount = DefaultBucketCount,
            CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                // Cancellation is checked only before the scan starts; a running scan is not
                // interrupted.
                ct.ThrowIfCancellationRequested();
                return ExtractPeaks(path, bucketCount);
            }, ct);
        }

        private static void TrimCacheIfNeeded()
        {
            if (Cache.Count <= MaxCacheEntries) return;
            // Trimming removes eight entries beyond the limit. With a limit of 48 and 49 entries,
            // nine keys go and 40 remain, chosen in the dictionary's enumeration order rather than
            // by age.
            int remove = Cache.Count - MaxCacheEntries + 8;
            foreach (var k in Cache.Keys)
            {
                if (remove-- <= 0) break;
                Cache.TryRemove(k, out _);
            }
        }

        private static float[] ScanViaJalsafen(string path, int bucketCount)
        {
            var peaks = new float[bucketCount];

            // The path is validated here as well, and a rejected path returns zeros.
            path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
            if (path.Length == 0)
                return peaks;

            if (DsdNativeDecoder.IsDsdPath(path))
            {
                // Waveform is a UI nicety — never full-decode a DSD/SACD source.
                return peaks;
            }

            // Never decode huge plain-PCM files just for the waveform.
            try
            {
                long maxB = HostMemoryBudget.PreferAggressiveRelease
                    ? 24L * 1024 * 1024
                    : 80L * 1024 * 1024;
                if (new FileInfo(path).Length > maxB)
                    return peaks;
            }
            catch
            {
                return peaks;
            }

            if (JalsafenHostGuard.IsMemoryPressureHigh())
                return peaks;

            var result = JalsafenPcmDecoder.TryDecodeLosslessInteger(path)
                         ?? JalsafenPcmDecoder.TryDecodeFloat32(path);
            if (result == null || result.Interleaved.Length < 4)
                return peaks;

            // Bytes per sample are 4 for float, 3 for 24-bit, 4 for 32-bit, and 2 for 16-bit or
            // any other depth.
            int bps = result.IsFloat32 ? 4 : (result.BitsPerSample == 24 ? 3 : (result.BitsPerSample == 32 ? 4 : 2));
            int frameBytes = result.Channels * bps;
            if (frameBytes <= 0) return peaks;
            int totalFrames = result.Interleaved.Length / frameBytes;
            if (totalFrames <= 0) return peaks;

            // At most bucketCount × 512 frames are sampled. For example, 7,938,000 frames with 128
            // buckets gives a stride of 121.
            int scanStride = Math.Min(totalFrames, bucketCount * 512);
            int stride = Math.Max(1, totalFrames / scanStride);

            for (int f = 0; f < totalFrames; f += stride)
            {
                // The bucket index scales f by bucketCount/totalFrames in long math so the product
                // cannot overflow, and it is capped at the last bucket.
                int bucket = (int)Math.Min(bucketCount - 1, (long)f * bucketCount / totalFrames);
                int off = f * frameBytes;
                float frameMag = 0f;
                for (int ch = 0; ch < result.Channels; ch++)
                {
                    float a = SampleAbs(result, off + ch * bps, bps, result.IsFloat32);
                    if (a > frameMag) frameMag = a;
                }
                if (frameMag > peaks[bucket]) peaks[bucket] = frameMag;
            }

            // Smoothing runs left to right in place, so a raised value carries on. A lone 1.0
            // followed by zeros gives 0.35 in the next bucket, then 0.1225. The first and last
            // buckets are left unchanged.
            for (int i = 1; i < bucketCount - 1; i++)
                peaks[i] = Math.Max(peaks[i], 0.35f * peaks[i - 1] + 0.35f * peaks[i + 1]);

            return peaks;
        }

        private static float SampleAbs(
            JalsafenMedia.JalsafenDecodeResult r, int off, int bps, bool isFloat)
        {
            var buf = r.Interleaved;
            if (off < 0 || off + bps > buf.Length) return 0f;
            if (isFloat)
                return Math.Abs(BitConverter.ToSingle(buf, off));
            // Integer samples are divided by their full-scale value, so the most negative sample
            // reads as 1.0.
            if (bps == 2)
                return Math.Abs(BitConverter.ToInt16(buf, off) / 32768f);
            if (bps == 3)
            {
                // The top byte is cast to sbyte to sign-extend the little-endian 24-bit value
                // before it is scaled by 2^23.
                int v = buf[off] | (buf[off + 1] << 8) | ((sbyte)buf[off + 2] << 16);
                return Math.Abs(v / 8388608f);
            }
            if (bps == 4)
                return Math.Abs(BitConverter.ToInt32(buf, off) / 2147483648f);
            return 0f;
        }
    }
}

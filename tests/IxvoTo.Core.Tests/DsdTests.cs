/*
 * Checks DSD decoding end to end, using files the test writes itself. ToneDsd turns a sine into
 * one-bit DSD64 streams with a second-order sigma-delta. WriteDsf and WriteDff wrap the same
 * MSB-first bytes in the two container formats, and the decoders under test read them back. PCM
 * results are unpacked by Channel24 from 24-bit little-endian samples and measured by
 * ToneAmplitude, a single-bin Fourier sum. Native and DoP results are compared byte for byte
 * against CountingBytes patterns. One test installs a device-policy resolver and removes it in a
 * finally block.
 */
using IxvoTo.Core.Audio;
using IxvoTo.Core.Audio.JalsafenMedia;
using Xunit;

namespace IxvoTo.Core.Tests;

public class DsdTests
{
    /// <summary>
    /// One-bit samples per second per channel, 64 × 44.1 kHz, which is 352,800 bytes per second per
    /// channel.
    /// </summary>
    private const int Dsd64 = 2_822_400;

    [Fact]
    public void DsfToneConvertsToPcmAtTheToneFrequencyAndLevel()
    {
        var path = WriteDsf(Path.Combine(TestAudio.TempDir(), "tone.dsf"), ToneDsd(0.3), Dsd64);

        // The engine's PCM route for a DSD file: the first rung of the program's ladder.
        var rate = DsdProgramUtil.PcmRateLadder(DsdProgramUtil.Resolve(DsdProgram.PcmOnly, null).pcmRate)[0];
        // The asserted 176,400 follows from PcmOnly resolving to 176,400 and the ladder for
        // 176,400 starting with that same rate.
        var r = JalsafenPcmDecoder.TryDecodeDsdToPcm(path, rate);

        Assert.NotNull(r);
        Assert.Equal(176_400, r!.SampleRate);
        Assert.Equal(2, r.Channels);
        var left = Channel24(r.Interleaved, 2, 0);
        var right = Channel24(r.Interleaved, 2, 1);
        // The DSD holds exactly 0.3 s (846,720 bits, already a multiple of 32), so the PCM may
        // fall up to 10 ms short but never run longer.
        Assert.InRange(left.Length / 176_400.0, 0.29, 0.3);
        // Written as 0.5 of full scale: 1 kHz left, 2 kHz right.
        Assert.InRange(ToneAmplitude(left, 176_400, 1000), 0.47, 0.53);
        Assert.InRange(ToneAmplitude(right, 176_400, 2000), 0.47, 0.53);
        // Over the 0.2 s window 1,100 Hz is 20 whole cycles away from 1 kHz, so a clean tone gives
        // nearly nothing in that bin.
        Assert.True(ToneAmplitude(left, 176_400, 2000) < 0.01);
        Assert.True(ToneAmplitude(left, 176_400, 1100) < 0.01);
    }

    [Fact]
    public void DffConvertsToTheSamePcmAsDsf()
    {
        // DFF bytes are MSB-first, DSF bytes LSB-first: read with one bit order both give the
        // same PCM, read with the other the DFF tone drowns in noise.
        var dir = TestAudio.TempDir();
        var dsd = ToneDsd(0.25);
        // Both files are decoded straight at 176,400 rather than through the ladder, so only the
        // container and bit order differ.
        var dsf = JalsafenPcmDecoder.TryDecodeDsdToPcm(WriteDsf(Path.Combine(dir, "a.dsf"), dsd, Dsd64), 176_400);
        var dff = JalsafenPcmDecoder.TryDecodeDsdToPcm(WriteDff(Path.Combine(dir, "a.dff"), dsd, Dsd64), 176_400);

        Assert.NotNull(dsf);
        Assert.NotNull(dff);
        Assert.Equal(dsf!.SampleRate, dff!.SampleRate);
        Assert.Equal(dsf.Interleaved.Length, dff.Interleaved.Length);
        var a = Channel24(dsf.Interleaved, 2, 0);
        var b = Channel24(dff.Interleaved, 2, 0);
        // Each sample is compared to 4 decimal places.
        for (int i = 0; i < a.Length; i++)
            Assert.Equal(a[i], b[i], 4);
    }

    [Theory]
    [InlineData(".dsf")]
    [InlineData(".dff")]
    public void TryLoadNativePacksMsbFirstU32FramesAtDsdOver32(string ext)
    {
        var dsd = CountingBytes(8192);
        var path = Write(ext, dsd, Dsd64 * 2);

        // 8192 bytes are 65,536 bits per channel, and at 5,644,800 bits/s that lasts about 0.01161
        // s.
        Assert.True(DsdNativeDecoder.TryProbe(path, out int probeRate, out int probeCh, out double sec));
        Assert.Equal((Dsd64 * 2, 2), (probeRate, probeCh));
        Assert.Equal(8192 * 8.0 / (Dsd64 * 2), sec, 6);
        var r = DsdNativeDecoder.TryLoad(path, preferDop: false);

        Assert.NotNull(r);
        Assert.Equal(AudioStreamKind.DsdNative, r!.Kind);
        // Each channel's 32 DSD bits fill one frame, so 5,644,800 / 32 = 176,400 frames/s, and
        // 8192 / 4 = 2048 frames take 2048 × 2 × 4 = 16,384 bytes.
        Assert.Equal((176_400, 2, 32, Dsd64 * 2), (r.AlsaSampleRate, r.Channels, r.BitsPerSample, r.DsdBitRate));
        Assert.Equal(8192 / 4, r.TotalFrames);
        Assert.Equal(8192 * 2, r.Interleaved.Length);
        Assert.Contains("DSD128", r.EngineLabel);
        // Frame f: left bytes 4f..4f+3 in time order, then right bytes, each oldest bit in the MSB.
        for (int f = 0; f < r.TotalFrames; f += 301)
            for (int c = 0; c < 2; c++)
                for (int k = 0; k < 4; k++)
                    Assert.Equal(dsd[c][4 * f + k], r.Interleaved[f * 8 + c * 4 + k]);
    }

    [Theory]
    [InlineData(".dsf")]
    [InlineData(".dff")]
    public void TryLoadDopPacksMarkedLittleEndian24BitFramesAtDsdOver16(string ext)
    {
        var dsd = CountingBytes(8192);
        // DoP carries 16 DSD bits per 24-bit sample: 2,822,400 / 16 = 176,400 frames/s, 4096
        // frames, 6 bytes each.
        var r = DsdNativeDecoder.TryLoad(Write(ext, dsd, Dsd64), preferDop: true);

        Assert.NotNull(r);
        Assert.Equal(AudioStreamKind.Dop, r!.Kind);
        Assert.Equal((176_400, 2, 24, Dsd64), (r.AlsaSampleRate, r.Channels, r.BitsPerSample, r.DsdBitRate));
        Assert.Equal(8192 / 2, r.TotalFrames);
        Assert.Equal(8192 / 2 * 6, r.Interleaved.Length);
        for (int f = 0; f < r.TotalFrames; f++)
            for (int c = 0; c < 2; c++)
            {
                int o = f * 6 + c * 3;
                // Rebuilds the 24-bit little-endian sample, low byte first.
                int sample = r.Interleaved[o] | r.Interleaved[o + 1] << 8 | r.Interleaved[o + 2] << 16;
                // Marker on top (0x05 then 0xFA), then the older DSD byte, then the newer one.
                int want = (f % 2 == 0 ? 0x05 : 0xFA) << 16 | dsd[c][2 * f] << 8 | dsd[c][2 * f + 1];
                Assert.Equal(want, sample);
            }
    }

    [Fact]
    public void ResolveAndLadderFollowTheProgramAndTheDevicePolicy()
    {
        // Pick drops the hint so that only the flags and the PCM rate are compared.
        Assert.Equal((false, false, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.ReferencePcm176, null)));
        Assert.Equal((false, false, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.PcmOnly, null)));
        Assert.Equal((true, true, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.NativeFirst, null)));
        Assert.Equal((true, true, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.Auto, null)));
        // The engine tries native before DoP, so DoP first must rule native out.
        Assert.Equal((false, true, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.DopFirst, null)));
        // An undefined program value falls back to Auto.
        Assert.Equal(DsdProgram.Auto, DsdProgramUtil.Normalize((DsdProgram)9));

        // The resolver maps three test device ids to policies and returns null for any other id.
        DacPlaybackHints.SetResolver(id => id switch
        {
            "dsd-test:dop" => new DacPlaybackHints.Policy { DsdOpenOrder = 1, PcmFallbackRateHz = 88_200 },
            "dsd-test:pcm" => new DacPlaybackHints.Policy { DsdOpenOrder = 2 },
            "dsd-test:nodsd" => new DacPlaybackHints.Policy { PreferNativeDsd = false, PreferDop = false },
            _ => null
        });
        try
        {
            // With Auto, order 1 gives DoP only and takes the policy's 88,200 fallback as the PCM
            // rate.
            Assert.Equal((false, true, 88_200), Pick(DsdProgramUtil.Resolve(DsdProgram.Auto, "dsd-test:dop")));
            Assert.Equal((false, false, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.Auto, "dsd-test:pcm")));
            Assert.Equal((false, false, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.Auto, "dsd-test:nodsd")));
            // The program chosen by the user outranks the device order; its rate hint stays.
            Assert.Equal((true, true, 88_200), Pick(DsdProgramUtil.Resolve(DsdProgram.NativeFirst, "dsd-test:dop")));
            Assert.Equal((false, false, 176_400), Pick(DsdProgramUtil.Resolve(DsdProgram.ReferencePcm176, "dsd-test:dop")));
        }
        finally
        {
            // Runs even when an assert fails, so no later test sees these policies.
            DacPlaybackHints.SetResolver(null);
        }

        // From 176,400 the ladder runs down the 44.1 kHz family, then down the 48 kHz family.
        Assert.Equal(new[] { 176_400, 88_200, 44_100, 192_000, 96_000, 48_000 }, DsdProgramUtil.PcmRateLadder(176_400));
        // A 48 kHz-family or out-of-range wish starts at the 44.1 kHz rung below it.
        Assert.Equal(new[] { 176_400, 88_200, 44_100, 192_000, 96_000, 48_000 }, DsdProgramUtil.PcmRateLadder(192_000));
        // 768,000 is above every rung and starts at 352,800.
        Assert.Equal(352_800, DsdProgramUtil.PcmRateLadder(768_000)[0]);
        // With no wish the ladder holds only the two base rates.
        Assert.Equal(new[] { 44_100, 48_000 }, DsdProgramUtil.PcmRateLadder(0));
    }

    private static (bool, bool, int) Pick((bool allowNative, bool allowDop, int pcmRate, string hint) r) =>
        (r.allowNative, r.allowDop, r.pcmRate);

    private static string Write(string ext, byte[][] msbFirst, int rate)
    {
        var path = Path.Combine(TestAudio.TempDir(), "t" + ext);
        // Any extension other than ".dsf" is written as DFF.
        return ext == ".dsf" ? WriteDsf(path, msbFirst, rate) : WriteDff(path, msbFirst, rate);
    }

    /// <summary>Stereo DSD64, MSB-first bytes per channel: 0.5 full scale, 1 kHz left, 2 kHz right.</summary>
    private static byte[][] ToneDsd(double seconds)
    {
        var pcm = TestAudio.Sine(Dsd64, 2, seconds, 1000, 0.5);
        // pcm is interleaved stereo, so /2 gives samples per channel, floored to a multiple of 32;
        // 0.25 s gives 705,600, already a multiple.
        int frames = pcm.Length / 2 / 32 * 32;
        var outBytes = new byte[2][];
        for (int c = 0; c < 2; c++)
        {
            // One bit per sample, and frames is a multiple of 32, so the bytes fill exactly.
            outBytes[c] = new byte[frames / 8];
            // Second-order sigma-delta: two integrators of the error, one-bit quantizer.
            double i1 = 0, i2 = 0, y = 0;
            for (int n = 0; n < frames; n++)
            {
                // The first integrator sums input minus output and the second sums the first minus
                // output, so the ±1 stream follows the input on average.
                i1 += pcm[n * 2 + c] - y;
                i2 += i1 - y;
                y = i2 >= 0 ? 1 : -1;
                // Sample n lands in byte n/8, oldest bit in the MSB; for example n = 10 sets mask
                // 0x20 in byte 1.
                if (y > 0) outBytes[c][n >> 3] |= (byte)(0x80 >> (n & 7));
            }
        }
        return outBytes;
    }

    /// <summary>Distinct, asymmetric bytes per channel so any swap of bytes, bits or channels shows.</summary>
    private static byte[][] CountingBytes(int perChannel)
    {
        var b = new byte[2][];
        for (int c = 0; c < 2; c++)
        {
            b[c] = new byte[perChannel];
            // Because 7 is odd, i × 7 cycles through all 256 values, and i >> 8 shifts each later
            // cycle by one so the pattern does not repeat every 256 bytes; channel 1 is offset by
            // 101.
            for (int i = 0; i < perChannel; i++) b[c][i] = (byte)(i * 7 + c * 101 + (i >> 8));
        }
        return b;
    }

    private static byte Reverse(byte v)
    {
        int r = 0;
        // Bit i moves to bit 7 − i: 0x01 becomes 0x80 and 0x05 becomes 0xA0.
        for (int i = 0; i < 8; i++) r |= ((v >> i) & 1) << (7 - i);
        return (byte)r;
    }

    /// <summary>DSF: LSB-first bytes in 4096-byte blocks per channel, the last block zero-padded.</summary>
    private static string WriteDsf(string path, byte[][] msbFirst, int rate)
    {
        // Blocks round up: the 0.3 s tone has 105,840 bytes per channel, which needs 26 blocks.
        int ch = msbFirst.Length, perCh = msbFirst[0].Length, blocks = (perCh + 4095) / 4096;
        long dataLen = (long)blocks * 4096 * ch;
        using var bw = new BinaryWriter(File.Create(path));
        // DSD chunk: header size 28, file size counting the 52-byte fmt and 12-byte data headers,
        // and metadata offset 0.
        bw.Write("DSD "u8); bw.Write(28UL); bw.Write((ulong)(28 + 52 + 12 + dataLen)); bw.Write(0UL);
        // The fmt fields are version, format id, channel type, channel count, rate, 1 bit per
        // sample, sample count in bits per channel, block size and a reserved word.
        bw.Write("fmt "u8); bw.Write(52UL); bw.Write(1u); bw.Write(0u); bw.Write(2u); bw.Write((uint)ch);
        bw.Write((uint)rate); bw.Write(1u); bw.Write((ulong)perCh * 8); bw.Write(4096u); bw.Write(0u);
        bw.Write("data"u8); bw.Write((ulong)(12 + dataLen));
        // Each block holds 4096 bytes of channel 0, then 4096 of channel 1; bytes past the data
        // are zero.
        for (int b = 0; b < blocks; b++)
            for (int c = 0; c < ch; c++)
                for (int i = b * 4096; i < (b + 1) * 4096; i++)
                    bw.Write(i < perCh ? Reverse(msbFirst[c][i]) : (byte)0);
        return path;
    }

    /// <summary>DFF (DSDIFF): big-endian chunks, MSB-first bytes interleaved per channel.</summary>
    private static string WriteDff(string path, byte[][] msbFirst, int rate)
    {
        int ch = msbFirst.Length, perCh = msbFirst[0].Length;
        var body = new MemoryStream();
        void Id(string s) => body.Write(System.Text.Encoding.ASCII.GetBytes(s));
        // Writes the low n bytes of v, most significant first.
        void Be(ulong v, int n) { for (int i = n - 1; i >= 0; i--) body.WriteByte((byte)(v >> (8 * i))); }
        Id("DSD ");
        Id("FVER"); Be(4, 8); Be(0x01050000, 4);
        // PROP size: "SND " 4, FS 12 + 4, CHNL 12 + 2 + 4 per channel, CMPR 12 + 20; for stereo
        // 74.
        Id("PROP"); Be(4 + 12 + 4 + 12 + 2 + 4 * (ulong)ch + 12 + 20, 8); Id("SND ");
        Id("FS  "); Be(4, 8); Be((ulong)rate, 4);
        Id("CHNL"); Be(2 + 4 * (ulong)ch, 8); Be((ulong)ch, 2); Id("SLFT"); Id("SRGT");
        // Odd-sized chunk (19 bytes) plus its pad byte.
        Id("CMPR"); Be(19, 8); Id("DSD "); body.WriteByte(14); Id("not compressed"); body.WriteByte(0);
        // Sample data interleaves one byte per channel in turn, keeping MSB-first order.
        Id("DSD "); Be((ulong)(perCh * ch), 8);
        for (int i = 0; i < perCh; i++)
            for (int c = 0; c < ch; c++)
                body.WriteByte(msbFirst[c][i]);
        using var fs = File.Create(path);
        fs.Write("FRM8"u8);
        // The FRM8 size, 8 bytes big-endian, is only known once the body is built.
        for (int i = 7; i >= 0; i--) fs.WriteByte((byte)(body.Length >> (8 * i)));
        // Rewinds the body so CopyTo starts from its first byte.
        body.Position = 0;
        body.CopyTo(fs);
        return path;
    }

    private static double[] Channel24(byte[] pcm, int channels, int c)
    {
        int frames = pcm.Length / (3 * channels);
        var x = new double[frames];
        for (int i = 0; i < frames; i++)
        {
            int o = (i * channels + c) * 3;
            // The sbyte cast sign-extends the top byte, and 8,388,607 (2^23 − 1) scales positive
            // full scale to 1.0.
            x[i] = (pcm[o] | pcm[o + 1] << 8 | (sbyte)pcm[o + 2] << 16) / 8388607.0;
        }
        return x;
    }

    /// <summary>Peak amplitude of the freq component over the middle 0.2 s (past the filter's start).</summary>
    private static double ToneAmplitude(double[] x, int rate, double freq)
    {
        // At 176,400 Hz this skips 3,528 samples (20 ms) and sums 35,280 (0.2 s).
        int start = rate / 50, n = rate / 5;
        double re = 0, im = 0;
        for (int i = start; i < start + n && i < x.Length; i++)
        {
            double ph = 2 * Math.PI * freq * i / rate;
            re += x[i] * Math.Cos(ph);
            im += x[i] * Math.Sin(ph);
        }
        // A sine of amplitude A over whole cycles sums to A·n/2 in magnitude, so 2|X|/n returns A;
        // a signal shorter than the window reads low because n stays fixed.
        return 2 * Math.Sqrt(re * re + im * im) / n;
    }
}

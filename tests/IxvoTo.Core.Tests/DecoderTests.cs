using System.Buffers.Binary;
using System.Text;
using IxvoTo.Core.Audio.JalsafenMedia;
using Xunit;

namespace IxvoTo.Core.Tests;

/// <summary>
/// The decoders behind JalsafenPcmDecoder. The fixtures were made once with Debian's encoders
/// (lame, ffmpeg, wavpack, opusenc) from the same sines TestAudio writes, with title "Sine", artist
/// "Tester", album "Fixtures".
/// </summary>
public class DecoderTests
{
    private static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "fixtures", name);

    private static float[] Floats(JalsafenDecodeResult r)
    {
        var f = new float[r.Interleaved.Length / 4];
        Buffer.BlockCopy(r.Interleaved, 0, f, 0, r.Interleaved.Length);
        return f;
    }

    /// <summary>Frequency (rising zero crossings) and peak of one channel over [from, to) seconds.</summary>
    private static (double Hz, float Peak) Tone(float[] pcm, int rate, int channels, int channel, double from, double to)
    {
        int a = (int)(from * rate), b = (int)(to * rate);
        int crossings = 0;
        float peak = 0;
        for (int i = a + 1; i < b; i++)
        {
            float prev = pcm[(i - 1) * channels + channel], cur = pcm[i * channels + channel];
            if (prev < 0 && cur >= 0) crossings++;
            peak = Math.Max(peak, Math.Abs(cur));
        }
        return (crossings / (to - from), peak);
    }

    private static void AssertTags(string path)
    {
        var tags = JalsafenTags.Read(path);
        Assert.Equal("Sine", tags.Title);
        Assert.Equal("Tester", tags.Artist);
        Assert.Equal("Fixtures", tags.Album);
    }

    /// <summary>The 0.1 s stereo 440/880 Hz sine the lossless fixtures hold, as TestAudio writes it.</summary>
    private static byte[] ReferencePcm16(int rate, double seconds)
    {
        var wav = TestAudio.WriteWav(Path.Combine(TestAudio.TempDir(), "ref.wav"), TestAudio.Sine(rate, 2, seconds, 440), rate, 2);
        return JalsafenPcmDecoder.TryDecodeLosslessInteger(wav)!.Interleaved;
    }

    [Fact]
    public void Mp3DecodesThroughLibmpg123WithTheLameDelayTrimmedAndProbesItsXingLength()
    {
        var path = Fixture("sine1k_16k_mono.mp3");

        var r = JalsafenPcmDecoder.TryDecodeFloat32(path);

        Assert.NotNull(r);
        Assert.Equal(16_000, r!.SampleRate);
        Assert.Equal(1, r.Channels);
        Assert.True(r.IsFloat32);
        Assert.Equal(0.25, r.DurationSeconds, 3);
        var (hz, peak) = Tone(Floats(r), 16_000, 1, 0, 0.05, 0.2);
        Assert.InRange(hz, 960, 1040);
        Assert.InRange(peak, 0.4f, 0.6f);
        // The Xing header counts 9 frames of 576 samples: 0.324 s, delay and padding included.
        Assert.True(JalsafenPcmDecoder.TryProbePublic(path, out int rate, out int ch, out _, out double dur));
        Assert.Equal((16_000, 1), (rate, ch));
        Assert.Equal(0.324, dur, 3);
        AssertTags(path);
    }

    [Fact]
    public void AacM4aSkipsTheAlacPathAndDecodesThroughLibfaad()
    {
        var path = Fixture("sine1k_16k_mono_aac.m4a");

        // The lossless path declines AAC without an error so the float path runs.
        Assert.Null(JalsafenPcmDecoder.TryDecodeLosslessInteger(path));
        Assert.Equal("", JalsafenPcmDecoder.LastError);
        var r = JalsafenPcmDecoder.TryDecodeFloat32(path);

        Assert.NotNull(r);
        Assert.Equal(16_000, r!.SampleRate);
        Assert.Equal(1, r.Channels);
        // Four 1024-sample frames come out (libfaad holds back the first).
        Assert.Equal(4096.0 / 16_000, r.DurationSeconds, 4);
        var (hz, peak) = Tone(Floats(r), 16_000, 1, 0, 0.1, 0.2);
        Assert.InRange(hz, 960, 1040);
        Assert.InRange(peak, 0.4f, 0.6f);
        AssertTags(path);
    }

    [Fact]
    public void ThreeChannelOpusDecodesEveryChannel()
    {
        var r = JalsafenPcmDecoder.TryDecodeFloat32(Fixture("sine440_48k_3ch.opus"));

        Assert.True(r != null, JalsafenPcmDecoder.LastError);
        Assert.Equal((48_000, 3), (r!.SampleRate, r.Channels));
        // opusenc read the WAV's left, right, centre and stores Opus order: left, centre, right.
        var pcm = Floats(r);
        int[] hz = { 440, 1320, 880 };
        for (int c = 0; c < 3; c++)
            Assert.InRange(Tone(pcm, 48_000, 3, c, 0.02, 0.08).Hz, hz[c] * 0.95, hz[c] * 1.05);
    }

    /// <summary>ALAC through the MP4 demux and JalsafenAlacDecoder; WavPack through libwavpack.</summary>
    [Theory]
    [InlineData("sine440_8k_stereo_alac.m4a")]
    [InlineData("sine440_8k_stereo.wv")]
    public void AlacAndWavPackDecodeBitExactAndProbeTheirLength(string fixture)
    {
        var path = Fixture(fixture);

        var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(path);

        Assert.NotNull(r);
        Assert.Equal(8_000, r!.SampleRate);
        Assert.Equal(2, r.Channels);
        Assert.Equal(16, r.BitsPerSample);
        Assert.Equal(0.1, r.DurationSeconds, 6);
        Assert.Equal(ReferencePcm16(8_000, 0.1), r.Interleaved);
        Assert.True(JalsafenPcmDecoder.TryProbePublic(path, out int rate, out int ch, out int bits, out double dur));
        Assert.Equal((8_000, 2, 16), (rate, ch, bits));
        Assert.Equal(0.1, dur, 6);
        AssertTags(path);
    }

    [Fact]
    public void OggFlacIsRoutedFromTheOggPathAndDecodesLosslessly()
    {
        var path = Fixture("sine440_8k_stereo_flac.oga");

        var r = JalsafenPcmDecoder.TryDecodeFloat32(path);

        Assert.NotNull(r);
        Assert.Equal(8_000, r!.SampleRate);
        Assert.Equal(2, r.Channels);
        Assert.Equal(0.25, r.DurationSeconds, 6);
        var f = Floats(r);
        var reference = ReferencePcm16(8_000, 0.25);
        Assert.Equal(reference.Length / 2, f.Length);
        for (int i = 0; i < f.Length; i++)
            Assert.Equal(BitConverter.ToInt16(reference, i * 2), (int)(f[i] * 32768f));
        Assert.True(JalsafenPcmDecoder.TryProbePublic(path, out _, out _, out _, out double dur));
        Assert.Equal(0.25, dur, 6);
        AssertTags(path);
    }

    [Fact]
    public void OggFlacStreamPulledIntoASmallBufferLosesNoFrames()
    {
        // The fixture holds many 256-sample stereo frames (512 floats) per page. With 4608 floats
        // of dest, every packet met with under 4096 floats of room used to be dropped.
        var stream = new JalsafenOggFlacStream();
        Assert.True(stream.TryPush(File.ReadAllBytes(Fixture("sine440_8k_stereo_flac.oga"))));
        var dest = new float[4096 + 512];
        int total = 0, n;
        while ((n = stream.Pull(dest)) > 0)
            total += n;

        Assert.Equal(2000 * 2, total);
    }

    [Fact]
    public void AifcSowtIsReadLittleEndian()
    {
        // 18 frames: the integrity check wants at least 16.
        short[] samples = Enumerable.Repeat(new short[] { 1, -2, 0x1234, short.MinValue, short.MaxValue, -300 }, 3).SelectMany(x => x).ToArray();
        var path = Path.Combine(TestAudio.TempDir(), "sowt.aifc");
        using (var bw = new BinaryWriter(File.Create(path)))
        {
            void U32(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); bw.Write(b); }
            void U16(short v) { var b = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(b, v); bw.Write(b); }
            int ssnd = 8 + samples.Length * 2;
            bw.Write("FORM"u8); U32(4 + 8 + 24 + 8 + ssnd); bw.Write("AIFC"u8);
            bw.Write("COMM"u8); U32(24);
            U16(1); U32(samples.Length); U16(16);
            bw.Write(new byte[] { 0x40, 0x0B, 0xFA, 0, 0, 0, 0, 0, 0, 0 }); // 8000.0 as 80-bit extended
            bw.Write("sowt"u8); bw.Write((short)0); // compression type, empty name (padded)
            bw.Write("SSND"u8); U32(ssnd); U32(0); U32(0);
            foreach (var s in samples) bw.Write(s); // little-endian, as sowt stores them
        }

        var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(path);

        Assert.True(r != null, JalsafenPcmDecoder.LastError);
        Assert.Equal(8_000, r!.SampleRate);
        Assert.Equal(16, r.BitsPerSample);
        Assert.Equal(samples, Enumerable.Range(0, samples.Length).Select(i => BitConverter.ToInt16(r.Interleaved, i * 2)));
    }

    [Fact]
    public void WavExtensible24ValidBitsIn32BitContainersReadAs32Bit()
    {
        int[] samples = Enumerable.Repeat(new[] { 0x123456 << 8, -(0x654321 << 8), 0x7FFFFF << 8, -1 << 8 }, 4).SelectMany(x => x).ToArray();
        var path = Path.Combine(TestAudio.TempDir(), "ext.wav");
        using (var bw = new BinaryWriter(File.Create(path)))
        {
            bw.Write("RIFF"u8); bw.Write(4 + 8 + 40 + 8 + samples.Length * 4); bw.Write("WAVE"u8);
            bw.Write("fmt "u8); bw.Write(40);
            bw.Write((short)-2); bw.Write((short)1); bw.Write(48_000); bw.Write(48_000 * 4); bw.Write((short)4); bw.Write((short)32);
            bw.Write((short)22); bw.Write((short)24); bw.Write(4); // cbSize, valid bits, channel mask
            bw.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 }); // KSDATAFORMAT_SUBTYPE_PCM
            bw.Write("data"u8); bw.Write(samples.Length * 4);
            foreach (var s in samples) bw.Write(s);
        }

        var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(path);

        Assert.True(r != null, JalsafenPcmDecoder.LastError);
        Assert.Equal(32, r!.BitsPerSample);
        Assert.Equal(samples, Enumerable.Range(0, samples.Length).Select(i => BitConverter.ToInt32(r.Interleaved, i * 4)));
    }

    [Fact]
    public void Flac32BitVerbatimNegativesKeepTheirValue()
    {
        int[] samples = Enumerable.Repeat(new[] { -1, -123_456_789, int.MinValue + 1, 5, int.MaxValue, -40_000 }, 3).SelectMany(x => x).ToArray();
        var path = WriteVerbatimFlac("s32.flac", samples.Length, 32, knownLength: true, bw =>
        {
            foreach (var s in samples) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, s); bw.Write(b); }
        });

        var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(path);

        Assert.True(r != null, JalsafenPcmDecoder.LastError);
        Assert.Equal(32, r!.BitsPerSample);
        Assert.Equal(samples, Enumerable.Range(0, samples.Length).Select(i => BitConverter.ToInt32(r.Interleaved, i * 4)));
    }

    [Fact]
    public void Flac8BitOfUnknownLengthDecodesAtFullScale()
    {
        sbyte[] samples = Enumerable.Repeat(new sbyte[] { -1, 100, sbyte.MinValue, 5, sbyte.MaxValue, -40 }, 3).SelectMany(x => x).ToArray();
        var path = WriteVerbatimFlac("s8.flac", samples.Length, 8, knownLength: false, bw =>
        {
            foreach (var s in samples) bw.Write(s);
        });

        var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(path);

        Assert.True(r != null, JalsafenPcmDecoder.LastError);
        Assert.Equal(16, r!.BitsPerSample);
        Assert.Equal(samples.Select(s => s << 8), Enumerable.Range(0, samples.Length).Select(i => (int)BitConverter.ToInt16(r.Interleaved, i * 2)));
    }

    /// <summary>
    /// Mono 8 kHz FLAC of one frame with a VERBATIM subframe of n samples at the given bit depth,
    /// which writeSamples writes; without knownLength the STREAMINFO total stays 0 (unknown).
    /// </summary>
    private static string WriteVerbatimFlac(string name, int n, int bits, bool knownLength, Action<BinaryWriter> writeSamples)
    {
        var path = Path.Combine(TestAudio.TempDir(), name);
        using var bw = new BinaryWriter(File.Create(path));
        bw.Write("fLaC"u8);
        bw.Write(new byte[] { 0x80, 0, 0, 34 }); // last block, STREAMINFO, 34 bytes
        var si = new byte[34];
        BinaryPrimitives.WriteUInt16BigEndian(si, (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(si.AsSpan(2), (ushort)n);
        // 20-bit rate 8000, 3-bit channels-1 = 0, 5-bit bps-1, 36-bit total n.
        si[10] = 8000 >> 12; si[11] = (8000 >> 4) & 0xFF; si[12] = (byte)(((8000 & 0xF) << 4) | ((bits - 1) >> 4));
        si[13] = (byte)(((bits - 1) & 0xF) << 4);
        if (knownLength)
            BinaryPrimitives.WriteUInt32BigEndian(si.AsSpan(14), (uint)n);
        bw.Write(si);
        // Frame: sync, 8-bit block size code / 8 kHz, mono with bits from STREAMINFO, frame 0,
        // block size - 1, CRC-8 (unchecked), then a VERBATIM subframe and the CRC-16.
        bw.Write(new byte[] { 0xFF, 0xF8, 0x64, 0x00, 0x00, (byte)(n - 1), 0x00, 0x02 });
        writeSamples(bw);
        bw.Write(new byte[2]);
        return path;
    }
}

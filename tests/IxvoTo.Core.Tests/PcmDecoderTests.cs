/*
 * Checks JalsafenPcmDecoder against files the tests write themselves: a 16-bit stereo WAV from
 * TestAudio is read back on the integer path, and 32- or 64-bit float RF64 files are declined by
 * the integer path, so the float path decodes them to 32-bit floats that must match the source
 * exactly.
 */
using IxvoTo.Core.Audio.JalsafenMedia;
using Xunit;

namespace IxvoTo.Core.Tests;

public class PcmDecoderTests
{
    [Fact]
    public void Wav16StereoDecodesToTheWrittenSamples()
    {
        var src = TestAudio.Sine(44_100, 2, 0.5, 441);
        var path = TestAudio.WriteWav(Path.Combine(TestAudio.TempDir(), "tone.wav"), src, 44_100, 2);

        var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(path);

        Assert.NotNull(r);
        Assert.Equal(44_100, r!.SampleRate);
        Assert.Equal(2, r.Channels);
        Assert.Equal(16, r.BitsPerSample);
        Assert.Equal(src.Length * 2, r.Interleaved.Length);
        // Every 97th value is compared, after dividing the decoded 16-bit sample by 32767, to
        // three decimal places.
        for (int i = 0; i < src.Length; i += 97)
            Assert.Equal(src[i], BitConverter.ToInt16(r.Interleaved, i * 2) / 32767f, 3);
    }

    [Theory]
    [InlineData(32)]
    [InlineData(64)]
    public void FloatRf64DecodesOnTheFloatPath(int bits)
    {
        var src = TestAudio.Sine(44_100, 2, 0.5, 441);
        var path = Path.Combine(TestAudio.TempDir(), "tone.rf64");
        using (var bw = new BinaryWriter(File.Create(path)))
        {
            int dataLen = src.Length * bits / 8;
            // The RF64 size and the data size are written as -1 (0xFFFFFFFF), so a reader has to
            // take the real sizes from ds64. The RIFF size there is 72 + dataLen: 4 for WAVE, 36
            // for ds64, 24 for fmt and 8 for the data header.
            bw.Write("RF64"u8); bw.Write(-1); bw.Write("WAVE"u8);
            // ds64: RIFF size, data size, sample count, empty table.
            bw.Write("ds64"u8); bw.Write(28); bw.Write(72L + dataLen); bw.Write((long)dataLen); bw.Write((long)src.Length / 2); bw.Write(0);
            bw.Write("fmt "u8); bw.Write(16); bw.Write((short)3); bw.Write((short)2);
            // For two channels the byte rate is rate × bits / 4 and the block align is bits / 4,
            // for example 8 bytes per frame at 32 bits.
            bw.Write(44_100); bw.Write(44_100 * bits / 4); bw.Write((short)(bits / 4)); bw.Write((short)bits);
            bw.Write("data"u8); bw.Write(-1);
            foreach (var f in src) { if (bits == 64) bw.Write((double)f); else bw.Write(f); }
        }

        // The integer path passes float files on, as the engine's open does.
        var r = JalsafenPcmDecoder.TryDecodeLosslessInteger(path) ?? JalsafenPcmDecoder.TryDecodeFloat32(path);

        Assert.True(r != null, JalsafenPcmDecoder.LastError);
        Assert.True(r!.IsFloat32);
        // Exact equality holds even for 64-bit files, because each double was widened from a float
        // and narrows back to the same value.
        Assert.Equal(src, Enumerable.Range(0, src.Length).Select(i => BitConverter.ToSingle(r.Interleaved, i * 4)));
    }
}

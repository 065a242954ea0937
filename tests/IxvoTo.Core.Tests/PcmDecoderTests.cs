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
        for (int i = 0; i < src.Length; i += 97)
            Assert.Equal(src[i], BitConverter.ToInt16(r.Interleaved, i * 2) / 32767f, 3);
    }
}

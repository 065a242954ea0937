// PLACEHOLDER (build only): replaced by the issue that owns this class.
namespace SharpJaad.AAC;

public sealed class Decoder
{
    public Decoder(byte[] asc) => throw new NotImplementedException();
    public void DecodeFrame(byte[] frame, SampleBuffer buffer) => throw new NotImplementedException();
}

public sealed class SampleBuffer
{
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public int BitsPerSample { get; private set; }
    public bool BigEndian { get; private set; }
    public byte[]? Data { get; private set; }
    public void SetBigEndian(bool bigEndian) => BigEndian = bigEndian;
}

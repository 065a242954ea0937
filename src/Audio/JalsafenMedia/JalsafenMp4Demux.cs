// PLACEHOLDER (build only): replaced by the issue that owns this class.
namespace IxvoTo.Core.Audio.JalsafenMedia;

internal static class JalsafenMp4Demux
{
    public enum CodecKind { Aac, Alac }
    public sealed class Track
    {
        public CodecKind Codec { get; init; }
        public byte[] DecoderConfig { get; init; } = Array.Empty<byte>();
        public List<byte[]> Samples { get; } = new();
        public int SampleRate { get; init; }
        public int Channels { get; init; }
    }
    public static bool TryOpen(byte[] file, out Track? track, out string error) => throw new NotImplementedException();
}

internal static class JalsafenAlacDecoder
{
    public static JalsafenDecodeResult? TryDecode(string path, out string? error) => throw new NotImplementedException();
    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double durationSec, out string? error) => throw new NotImplementedException();
}

internal static class JalsafenWavPackDecoder
{
    public static JalsafenDecodeResult? TryDecode(string path, out string? error) => throw new NotImplementedException();
    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double durationSec, out string? error) => throw new NotImplementedException();
}

/*
 * Immutable result of a decode: interleaved sample bytes with rate, channel count and bit depth,
 * plus optional duration, bitrate, encoder delay/padding and codec family, which defaults to
 * empty.
 */
namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>Decoder output.</summary>
public sealed class JalsafenDecodeResult
{
    public required byte[] Interleaved { get; init; }
    public required int SampleRate { get; init; }
    public required int Channels { get; init; }
    public required int BitsPerSample { get; init; }
    public required bool IsFloat32 { get; init; }
    public required string EngineLabel { get; init; }
    public double DurationSeconds { get; init; }
    public bool IsNative { get; init; }
    public int ApproximateBitrateKbps { get; init; }
    public int EncoderDelaySamples { get; init; }
    public int EncoderPaddingSamples { get; init; }
    public string CodecFamily { get; init; } = "";
}

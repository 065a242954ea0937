// PLACEHOLDER (build only): replaced by the issue that owns this class.
namespace IxvoTo.Core.Audio.JalsafenMedia;

internal static class JalsafenMp3Native
{
    public static bool IsAvailable => false;
    public static bool TryDecode(ReadOnlySpan<byte> data, out float[]? interleaved, out int rate, out int channels, out string error) => throw new NotImplementedException();
    public static bool TryProbe(ReadOnlySpan<byte> head, out int rate, out int channels, out double seconds) => throw new NotImplementedException();
}

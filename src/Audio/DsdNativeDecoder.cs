// PLACEHOLDER (build only): replaced by the issue that owns this class.
namespace IxvoTo.Core.Audio;

public static class DsdNativeDecoder
{
    public sealed class Result
    {
        public byte[] Interleaved { get; init; } = Array.Empty<byte>();
        public int AlsaSampleRate { get; init; }
        public int Channels { get; init; }
        public int BitsPerSample { get; init; }
        public string EngineLabel { get; init; } = "";
        public AudioStreamKind Kind { get; init; }
        public int DsdBitRate { get; init; }
        public long TotalFrames { get; init; }
    }
    public static bool IsDsdPath(string? path) => throw new NotImplementedException();
    public static bool TryProbe(string path, out int dsdRate, out int channels, out double seconds) => throw new NotImplementedException();
    public static bool IsFullLoadSafe(string path) => throw new NotImplementedException();
    public static string DsdRateLabel(int dsdRate) => throw new NotImplementedException();
    public static Result? TryLoad(string path, bool preferDop) => throw new NotImplementedException();
}

public static class DsdProgramUtil
{
    public static DsdProgram Normalize(DsdProgram p) => throw new NotImplementedException();
    public static string Label(DsdProgram p) => throw new NotImplementedException();
    public static (bool allowNative, bool allowDop, int pcmRate, string hint) Resolve(DsdProgram p, string? deviceId) => throw new NotImplementedException();
    public static int[] PcmRateLadder(int pcmRate) => throw new NotImplementedException();
}

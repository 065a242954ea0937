namespace IxvoTo.Core.Tests;

/// <summary>Writes the small audio files the tests decode and play.</summary>
internal static class TestAudio
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ixvoto-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Sine per channel (channel c at freq * (c + 1)), amplitude amp of full scale.</summary>
    public static float[] Sine(int rate, int channels, double seconds, double freq, double amp = 0.5)
    {
        int frames = (int)(rate * seconds);
        var s = new float[frames * channels];
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++)
                s[i * channels + c] = (float)(amp * Math.Sin(2 * Math.PI * freq * (c + 1) * i / rate));
        return s;
    }

    /// <summary>PCM WAV (16/24/32-bit integer) of interleaved samples in -1..1.</summary>
    public static string WriteWav(string path, float[] interleaved, int rate, int channels, int bits = 16)
    {
        int bytes = bits / 8;
        using var bw = new BinaryWriter(File.Create(path));
        int dataLen = interleaved.Length * bytes;
        bw.Write("RIFF"u8); bw.Write(36 + dataLen); bw.Write("WAVE"u8);
        bw.Write("fmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)channels);
        bw.Write(rate); bw.Write(rate * channels * bytes); bw.Write((short)(channels * bytes)); bw.Write((short)bits);
        bw.Write("data"u8); bw.Write(dataLen);
        foreach (var f in interleaved)
        {
            int v = (int)Math.Round(Math.Clamp(f, -1f, 1f) * ((1L << (bits - 1)) - 1));
            for (int b = 0; b < bytes; b++) bw.Write((byte)(v >> (8 * b)));
        }
        return path;
    }
}

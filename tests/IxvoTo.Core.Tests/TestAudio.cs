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

    /// <summary>Channel 0 of captured frames (S16_LE, S24_3LE or S32_LE, as the path line names), as floats.</summary>
    public static float[] ReadChannel0(byte[] raw, string verifier, int channels)
    {
        int bytes = verifier.Contains("S24_3LE") ? 3 : verifier.Contains("S32_LE") ? 4 : 2;
        int frames = raw.Length / (bytes * channels);
        var s = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            int o = i * bytes * channels, v = 0;
            for (int b = 0; b < bytes; b++) v |= raw[o + b] << (8 * (4 - bytes + b));
            s[i] = v / 2147483648f;
        }
        return s;
    }

    /// <summary>Amplitude of one frequency over the signal (single-bin DFT).</summary>
    public static double ToneLevel(float[] mono, int rate, double freq)
    {
        double re = 0, im = 0;
        for (int i = 0; i < mono.Length; i++)
        {
            double ph = 2 * Math.PI * freq * i / rate;
            re += mono[i] * Math.Cos(ph);
            im += mono[i] * Math.Sin(ph);
        }
        return 2 * Math.Sqrt(re * re + im * im) / mono.Length;
    }

    /// <summary>
    /// Plays a file through the engine and the ALSA output into ALSA's file plugin (no real-time
    /// pacing) and returns the raw frames it wrote and the output's path line.
    /// </summary>
    public static (byte[] Raw, string Verifier) PlayCaptured(string path, Action<IxvoTo.Core.Audio.DirectAudioEngine>? setup = null)
    {
        var raw = Path.Combine(TempDir(), "cap.raw");
        using var ended = new ManualResetEventSlim();
        string? failed = null;
        var engine = new IxvoTo.Core.Audio.DirectAudioEngine(() => new IxvoTo.Core.Audio.AlsaDirectOutput(), IxvoTo.Core.Audio.AlsaDirectOutput.ListDevices);
        try
        {
            engine.MediaEnded += ended.Set;
            engine.Failed += m => { failed = m; ended.Set(); };
            engine.SetOutputDevice($"file:FILE={raw},FORMAT=raw");
            setup?.Invoke(engine);
            engine.Open(path);
            if (failed is null && engine.IsOpen)
            {
                engine.Play();
                if (!ended.Wait(30_000)) failed = "MediaEnded did not fire";
            }
            if (failed is not null || !engine.IsOpen) throw new InvalidOperationException(failed ?? engine.LastOpenError);
        }
        finally { engine.Dispose(); }
        // The file plugin writes its last period when the output closes.
        return (File.ReadAllBytes(raw), engine.PathVerifier);
    }
}

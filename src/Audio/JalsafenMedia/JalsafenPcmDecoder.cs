/*
 * Routes a media path to the format decoders by lowercase extension and returns one decoded result
 * or null, with the reason left in the static LastError. Each decode entry validates the path
 * through PathSecurity, and the integer and float entries also refuse under high memory pressure.
 * Native integer, float WAV/AIFF and DSD results must then pass JalsafenIntegrity.ValidateNative.
 * The integer and float entries are meant to be called in that order, because TryDecodeFloat32
 * saves the LastError left by the call before it and reuses it for .flac, .wv and extensions it
 * has no branch for.
 */
using System;
using System.IO;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>Native decode entry points: lossless integer, float (lossy / float WAV) and DSD→PCM.</summary>
public static class JalsafenPcmDecoder
{
    public static long MaxPcmBytes => HostMemoryBudget.MaxPcmBytes;

    /// <summary>
    /// Caps DSD→PCM output at 512 MiB (512 × 1024 × 1024 bytes) or the host PCM budget, whichever
    /// is smaller.
    /// </summary>
    public static long MaxDsdToPcmBytes => Math.Min(512L * 1024 * 1024, HostMemoryBudget.MaxPcmBytes);

    public static string LastIntegrityReport => JalsafenIntegrity.LastReport;

    /// <summary>
    /// Shared by every entry point and overwritten by each call; TryDecodeFloat32 reads the value
    /// left by the previous call, so writing it anywhere else changes what the float path reports.
    /// </summary>
    public static string LastError { get; private set; } = "";

    private static void SetError(string msg)
    {
        LastError = msg ?? "";
    }

    /// <summary>
    /// Checks the extension only, case-insensitively, and never opens the file; a null path is
    /// treated as empty and yields false. The set includes lossy formats, so true does not mean the
    /// integer path will decode the file.
    /// </summary>
    public static bool IsNativeExtension(string path)
    {
        string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ext is ".wav" or ".wave" or ".rf64" or ".aif" or ".aiff" or ".aifc"
            or ".dsf" or ".dff" or ".dsd"
            or ".mp3" or ".m4a" or ".mp4" or ".aac"
            or ".ogg" or ".oga" or ".opus"
            or ".flac" or ".wv";
    }

    public static bool IsSupportedExtension(string path) => IsNativeExtension(path);

    /// <summary>
    /// .m4a and .mp4 are not listed, and the integer path tries ALAC for them before the float path
    /// is reached.
    /// </summary>
    public static bool IsLossyExtension(string path)
    {
        string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ext is ".mp3" or ".aac" or ".opus" or ".ogg" or ".oga";
    }

    /// <summary>
    /// Decodes to integer PCM. Lossy extensions, float WAV/AIFF and M4A files that are not ALAC
    /// return null with an empty LastError, so a following TryDecodeFloat32 sees no earlier error;
    /// every other null carries a message.
    /// </summary>
    public static JalsafenDecodeResult? TryDecodeLosslessInteger(string path)
    {
        LastError = "";
        // The validated path replaces the caller's value; a rejected path comes back null and is
        // mapped to an empty string for the length test.
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            SetError("Media path rejected by security filter.");
            return null;
        }

        if (JalsafenHostGuard.IsMemoryPressureHigh())
        {
            SetError(JalsafenHostGuard.LastRefuseReason);
            return null;
        }

        ProcessSafetyGuard.CheckNow("jalsafen-decode-enter");

        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Returning here leaves LastError empty, which lets the float path report its own outcome.
        if (IsLossyExtension(path))
            return null;

        if (ext is ".wav" or ".wave" or ".rf64" or ".aiff" or ".aif" or ".aifc")
        {
            var result = JalsafenWavAiffDecoder.TryDecode(path, true, out string? err);
            // Only integer samples are accepted here, and an integer result that fails
            // ValidateNative is rejected rather than passed on.
            if (result != null && !result.IsFloat32)
            {
                if (JalsafenIntegrity.ValidateNative(result, path, null))
                {
                    LastError = "";
                    return result;
                }
                SetError("Native WAV/AIFF integrity: " + JalsafenIntegrity.LastReport);
                return null;
            }

            // Float WAV/AIFF goes through the float path.
            if (result != null && result.IsFloat32)
                return null;

            SetError(string.IsNullOrEmpty(err) ? "WAV/AIFF decode failed." : err);
            return null;
        }

        if (ext == ".flac")
        {
            var result = JalsafenFlacDecoder.TryDecode(path, out string? err);
            if (result != null)
            {
                // FLAC alone passes a third argument, JalsafenFlacDecoder.LastStreamSamples, read
                // after TryDecode returns; the other formats pass null.
                if (JalsafenIntegrity.ValidateNative(result, path, JalsafenFlacDecoder.LastStreamSamples))
                {
                    LastError = "";
                    return result;
                }
                SetError("Native FLAC integrity: " + JalsafenIntegrity.LastReport);
                return null;
            }
            SetError(string.IsNullOrEmpty(err) ? "FLAC decode failed." : err);
            return null;
        }

        if (ext is ".m4a" or ".mp4")
        {
            var result = JalsafenAlacDecoder.TryDecode(path, out string? err);
            if (result != null)
            {
                if (JalsafenIntegrity.ValidateNative(result, path, null))
                {
                    LastError = "";
                    return result;
                }
                SetError("Native ALAC integrity: " + JalsafenIntegrity.LastReport);
                return null;
            }

            // AAC inside M4A is not an error here; the float path handles it.
            if (!string.IsNullOrEmpty(err) && err.Contains("Not ALAC", StringComparison.OrdinalIgnoreCase))
                LastError = "";
            else
                SetError(string.IsNullOrEmpty(err) ? "ALAC decode failed." : err);
            return null;
        }

        if (ext == ".wv")
        {
            var result = JalsafenWavPackDecoder.TryDecode(path, out string? err);
            if (result != null)
            {
                if (JalsafenIntegrity.ValidateNative(result, path, null))
                {
                    LastError = "";
                    return result;
                }
                SetError("Native WavPack integrity: " + JalsafenIntegrity.LastReport);
                return null;
            }
            SetError(string.IsNullOrEmpty(err) ? "WavPack decode failed." : err);
            return null;
        }

        if (ext is ".dsf" or ".dff" or ".dsd")
        {
            // DSD is never decoded here; callers use TryDecodeDsdToPcm. TryDecodeFloat32 carries
            // this message forward for these extensions because it does not contain "Unsupported".
            SetError("DSD file — use native/DoP path or DSD→PCM (not integer PCM open).");
            return null;
        }

        SetError(UnsupportedMessage(ext));
        return null;
    }

    /// <summary>
    /// Decodes to 32-bit float samples. previousError is captured before LastError is cleared, and
    /// it is used only for .flac/.wv and for extensions with no branch below.
    /// </summary>
    public static JalsafenDecodeResult? TryDecodeFloat32(string path)
    {
        string previousError = LastError;
        LastError = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            SetError("Media path rejected by security filter.");
            return null;
        }

        if (JalsafenHostGuard.IsMemoryPressureHigh())
        {
            SetError(JalsafenHostGuard.LastRefuseReason);
            return null;
        }

        string ext = Path.GetExtension(path).ToLowerInvariant();

        // FLAC and WavPack have no float decoder, so the integer path's failure is repeated. For
        // example, a prior "FLAC decode failed." becomes this call's error, and only a blank prior
        // error gets the generic text.
        if (ext is ".flac" or ".wv")
        {
            SetError(string.IsNullOrWhiteSpace(previousError)
                ? "Lossless '" + ext + "' decode failed (integer path)."
                : previousError);
            return null;
        }

        if (ext is ".wav" or ".wave" or ".rf64" or ".aiff" or ".aif" or ".aifc")
        {
            var result = JalsafenWavAiffDecoder.TryDecode(path, false, out string? err);
            if (result != null && result.IsFloat32)
            {
                if (JalsafenIntegrity.ValidateNative(result, path, null))
                {
                    LastError = "";
                    return result;
                }
                SetError("Native float WAV integrity: " + JalsafenIntegrity.LastReport);
                return null;
            }
            SetError(string.IsNullOrEmpty(err)
                ? "No float PCM in file (integer WAV/AIFF uses lossless path)."
                : err);
            return null;
        }

        if (ext == ".mp3")
        {
            var result = JalsafenMp3Decoder.TryDecodeFloat(path, out string? err);
            if (result != null)
            {
                // A decode must yield more than 1024 interleaved floats (over 512 frames in
                // stereo) to count as audio. MP3 and M4A results are not passed to ValidateNative.
                if (result.Interleaved.Length > 1024)
                {
                    LastError = "";
                    return result;
                }
                SetError("MP3 integrity: " + JalsafenIntegrity.LastReport);
                return null;
            }
            SetError(string.IsNullOrEmpty(err) ? "MP3 decode failed." : err);
            return null;
        }

        if (ext is ".m4a" or ".mp4" or ".aac")
        {
            // Raw .aac is matched only to give a specific refusal and never reaches the M4A
            // decoder.
            if (ext == ".aac")
            {
                SetError("Raw .aac ADTS not supported yet — use .m4a container or convert to FLAC/WAV.");
                return null;
            }

            var result = JalsafenM4aDecoder.TryDecodeFloat(path, out string? err);
            if (result != null)
            {
                if (result.Interleaved.Length > 1024)
                {
                    LastError = "";
                    return result;
                }
                SetError("M4A produced little/no audio.");
                return null;
            }
            SetError(string.IsNullOrEmpty(err) ? "M4A/AAC decode failed." : err);
            return null;
        }

        if (ext == ".opus")
        {
            var result = JalsafenOpusDecoder.TryDecodeFloat(path, out string? err);
            if (result != null)
            {
                LastError = "";
                return result;
            }
            SetError(string.IsNullOrEmpty(err) ? "Opus decode failed." : err);
            return null;
        }

        if (ext is ".ogg" or ".oga")
        {
            // Ogg may carry Opus, FLAC or Vorbis.
            var opus = JalsafenOpusDecoder.TryDecodeFloat(path, out string? opusErr);
            if (opus != null)
            {
                LastError = "";
                return opus;
            }

            // The candidates are tried in turn on the same path and the first non-null result
            // wins, so an Ogg FLAC file is only reached after the Opus decoder has rejected it.
            var oggFlac = JalsafenOggFlacStream.TryDecodeFloat(path, out string? flacErr);
            if (oggFlac != null)
            {
                LastError = "";
                return oggFlac;
            }

            var vorbis = JalsafenVorbisDecoder.TryDecodeFloat(path, out string? vorbisErr);
            if (vorbis != null)
            {
                LastError = "";
                return vorbis;
            }

            // When all fail, an Ogg FLAC error wins (it is empty unless the stream is FLAC), then
            // the Vorbis error, then the Opus error, then a generic message.
            SetError(!string.IsNullOrEmpty(flacErr) ? flacErr
                : !string.IsNullOrEmpty(vorbisErr) ? vorbisErr : opusErr ?? "Ogg decode failed.");
            return null;
        }

        // Reached only for extensions with no branch above, such as .dsf/.dff/.dsd or an unknown
        // one. A prior integer-path message is kept unless it is the generic unsupported text, so
        // a .dsf file reports the DSD guidance instead of "Unsupported format".
        if (!string.IsNullOrWhiteSpace(previousError)
            && !previousError.Contains("Unsupported", StringComparison.OrdinalIgnoreCase))
        {
            SetError(previousError);
            return null;
        }

        SetError(UnsupportedMessage(ext));
        return null;
    }

    /// <summary>
    /// Converts DSD to PCM by passing preferredRateHz (176400 by default) to
    /// JalsafenDsdToPcm.TryConvert; the result must pass ValidateNative like the integer outputs.
    /// </summary>
    public static JalsafenDecodeResult? TryDecodeDsdToPcm(string path, int preferredRateHz = 176400)
    {
        LastError = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            SetError("Media path rejected by security filter.");
            return null;
        }

        var result = JalsafenDsdToPcm.TryConvert(path, preferredRateHz, out string? err);
        if (result != null)
        {
            if (JalsafenIntegrity.ValidateNative(result, path, null))
            {
                LastError = "";
                return result;
            }
            SetError("Native DSD→PCM integrity: " + JalsafenIntegrity.LastReport);
            return null;
        }

        SetError(string.IsNullOrEmpty(err) ? "DSD→PCM failed (native FIR only)." : err);
        return null;
    }

    public static bool TryProbePublic(
        string path,
        out int sampleRate,
        out int channels,
        out int bitsPerSample,
        out double durationSec)
    {
        // The outputs start at zero, but each probe below may overwrite them even when it fails.
        // On a false return they hold whatever the last attempted probe wrote.
        sampleRate = channels = bitsPerSample = 0;
        durationSec = 0;

        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
            return false;

        string ext = Path.GetExtension(path).ToLowerInvariant();
        string? err;

        bool isWavAiff = ext is ".wav" or ".wave" or ".rf64" or ".aiff" or ".aif" or ".aifc";
        // Each probe's error text lands in err and is discarded; only the bool decides whether the
        // next candidate is tried.
        if (isWavAiff && JalsafenWavAiffDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
            return true;

        if (ext == ".flac" && JalsafenFlacDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
            return true;

        if (ext == ".mp3" && JalsafenMp3Decoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
            return true;

        // ALAC is probed first so that lossless M4A reports its own parameters; the AAC reader is
        // tried only when that probe fails.
        if (ext is ".m4a" or ".mp4")
        {
            if (JalsafenAlacDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
                return true;
            if (JalsafenM4aDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
                return true;
        }

        if (ext == ".wv" && JalsafenWavPackDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
            return true;

        if (ext == ".opus" && JalsafenOpusDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
            return true;

        if (ext is ".ogg" or ".oga")
        {
            if (JalsafenOpusDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
                return true;
            if (JalsafenOggFlacStream.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
                return true;
            if (JalsafenVorbisDecoder.TryProbe(path, out sampleRate, out channels, out bitsPerSample, out durationSec, out err))
                return true;
        }

        // DSD is detected through DsdNativeDecoder.IsDsdPath rather than the extension tests
        // above, and this runs after all the other probes. Its probe has no bit-depth output, so 1
        // bit per sample is set here.
        if (DsdNativeDecoder.IsDsdPath(path) && DsdNativeDecoder.TryProbe(path, out sampleRate, out channels, out durationSec))
        {
            bitsPerSample = 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the error for paths that no decoder branch handles; an extension-less path gets a
    /// message without a quoted extension.
    /// </summary>
    private static string UnsupportedMessage(string ext)
    {
        if (string.IsNullOrEmpty(ext))
            return "Unsupported file (JalsafenMedia: FLAC, ALAC, WavPack, WAV, AIFF, MP3, AAC, Opus, Vorbis, DSD).";

        return "Unsupported format '" + ext + "' (JalsafenMedia: FLAC · ALAC · WavPack · WAV · AIFF · MP3 · AAC · Opus · Vorbis · DSD).";
    }
}

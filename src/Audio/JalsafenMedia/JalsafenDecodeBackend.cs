namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Native backend family for a JalsafenMedia decode session.
/// </summary>
public enum JalsafenDecodeBackend
{
    /// <summary>
    /// Native decodes PCM itself, DsdNative passes DSD through, CompatBridge falls back to the
    /// bridge decoder.
    /// </summary>
    Native,
    DsdNative,
    CompatBridge,
}

/*
 * Restricts ListeningProfile to four accepted values and derives mode cycling, labels and status
 * text from them. Every method other than Normalize passes its input through Normalize first, so
 * any value outside those four is treated as Valve Reference.
 */
namespace IxvoTo.Core.Session;

/// <summary>Map atomic ListeningProfile enum to a clean 4-way mode cycle.</summary>
public static class ListeningProfileUtil
{
    public const int Count = 4;

    /// <summary>
    /// Returns the four accepted profiles unchanged and maps anything else, including integers cast
    /// to the enum, to ValveReference.
    /// </summary>
    public static ListeningProfile Normalize(ListeningProfile p) => p switch
    {
        ListeningProfile.PureDirect or
        ListeningProfile.ValveReference or
        ListeningProfile.LossyGlorious or
        ListeningProfile.Lean => p,
        _ => ListeningProfile.ValveReference
    };

    /// <summary>
    /// Clamps the integer before casting, so out-of-range input lands on an end value: 7 becomes 3
    /// and -2 becomes 0. The result is then normalized.
    /// </summary>
    public static ListeningProfile FromInt(int v) =>
        Normalize((ListeningProfile)Math.Clamp(v, 0, Count - 1));

    /// <summary>
    /// Adds one to the normalized value and wraps it modulo Count, so 3 becomes (3 + 1) % 4 = 0.
    /// </summary>
    public static ListeningProfile Next(ListeningProfile p) =>
        FromInt(((int)Normalize(p) + 1) % Count);

    public static string ShortName(ListeningProfile p) => Normalize(p) switch
    {
        ListeningProfile.PureDirect => "PURE",
        ListeningProfile.ValveReference => "VALVE",
        ListeningProfile.LossyGlorious => "LOSSY",
        ListeningProfile.Lean => "LEAN",
        _ => "VALVE"
    };

    public static string FullName(ListeningProfile p) => Normalize(p) switch
    {
        ListeningProfile.PureDirect => "Pure Direct",
        ListeningProfile.ValveReference => "Valve Reference",
        ListeningProfile.LossyGlorious => "Lossy Glorious",
        ListeningProfile.Lean => "Lean",
        _ => "Valve Reference"
    };

    public static string StatusLine(ListeningProfile p) => Normalize(p) switch
    {
        ListeningProfile.PureDirect => "PROFILE · Pure Direct · no sauce · no valves · SRC off · Direct path",
        ListeningProfile.ValveReference => "PROFILE · Valve Reference · Valve King AI · RGL if lossy · Master off · SRC off",
        ListeningProfile.LossyGlorious => "PROFILE · Lossy Glorious · RGL on · Master 80% · Valve King AI · SRC off",
        ListeningProfile.Lean => "PROFILE · Lean · light sauce · no valves · Master off · SRC off · low CPU",
        _ => "PROFILE"
    };
}

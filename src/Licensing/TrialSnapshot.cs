namespace IxvoTo.Core.Licensing;

/// <summary>Immutable view of trial state for UI + workflow gates.</summary>
public readonly record struct TrialSnapshot
{
    public DateTime FirstUtc { get; init; }
    public DateTime LastSeenUtc { get; init; }
    public DateTime MaxSeenUtc { get; init; }
    /// <summary>Whole days between first use and the latest seen time.</summary>
    public int DaysUsed { get; init; }
    public bool IsExpired { get; init; }
    public string InstallId { get; init; }
    public TrialTamper TamperFlags { get; init; }

    /// <summary>
    /// Default state for non-trial builds and failed licensed loads. Its dates are
    /// DateTime.MinValue.
    /// </summary>
    public static TrialSnapshot FullProduct { get; } = new()
    {
        IsExpired = false,
        DaysUsed = 0,
        InstallId = "",
        TamperFlags = TrialTamper.None,
    };
}

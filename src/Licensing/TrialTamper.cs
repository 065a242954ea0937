/*
 * Bit flags for tampering kinds that can be combined; None means no bit set.
 */
namespace IxvoTo.Core.Licensing;

[Flags]
public enum TrialTamper
{
    None = 0,
    ClockRollback = 1,
    StoreTamper = 2,
}

/*
 * Holds a fixed table of eighteen tube-model parameter sets and the static lookups built on it.
 * The table is created once in a private array, and Get maps each TubeModelId to its slot.
 * Normalize, Next and Previous treat an id's integer value as a position in that array, which lets
 * them range-check it and cycle through it. IdealDrive and IdealDriveReferencePre return suggested
 * drive settings per model, and the second one asks TubePublishedData whether a reference pre
 * exists first. Nothing here is mutable after construction. Adding a model means keeping the
 * array, the Get arms, the IdealDrive arms and the enum values in step.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// An immutable parameter bag: every property is init-only, and the struct is readonly. Get and All
/// hand out struct values, so callers receive copies, and the table entries cannot be changed
/// through them.
/// </summary>
public readonly struct TubeModelProfile
{
    /// <summary>
    /// Each table entry's Id matches the Get arm that returns it: slot 0 holds Dj8, slot 17 holds
    /// U7591, and so on in declaration order.
    /// </summary>
    public TubeModelId Id { get; init; }
    public string ShortName { get; init; }
    /// <summary>
    /// Display text only; several entries list alternate type designations separated by " / ".
    /// </summary>
    public string FullName { get; init; }
    /// <summary>
    /// Across the table this ranges from 3.95 (300B) to 100 (12AX7).
    /// </summary>
    public float Mu { get; init; }
    /// <summary>
    /// A per-profile constant between 0.96 and 1.18 in the table. It is separate from the 0..1
    /// suggestions returned by IdealDrive and IdealDriveReferencePre.
    /// </summary>
    public float Drive { get; init; }
    /// <summary>
    /// In every entry with UsePushPull set, OddK exceeds EvenK. Among the remaining entries, only
    /// EF86 has OddK above EvenK (0.014 against 0.012).
    /// </summary>
    public float EvenK { get; init; }
    public float OddK { get; init; }
    /// <summary>
    /// Always positive in the table, from 0.010 (12AU7) to 0.12 (300B).
    /// </summary>
    public float Asymmetry { get; init; }
    public float FullWet { get; init; }
    public float WetTrim { get; init; }
    public float Makeup { get; init; }
    public float SilkHz { get; init; }
    public float SoftKnee { get; init; }
    public float PowerLaw { get; init; }
    public float LevelSense { get; init; }
    public float BiasDyn { get; init; }
    public float EvenLevelExp { get; init; }
    public float OddLevelExp { get; init; }
    public float SagAmount { get; init; }
    /// <summary>
    /// Signed values: from −0.35 to +0.50 in the table. The three IsDht entries pair a positive
    /// OtLowDb with the most negative OtHighDb values (−0.80 to −0.95).
    /// </summary>
    public float OtLowDb { get; init; }
    public float OtLowHz { get; init; }
    public float OtHighDb { get; init; }
    public float OtHighHz { get; init; }
    /// <summary>
    /// Paired with PushPullAmount: every entry with this flag false has PushPullAmount 0, and every
    /// entry with it true has an amount between 0.87 and 0.90.
    /// </summary>
    public bool UsePushPull { get; init; }
    public float PushPullAmount { get; init; }
    /// <summary>
    /// Ranges from 0.01 (12AU7) to 0.26 (KT88 and 6550); the push-pull entries carry the largest
    /// values (0.22 to 0.26).
    /// </summary>
    public float NfbAmount { get; init; }
    /// <summary>
    /// Free-text description for display; no logic here reads it.
    /// </summary>
    public string Character { get; init; }
    /// <summary>
    /// True only for the 300B, 2A3 and 845 entries. Those three also carry the largest HeaterHumAmt
    /// values (0.072 to 0.085, against at most 0.018 elsewhere), zero DualSectionMismatch, zero
    /// DefaultNfbScale, Cathode bias and Transformer interstage.
    /// </summary>
    public bool IsDht { get; init; }
    public float HeaterHumAmt { get; init; }
    public float HeaterFlutterAmt { get; init; }
    public float MillerHz { get; init; }
    public float MillerDepth { get; init; }
    public float GridStopperHz { get; init; }
    public float MicrophonyHz { get; init; }
    public float MicrophonyAmt { get; init; }
    /// <summary>
    /// Nonzero only for 6DJ8, 12AU7, 12AT7, 12AX7, 6SN7, 6SL7 and 5687, with values 0.85 to 1.05.
    /// Every other entry, including EF86, has 0.
    /// </summary>
    public float DualSectionMismatch { get; init; }
    /// <summary>
    /// Nonzero only in entries with UsePushPull set (0.50 to 0.62); it is 0 everywhere else.
    /// </summary>
    public float PpEvenTighten { get; init; }
    /// <summary>
    /// Ranges from 0.70 (KT88) to 1.28 (300B). The push-pull entries all sit below 1.
    /// </summary>
    public float SeEvenBoost { get; init; }
    /// <summary>
    /// In every entry SagAttack is several times larger than SagRelease. For example, 6DJ8 has
    /// 0.011 against 0.0015, a ratio of about 7.
    /// </summary>
    public float SagAttack { get; init; }
    public float SagRelease { get; init; }
    /// <summary>
    /// Nonzero in the seven push-pull entries (0.45 to 0.55) and in EF86 (0.25); it is 0 for all
    /// other entries.
    /// </summary>
    public float ScreenLimitAmt { get; init; }
    public float OtHysteresis { get; init; }
    /// <summary>
    /// Negative for the triode and DHT entries (down to −0.18 for 300B) and positive for the
    /// push-pull entries and EF86. It is exactly 0 for 12AU7 and 5687.
    /// </summary>
    public float LevelCurveBias { get; init; }
    /// <summary>
    /// Cathode for 12AX7 and the three IsDht entries; Fixed for every other entry.
    /// </summary>
    public TubeBiasMode DefaultBias { get; init; }
    /// <summary>
    /// The table uses three bands: 0 for the IsDht entries, 1.0 for every push-pull entry, and 0.25
    /// to 0.50 for the remaining entries.
    /// </summary>
    public float DefaultNfbScale { get; init; }
    /// <summary>
    /// Ultralinear in every entry except EF86, which uses Pentode.
    /// </summary>
    public TubeUlMode DefaultUlMode { get; init; }
    /// <summary>
    /// Transformer for the three IsDht entries and Rc for all others.
    /// </summary>
    public TubeInterstageMode DefaultInterstage { get; init; }

    /// <summary>
    /// Slot order is the contract for the whole struct. Get indexes it by hand-written positions,
    /// and Normalize, Next and Previous use its Length as the count of valid integer ids. Inserting
    /// or reordering entries therefore shifts what those members return unless the Get arms and the
    /// enum follow.
    /// </summary>
    private static readonly TubeModelProfile[] Profiles =
    [
        new()
        {
            // Slot 0 also serves as the result for unrecognised ids: Get's discard arm returns
            // Profiles[0], and Normalize substitutes Dj8.
            Id = TubeModelId.Dj8, ShortName = "6DJ8",
            FullName = "6DJ8 / ECC88 / 6922 / 6N23P",
            Mu = 33.0f, Drive = 1.04f, EvenK = 0.022f, OddK = 0.0055f, Asymmetry = 0.020f,
            FullWet = 0.24f, WetTrim = 0.98f, Makeup = 1.005f, SilkHz = 16500f,
            SoftKnee = 0.12f, PowerLaw = 0.035f, LevelSense = 0.48f, BiasDyn = 0.28f,
            EvenLevelExp = 1.10f, OddLevelExp = 2.10f, SagAmount = 0.06f,
            OtLowDb = -0.15f, OtLowHz = 70f, OtHighDb = 0.20f, OtHighHz = 14500f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.03f,
            Character = "Modern hi-fi dual triode — fast, linear, low noise, refined even-order glow",
            IsDht = false, HeaterHumAmt = 0.010f, HeaterFlutterAmt = 0.006f,
            MillerHz = 11800f, MillerDepth = 0.32f, GridStopperHz = 45000f,
            MicrophonyHz = 2000f, MicrophonyAmt = 0.035f, DualSectionMismatch = 1.05f,
            PpEvenTighten = 0f, SeEvenBoost = 0.98f, SagAttack = 0.011f, SagRelease = 0.0015f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.06f, LevelCurveBias = -0.04f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 0.50f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.Au7, ShortName = "12AU7",
            FullName = "12AU7 / ECC82",
            Mu = 21.5f, Drive = 0.96f, EvenK = 0.014f, OddK = 0.0035f, Asymmetry = 0.010f,
            FullWet = 0.18f, WetTrim = 0.92f, Makeup = 1.003f, SilkHz = 17200f,
            SoftKnee = 0.10f, PowerLaw = 0.020f, LevelSense = 0.42f, BiasDyn = 0.22f,
            EvenLevelExp = 1.08f, OddLevelExp = 2.05f, SagAmount = 0.04f,
            OtLowDb = -0.15f, OtLowHz = 75f, OtHighDb = 0.20f, OtHighHz = 14500f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.01f,
            Character = "Low-μ buffer — high headroom, transparent, subtle warmth",
            IsDht = false, HeaterHumAmt = 0.008f, HeaterFlutterAmt = 0.005f,
            MillerHz = 14500f, MillerDepth = 0.22f, GridStopperHz = 48000f,
            MicrophonyHz = 2100f, MicrophonyAmt = 0.020f, DualSectionMismatch = 0.85f,
            PpEvenTighten = 0f, SeEvenBoost = 0.92f, SagAttack = 0.012f, SagRelease = 0.0016f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.05f, LevelCurveBias = 0f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 0.25f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.At7, ShortName = "12AT7",
            FullName = "12AT7 / ECC81",
            Mu = 60f, Drive = 1.08f, EvenK = 0.040f, OddK = 0.016f, Asymmetry = 0.032f,
            FullWet = 0.28f, WetTrim = 0.98f, Makeup = 1.008f, SilkHz = 15200f,
            SoftKnee = 0.20f, PowerLaw = 0.070f, LevelSense = 0.58f, BiasDyn = 0.38f,
            EvenLevelExp = 1.18f, OddLevelExp = 2.05f, SagAmount = 0.09f,
            OtLowDb = -0.30f, OtLowHz = 80f, OtHighDb = -0.10f, OtHighHz = 12500f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.04f,
            Character = "Medium-high μ driver — refined presence, balanced even/odd",
            IsDht = false, HeaterHumAmt = 0.014f, HeaterFlutterAmt = 0.010f,
            MillerHz = 9800f, MillerDepth = 0.48f, GridStopperHz = 36000f,
            MicrophonyHz = 1950f, MicrophonyAmt = 0.050f, DualSectionMismatch = 0.95f,
            PpEvenTighten = 0f, SeEvenBoost = 1.05f, SagAttack = 0.009f, SagRelease = 0.0013f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.10f, LevelCurveBias = -0.02f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 0.5f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.Ax7, ShortName = "12AX7",
            FullName = "12AX7 / ECC83",
            Mu = 100f, Drive = 1.18f, EvenK = 0.085f, OddK = 0.018f, Asymmetry = 0.055f,
            FullWet = 0.34f, WetTrim = 1.02f, Makeup = 1.012f, SilkHz = 14000f,
            SoftKnee = 0.26f, PowerLaw = 0.10f, LevelSense = 0.72f, BiasDyn = 0.48f,
            EvenLevelExp = 1.22f, OddLevelExp = 2.25f, SagAmount = 0.11f,
            OtLowDb = -0.35f, OtLowHz = 90f, OtHighDb = -0.35f, OtHighHz = 11500f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.06f,
            Character = "High-μ preamp — classic warmth, earlier soft saturation, rich H2",
            IsDht = false, HeaterHumAmt = 0.018f, HeaterFlutterAmt = 0.014f,
            MillerHz = 7200f, MillerDepth = 0.72f, GridStopperHz = 28000f,
            MicrophonyHz = 1750f, MicrophonyAmt = 0.070f, DualSectionMismatch = 1.05f,
            PpEvenTighten = 0f, SeEvenBoost = 1.12f, SagAttack = 0.008f, SagRelease = 0.0011f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.12f, LevelCurveBias = -0.08f,
            DefaultBias = TubeBiasMode.Cathode, DefaultNfbScale = 0.5f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.B300, ShortName = "300B",
            FullName = "300B DHT",
            Mu = 3.95f, Drive = 1.04f, EvenK = 0.120f, OddK = 0.002f, Asymmetry = 0.12f,
            FullWet = 0.42f, WetTrim = 1.08f, Makeup = 1.016f, SilkHz = 13400f,
            SoftKnee = 0.42f, PowerLaw = 0.42f, LevelSense = 0.65f, BiasDyn = 0.50f,
            EvenLevelExp = 0.98f, OddLevelExp = 2.50f, SagAmount = 0.16f,
            OtLowDb = 0.50f, OtLowHz = 45f, OtHighDb = -0.90f, OtHighHz = 9800f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.06f,
            Character = "Directly heated power triode — liquid midrange, lush even-order SE colour",
            IsDht = true, HeaterHumAmt = 0.085f, HeaterFlutterAmt = 0.055f,
            MillerHz = 10500f, MillerDepth = 0.40f, GridStopperHz = 32000f,
            MicrophonyHz = 1420f, MicrophonyAmt = 0.14f, DualSectionMismatch = 0f,
            PpEvenTighten = 0f, SeEvenBoost = 1.28f, SagAttack = 0.0055f, SagRelease = 0.0007f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.28f, LevelCurveBias = -0.18f,
            DefaultBias = TubeBiasMode.Cathode, DefaultNfbScale = 0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Transformer,
        },
        new()
        {
            Id = TubeModelId.A3, ShortName = "2A3",
            FullName = "2A3 DHT",
            Mu = 4.2f, Drive = 1.02f, EvenK = 0.100f, OddK = 0.0022f, Asymmetry = 0.10f,
            FullWet = 0.38f, WetTrim = 1.04f, Makeup = 1.014f, SilkHz = 13800f,
            SoftKnee = 0.38f, PowerLaw = 0.38f, LevelSense = 0.60f, BiasDyn = 0.44f,
            EvenLevelExp = 1.02f, OddLevelExp = 2.40f, SagAmount = 0.13f,
            OtLowDb = 0.40f, OtLowHz = 50f, OtHighDb = -0.80f, OtHighHz = 10200f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.05f,
            Character = "DHT purist SE — elegant, linear second harmonic, ‘mother of high fidelity’",
            IsDht = true, HeaterHumAmt = 0.072f, HeaterFlutterAmt = 0.048f,
            MillerHz = 11000f, MillerDepth = 0.38f, GridStopperHz = 34000f,
            MicrophonyHz = 1500f, MicrophonyAmt = 0.12f, DualSectionMismatch = 0f,
            PpEvenTighten = 0f, SeEvenBoost = 1.22f, SagAttack = 0.006f, SagRelease = 0.0008f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.24f, LevelCurveBias = -0.15f,
            DefaultBias = TubeBiasMode.Cathode, DefaultNfbScale = 0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Transformer,
        },
        new()
        {
            Id = TubeModelId.El34, ShortName = "EL34",
            FullName = "EL34 pentode",
            Mu = 11f, Drive = 1.16f, EvenK = 0.005f, OddK = 0.042f, Asymmetry = 0.016f,
            FullWet = 0.44f, WetTrim = 1.02f, Makeup = 1.008f, SilkHz = 15200f,
            SoftKnee = 0.22f, PowerLaw = 0.09f, LevelSense = 0.58f, BiasDyn = 0.42f,
            EvenLevelExp = 1.35f, OddLevelExp = 1.48f, SagAmount = 0.15f,
            OtLowDb = 0.12f, OtLowHz = 48f, OtHighDb = -0.40f, OtHighHz = 11200f,
            UsePushPull = true, PushPullAmount = 0.88f, NfbAmount = 0.24f,
            Character = "Power pentode UL/PP + NFB — firmer body, controlled odd edge",
            IsDht = false, HeaterHumAmt = 0.010f, HeaterFlutterAmt = 0.006f,
            MillerHz = 11800f, MillerDepth = 0.30f, GridStopperHz = 38000f,
            MicrophonyHz = 2200f, MicrophonyAmt = 0.025f, DualSectionMismatch = 0f,
            PpEvenTighten = 0.55f, SeEvenBoost = 0.75f, SagAttack = 0.014f, SagRelease = 0.0018f,
            ScreenLimitAmt = 0.55f, OtHysteresis = 0.06f, LevelCurveBias = 0.12f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 1.0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.Kt88, ShortName = "KT88",
            FullName = "KT88 beam power",
            Mu = 8.8f, Drive = 1.14f, EvenK = 0.004f, OddK = 0.036f, Asymmetry = 0.014f,
            FullWet = 0.42f, WetTrim = 1.01f, Makeup = 1.006f, SilkHz = 16000f,
            SoftKnee = 0.18f, PowerLaw = 0.080f, LevelSense = 0.54f, BiasDyn = 0.40f,
            EvenLevelExp = 1.32f, OddLevelExp = 1.45f, SagAmount = 0.13f,
            OtLowDb = 0.10f, OtLowHz = 44f, OtHighDb = -0.35f, OtHighHz = 12000f,
            UsePushPull = true, PushPullAmount = 0.9f, NfbAmount = 0.26f,
            Character = "Beam power UL/PP + NFB — solid, controlled, modest even + firm odd",
            IsDht = false, HeaterHumAmt = 0.008f, HeaterFlutterAmt = 0.005f,
            MillerHz = 12800f, MillerDepth = 0.26f, GridStopperHz = 40000f,
            MicrophonyHz = 2400f, MicrophonyAmt = 0.018f, DualSectionMismatch = 0f,
            PpEvenTighten = 0.62f, SeEvenBoost = 0.70f, SagAttack = 0.015f, SagRelease = 0.0019f,
            ScreenLimitAmt = 0.48f, OtHysteresis = 0.05f, LevelCurveBias = 0.14f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 1.0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.El84, ShortName = "EL84",
            FullName = "EL84 / 6BQ5 / 6P14P",
            Mu = 19f, Drive = 1.04f, EvenK = 0.0045f, OddK = 0.026f, Asymmetry = 0.012f,
            FullWet = 0.30f, WetTrim = 0.96f, Makeup = 1.005f, SilkHz = 15200f,
            SoftKnee = 0.18f, PowerLaw = 0.070f, LevelSense = 0.52f, BiasDyn = 0.38f,
            EvenLevelExp = 1.22f, OddLevelExp = 1.38f, SagAmount = 0.12f,
            OtLowDb = 0.07f, OtLowHz = 52f, OtHighDb = -0.38f, OtHighHz = 10800f,
            UsePushPull = true, PushPullAmount = 0.88f, NfbAmount = 0.24f,
            Character = "Compact power pentode UL/PP — lively mid, hi-fi colour (real uTracer I/V)",
            IsDht = false, HeaterHumAmt = 0.008f, HeaterFlutterAmt = 0.005f,
            MillerHz = 11200f, MillerDepth = 0.28f, GridStopperHz = 38000f,
            MicrophonyHz = 2100f, MicrophonyAmt = 0.018f, DualSectionMismatch = 0f,
            PpEvenTighten = 0.55f, SeEvenBoost = 0.75f, SagAttack = 0.013f, SagRelease = 0.0017f,
            ScreenLimitAmt = 0.45f, OtHysteresis = 0.06f, LevelCurveBias = 0.08f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 1.0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.Sn7, ShortName = "6SN7",
            FullName = "6SN7GT",
            Mu = 20f, Drive = 1.00f, EvenK = 0.018f, OddK = 0.0045f, Asymmetry = 0.014f,
            FullWet = 0.22f, WetTrim = 0.96f, Makeup = 1.004f, SilkHz = 16000f,
            SoftKnee = 0.12f, PowerLaw = 0.040f, LevelSense = 0.46f, BiasDyn = 0.26f,
            EvenLevelExp = 1.10f, OddLevelExp = 2.05f, SagAmount = 0.05f,
            OtLowDb = -0.18f, OtLowHz = 72f, OtHighDb = 0.15f, OtHighHz = 14000f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.04f,
            Character = "Classic American dual triode — refined mid, excellent driver / line",
            IsDht = false, HeaterHumAmt = 0.010f, HeaterFlutterAmt = 0.006f,
            MillerHz = 12500f, MillerDepth = 0.28f, GridStopperHz = 42000f,
            MicrophonyHz = 2000f, MicrophonyAmt = 0.030f, DualSectionMismatch = 0.95f,
            PpEvenTighten = 0f, SeEvenBoost = 0.96f, SagAttack = 0.011f, SagRelease = 0.0015f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.07f, LevelCurveBias = -0.03f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 0.50f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.Ef86, ShortName = "EF86",
            FullName = "EF86 / 6267",
            Mu = 38f, Drive = 1.06f, EvenK = 0.012f, OddK = 0.014f, Asymmetry = 0.018f,
            FullWet = 0.26f, WetTrim = 0.98f, Makeup = 1.006f, SilkHz = 14800f,
            SoftKnee = 0.16f, PowerLaw = 0.060f, LevelSense = 0.55f, BiasDyn = 0.34f,
            EvenLevelExp = 1.18f, OddLevelExp = 1.85f, SagAmount = 0.07f,
            OtLowDb = -0.20f, OtLowHz = 80f, OtHighDb = -0.15f, OtHighHz = 12000f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.08f,
            Character = "Voltage pentode front — quiet, defined mid, classic Mullard presence",
            IsDht = false, HeaterHumAmt = 0.012f, HeaterFlutterAmt = 0.008f,
            MillerHz = 8500f, MillerDepth = 0.42f, GridStopperHz = 32000f,
            MicrophonyHz = 1800f, MicrophonyAmt = 0.040f, DualSectionMismatch = 0f,
            PpEvenTighten = 0f, SeEvenBoost = 0.88f, SagAttack = 0.010f, SagRelease = 0.0014f,
            ScreenLimitAmt = 0.25f, OtHysteresis = 0.08f, LevelCurveBias = 0.04f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 0.50f,
            DefaultUlMode = TubeUlMode.Pentode, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.Kt66, ShortName = "KT66",
            FullName = "KT66 beam power",
            Mu = 9.5f, Drive = 1.12f, EvenK = 0.0045f, OddK = 0.038f, Asymmetry = 0.015f,
            FullWet = 0.40f, WetTrim = 1.00f, Makeup = 1.006f, SilkHz = 15500f,
            SoftKnee = 0.20f, PowerLaw = 0.085f, LevelSense = 0.55f, BiasDyn = 0.40f,
            EvenLevelExp = 1.30f, OddLevelExp = 1.48f, SagAmount = 0.14f,
            OtLowDb = 0.10f, OtLowHz = 48f, OtHighDb = -0.38f, OtHighHz = 11000f,
            UsePushPull = true, PushPullAmount = 0.88f, NfbAmount = 0.22f,
            Character = "GEC beam UL/PP — warm British body, classic Quad/Leak power class",
            IsDht = false, HeaterHumAmt = 0.009f, HeaterFlutterAmt = 0.005f,
            MillerHz = 12000f, MillerDepth = 0.28f, GridStopperHz = 38000f,
            MicrophonyHz = 2200f, MicrophonyAmt = 0.022f, DualSectionMismatch = 0f,
            PpEvenTighten = 0.52f, SeEvenBoost = 0.78f, SagAttack = 0.013f, SagRelease = 0.0017f,
            ScreenLimitAmt = 0.50f, OtHysteresis = 0.06f, LevelCurveBias = 0.10f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 1.0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.U6550, ShortName = "6550",
            FullName = "6550 / 6550A beam power",
            Mu = 8f, Drive = 1.14f, EvenK = 0.0038f, OddK = 0.034f, Asymmetry = 0.013f,
            FullWet = 0.42f, WetTrim = 1.01f, Makeup = 1.006f, SilkHz = 15800f,
            SoftKnee = 0.18f, PowerLaw = 0.080f, LevelSense = 0.53f, BiasDyn = 0.40f,
            EvenLevelExp = 1.32f, OddLevelExp = 1.45f, SagAmount = 0.13f,
            OtLowDb = 0.10f, OtLowHz = 44f, OtHighDb = -0.32f, OtHighHz = 11800f,
            UsePushPull = true, PushPullAmount = 0.90f, NfbAmount = 0.26f,
            Character = "US beam UL/PP — solid, controlled, ARC/American high-power residual class",
            IsDht = false, HeaterHumAmt = 0.008f, HeaterFlutterAmt = 0.005f,
            MillerHz = 12600f, MillerDepth = 0.26f, GridStopperHz = 40000f,
            MicrophonyHz = 2350f, MicrophonyAmt = 0.018f, DualSectionMismatch = 0f,
            PpEvenTighten = 0.60f, SeEvenBoost = 0.72f, SagAttack = 0.015f, SagRelease = 0.0019f,
            ScreenLimitAmt = 0.50f, OtHysteresis = 0.05f, LevelCurveBias = 0.13f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 1.0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.L6Gc, ShortName = "6L6GC",
            FullName = "6L6GC / 5881",
            Mu = 8f, Drive = 1.12f, EvenK = 0.005f, OddK = 0.036f, Asymmetry = 0.016f,
            FullWet = 0.40f, WetTrim = 1.00f, Makeup = 1.006f, SilkHz = 15000f,
            SoftKnee = 0.20f, PowerLaw = 0.090f, LevelSense = 0.56f, BiasDyn = 0.41f,
            EvenLevelExp = 1.28f, OddLevelExp = 1.50f, SagAmount = 0.14f,
            OtLowDb = 0.12f, OtLowHz = 50f, OtHighDb = -0.42f, OtHighHz = 10800f,
            UsePushPull = true, PushPullAmount = 0.87f, NfbAmount = 0.22f,
            Character = "Classic US beam UL/PP — warm mid, McIntosh/Fisher power class",
            IsDht = false, HeaterHumAmt = 0.009f, HeaterFlutterAmt = 0.006f,
            MillerHz = 11800f, MillerDepth = 0.28f, GridStopperHz = 38000f,
            MicrophonyHz = 2100f, MicrophonyAmt = 0.022f, DualSectionMismatch = 0f,
            PpEvenTighten = 0.50f, SeEvenBoost = 0.80f, SagAttack = 0.013f, SagRelease = 0.0017f,
            ScreenLimitAmt = 0.48f, OtHysteresis = 0.07f, LevelCurveBias = 0.10f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 1.0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.Sl7, ShortName = "6SL7",
            FullName = "6SL7GT",
            Mu = 70f, Drive = 1.12f, EvenK = 0.055f, OddK = 0.014f, Asymmetry = 0.040f,
            FullWet = 0.30f, WetTrim = 1.00f, Makeup = 1.010f, SilkHz = 14500f,
            SoftKnee = 0.22f, PowerLaw = 0.080f, LevelSense = 0.65f, BiasDyn = 0.42f,
            EvenLevelExp = 1.20f, OddLevelExp = 2.15f, SagAmount = 0.09f,
            OtLowDb = -0.28f, OtLowHz = 85f, OtHighDb = -0.20f, OtHighHz = 12000f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.05f,
            Character = "Classic American high-μ dual — bloom without ECC83 grit, Citation-class line",
            IsDht = false, HeaterHumAmt = 0.014f, HeaterFlutterAmt = 0.010f,
            MillerHz = 8800f, MillerDepth = 0.55f, GridStopperHz = 32000f,
            MicrophonyHz = 1850f, MicrophonyAmt = 0.055f, DualSectionMismatch = 1.00f,
            PpEvenTighten = 0f, SeEvenBoost = 1.08f, SagAttack = 0.009f, SagRelease = 0.0012f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.10f, LevelCurveBias = -0.06f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 0.50f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.B845, ShortName = "845",
            FullName = "845 DHT",
            Mu = 5.3f, Drive = 1.02f, EvenK = 0.110f, OddK = 0.0024f, Asymmetry = 0.11f,
            FullWet = 0.40f, WetTrim = 1.06f, Makeup = 1.015f, SilkHz = 12800f,
            SoftKnee = 0.40f, PowerLaw = 0.40f, LevelSense = 0.62f, BiasDyn = 0.48f,
            EvenLevelExp = 1.00f, OddLevelExp = 2.45f, SagAmount = 0.15f,
            OtLowDb = 0.45f, OtLowHz = 42f, OtHighDb = -0.95f, OtHighHz = 9200f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.04f,
            Character = "High-voltage DHT SET — grand midrange, elegant H2, open-loop royalty class",
            IsDht = true, HeaterHumAmt = 0.080f, HeaterFlutterAmt = 0.052f,
            MillerHz = 10000f, MillerDepth = 0.38f, GridStopperHz = 30000f,
            MicrophonyHz = 1380f, MicrophonyAmt = 0.13f, DualSectionMismatch = 0f,
            PpEvenTighten = 0f, SeEvenBoost = 1.25f, SagAttack = 0.0055f, SagRelease = 0.0007f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.30f, LevelCurveBias = -0.17f,
            DefaultBias = TubeBiasMode.Cathode, DefaultNfbScale = 0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Transformer,
        },
        new()
        {
            Id = TubeModelId.E5687, ShortName = "5687",
            FullName = "5687 / ECC99 class",
            Mu = 17f, Drive = 0.98f, EvenK = 0.016f, OddK = 0.004f, Asymmetry = 0.012f,
            FullWet = 0.20f, WetTrim = 0.95f, Makeup = 1.004f, SilkHz = 16800f,
            SoftKnee = 0.11f, PowerLaw = 0.030f, LevelSense = 0.44f, BiasDyn = 0.24f,
            EvenLevelExp = 1.08f, OddLevelExp = 2.00f, SagAmount = 0.05f,
            OtLowDb = -0.12f, OtLowHz = 70f, OtHighDb = 0.18f, OtHighHz = 15000f,
            UsePushPull = false, PushPullAmount = 0f, NfbAmount = 0.02f,
            Character = "Low-μ high-current dual — modern SET driver, high headroom, clean residual",
            IsDht = false, HeaterHumAmt = 0.009f, HeaterFlutterAmt = 0.005f,
            MillerHz = 13500f, MillerDepth = 0.24f, GridStopperHz = 45000f,
            MicrophonyHz = 2050f, MicrophonyAmt = 0.025f, DualSectionMismatch = 0.90f,
            PpEvenTighten = 0f, SeEvenBoost = 0.94f, SagAttack = 0.012f, SagRelease = 0.0016f,
            ScreenLimitAmt = 0f, OtHysteresis = 0.06f, LevelCurveBias = 0f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 0.35f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
        new()
        {
            Id = TubeModelId.U7591, ShortName = "7591",
            FullName = "7591A beam power",
            Mu = 17f, Drive = 1.10f, EvenK = 0.0048f, OddK = 0.034f, Asymmetry = 0.014f,
            FullWet = 0.38f, WetTrim = 0.99f, Makeup = 1.006f, SilkHz = 15200f,
            SoftKnee = 0.19f, PowerLaw = 0.080f, LevelSense = 0.54f, BiasDyn = 0.39f,
            EvenLevelExp = 1.28f, OddLevelExp = 1.48f, SagAmount = 0.13f,
            OtLowDb = 0.08f, OtLowHz = 52f, OtHighDb = -0.40f, OtHighHz = 11000f,
            UsePushPull = true, PushPullAmount = 0.88f, NfbAmount = 0.22f,
            Character = "Compact US beam UL/PP — warm Fisher/Scott-class body, controlled odd",
            IsDht = false, HeaterHumAmt = 0.009f, HeaterFlutterAmt = 0.005f,
            MillerHz = 11500f, MillerDepth = 0.28f, GridStopperHz = 38000f,
            MicrophonyHz = 2150f, MicrophonyAmt = 0.020f, DualSectionMismatch = 0f,
            PpEvenTighten = 0.52f, SeEvenBoost = 0.78f, SagAttack = 0.013f, SagRelease = 0.0017f,
            ScreenLimitAmt = 0.48f, OtHysteresis = 0.06f, LevelCurveBias = 0.10f,
            DefaultBias = TubeBiasMode.Fixed, DefaultNfbScale = 1.0f,
            DefaultUlMode = TubeUlMode.Ultralinear, DefaultInterstage = TubeInterstageMode.Rc,
        },
    ];

    /// <summary>
    /// Maps each named id to its slot with an explicit index rather than casting the id. Any id
    /// value without an arm, such as an out-of-range cast, falls through to the discard arm and
    /// yields the Dj8 profile instead of throwing.
    /// </summary>
    public static TubeModelProfile Get(TubeModelId id) => id switch
    {
        TubeModelId.Dj8 => Profiles[0],
        TubeModelId.Au7 => Profiles[1],
        TubeModelId.At7 => Profiles[2],
        TubeModelId.Ax7 => Profiles[3],
        TubeModelId.B300 => Profiles[4],
        TubeModelId.A3 => Profiles[5],
        TubeModelId.El34 => Profiles[6],
        TubeModelId.Kt88 => Profiles[7],
        TubeModelId.El84 => Profiles[8],
        TubeModelId.Sn7 => Profiles[9],
        TubeModelId.Ef86 => Profiles[10],
        TubeModelId.Kt66 => Profiles[11],
        TubeModelId.U6550 => Profiles[12],
        TubeModelId.L6Gc => Profiles[13],
        TubeModelId.Sl7 => Profiles[14],
        TubeModelId.B845 => Profiles[15],
        TubeModelId.E5687 => Profiles[16],
        TubeModelId.U7591 => Profiles[17],
        _ => Profiles[0],
    };

    /// <summary>
    /// Exposes the same array in slot order, so enumeration order matches the order used by Get,
    /// Next and Previous.
    /// </summary>
    public static IReadOnlyList<TubeModelProfile> All => Profiles;

    /// <summary>
    /// Only checks that the integer value lies in 0..Profiles.Length−1; any value outside that
    /// range becomes Dj8. With 18 profiles, an id cast from 18 or from −1 normalises to Dj8, while
    /// 0 through 17 pass through unchanged.
    /// </summary>
    public static TubeModelId Normalize(TubeModelId id) =>
        (int)id >= 0 && (int)id < Profiles.Length ? id : TubeModelId.Dj8;

    /// <summary>
    /// Normalizes first, so an out-of-range id steps from Dj8's position. The modulo wraps the last
    /// slot to the first: with 18 profiles, position 17 + 1 = 18, and 18 % 18 = 0. The result is a
    /// cast from a position, so it names a model only if the enum's integer values follow slot
    /// order.
    /// </summary>
    public static TubeModelId Next(TubeModelId id) =>
        (TubeModelId)((((int)Normalize(id)) + 1) % Profiles.Length);

    /// <summary>
    /// Mirror of Next: steps one position back through the slots, wrapping from the first slot to
    /// the last. Like Next, it normalizes first.
    /// </summary>
    public static TubeModelId Previous(TubeModelId id)
    {
        // v becomes −1 only when the normalized id sits at position 0.
        var v = (int)Normalize(id) - 1;
        // Wraps −1 to Profiles.Length − 1: with 18 profiles, position 0 steps back to 17.
        return (TubeModelId)(v < 0 ? Profiles.Length - 1 : v);
    }

    /// <summary>
    /// Per-tube suggested default Drive (0..1) for "clean" strength.
    /// </summary>
    public static float IdealDrive(TubeModelId id) => Normalize(id) switch
    {
        TubeModelId.Au7 => 0.72f,
        TubeModelId.Dj8 => 0.68f,
        TubeModelId.At7 => 0.62f,
        TubeModelId.Ax7 => 0.55f,
        TubeModelId.Sn7 => 0.65f,
        TubeModelId.Ef86 => 0.58f,
        TubeModelId.Sl7 => 0.58f,
        TubeModelId.E5687 => 0.68f,
        TubeModelId.A3 => 0.42f,
        TubeModelId.B300 => 0.42f,
        TubeModelId.B845 => 0.40f,
        TubeModelId.El84 => 0.48f,
        TubeModelId.El34 => 0.46f,
        TubeModelId.Kt88 => 0.46f,
        TubeModelId.Kt66 => 0.47f,
        TubeModelId.U6550 => 0.46f,
        TubeModelId.L6Gc => 0.47f,
        TubeModelId.U7591 => 0.47f,
        _ => 0.50f,
    };

    /// <summary>
    /// Slightly higher ideal drive when running the reference pre.
    /// </summary>
    public static float IdealDriveReferencePre(TubeModelId id)
    {
        // The parameter is normalized up front, so the ReferencePre check, the IdealDrive fallback
        // and the switch below all see the same in-range id.
        id = Normalize(id);
        // When TubePublishedData.ReferencePre returns null for this id, the result is just the
        // plain IdealDrive value with no uplift.
        if (TubePublishedData.ReferencePre(id) is null)
            return IdealDrive(id);
        // The eight named ids get fixed values 0.04 to 0.06 above their IdealDrive figures; for
        // example, 12AU7 goes from 0.72 to 0.78 and 12AX7 from 0.55 to 0.60. Every other id gets
        // IdealDrive + 0.05 clamped to 0.40..0.85, so KT88 goes from 0.46 to 0.51. With the
        // current IdealDrive values these sums fall between 0.45 and 0.53, so the clamp bounds
        // only come into play if those values change.
        return id switch
        {
            TubeModelId.Au7 => 0.78f,
            TubeModelId.Dj8 => 0.72f,
            TubeModelId.At7 => 0.68f,
            TubeModelId.Ax7 => 0.60f,
            TubeModelId.Sn7 => 0.70f,
            TubeModelId.Ef86 => 0.62f,
            TubeModelId.Sl7 => 0.62f,
            TubeModelId.E5687 => 0.74f,
            _ => Math.Clamp(IdealDrive(id) + 0.05f, 0.40f, 0.85f),
        };
    }
}

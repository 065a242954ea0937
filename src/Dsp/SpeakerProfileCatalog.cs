/*
 * Holds a fixed, in-memory catalog of speaker target curves. Each curve is a short list of
 * frequency and gain points. The catalog also offers id lookups, ordering for display, and a
 * mapping from a profile id to amplifier plate parameters. The All list is built once, when the
 * type is first initialized, with Off as its first element; Find, Next and ListForUi only read it,
 * so the static members share no mutable state and need no call order. Find and Next match ids
 * ignoring case, ListForUi filters by exact id, and PlateInteractionFor lowercases the id before
 * comparing. PlateInteractionFor first tries explicit groups of ids in order, and any id that none
 * of them names falls through to InferPlateFromId, which picks a class from substrings of the id;
 * both build their result through Plate.
 */
using System.Linq;
using IxvoTo.Core.Dsp.Tube;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// UI-sized speaker target catalog and user JSON overlay.
/// </summary>
public static class SpeakerProfileCatalog
{
    /// <summary>
    /// Immutable description of one target curve. The five data properties are required and
    /// init-only, so every construction has to set all of them, as Off and each catalog entry do,
    /// and none can change afterwards.
    /// </summary>
    public sealed class Profile
    {
        /// <summary>
        /// Key used by Find, Next, ListForUi and PlateInteractionFor. Catalog ids are lowercase and
        /// hyphenated, which matters because PlateInteractionFor lowercases its input before
        /// comparing and ListForUi compares exactly. If two entries shared an id, Find would return
        /// only the earlier one.
        /// </summary>
        public required string Id { get; init; }
        /// <summary>
        /// Joined with Model to form DisplayName; Off uses a generic word here so that its label
        /// still reads naturally.
        /// </summary>
        public required string Brand { get; init; }
        public required string Model { get; init; }
        /// <summary>
        /// Free-text description shown alongside the profile; nothing in this class parses or
        /// compares it.
        /// </summary>
        public required string Note { get; init; }
        /// <summary>
        /// Each tuple pairs a frequency in hertz with a gain in dB, and catalog entries list them
        /// in ascending frequency. Off uses an empty array rather than null, so code that iterates
        /// the points sees zero elements instead of throwing. Example: (2000, -0.35) asks for a
        /// 0.35 dB cut at 2 kHz.
        /// </summary>
        public required (double FreqHz, double Db)[] Points { get; init; }
        /// <summary>
        /// Computed on every read from Brand and Model joined by a single space; for example, Off
        /// yields "Speakers Off" and generic-bright yields "Generic Bright speaker".
        /// </summary>
        public string DisplayName => $"{Brand} {Model}";
        /// <summary>
        /// Returns exactly DisplayName, so the two strings always change together unless this
        /// getter is given its own text.
        /// </summary>
        public string ListLabel => DisplayName;
    }

    /// <summary>
    /// Recomputed on every read by joining the per-user ApplicationData folder with two fixed
    /// subfolder names. On Linux, .NET resolves that folder from XDG_CONFIG_HOME, falling back to
    /// ~/.config. The property only composes the path string; it neither creates nor checks the
    /// directory.
    /// </summary>
    public static string UserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IxvoTo.Linux", "speaker-targets");

    /// <summary>
    /// Static initializers run in declaration order, so Off exists before All is built, and All's
    /// first element is this same instance. Moving Off below All would leave null at index 0.
    /// PlateInteractionFor handles the "off" id before any table lookup, so this profile never
    /// reaches the plate tables.
    /// </summary>
    public static Profile Off { get; } = new()
    {
        Id = "off", Brand = "Speakers", Model = "Off",
        Note = "No speaker house curve · amp package Z(f) only",
        Points = Array.Empty<(double, double)>(),
    };

    /// <summary>
    /// Must equal an Id in All and stay lowercase. PlateInteractionFor compares it against a
    /// lowercased key, so an uppercase letter here would never match. ListForUi would then also
    /// list that profile twice, because its filter compares exactly while Find ignores case.
    /// </summary>
    public const string DefaultSystemId = "bw-707-s2-asw610";

    /// <summary>
    /// End-points only — PEQ solver interpolates between these.
    /// </summary>
    public static IReadOnlyList<Profile> All { get; } = new[]
    {
        Off,
        new Profile
        {
            Id = "bw-707-s2-asw610",
            Brand = "B&W",
            Model = "707 S2 + ASW610",
            Note = "707 S2 standmount + ASW610 powered sub — treble ease of 700 S2, sub-filled bass (no standmount LF starvation), plate Z ≈ 8 Ω 2-way 707 (sub is active)",
            Points = new (double, double)[] { (45, -0.35), (70, -0.25), (120, -0.10), (200, 0.10), (800, 0.08), (2000, -0.35), (3500, -0.95), (5000, -1.40), (7000, -1.55), (10000, -1.35), (14000, -1.05), (18000, -0.65) },
        },
        new Profile
        {
            Id = "bw-707-s2",
            Brand = "B&W", Model = "707 S2",
            Note = "Standmount alone (no sub) — bright/hot top ease; ported 8 Ω 2-way plate Z",
            Points = new (double, double)[] { (55, -0.45), (90, -0.25), (200, 0.15), (800, 0.10), (2000, -0.35), (3500, -0.90), (5000, -1.35), (7000, -1.55), (10000, -1.40), (14000, -1.10), (18000, -0.70) },
        },
        new Profile
        {
            Id = "bw-606-s2",
            Brand = "B&W", Model = "606 S2",
            Note = "S2 family brightness — slightly milder than 707",
            Points = new (double, double)[] { (200, 0.10), (2000, -0.25), (4000, -0.85), (6000, -1.25), (9000, -1.20), (12000, -0.95), (16000, -0.60) },
        },
        new Profile
        {
            Id = "bw-805-d4",
            Brand = "B&W", Model = "805 D4",
            Note = "Diamond tweeter sparkle — gentle air trim",
            Points = new (double, double)[] { (1500, -0.15), (3000, -0.45), (5000, -0.85), (8000, -1.05), (12000, -0.90), (16000, -0.55) },
        },
        new Profile
        {
            Id = "kef-ls50-meta",
            Brand = "KEF", Model = "LS50 Meta",
            Note = "Forward coaxial presence — mild presence ease",
            Points = new (double, double)[] { (800, 0.15), (1500, -0.20), (2500, -0.55), (4000, -0.70), (7000, -0.55), (12000, -0.35) },
        },
        new Profile
        {
            Id = "kef-r3-meta",
            Brand = "KEF", Model = "R3 Meta",
            Note = "Neutral-leaning with slight top energy — light polish",
            Points = new (double, double)[] { (3000, -0.30), (6000, -0.50), (10000, -0.45), (14000, -0.25) },
        },
        new Profile
        {
            Id = "klipsch-rp600m",
            Brand = "Klipsch", Model = "RP-600M",
            Note = "Horn forwardness — stronger HF complement",
            Points = new (double, double)[] { (1000, -0.20), (2000, -0.60), (3500, -1.20), (5000, -1.70), (8000, -1.85), (12000, -1.40), (16000, -0.90) },
        },
        new Profile
        {
            Id = "klipsch-heresy",
            Brand = "Klipsch", Model = "Heresy / heritage horn",
            Note = "Classic horn bite — tame 2–8 kHz",
            Points = new (double, double)[] { (1500, -0.5), (2500, -1.0), (4000, -1.5), (6000, -1.6), (10000, -1.2), (14000, -0.7) },
        },
        new Profile
        {
            Id = "monitor-silver-100",
            Brand = "Monitor Audio", Model = "Silver 100",
            Note = "Metal dome air — soft treble shelf",
            Points = new (double, double)[] { (3000, -0.35), (6000, -0.85), (10000, -0.95), (14000, -0.65) },
        },
        new Profile
        {
            Id = "focal-aria-906",
            Brand = "Focal", Model = "Aria 906",
            Note = "Inverted dome energy — mild top ease",
            Points = new (double, double)[] { (2500, -0.30), (5000, -0.75), (8000, -0.90), (12000, -0.70) },
        },
        new Profile
        {
            Id = "genelec-8030",
            Brand = "Genelec", Model = "8030",
            Note = "Nearfield neutral — tiny desk boundary helper only",
            Points = new (double, double)[] { (80, -0.6), (120, -0.35), (8000, -0.15) },
        },
        new Profile
        {
            Id = "neumann-kh120",
            Brand = "Neumann", Model = "KH 120",
            Note = "Studio flat — optional tiny HF polish",
            Points = new (double, double)[] { (10000, -0.2), (14000, -0.15) },
        },
        new Profile
        {
            Id = "bw-603-s3",
            Brand = "B&W", Model = "603 S3",
            Note = "Volume floorstander bestseller — S3 family top energy ease",
            Points = new (double, double)[] { (150, 0.10), (2000, -0.30), (4000, -0.95), (6500, -1.35), (10000, -1.25), (14000, -0.85) },
        },
        new Profile
        {
            Id = "bw-702-s3",
            Brand = "B&W", Model = "702 S3",
            Note = "700-series flagship floorstander (top seller/rated) — Continuum + carbon dome ease",
            Points = new (double, double)[] { (100, 0.10), (1800, -0.30), (3200, -0.75), (5000, -1.25), (7500, -1.45), (11000, -1.25), (15000, -0.80) },
        },
        new Profile
        {
            Id = "bw-703-s3",
            Brand = "B&W", Model = "703 S3",
            Note = "Mid 700 floorstander bestseller — bright family treble ease",
            Points = new (double, double)[] { (120, 0.10), (2000, -0.30), (4000, -1.00), (6500, -1.35), (10000, -1.20), (14000, -0.80) },
        },
        new Profile
        {
            Id = "bw-704-s3",
            Brand = "B&W", Model = "704 S3",
            Note = "Compact 700 floorstander — popular step-up from 600, top ease",
            Points = new (double, double)[] { (90, 0.05), (2000, -0.35), (4000, -0.95), (7000, -1.30), (11000, -1.15), (15000, -0.70) },
        },
        new Profile
        {
            Id = "bw-702-s2",
            Brand = "B&W", Model = "702 S2",
            Note = "Previous-gen flagship floorstander (huge install base) — lively top tame",
            Points = new (double, double)[] { (1500, -0.25), (3000, -0.70), (5000, -1.20), (8000, -1.40), (12000, -1.15), (16000, -0.70) },
        },
        new Profile
        {
            Id = "bw-804-d4",
            Brand = "B&W", Model = "804 D4",
            Note = "800 Diamond floorstander (highly rated) — diamond tweeter sparkle trim",
            Points = new (double, double)[] { (1600, -0.20), (3000, -0.55), (5000, -0.95), (8000, -1.15), (12000, -1.00), (16000, -0.65) },
        },
        new Profile
        {
            Id = "bw-803-d4",
            Brand = "B&W", Model = "803 D4",
            Note = "800 series 3-way floorstander — diamond HF + Continuum ease",
            Points = new (double, double)[] { (1400, -0.20), (2800, -0.55), (4800, -0.95), (7500, -1.15), (11000, -1.00), (15000, -0.65) },
        },
        new Profile
        {
            Id = "bw-802-d4",
            Brand = "B&W", Model = "802 D4",
            Note = "800 series large floorstander (core 800 seller) — diamond sparkle trim",
            Points = new (double, double)[] { (1200, -0.15), (2500, -0.50), (4500, -0.90), (7000, -1.10), (11000, -0.95), (15000, -0.60) },
        },
        new Profile
        {
            Id = "bw-801-d4",
            Brand = "B&W", Model = "801 D4",
            Note = "800 series flagship floorstander — refined diamond HF complement only",
            Points = new (double, double)[] { (2000, -0.20), (3500, -0.45), (5500, -0.75), (8500, -0.90), (12000, -0.75), (16000, -0.45) },
        },
        new Profile
        {
            Id = "bw-800-d3",
            Brand = "B&W", Model = "800 D3",
            Note = "Previous flagship (800 D3) — diamond top energy ease",
            Points = new (double, double)[] { (1800, -0.25), (3200, -0.55), (5000, -0.95), (8000, -1.15), (12000, -0.95), (16000, -0.55) },
        },
        new Profile
        {
            Id = "bw-802-d3",
            Brand = "B&W", Model = "802 D3",
            Note = "D3 large floorstander bestseller — Continuum/diamond HF ease",
            Points = new (double, double)[] { (1500, -0.20), (2800, -0.55), (4800, -0.95), (7500, -1.15), (11000, -1.00), (15000, -0.60) },
        },
        new Profile
        {
            Id = "bw-803-d3",
            Brand = "B&W", Model = "803 D3",
            Note = "D3 mid floorstander — bright 800-family top tame",
            Points = new (double, double)[] { (1600, -0.25), (3000, -0.60), (5000, -1.00), (8000, -1.20), (12000, -1.00), (16000, -0.60) },
        },
        new Profile
        {
            Id = "bw-804-d3",
            Brand = "B&W", Model = "804 D3",
            Note = "D3 compact floorstander — diamond sparkle trim",
            Points = new (double, double)[] { (1700, -0.25), (3200, -0.60), (5200, -1.00), (8500, -1.20), (12000, -1.00), (16000, -0.65) },
        },
        new Profile
        {
            Id = "bw-805-d3",
            Brand = "B&W", Model = "805 D3",
            Note = "D3 standmount of the 800 line — diamond HF ease",
            Points = new (double, double)[] { (1800, -0.25), (3500, -0.65), (5500, -1.05), (9000, -1.20), (13000, -0.95), (16000, -0.55) },
        },
        new Profile
        {
            Id = "bw-705-s3",
            Brand = "B&W", Model = "705 S3",
            Note = "Premium standmount — Continuum/tweeter sparkle trim",
            Points = new (double, double)[] { (1800, -0.25), (3500, -0.75), (5500, -1.20), (8500, -1.30), (12000, -1.00), (16000, -0.60) },
        },
        new Profile
        {
            Id = "kef-q-concerto-meta",
            Brand = "KEF", Model = "Q Concerto Meta",
            Note = "Meta Q bestseller — coaxial presence ease",
            Points = new (double, double)[] { (900, 0.10), (1800, -0.30), (2800, -0.65), (4500, -0.75), (8000, -0.55), (12000, -0.30) },
        },
        new Profile
        {
            Id = "kef-reference-1-meta",
            Brand = "KEF", Model = "Reference 1 Meta",
            Note = "Reference class (~high teens £k) — fine presence polish only",
            Points = new (double, double)[] { (2200, -0.20), (4000, -0.40), (7000, -0.45), (12000, -0.30) },
        },
        new Profile
        {
            Id = "dali-oberon-5",
            Brand = "DALI", Model = "Oberon 5",
            Note = "Global floorstander seller — warm; light air + lower-mid calm",
            Points = new (double, double)[] { (200, -0.25), (400, -0.15), (3000, 0.25), (6000, 0.45), (10000, 0.40), (14000, 0.20) },
        },
        new Profile
        {
            Id = "dali-rubicon-2",
            Brand = "DALI", Model = "Rubicon 2",
            Note = "Hybrid tweeter detail — mild top shelf",
            Points = new (double, double)[] { (2500, -0.25), (5000, -0.65), (9000, -0.75), (13000, -0.50) },
        },
        new Profile
        {
            Id = "qacoustics-3030i",
            Brand = "Q Acoustics", Model = "3030i",
            Note = "UK volume standmount — smooth; tiny desk-bass ease",
            Points = new (double, double)[] { (70, -0.70), (110, -0.40), (8000, -0.20), (12000, -0.15) },
        },
        new Profile
        {
            Id = "qacoustics-5040",
            Brand = "Q Acoustics", Model = "5040",
            Note = "Popular slim floorstander — balanced, light HF polish",
            Points = new (double, double)[] { (60, -0.50), (3000, -0.25), (7000, -0.45), (11000, -0.35) },
        },
        new Profile
        {
            Id = "qacoustics-concept-50",
            Brand = "Q Acoustics", Model = "Concept 50",
            Note = "Concept series seller — already smooth; micro treble only",
            Points = new (double, double)[] { (4000, -0.20), (8000, -0.30), (12000, -0.25) },
        },
        new Profile
        {
            Id = "wharfedale-evo-4-2",
            Brand = "Wharfedale", Model = "EVO 4.2",
            Note = "AMT treble popular — tame air band slightly",
            Points = new (double, double)[] { (3000, -0.20), (6000, -0.70), (10000, -0.90), (14000, -0.65) },
        },
        new Profile
        {
            Id = "elac-dbr62",
            Brand = "ELAC", Model = "Debut Reference DBR62",
            Note = "Andrew Jones bestseller — mild V-shape flatten",
            Points = new (double, double)[] { (80, -0.45), (150, -0.20), (2500, -0.35), (5000, -0.55), (9000, -0.50) },
        },
        new Profile
        {
            Id = "dynaudio-evoke-20",
            Brand = "Dynaudio", Model = "Evoke 20",
            Note = "Soft-dome polite top — optional air lift (dark-leaning)",
            Points = new (double, double)[] { (2500, 0.20), (5000, 0.45), (9000, 0.55), (13000, 0.35) },
        },
        new Profile
        {
            Id = "dynaudio-special-forty",
            Brand = "Dynaudio", Model = "Special Forty",
            Note = "Anniversary classic — mid focus ease, gentle top",
            Points = new (double, double)[] { (800, -0.15), (1500, -0.25), (4000, -0.35), (10000, 0.20) },
        },
        new Profile
        {
            Id = "focal-kanta-no1",
            Brand = "Focal", Model = "Kanta N°1",
            Note = "Beryllium energy (~mid £k) — presence/treble ease",
            Points = new (double, double)[] { (2000, -0.35), (3500, -0.80), (6000, -1.10), (10000, -0.95), (14000, -0.60) },
        },
        new Profile
        {
            Id = "focal-sopra-no1",
            Brand = "Focal", Model = "Sopra N°1",
            Note = "Sopra standmount (~£10k class) — refined HF complement",
            Points = new (double, double)[] { (2500, -0.30), (5000, -0.70), (8000, -0.85), (12000, -0.65) },
        },
        new Profile
        {
            Id = "sonus-faber-sonetto-ii",
            Brand = "Sonus faber", Model = "Sonetto II",
            Note = "Italian warm mid — light air, calm lower mid bloom",
            Points = new (double, double)[] { (250, -0.30), (500, -0.20), (4000, 0.30), (8000, 0.50), (12000, 0.35) },
        },
        new Profile
        {
            Id = "jbl-4309",
            Brand = "JBL", Model = "4309",
            Note = "Studio monitor seller — compression-driver forwardness ease",
            Points = new (double, double)[] { (1000, -0.20), (2000, -0.70), (3500, -1.15), (5500, -1.25), (9000, -0.90), (13000, -0.50) },
        },
        new Profile
        {
            Id = "jbl-l100-classic",
            Brand = "JBL", Model = "L100 Classic",
            Note = "Iconic midrange — mild mid push ease + HF polish",
            Points = new (double, double)[] { (600, -0.25), (1200, -0.45), (2500, -0.55), (6000, -0.50), (10000, -0.35) },
        },
        new Profile
        {
            Id = "pmc-prodigy1",
            Brand = "PMC", Model = "Prodigy 1",
            Note = "UK transmission-line seller — tight bass, light treble polish",
            Points = new (double, double)[] { (50, -0.35), (3000, -0.25), (7000, -0.45), (11000, -0.35) },
        },
        new Profile
        {
            Id = "harbeth-compact-7es3",
            Brand = "Harbeth", Model = "Compact 7ES-3",
            Note = "BBC thin-wall classic — mid presence ease, keep air",
            Points = new (double, double)[] { (900, -0.20), (1600, -0.40), (2500, -0.45), (8000, 0.15), (12000, 0.10) },
        },
        new Profile
        {
            Id = "atc-scm19",
            Brand = "ATC", Model = "SCM19",
            Note = "Studio mid-forward (~£k+) — midrange ease for long sessions",
            Points = new (double, double)[] { (700, -0.25), (1200, -0.55), (2000, -0.65), (4000, -0.40), (10000, -0.20) },
        },
        new Profile
        {
            Id = "triangle-borea-br03",
            Brand = "Triangle", Model = "Borea BR03",
            Note = "French bestseller — lively top ease",
            Points = new (double, double)[] { (2000, -0.40), (4000, -0.95), (7000, -1.20), (11000, -0.95), (15000, -0.55) },
        },
        new Profile
        {
            Id = "fyne-f501",
            Brand = "Fyne Audio", Model = "F501",
            Note = "IsoFlare point-source seller — presence calm",
            Points = new (double, double)[] { (1500, -0.25), (3000, -0.55), (6000, -0.70), (10000, -0.50) },
        },
        new Profile
        {
            Id = "revel-m106",
            Brand = "Revel", Model = "M106",
            Note = "Harman-family standmount — near-neutral, micro HF only",
            Points = new (double, double)[] { (5000, -0.20), (9000, -0.30), (13000, -0.20) },
        },
        new Profile
        {
            Id = "spendor-a7",
            Brand = "Spendor", Model = "A7",
            Note = "British floorstander classic — BBC balance, light top",
            Points = new (double, double)[] { (1200, -0.20), (3000, -0.35), (7000, -0.40), (11000, -0.25) },
        },
        new Profile
        {
            Id = "bw-607-s3",
            Brand = "B&W", Model = "607 S3",
            Note = "£1k-class standmount seller — S3 family treble ease",
            Points = new (double, double)[] { (2000, -0.30), (4000, -0.90), (6500, -1.25), (10000, -1.15), (14000, -0.75) },
        },
        new Profile
        {
            Id = "bw-606-s3",
            Brand = "B&W", Model = "606 S3",
            Note = "Core global standmount (~£1–1.5k) — Continuum/top energy ease",
            Points = new (double, double)[] { (1800, -0.25), (3500, -0.85), (5500, -1.20), (8500, -1.25), (12000, -0.95), (16000, -0.55) },
        },
        new Profile
        {
            Id = "dali-oberon-3",
            Brand = "DALI", Model = "Oberon 3",
            Note = "Large standmount bestseller — warm DALI balance, light air",
            Points = new (double, double)[] { (180, -0.20), (3500, 0.20), (7000, 0.40), (11000, 0.35) },
        },
        new Profile
        {
            Id = "dali-oberon-7",
            Brand = "DALI", Model = "Oberon 7",
            Note = "Floorstander volume seller (~£1.5–2k) — warm, gentle air",
            Points = new (double, double)[] { (70, -0.35), (200, -0.20), (4000, 0.25), (8000, 0.40), (12000, 0.25) },
        },
        new Profile
        {
            Id = "qacoustics-3050i",
            Brand = "Q Acoustics", Model = "3050i",
            Note = "UK floorstander classic in band — smooth, light bass ease",
            Points = new (double, double)[] { (55, -0.65), (100, -0.40), (6000, -0.30), (10000, -0.25) },
        },
        new Profile
        {
            Id = "qacoustics-concept-30",
            Brand = "Q Acoustics", Model = "Concept 30",
            Note = "Concept standmount (~£1k+) — already refined; micro HF",
            Points = new (double, double)[] { (3500, -0.20), (7000, -0.35), (11000, -0.30) },
        },
        new Profile
        {
            Id = "monitor-bronze-100",
            Brand = "Monitor Audio", Model = "Bronze 100",
            Note = "Global Bronze series seller — metal dome air tame",
            Points = new (double, double)[] { (2500, -0.30), (5000, -0.75), (9000, -0.90), (13000, -0.60) },
        },
        new Profile
        {
            Id = "focal-chora-806",
            Brand = "Focal", Model = "Chora 806",
            Note = "Focal entry standmount bestseller — TNF treble ease",
            Points = new (double, double)[] { (2200, -0.30), (4500, -0.80), (7500, -0.95), (12000, -0.70) },
        },
        new Profile
        {
            Id = "focal-chora-826",
            Brand = "Focal", Model = "Chora 826",
            Note = "Chora floorstander bestseller — TNF top + light bass ease",
            Points = new (double, double)[] { (55, -0.45), (2000, -0.30), (4000, -0.75), (7000, -0.95), (11000, -0.75) },
        },
        new Profile
        {
            Id = "focal-theva-n1",
            Brand = "Focal", Model = "Theva N°1",
            Note = "Current entry standmount seller — Al/Mg inverted dome ease",
            Points = new (double, double)[] { (2200, -0.30), (4500, -0.80), (8000, -0.95), (12000, -0.70) },
        },
        new Profile
        {
            Id = "focal-theva-n2",
            Brand = "Focal", Model = "Theva N°2",
            Note = "Theva floorstander volume seller — lively top tame",
            Points = new (double, double)[] { (60, -0.40), (2000, -0.30), (4000, -0.80), (7500, -1.00), (12000, -0.75) },
        },
        new Profile
        {
            Id = "focal-theva-n3",
            Brand = "Focal", Model = "Theva N°3",
            Note = "Larger Theva floorstander — same family HF complement",
            Points = new (double, double)[] { (50, -0.50), (1800, -0.25), (3500, -0.75), (7000, -1.00), (11000, -0.80) },
        },
        new Profile
        {
            Id = "focal-vestia-n1",
            Brand = "Focal", Model = "Vestia N°1",
            Note = "Vestia standmount (well reviewed) — TAM tweeter air ease",
            Points = new (double, double)[] { (2500, -0.30), (5000, -0.75), (9000, -0.90), (13000, -0.65) },
        },
        new Profile
        {
            Id = "focal-vestia-n2",
            Brand = "Focal", Model = "Vestia N°2",
            Note = "Vestia floorstander seller — refined HF polish",
            Points = new (double, double)[] { (55, -0.35), (2500, -0.30), (5000, -0.70), (9000, -0.85), (13000, -0.55) },
        },
        new Profile
        {
            Id = "focal-aria-926",
            Brand = "Focal", Model = "Aria 926",
            Note = "Aria floorstander global bestseller — TNF presence ease",
            Points = new (double, double)[] { (70, -0.35), (2000, -0.30), (4000, -0.80), (7000, -0.95), (11000, -0.70) },
        },
        new Profile
        {
            Id = "focal-aria-936",
            Brand = "Focal", Model = "Aria 936",
            Note = "Aria 3-way floorstander (high volume) — same family top tame",
            Points = new (double, double)[] { (50, -0.45), (1800, -0.25), (3500, -0.75), (6500, -0.95), (11000, -0.75) },
        },
        new Profile
        {
            Id = "focal-kanta-no2",
            Brand = "Focal", Model = "Kanta N°2",
            Note = "Kanta floorstander (well reviewed) — beryllium energy ease",
            Points = new (double, double)[] { (1800, -0.30), (3200, -0.75), (5500, -1.10), (9000, -1.05), (13000, -0.70) },
        },
        new Profile
        {
            Id = "focal-kanta-no3",
            Brand = "Focal", Model = "Kanta N°3",
            Note = "Large Kanta floorstander — beryllium HF complement",
            Points = new (double, double)[] { (1500, -0.25), (3000, -0.70), (5000, -1.05), (8500, -1.10), (13000, -0.75) },
        },
        new Profile
        {
            Id = "focal-sopra-no2",
            Brand = "Focal", Model = "Sopra N°2",
            Note = "Sopra floorstander (highly rated) — refined Be HF trim",
            Points = new (double, double)[] { (2000, -0.25), (4000, -0.65), (7000, -0.85), (11000, -0.70), (15000, -0.40) },
        },
        new Profile
        {
            Id = "focal-sopra-no3",
            Brand = "Focal", Model = "Sopra N°3",
            Note = "Large Sopra floorstander — diamond-class sparkle ease",
            Points = new (double, double)[] { (1800, -0.25), (3500, -0.60), (6000, -0.85), (10000, -0.75), (14000, -0.45) },
        },
        new Profile
        {
            Id = "focal-shape-65",
            Brand = "Focal", Model = "Shape 65",
            Note = "Studio monitor bestseller — nearfield presence ease",
            Points = new (double, double)[] { (80, -0.50), (1200, -0.25), (2500, -0.55), (5000, -0.70), (10000, -0.50) },
        },
        new Profile
        {
            Id = "focal-alpha-65-evo",
            Brand = "Focal", Model = "Alpha 65 Evo",
            Note = "Budget studio seller — forward mid/HF ease",
            Points = new (double, double)[] { (100, -0.40), (1500, -0.35), (3000, -0.70), (6000, -0.85), (11000, -0.55) },
        },
        new Profile
        {
            Id = "focal-twin6",
            Brand = "Focal", Model = "Twin6 / ST6",
            Note = "Pro dual-mid monitor (highly rated) — mid forward ease",
            Points = new (double, double)[] { (800, -0.20), (1500, -0.45), (2800, -0.60), (6000, -0.55), (12000, -0.35) },
        },
        new Profile
        {
            Id = "klipsch-rp500m-ii",
            Brand = "Klipsch", Model = "RP-500M II",
            Note = "Horn standmount seller (~£1k) — forward 2–8 kHz ease",
            Points = new (double, double)[] { (1200, -0.25), (2200, -0.75), (4000, -1.35), (6500, -1.50), (10000, -1.20), (14000, -0.70) },
        },
        new Profile
        {
            Id = "wharfedale-linton-85",
            Brand = "Wharfedale", Model = "Linton 85th",
            Note = "Heritage 3-way bestseller (~£1–1.5k) — mid richness calm",
            Points = new (double, double)[] { (400, -0.20), (900, -0.35), (1800, -0.40), (5000, -0.35), (10000, -0.25) },
        },
        new Profile
        {
            Id = "wharfedale-diamond-12-1",
            Brand = "Wharfedale", Model = "Diamond 12.1",
            Note = "Global entry bestseller — smooth; light desk bass + air polish",
            Points = new (double, double)[] { (70, -0.55), (120, -0.30), (3000, -0.20), (7000, -0.40), (11000, -0.30) },
        },
        new Profile
        {
            Id = "wharfedale-diamond-12-3",
            Brand = "Wharfedale", Model = "Diamond 12.3",
            Note = "Larger Diamond standmount seller — balanced, mild presence ease",
            Points = new (double, double)[] { (80, -0.40), (1500, -0.15), (3500, -0.35), (7000, -0.45), (12000, -0.30) },
        },
        new Profile
        {
            Id = "wharfedale-diamond-12-4",
            Brand = "Wharfedale", Model = "Diamond 12.4",
            Note = "Diamond floorstander volume seller — bass ease + gentle top",
            Points = new (double, double)[] { (50, -0.70), (90, -0.45), (3000, -0.25), (8000, -0.40), (12000, -0.25) },
        },
        new Profile
        {
            Id = "wharfedale-denton-85",
            Brand = "Wharfedale", Model = "Denton 85th",
            Note = "Heritage 2-way hit — warm mid bloom calm, keep air",
            Points = new (double, double)[] { (300, -0.25), (700, -0.35), (1500, -0.30), (5000, 0.15), (10000, 0.20) },
        },
        new Profile
        {
            Id = "wharfedale-evo-4-4",
            Brand = "Wharfedale", Model = "EVO 4.4",
            Note = "EVO AMT floorstander (well reviewed) — tame AMT air band",
            Points = new (double, double)[] { (60, -0.40), (2500, -0.25), (5500, -0.75), (9000, -0.95), (13000, -0.70) },
        },
        new Profile
        {
            Id = "kef-ls50-original",
            Brand = "KEF", Model = "LS50 (original)",
            Note = "2010s icon, peak used sales mid-period — coaxial presence ease",
            Points = new (double, double)[] { (900, 0.10), (1800, -0.35), (3000, -0.70), (5000, -0.75), (9000, -0.50) },
        },
        new Profile
        {
            Id = "kef-ls50-wireless-mk1",
            Brand = "KEF", Model = "LS50 Wireless Mk1",
            Note = "Active bestseller late 2010s — same Uni-Q presence family",
            Points = new (double, double)[] { (1000, 0.10), (2000, -0.35), (3200, -0.70), (5500, -0.70), (10000, -0.45) },
        },
        new Profile
        {
            Id = "kef-q350",
            Brand = "KEF", Model = "Q350",
            Note = "Q-series volume standmount of the era — coaxial presence ease",
            Points = new (double, double)[] { (1500, -0.25), (2800, -0.55), (4500, -0.65), (8000, -0.50) },
        },
        new Profile
        {
            Id = "bw-683-s2",
            Brand = "B&W", Model = "683 S2",
            Note = "600-series floorstander volume king mid/late 2010s — bright top tame",
            Points = new (double, double)[] { (1500, -0.30), (3000, -0.85), (5000, -1.25), (8000, -1.35), (12000, -1.05) },
        },
        new Profile
        {
            Id = "bw-cm10-s2",
            Brand = "B&W", Model = "CM10 S2",
            Note = "CM floorstander seller of the era — lively HF ease",
            Points = new (double, double)[] { (1800, -0.30), (3500, -0.80), (6000, -1.20), (10000, -1.10), (14000, -0.70) },
        },
        new Profile
        {
            Id = "qacoustics-3020i",
            Brand = "Q Acoustics", Model = "3020i",
            Note = "UK volume standmount ~2018–22 — smooth; light desk bass",
            Points = new (double, double)[] { (75, -0.60), (120, -0.35), (7000, -0.25), (11000, -0.20) },
        },
        new Profile
        {
            Id = "qacoustics-concept-40",
            Brand = "Q Acoustics", Model = "Concept 40",
            Note = "Concept floorstander hit of the period — already smooth; micro HF",
            Points = new (double, double)[] { (3500, -0.20), (7000, -0.35), (11000, -0.30) },
        },
        new Profile
        {
            Id = "dali-zensor-5",
            Brand = "DALI", Model = "Zensor 5",
            Note = "Pre-Oberon volume floorstander worldwide — warm DALI balance",
            Points = new (double, double)[] { (80, -0.30), (200, -0.20), (4000, 0.25), (8000, 0.40), (12000, 0.25) },
        },
        new Profile
        {
            Id = "dali-zensor-1",
            Brand = "DALI", Model = "Zensor 1",
            Note = "Budget DALI standmount mass seller — light air + desk bass",
            Points = new (double, double)[] { (80, -0.50), (3500, 0.20), (8000, 0.35) },
        },
        new Profile
        {
            Id = "elac-debut-b6-2",
            Brand = "ELAC", Model = "Debut 2.0 B6.2",
            Note = "Andrew Jones phenomenon seller — mild V-shape flatten",
            Points = new (double, double)[] { (75, -0.50), (140, -0.25), (2500, -0.40), (5000, -0.60), (9000, -0.50) },
        },
        new Profile
        {
            Id = "elac-unifi-ub5",
            Brand = "ELAC", Model = "Uni-Fi UB5",
            Note = "Concentric Uni-Fi bestseller of the era — presence ease",
            Points = new (double, double)[] { (1200, -0.25), (2500, -0.55), (4500, -0.65), (9000, -0.45) },
        },
        new Profile
        {
            Id = "klipsch-rp160m",
            Brand = "Klipsch", Model = "RP-160M",
            Note = "Reference Premiere standmount of late 2010s — horn forward ease",
            Points = new (double, double)[] { (1500, -0.35), (2500, -0.90), (4000, -1.40), (6500, -1.50), (10000, -1.15) },
        },
        new Profile
        {
            Id = "wharfedale-diamond-220",
            Brand = "Wharfedale", Model = "Diamond 220",
            Note = "Diamond 200-series volume standmount — smooth entry balance",
            Points = new (double, double)[] { (80, -0.50), (3000, -0.25), (7000, -0.40), (11000, -0.30) },
        },
        new Profile
        {
            Id = "monitor-bronze-2",
            Brand = "Monitor Audio", Model = "Bronze 2",
            Note = "Bronze series standmount of the era — metal dome air tame",
            Points = new (double, double)[] { (2500, -0.30), (5000, -0.75), (9000, -0.90), (13000, -0.60) },
        },
        new Profile
        {
            Id = "focal-chorus-716",
            Brand = "Focal", Model = "Chorus 716",
            Note = "Chorus floorstander volume line pre-Chora — TNF family HF ease",
            Points = new (double, double)[] { (60, -0.40), (2000, -0.30), (4000, -0.80), (7500, -0.95), (12000, -0.70) },
        },
        new Profile
        {
            Id = "pioneer-sp-bs22",
            Brand = "Pioneer", Model = "SP-BS22-LR",
            Note = "Andrew Jones mass-market king (huge unit volume) — mild V flatten",
            Points = new (double, double)[] { (90, -0.55), (200, -0.25), (2500, -0.45), (5500, -0.65), (10000, -0.45) },
        },
        new Profile
        {
            Id = "svs-prime-bookshelf",
            Brand = "SVS", Model = "Prime Bookshelf",
            Note = "SVS Prime era bestseller — solid, light top polish",
            Points = new (double, double)[] { (70, -0.40), (3000, -0.25), (6000, -0.45), (11000, -0.35) },
        },
        new Profile
        {
            Id = "polk-signature-s15",
            Brand = "Polk", Model = "Signature S15",
            Note = "Polk Signature standmount volume seller — presence ease",
            Points = new (double, double)[] { (1500, -0.30), (3000, -0.55), (6000, -0.60), (10000, -0.40) },
        },
        new Profile
        {
            Id = "jbl-studio-530",
            Brand = "JBL", Model = "Studio 530",
            Note = "JBL Studio horn standmount of the period — forward 2–8 kHz ease",
            Points = new (double, double)[] { (1200, -0.30), (2200, -0.80), (4000, -1.20), (7000, -1.15), (11000, -0.75) },
        },
        new Profile
        {
            Id = "paradigm-monitor-se-atom",
            Brand = "Paradigm", Model = "Monitor SE Atom",
            Note = "Paradigm budget volume standmount — mild brightness ease",
            Points = new (double, double)[] { (2000, -0.30), (4000, -0.65), (8000, -0.70), (12000, -0.45) },
        },
        new Profile
        {
            Id = "kef-r11-meta",
            Brand = "KEF", Model = "R11 Meta",
            Note = "Flagship R-series floorstander (~£4–5k) — coaxial presence ease",
            Points = new (double, double)[] { (80, -0.25), (1500, -0.25), (2800, -0.55), (5000, -0.65), (9000, -0.50), (13000, -0.30) },
        },
        new Profile
        {
            Id = "kef-reference-3-meta",
            Brand = "KEF", Model = "Reference 3 Meta",
            Note = "Reference floorstander (~£10–12k class) — fine Meta presence polish",
            Points = new (double, double)[] { (2000, -0.20), (3500, -0.40), (6000, -0.50), (10000, -0.35), (14000, -0.20) },
        },
        new Profile
        {
            Id = "dali-epicon-6",
            Brand = "DALI", Model = "Epicon 6",
            Note = "Epicon floorstander (highly rated, mid £k) — hybrid ribbon air tame",
            Points = new (double, double)[] { (2000, -0.20), (4000, -0.55), (7000, -0.75), (11000, -0.65), (15000, -0.40) },
        },
        new Profile
        {
            Id = "dynaudio-contour-30i",
            Brand = "Dynaudio", Model = "Contour 30i",
            Note = "Contour floorstander bestseller in band — soft-dome air lift",
            Points = new (double, double)[] { (70, -0.30), (2500, 0.20), (5000, 0.40), (9000, 0.50), (13000, 0.30) },
        },
        new Profile
        {
            Id = "pmc-twenty5-26i",
            Brand = "PMC", Model = "twenty5.26i",
            Note = "PMC floorstander seller (~£8–10k) — AT + light treble polish",
            Points = new (double, double)[] { (45, -0.40), (2500, -0.25), (6000, -0.50), (10000, -0.45), (14000, -0.25) },
        },
        new Profile
        {
            Id = "sonus-faber-olympica-nova-iii",
            Brand = "Sonus faber", Model = "Olympica Nova III",
            Note = "Olympica floorstander (~£8–12k) — Italian warmth, light air",
            Points = new (double, double)[] { (250, -0.30), (500, -0.20), (3500, 0.25), (7000, 0.45), (11000, 0.30) },
        },
        new Profile
        {
            Id = "revel-f228be",
            Brand = "Revel", Model = "F228Be",
            Note = "PerformaBe floorstander (Harman seller/rated) — near-neutral micro HF",
            Points = new (double, double)[] { (3000, -0.15), (6000, -0.30), (10000, -0.35), (14000, -0.20) },
        },
        new Profile
        {
            Id = "monitor-platinum-300",
            Brand = "Monitor Audio", Model = "Platinum 300 3G",
            Note = "Platinum flagship floorstander in band — MPD air tame",
            Points = new (double, double)[] { (2000, -0.25), (4000, -0.65), (7000, -0.90), (11000, -0.80), (15000, -0.50) },
        },
        new Profile
        {
            Id = "wharfedale-elysian-4",
            Brand = "Wharfedale", Model = "Elysian 4",
            Note = "Elysian floorstander (well reviewed, mid £k) — AMT air ease",
            Points = new (double, double)[] { (55, -0.35), (2500, -0.25), (5500, -0.70), (9000, -0.90), (13000, -0.65) },
        },
        new Profile
        {
            Id = "atc-scm40",
            Brand = "ATC", Model = "SCM40",
            Note = "ATC floorstander (~£4–6k passive) — studio mid-forward ease",
            Points = new (double, double)[] { (600, -0.25), (1100, -0.55), (2000, -0.70), (4000, -0.45), (10000, -0.25) },
        },
        new Profile
        {
            Id = "generic-bright",
            Brand = "Generic", Model = "Bright speaker",
            Note = "Unknown bright standmount — universal mild HF ease",
            Points = new (double, double)[] { (2000, -0.4), (4000, -1.0), (7000, -1.35), (11000, -1.15), (16000, -0.7) },
        },
        new Profile
        {
            Id = "generic-dark",
            Brand = "Generic", Model = "Dark / dull speaker",
            Note = "Lift air slightly — use sparingly",
            Points = new (double, double)[] { (3000, 0.35), (6000, 0.70), (10000, 0.85), (14000, 0.55) },
        },
        new Profile
        {
            Id = "generic-small-room",
            Brand = "Generic", Model = "Small room bass",
            Note = "Boundary boom ease 60–120 Hz + mild air",
            Points = new (double, double)[] { (55, -1.20), (80, -1.00), (120, -0.55), (250, -0.15), (6000, -0.35), (10000, -0.40) },
        },
    };

    /// <summary>
    /// Scans All from the start and returns the first profile whose Id matches ignoring case.
    /// Returns null when the id is null, blank or unknown; "OFF" returns the shared Off instance.
    /// </summary>
    public static Profile? Find(string? id)
    {
        // Null, empty or whitespace-only input returns null without scanning the list at all.
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Ordinal ignore-case comparison, so "Generic-Bright" finds generic-bright. Surrounding
        // spaces are not trimmed, so " off" fails every comparison and returns null.
        return All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the profile that follows currentId in All, wrapping from the last entry back to Off.
    /// Repeated calls therefore cycle through the whole catalog, Off included.
    /// </summary>
    public static Profile Next(string? currentId)
    {
        // Stays 0 when currentId is null or matches nothing. An unknown id therefore behaves like
        // "off" and yields All[1], the first real profile.
        int idx = 0;
        // Linear search with the same ignore-case comparison as Find. string.Equals with a null
        // argument returns false, so a null currentId never matches, and the break keeps the first
        // match.
        for (int i = 0; i < All.Count; i++)
            if (All[i].Id.Equals(currentId, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
        // The modulo wraps the step. From the last index, Count-1, it gives (Count-1+1) % Count =
        // 0, which is Off. All is never empty, so the divisor is never zero.
        return All[(idx + 1) % All.Count];
    }

    /// <summary>Home UI: current default first, then every other profile (off omitted).</summary>
    public static IReadOnlyList<Profile> ListForUi()
    {
        // Drops Off and the default system using constant patterns, which compare exactly and
        // case-sensitively. Everything else stays in catalog order. This filter and the Find call
        // below must agree on the id, or the default profile would appear twice.
        var movers = All.Where(p => p.Id is not ("off" or DefaultSystemId)).ToList();
        // Looked up on its own so it can be placed first, whatever its position in All.
        var def = Find(DefaultSystemId);
        // If the default id were absent from All, the list simply lacks it instead of failing, and
        // every other profile still appears.
        if (def is null) return movers;
        // Capacity covers the default plus every remaining profile. The collection initializer
        // puts the default at index 0 before the others are appended.
        var rest = new List<Profile>(movers.Count + 1) { def };
        rest.AddRange(movers);
        // Each call allocates a new list. With the current catalog it holds every entry except
        // Off, with the default system first and the rest in All's order.
        return rest;
    }

    /// <summary>Plate Z + current ride on powered plate for amp selection (not Z(f) here).</summary>
    public static (AmpSpeakerModel plate, float load01, float zoSwing) PlateInteractionFor(string? profileId)
    {
        // Null, blank or "off" in any case bypasses every table and returns
        // AmpSpeakerModel.Default8Ohm2Way with load01 of -1 and zoSwing of 1. No row below uses a
        // load01 of -1. Only this early return checks "off" ignoring case; everything after works
        // on the lowercased key.
        if (string.IsNullOrWhiteSpace(profileId) || profileId.Equals("off", StringComparison.OrdinalIgnoreCase))
            return (AmpSpeakerModel.Default8Ohm2Way, -1f, 1f);

        // Default shipping system: ASW610 active sub must not add fake plate LF pressure.
        var key = profileId.ToLowerInvariant();
        // The key is lowercased with the invariant culture but not trimmed, so the default id in
        // any letter case lands here, while a padded id falls through to inference. Compared with
        // the row for the same standmount without the sub, every number here is slightly lower: Fs
        // 48 vs 50, Qts 0.56 vs 0.58, load01 0.90 vs 0.92, zoSwing 1.14 vs 1.18.
        if (key == DefaultSystemId)
            return Plate(48f, 0.56f, 0.26f, 0.12f, 0.11f, 0.90f, 1.14f, "B&W 707 S2 + ASW610 · plate Z = 707 8 Ω 2-way (sub active, not amp load)");
        // These are equality tests, not prefix tests, so the longer default id above cannot be
        // caught here, and the order of these two checks does not matter.
        if (key == "bw-707-s2")
            return Plate(50f, 0.58f, 0.28f, 0.13f, 0.12f, 0.92f, 1.18f, "B&W 707 S2 standmount · 8 Ω 2-way class");
        // Each `is ... or ...` pattern is an exact string match against the lowercased key. Groups
        // are tried top to bottom and the first hit returns. These four ids share a row equal to
        // the default system's except for Qts 0.55, load01 0.88 and zoSwing 1.12.
        if (key is "bw-607-s3" or "bw-606-s2" or "bw-606-s3" or "bw-705-s3")
            return Plate(48f, 0.55f, 0.26f, 0.12f, 0.11f, 0.88f, 1.12f, "B&W 600/700 standmount class");
        // Floorstander group with FsHz 36, below every standmount row above it, and a BassBoost of
        // 0.30, the largest so far in the table.
        if (key is "bw-603-s3" or "bw-703-s3" or "bw-702-s2" or "bw-702-s3" or "bw-704-s3")
            return Plate(36f, 0.52f, 0.30f, 0.11f, 0.10f, 0.90f, 1.15f, "B&W 700 floorstander class");
        // Two standmounts share a row whose HfRise of 0.13 is higher than that of any standmount
        // group above it.
        if (key is "bw-805-d4" or "bw-805-d3")
            return Plate(46f, 0.50f, 0.24f, 0.11f, 0.13f, 0.86f, 1.10f, "B&W 805 Diamond standmount class");
        // Eight floorstander ids share the lowest FsHz in the whole table, 32, together with one
        // of the lower Qts values, 0.48.
        if (key is "bw-803-d4" or "bw-803-d3" or "bw-802-d4" or "bw-802-d3" or "bw-804-d4" or "bw-804-d3" or "bw-801-d4" or "bw-800-d3")
            return Plate(32f, 0.48f, 0.28f, 0.10f, 0.12f, 0.88f, 1.12f, "B&W 800 Diamond floorstander class");
        // The coaxial pair shares the highest FsHz in the explicit table, 55, which the studio row
        // also uses; its load01 of 0.82 is on the low side.
        if (key is "kef-ls50-meta" or "kef-q-concerto-meta")
            return Plate(55f, 0.50f, 0.22f, 0.09f, 0.09f, 0.82f, 1.05f, "KEF coaxial standmount class");
        // Two multi-way ids with FsHz 42. They keep the same MidDip and HfRise (0.09) as the
        // coaxial row above but have a higher load01.
        if (key is "kef-r3-meta" or "kef-reference-1-meta")
            return Plate(42f, 0.48f, 0.24f, 0.09f, 0.09f, 0.84f, 1.06f, "KEF multi-way class");
        // Ids from two prefixes share the row with the highest Qts (0.62), load01 (0.94) and
        // zoSwing (1.28) in the explicit table. Catalog ids with these prefixes that are not
        // listed here reach InferPlateFromId's horn test instead, and get nearly the same numbers,
        // but with FsHz 44 and HfRise 0.15.
        if (key is "klipsch-rp600m" or "klipsch-heresy" or "jbl-4309" or "jbl-l100-classic")
            return Plate(45f, 0.62f, 0.30f, 0.14f, 0.16f, 0.94f, 1.28f, "Horn / compression-driver class");
        // Three ids with one prefix. Another catalog id with the same prefix is not listed; it
        // contains no inference keyword, so it gets the generic inferred row.
        if (key is "monitor-platinum-300" or "monitor-silver-100" or "monitor-bronze-100")
            return Plate(48f, 0.54f, 0.25f, 0.11f, 0.13f, 0.86f, 1.12f, "Metal-dome monitor class");
        // Only three ids with this prefix are listed. The many other catalog ids with the same
        // prefix contain none of the inference keywords, so each receives the generic 2-way row
        // from InferPlateFromId.
        if (key is "focal-aria-906" or "focal-kanta-no1" or "focal-sopra-no1")
            return Plate(50f, 0.52f, 0.24f, 0.11f, 0.14f, 0.88f, 1.14f, "Focal inverted-dome class");
        // Stiffest row: it has the lowest load01 (0.55), zoSwing (0.70), BassBoost and MidDip in
        // the explicit table, and an HfRise tied for lowest. The inferred studio row repeats it
        // except for zoSwing 0.72.
        if (key is "neumann-kh120" or "genelec-8030")
            return Plate(55f, 0.42f, 0.14f, 0.06f, 0.06f, 0.55f, 0.70f, "Studio nearfield class (stiff)");
        // Four ids share a row with FsHz 40 and HfRise 0.08. Other catalog ids with the same
        // prefix are not in this list and go to inference.
        if (key is "dali-oberon-5" or "dali-oberon-3" or "dali-oberon-7" or "dali-rubicon-2")
            return Plate(40f, 0.55f, 0.28f, 0.10f, 0.08f, 0.86f, 1.08f, "DALI warm multi-way class");
        // One row covers three ids with different prefixes. A catalog id that shares the second
        // prefix but is not listed here falls through and gets the generic inferred row.
        if (key is "harbeth-compact-7es3" or "pmc-prodigy1" or "spendor-a7")
            return Plate(44f, 0.52f, 0.24f, 0.10f, 0.08f, 0.82f, 1.05f, "BBC / TL British class");
        // A single-constant `is` pattern behaves like ==. The other catalog id with this prefix is
        // not listed and goes to inference.
        if (key is "sonus-faber-sonetto-ii")
            return Plate(42f, 0.54f, 0.26f, 0.11f, 0.09f, 0.85f, 1.08f, "Italian warm standmount class");
        // Both catalog ids with this prefix are covered here, so neither reaches inference.
        if (key is "atc-scm19" or "atc-scm40")
            return Plate(48f, 0.50f, 0.22f, 0.10f, 0.09f, 0.80f, 1.02f, "ATC studio passive class");
        // Five ids with one prefix share a row. Two other catalog ids with the same prefix are not
        // listed and get the generic inferred row.
        if (key is "qacoustics-3030i" or "qacoustics-3050i" or "qacoustics-5040" or "qacoustics-concept-30" or "qacoustics-concept-50")
            return Plate(46f, 0.52f, 0.24f, 0.10f, 0.09f, 0.84f, 1.06f, "Q Acoustics smooth class");
        // Two of the nine catalog ids with this prefix. The other seven fall through to
        // InferPlateFromId.
        if (key is "wharfedale-elysian-4" or "wharfedale-evo-4-2")
            return Plate(44f, 0.53f, 0.25f, 0.11f, 0.12f, 0.86f, 1.10f, "Wharfedale AMT class");
        // Only this one id is matched; the two other catalog ids with this prefix go to inference.
        if (key is "elac-dbr62")
            return Plate(48f, 0.55f, 0.26f, 0.12f, 0.10f, 0.88f, 1.12f, "ELAC Debut Reference class");
        // Two of three ids with this prefix. The third is not listed; it contains no inference
        // keyword, so it gets the generic row.
        if (key is "dynaudio-special-forty" or "dynaudio-evoke-20")
            return Plate(46f, 0.48f, 0.22f, 0.09f, 0.08f, 0.80f, 1.00f, "Dynaudio soft-dome class");
        // A single id whose HfRise of 0.13 and zoSwing of 1.18 match the upper end of the
        // standmount rows above.
        if (key is "triangle-borea-br03")
            return Plate(50f, 0.56f, 0.27f, 0.12f, 0.13f, 0.90f, 1.18f, "Triangle lively standmount class");
        if (key is "fyne-f501")
            return Plate(42f, 0.52f, 0.25f, 0.11f, 0.10f, 0.86f, 1.10f, "Fyne IsoFlare class");
        // The lowest load01 (0.75) outside the studio row, with a zoSwing of 0.95 that ties
        // generic-dark.
        if (key is "revel-f228be" or "revel-m106")
            return Plate(48f, 0.48f, 0.20f, 0.08f, 0.08f, 0.75f, 0.95f, "Revel Harman-neutral class");
        // The three generic ids match with == and exist only as catalog entries, so no inferred id
        // can collide with them.
        if (key == "generic-bright")
            return Plate(48f, 0.58f, 0.28f, 0.13f, 0.14f, 0.92f, 1.22f, "Generic bright 8 Ω 2-way");
        if (key == "generic-dark")
            return Plate(45f, 0.50f, 0.22f, 0.09f, 0.06f, 0.78f, 0.95f, "Generic dark / soft top");
        // The largest BassBoost in the whole table, 0.32, paired with a Qts of 0.60 that only the
        // horn rows exceed.
        if (key == "generic-small-room")
            return Plate(42f, 0.60f, 0.32f, 0.12f, 0.09f, 0.90f, 1.15f, "Generic small-room boundary");

        // Every id not caught above goes through substring inference, including unlisted catalog
        // ids and ids that are not in the catalog at all. Inference receives the lowercased key,
        // so its ordinal tests are case-insensitive in effect.
        return InferPlateFromId(key);
    }

    /// <summary>
    /// Packs the first five floats into AmpSpeakerModel's FsHz, Qts, BassBoost, MidDip and HfRise,
    /// with the string in Source. load01 and zoSwing pass through unchanged. All seven numbers are
    /// floats, so swapping two arguments still compiles. Example: Plate(32f, 0.48f, ...) yields
    /// FsHz 32 and Qts 0.48. A new model is created on every call.
    /// </summary>
    static (AmpSpeakerModel, float, float) Plate(float fs, float qts, float bass, float mid, float hf, float load01, float zoSwing, string source) =>
        (new AmpSpeakerModel { FsHz = fs, Qts = qts, BassBoost = bass, MidDip = mid, HfRise = hf, Source = source }, load01, zoSwing);

    /// <summary>
    /// Picks a plate class from substrings of an already lowercased id. It tests four keyword sets
    /// in a fixed order and returns the first hit; otherwise it returns a generic row whose Source
    /// embeds the id.
    /// </summary>
    static (AmpSpeakerModel plate, float load01, float zoSwing) InferPlateFromId(string id)
    {
        // Checked first, so an id that contains both an electrostatic keyword and "floor" gets
        // this row. It has the highest HfRise (0.22), the lowest BassBoost (0.08) and the lowest
        // Qts (0.35) anywhere in the table.
        if (id.Contains("electrostat", StringComparison.Ordinal) || id.Contains("martinlogan", StringComparison.Ordinal)
            || id.Contains("quad-esl", StringComparison.Ordinal))
            return Plate(55f, 0.35f, 0.08f, 0.04f, 0.22f, 0.70f, 0.88f, "Electrostat-ish class (inferred)");
        // Substring tests match anywhere in the id. Because this runs before the studio test, an
        // id containing both "jbl" and "studio" gets the horn row rather than the studio one.
        if (id.Contains("horn", StringComparison.Ordinal) || id.Contains("klipsch", StringComparison.Ordinal)
            || id.Contains("jbl", StringComparison.Ordinal))
            return Plate(44f, 0.62f, 0.30f, 0.14f, 0.15f, 0.94f, 1.28f, "Horn family (inferred)");
        // The two-character tokens "f2" and "f5" match anywhere, so an id such as "acme-rf25"
        // counts as a floorstander. FsHz 34 sits just above the lowest explicit floorstander row
        // (32).
        if (id.Contains("floor", StringComparison.Ordinal) || id.Contains("tower", StringComparison.Ordinal)
            || id.Contains("f2", StringComparison.Ordinal) || id.Contains("f5", StringComparison.Ordinal))
            return Plate(34f, 0.52f, 0.30f, 0.11f, 0.10f, 0.88f, 1.12f, "Floorstander class (inferred)");
        // "kh" is only two letters and matches any id containing that pair, but only after the
        // three tests above have failed. The row equals the explicit studio row except for zoSwing
        // 0.72 instead of 0.70.
        if (id.Contains("studio", StringComparison.Ordinal) || id.Contains("genelec", StringComparison.Ordinal)
            || id.Contains("neumann", StringComparison.Ordinal) || id.Contains("kh", StringComparison.Ordinal))
            return Plate(55f, 0.42f, 0.14f, 0.06f, 0.06f, 0.55f, 0.72f, "Studio class (inferred)");
        // Fallback for every other id. Source interpolates the id as given, so "acme-x1" yields
        // "Generic 8 Ω 2-way class (inferred · acme-x1)", with load01 0.85 and zoSwing 1.08.
        return Plate(46f, 0.54f, 0.25f, 0.11f, 0.10f, 0.85f, 1.08f, $"Generic 8 Ω 2-way class (inferred · {id})");
    }
}

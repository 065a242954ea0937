using System.Buffers.Binary;

namespace IxvoTo.Core.Audio.JalsafenSacd;

/// <summary>Why a disc or extraction attempt failed — no FEAU dependency.</summary>
public enum JalsafenSacdFailReason
{
    /// <summary>
    /// None means success; every other value stops that disc or extraction attempt.
    /// </summary>
    None,
    NotSacd,
    IoError,
    NoStereoArea,
    DstEncoded,
    TrackOutOfRange,
    HostPressure,
    Timeout,
    ExtractFailed,
    Cancelled,
}

/// <summary>
/// Scarlet Book telemetry — constants align with FEAU <c>sacd_disc.h</c>, C# only.
/// </summary>
internal static class ScarletBook
{
    /// <summary>
    /// Every LSN below counts in these 2048-byte sectors, so byte offset = LSN × 2048 (510 →
    /// 1,044,480).
    /// </summary>
    public const int SectorSize = 2048;

    // Master TOC + area TOC (Scarlet Book / FEAU sacd_disc.h).
    public const int MasterTocLsn = 510;
    public const int MasterTocSectors = 10;
    /// <summary>FEAU <c>SACD_AREA_TOC_MAX_SIZE</c> — 96 contiguous 2048-byte sectors per area.</summary>
    public const int MaxAreaTocSectors = 96;
    /// <summary>
    /// Upper bound for track indices; a larger request maps to TrackOutOfRange.
    /// </summary>
    public const int MaxTracks = 255;

    public const int SamplingFrequency = 64 * 44100; // 2.8224 MHz
    public const int FrameRate = 75;
    /// <summary>
    /// 2,822,400 Hz / 75 frames / 8 bits = 4704 bytes of 1-bit samples per frame.
    /// </summary>
    public const int FrameSize64 = SamplingFrequency / FrameRate / 8; // 4704 bytes per 64:1 subframe pair
    public const int MaxPacketSize = 2045;
    public const int MaxDstFrameBytes = 65536;
    /// <summary>
    /// DSF stores each channel in 4096-byte blocks, so frame data is re-blocked per channel.
    /// </summary>
    public const int DsfBlockSizePerChannel = 4096;
    public const int BitsPerSample = 1;

    /// <summary>
    /// Eight-byte ASCII signatures compared against sector headers to identify each table.
    /// </summary>
    public const string MasterTocId = "SACDMTOC";
    public const string TwoChTocId = "TWOCHTOC";
    public const string MulChTocId = "MULCHTOC";
    public const string SacdTextId = "SACDText";
    public const string TrackTextId = "SACDTTxt";
    public const string TrackList1Id = "SACDTRL1";
    public const string TrackList2Id = "SACDTRL2";
    public const string IsrcGenreId = "SACD_IGL";
    public const string AccessListId = "SACD_ACC";

    /// <summary>
    /// A DST frame format means compressed audio, reported as DstEncoded.
    /// </summary>
    public const int FrameFormatDst = 0;
    public const int FrameFormatDsd3In14 = 2;
    public const int FrameFormatDsd3In16 = 3;

    /// <summary>
    /// Packet data-type codes; only Audio carries samples, the rest are skipped.
    /// </summary>
    public const int DataTypeAudio = 2;
    public const int DataTypeSupplementary = 3;
    public const int DataTypePadding = 7;
    public const int TrackTypeTitle = 1;
    public const int TrackTypePerformer = 2;
}

/*
 * Copies settings between the saved PlayerSession and the engine. ApplySession runs once from the
 * constructor after the playlist is loaded, and SaveSession runs when Run's command loop ends.
 * Each handles the basic playback fields itself and passes tone and engine fields to a second
 * method only while TrialGuard's lock is off.
 */
using IxvoTo.Core.Audio;
using IxvoTo.Core.Dsp.Tube;
using IxvoTo.Core.Dsp.Upsample;
using IxvoTo.Core.Licensing;
using IxvoTo.Core.Session;

namespace IxvoTo.Player;

/// <summary>
/// PlayerSession onto the engine at start, and back from it at quit. While the trial gate locks
/// tone and engine, their saved settings are neither applied nor overwritten: the engine keeps its
/// own defaults, as the gated commands do.
/// </summary>
public sealed partial class PlayerApp
{
    private void ApplySession()
    {
        var s = _session;
        var e = _engine;
        e.SetOutputDevice(s.DeviceId);
        e.HiResDirect = s.HiResDirect;
        // The session stores volume on a 0-100 scale and the engine on 0-1, so 75 becomes 0.75.
        e.Volume = s.Volume / 100.0;
        e.GaplessEnabled = s.Gapless;
        e.DsdProgram = (DsdProgram)s.DsdProgram;
        // Needs _playlist already filled from the session; a last track that is no longer in the
        // playlist gives -1, the same as none.
        _current = s.LastTrack is null ? -1 : _playlist.IndexOf(s.LastTrack);
        if (!TrialGuard.LockToneAndEngine) ApplyToneAndEngine(s, e);
    }

    private static void ApplyToneAndEngine(PlayerSession s, DirectAudioEngine e)
    {
        e.ReplayGainMode = (ReplayGainMode)s.ReplayGainMode;
        e.ProEngineMode = s.ProEngineMode;
        e.DacHelpersEnabled = s.DacHelpersEnabled;
        e.DacCorrectionEnabled = s.DacCorrectionEnabled;

        // The stored int is cast and passed through Normalize before the engine gets it.
        e.UpsampleTarget = UpsampleTargetUtil.Normalize((UpsampleTarget)s.UpsampleTarget);
        e.UpsampleQuality = (UpsampleQuality)s.UpsampleQuality;
        e.UpsamplePhase = (UpsamplePhase)s.UpsamplePhase;
        e.SrcProgram = (SrcProgram)s.SrcProgram;

        e.Equalizer.PreampDb = s.EqPreampDb;
        // Copies only as many bands as both sides have, so a stored array with a different band
        // count neither overruns nor fails.
        for (var i = 0; i < Math.Min(s.EqGainsDb.Length, e.Equalizer.Count); i++)
            e.Equalizer.SetGainDb(i, s.EqGainsDb[i]);
        e.Equalizer.Enabled = s.EqEnabled;
        e.EqLinearPhase = s.EqLinearPhase;
        e.EqPurityMode = s.EqPurityMode;

        e.LossyMasterStrength = (float)s.LossyMasterStrength;
        e.LossyMasterEnabled = s.LossyMasterEnabled;
        e.LossyMasterAuto = s.LossyMasterAuto;
        e.NoiseShape24Lossy = s.NoiseShape24Lossy;
        e.HeadphoneTargetEnabled = s.HeadphoneTargetEnabled;
        // The profile is chosen before the target is enabled.
        e.SetSpeakerProfile(s.SpeakerProfileId);
        e.SpeakerTargetEnabled = s.SpeakerTargetEnabled;
        e.LookaheadTruePeakEnabled = s.LookaheadTruePeakEnabled;
        e.TransientAwareTubeEnabled = s.TransientAwareTubeEnabled;

        // Bottle and amp first: each seeds its topology defaults, which the stored choices then override.
        var t = e.Tube;
        t.Model = (TubeModelId)s.TubeModel;
        // An amp is restored only when one was active at save time; otherwise ActiveAmp keeps its
        // value from the Model step above.
        if (s.TubeAmpEnabled) t.ActiveAmp = (TubeAmpId)s.TubeAmp;
        t.Strength = (TubeStrength)s.TubeStrength;
        t.UlMode = (TubeUlMode)s.TubeUlMode;
        t.UlTapPercent = s.TubeUlTapPercent;
        t.BiasMode = (TubeBiasMode)s.TubeBiasMode;
        t.InterstageMode = (TubeInterstageMode)s.TubeInterstageMode;
        t.NfbScale = s.TubeNfbScale;
        t.SpeakerLoadAmount = s.TubeSpeakerLoad;
        t.HighFidelityOversampling = s.TubeHighFidelityOs;
        t.Drive = (float)s.TubeDrive;
        t.ValveOnly = s.ValveOnly;
        // Enabled comes last, after every tube parameter is in place.
        t.Enabled = s.TubeEnabled;
    }

    private void SaveSession()
    {
        var s = _session;
        var e = _engine;
        s.HiResDirect = e.HiResDirect;
        // Inverse of the load scaling: engine 0.75 is saved as 75.
        s.Volume = e.Volume * 100.0;
        s.Gapless = e.GaplessEnabled;
        s.DsdProgram = (int)e.DsdProgram;
        // A copy, so later playlist edits do not change the session's list.
        s.Playlist = new List<string>(_playlist);
        // Under the lock, the session keeps its earlier stored tone values instead of taking the
        // engine defaults.
        if (!TrialGuard.LockToneAndEngine) SaveToneAndEngine(s, e);
        s.Save();
        _out.WriteLine("session saved");
    }

    private static void SaveToneAndEngine(PlayerSession s, DirectAudioEngine e)
    {
        s.ReplayGainMode = (int)e.ReplayGainMode;
        s.ProEngineMode = e.ProEngineMode;
        s.DacHelpersEnabled = e.DacHelpersEnabled;
        s.DacCorrectionEnabled = e.DacCorrectionEnabled;

        s.UpsampleTarget = (int)e.UpsampleTarget;
        s.UpsampleQuality = (int)e.UpsampleQuality;
        s.UpsamplePhase = (int)e.UpsamplePhase;
        s.SrcProgram = (int)e.SrcProgram;

        s.EqPreampDb = e.Equalizer.PreampDb;
        // Builds a new array sized to the engine's band count, reading each gain through
        // GetGainDb.
        s.EqGainsDb = Enumerable.Range(0, e.Equalizer.Count).Select(e.Equalizer.GetGainDb).ToArray();
        s.EqEnabled = e.Equalizer.Enabled;
        s.EqLinearPhase = e.EqLinearPhase;
        s.EqPurityMode = e.EqPurityMode;

        s.LossyMasterStrength = e.LossyMasterStrength;
        s.LossyMasterEnabled = e.LossyMasterEnabled;
        s.LossyMasterAuto = e.LossyMasterAuto;
        s.NoiseShape24Lossy = e.NoiseShape24Lossy;
        s.HeadphoneTargetEnabled = e.HeadphoneTargetEnabled;
        s.SpeakerProfileId = e.SpeakerProfileId;
        s.SpeakerTargetEnabled = e.SpeakerTargetEnabled;
        s.LookaheadTruePeakEnabled = e.LookaheadTruePeakEnabled;
        s.TransientAwareTubeEnabled = e.TransientAwareTubeEnabled;

        var t = e.Tube;
        s.TubeModel = (int)t.Model;
        // Saved as a derived flag, which ApplyToneAndEngine checks before restoring TubeAmp.
        s.TubeAmpEnabled = t.ActiveAmp != TubeAmpId.None;
        s.TubeAmp = (int)t.ActiveAmp;
        s.TubeStrength = (int)t.Strength;
        s.TubeUlMode = (int)t.UlMode;
        s.TubeUlTapPercent = t.UlTapPercent;
        s.TubeBiasMode = (int)t.BiasMode;
        s.TubeInterstageMode = (int)t.InterstageMode;
        s.TubeNfbScale = t.NfbScale;
        s.TubeSpeakerLoad = t.SpeakerLoadAmount;
        s.TubeHighFidelityOs = t.HighFidelityOversampling;
        s.TubeDrive = t.Drive;
        s.ValveOnly = t.ValveOnly;
        s.TubeEnabled = t.Enabled;
    }
}

// PLACEHOLDER (build only): replaced by the issue that owns this class.
namespace IxvoTo.Core.Dsp.Tube;

public sealed partial class TubeColorEngine
{
    private void ApplyModel(TubeModelId id) => throw new NotImplementedException();
    private void ApplyAmp(TubeAmpId id) => throw new NotImplementedException();
}

public static class TubePreampNfbProfiles
{
    public static float HfCollapseMul(TubeAmpId amp) => throw new NotImplementedException();
}

// PLACEHOLDER (build only): replaced by the issue that owns this class.
using IxvoTo.Core.Dsp.Tube;

namespace IxvoTo.Core.Dsp;

public sealed partial class TubeStage
{
    private void EnsureEngine(bool force) => throw new NotImplementedException();
    private void PushEngineParams() => throw new NotImplementedException();
    private void ApplyAmpTopologyDefaults(TubeAmpId id) => throw new NotImplementedException();
}

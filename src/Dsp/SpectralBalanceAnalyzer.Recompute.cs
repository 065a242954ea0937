// PLACEHOLDER (build only): replaced by the issue that owns this class.
namespace IxvoTo.Core.Dsp;

public sealed partial class SpectralBalanceAnalyzer
{
    private void Recompute() => throw new NotImplementedException();
}

using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

/// <summary>
/// The unmixing parameters of a constrained spectral unmixer: analyse, end members and band range
/// as for every unmixing, plus how many scatter terms are fitted with the end members (1 a
/// baseline, 2 also a slope, 3 also a parabola).
/// </summary>
public class ConstrainedSpectralUnmixerSetting : MembersSetting
{
    private readonly NumberParameter _scatterCorrectionParameter;

    public ConstrainedSpectralUnmixerSetting(AbstractBreezeFunction function) : base(function)
    {
        function.AddParameter(_scatterCorrectionParameter = new NumberParameter("scattercorrection", 0));
    }

    public int ScatterCorrection => _scatterCorrectionParameter.GetValueInt();

    public interface IContrainedUnmixingInterface
    {
        ConstrainedSpectralUnmixerSetting GetSetting();
    }
}

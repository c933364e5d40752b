namespace Jallavia.Breeze.Api.RealTime.RtOptimizer
{
    /// <summary>
    /// A descriptor that runs its own model holder on the sample's profile.
    /// </summary>
    public interface IModelHolderDescriptor
    {
        RtModuleHolder? ModelHolder { get; set; }
    }
}

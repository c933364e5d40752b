namespace Jallavia.Breeze.Api.Util.Measure;

public partial class SpectralReferenceQuality
{
    /// <summary>
    /// A reference that is not Ok is kept apart from the usable ones (the workspace's Error
    /// folder).
    /// </summary>
    public enum ReferenceState
    {
        Ok,
        Valid = Ok,
        Error
    }
}

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Exposure time of a camera frame.
/// </summary>
public record IntegrationTime(float Value)
{
    /// <summary>
    /// One integration time per camera, in camera order.
    /// </summary>
    public class IntegrationTimes : List<IntegrationTime?>
    {
        public IntegrationTimes(IntegrationTime? integrationTime)
        {
            Add(integrationTime);
        }
    }
}

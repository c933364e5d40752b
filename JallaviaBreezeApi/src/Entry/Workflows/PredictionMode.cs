/*
 * Modes a workflow's prediction can run in; Workflow.Settings defaults to Regular.
 */
namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public enum PredictionMode
    {
        Regular,
        ObjectToPixels,
        Rgb
    }
}

/*
 * A named list type for RtWorkflow instances, with no members of its own.
 */
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public class RtWorkflowList : List<RtWorkflow>
    {
    }
}

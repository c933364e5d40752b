using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// The signal images are scaled to: 65535 for X-ray data, the reference maximum for data
/// referenced to white, else the camera's own maximum.
/// </summary>
public class MaxValueForVisualization(bool hasReferences, RtFramePredictor.ReferenceTypeEnum referenceType,
    MaxSignal maxSignal, bool isXray, float max)
    : MaxSignal(WorkflowInfo.GetMaxSignalForVisualization(hasReferences, referenceType, maxSignal, isXray, max).Value);

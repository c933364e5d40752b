/*
 * Checks each real-time frame block against a segmentation list and runs a list of pre-processing
 * modules over every block that falls within a sample, while NewLine forwards each new frame stack
 * and chunk to that same segmentation list.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.RealTime.Holder;


namespace Jallavia.Breeze.Api.RealTime.Holder.Method;


public class RtMlOperations
{
    private readonly SegmentationList _segmentations;
    private readonly List<MlRtModule> _mlRtModules;
    private readonly List<IRtModule> _preProcessingModules;
    
    
    public RtMlOperations(SegmentationList segmentations, List<IRtModule> preProcessingModules)
    {
        _segmentations = segmentations;
        _mlRtModules = [];
        _preProcessingModules = preProcessingModules;
    }


    public void NewLine(RtFrameStack frameStack, int chunk)
    {
        _segmentations.SetFrame(frameStack, chunk);
    }


    public void Apply(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
    {
        int chunk = blockInfo.Chunk;
        int thread = blockInfo.Thread;
        int block = blockInfo.Block;
        
        // A count of zero or less means no sample covers this block, so the method returns early
        // and no module runs.
        if (_segmentations.IsWithinSample(preProcessingFrame, chunk, thread, block).NumberWithin <= 0) return;
        
        FloatMatrix data = preProcessingFrame.GetMatrix(block);
        
        // Modules run in list order, each given the same matrix and block index.
        for (int i = 0; i < _preProcessingModules.Count; i++)
        {
            _preProcessingModules[i].Apply(data, block);
        }
    }


    public void CleanUp()
    {
        // While the list is empty, this call does nothing.
        _mlRtModules.ForEach(m => m.CleanUp());
    }
}

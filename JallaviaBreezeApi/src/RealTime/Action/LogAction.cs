/*
 * Appends one semicolon-separated row per sample to a log file. Init resolves the descriptor nodes
 * under the first segmentation port (or the root), opens the file for appending and writes a
 * header only if the file is empty. Perform then writes a timestamp, each descriptor's value and,
 * when the spectra flag is set, the sample's average spectrum. CleanUp closes the writer, and Init
 * must run before Perform because the writer and node list are created there.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class LogAction : AbstractActionFunction
{
    private readonly FileParameter _fileParameter;
    private readonly BoolParameter _spectraParameter;
    /// <summary>
    /// Filled in Init; the same list and order drive both the header and every row, so the columns
    /// line up.
    /// </summary>
    private List<DescriptorTreeNode> _descriptorNodes;
    private System.IO.StreamWriter _writer;

    public class LogActionInfo : AbstractActionInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new LogAction(this);
        }

        public override string Name => "LogAction";
    }

    public LogAction(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_fileParameter = new FileParameter("file", ""));
        AddParameter(_spectraParameter = new BoolParameter("spectra", false));
    }

    public FileParameter FileParameter => _fileParameter;

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        var segmentationPortNode = SegmentationNode.GetFirstSegmentationPortOrRoot(node);
        _descriptorNodes = segmentationPortNode.GetDescriptorNodes(true, false);
        var fileName = _fileParameter.GetFile();
        if (fileName == null)
        {
            throw new Exception("File must be specified");
        }
        // AppendText creates the file when it is missing, so the length check below sees 0 for a
        // new file and the header is written once rather than on every run.
        _writer = System.IO.File.AppendText(fileName);
        var file = new System.IO.FileInfo(fileName);
        if (file.Length == 0L)
        {
            _writer.Write("Timestamp");
            foreach (var descriptorTreeNode in _descriptorNodes)
            {
                _writer.Write(";");
                _writer.Write(descriptorTreeNode.AliasOrNodeString);
            }
            if (_spectraParameter.ValueBool)
            {
                // Band name columns follow the descriptor columns, in the same order Perform uses
                // for the profile values.
                for (var i = 0; i < BandNames.Count; i++)
                {
                    _writer.Write(";");
                    _writer.Write(BandNames[i]);
                }
            }
            _writer.WriteLine();
            _writer.Flush();
        }
    }

    public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        _writer.Write(PrecisionTime.Timestamp.ToString("yyyy-MM-dd HH:mm:ss:fff"));

        foreach (var descriptorTreeNode in _descriptorNodes)
        {
            var v = sample.DescriptorHolder[descriptorTreeNode.Id];

            _writer.Write(";");
            string s;

            // Category descriptors log the class name: the stored float is truncated to an int
            // class index, so 2.0 gives the name of class 2. Other values go through RtDataFormat
            // with 6 as its second argument.
            if (descriptorTreeNode.Factor is CategoryFactor category)
                s = category.GetClass((int)v).Name;
            else
                s = RtDataFormat.ToString(v, 6);

            
            _writer.Write(s);
        }

        if (_spectraParameter.ValueBool)
        {
            var profile = sample.SamplePath.GetAverageProfile();
            for (var i = 0; i < profile.Length; i++)
            {
                _writer.Write(";");
                _writer.Write(RtDataFormat.ToString(profile[i], 6));
            }
        }

        _writer.WriteLine();
        // Flushing after each row keeps the file current while the writer stays open.
        _writer.Flush();
    }

    public override void CleanUp()
    {
        _writer?.Close();
    }
}

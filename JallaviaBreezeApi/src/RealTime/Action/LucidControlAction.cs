/*
 * Drives an analog output channel on a LucidControl AO device from one descriptor value per
 * sample. Init finds the descriptor node by id, opens and identifies the device on the configured
 * port, reads the output range from the device type name and parses the groupings text into either
 * a class-to-output table or input and output ranges. Perform turns each sample's value into an
 * output value and writes it to the channel. The device is shared by port through
 * LucidControlDeviceHolder, and CleanUp closes that port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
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

using LogManager = NLog.LogManager;
using NLog;

public class LucidControlAction : AbstractActionFunction
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Compared with GetDeviceTypeGeneral in Init; a match sets _isCurrent, which changes the value
    /// type Perform sends.
    /// </summary>
    private const int CurrentOutputDeviceTypeAo4 = 4352;
    private const int CurrentOutputDeviceTypeAo8 = 4353;

    public class LucidControlActionInfo : AbstractActionInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new LucidControlAction(this);
        }

        public override string Name => "LucidControlAction";
    }

    private readonly TextParameter _comPortParameter;
    private readonly NumberParameter _channelParameter;
    private readonly TextParameter _groupingsParameter;
    private readonly IdParameter _nodeIdParameter;

    private DescriptorTreeNode _descriptorTreeNode;
    private List<float> _listOfValues;
    private byte _channel;
    private bool _isCurrent;
    private bool _isClassification;
    /// <summary>
    /// Device output limits read from the type name; Perform clamps to these when the input falls
    /// outside its range.
    /// </summary>
    private int _minOutputValue;
    private int _maxOutputValue;
    private float _minInputValue;
    private float _maxInputValue;
    /// <summary>
    /// Output range for linear scaling; it comes from the text after '=' in groupings, or equals
    /// the device limits otherwise.
    /// </summary>
    private float _specifiedMinOutputValue;
    private float _specifiedMaxOutputValue;

    public LucidControlAction(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_comPortParameter = new TextParameter("comPort", ""));
        AddParameter(_channelParameter = new NumberParameter("channel", 0));
        AddParameter(_groupingsParameter = new TextParameter("groupings", ""));
        AddParameter(_nodeIdParameter = new IdParameter("nodeId"));
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node,
        RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);

        var portString = _comPortParameter.Text;
        var descriptorNodes = SegmentationNode.GetFirstSegmentationPortOrRoot(node).GetDescriptorNodes(true, false);
        // Throws when no descriptor under the segmentation port has the configured node id.
        _descriptorTreeNode = descriptorNodes
            .FirstOrDefault(n => n.Id == _nodeIdParameter.NodeString) ?? throw new ArgumentNullException("descriptorNode");

        _isClassification = _descriptorTreeNode.Analyse.Method.IsClassification;
        _channel = (byte)_channelParameter.GetValueInt();

        // The as cast yields null for a device that is not LucidControlAO, so a missing,
        // wrong-model or unopened device all end Init with an exception.
        var device = LucidControlDeviceHolder.Instance.GetDevice(portString, false) as lucidio.LucidControlAO;

        if (device?.IsOpened() != true)
        {
            throw new ArgumentException($"Failed to open connection to device: PORT={portString} MODEL=AO(4|8)");
        }

        var state = device.Identify(0);

        // If Identify fails, the failure is logged, the port is closed and Init throws.
        if (state == lucidio.IoReturn.IoOk)
        {
            _isCurrent = device.GetDeviceTypeGeneral() is CurrentOutputDeviceTypeAo4 or CurrentOutputDeviceTypeAo8;

            Logger.Trace($"DEVICE CLASS:     {device.GetDeviceClassName()}");
            Logger.Trace($"FIRMWARE REV:     {device.GetRevisionFw()}");
            Logger.Trace($"HARDWARE REV:     {device.GetRevisionHw()}");
            Logger.Trace($"DEVICE SNR:       {device.GetDeviceSnr()}");
            Logger.Trace($"IS_CURRENT:       {_isCurrent}");
        }
        else
        {
            Logger.Error("Identify Failed");
            LucidControlDeviceHolder.Instance.CloseDeviceOnPort(portString);
            throw new ArgumentException($"Failed to identify device: PORT={portString} MODEL=AO(4|8)");
        }

        // The type name is split on '_' and the first part dropped. For a name of the form
        // X_4_20MA this gives 4 and 20, with trailing M and A trimmed from the second part.
        var rangeValues = device.GetDeviceType().ToString().Split('_')[1..];
        _minOutputValue = int.Parse(rangeValues[0]);
        _maxOutputValue = int.Parse(rangeValues[1].TrimEnd('M', 'A'));

        // Equal limits are read as a symmetric range: X_10_10 gives -10 to 10.
        if (_minOutputValue == _maxOutputValue)
        {
            _minOutputValue = -_minOutputValue;
        }

        if (_isClassification)
        {
            // Each number in groupings, split on ';' or '-', is the output value for the class at
            // that index, so 0;5;10 sends 5 for class 1.
            _listOfValues = _groupingsParameter.Text.Split(';','-').Select(f => float.Parse(f, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        }
        else
        {
            var groupings = _groupingsParameter.Text;
            // The first two numbers are the input minimum and maximum, parsed with the invariant
            // culture.
            _minInputValue = float.Parse(groupings.Split(';', '-')[0], System.Globalization.CultureInfo.InvariantCulture);
            _maxInputValue = float.Parse(groupings.Split(';', '-')[1], System.Globalization.CultureInfo.InvariantCulture);

            // With '=', the two numbers after the last '=' set the output range; otherwise the
            // device limits are used.
            if(groupings.Contains('='))
            {
                var outputRange = groupings.Split('=').Last().Split(';','-');
                _specifiedMinOutputValue = float.Parse(outputRange[0], System.Globalization.CultureInfo.InvariantCulture);
                _specifiedMaxOutputValue = float.Parse(outputRange[1], System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                _specifiedMinOutputValue = _minOutputValue;
                _specifiedMaxOutputValue = _maxOutputValue;
            }

        }
    }

    public override void CleanUp()
    {
        base.CleanUp();

        LucidControlDeviceHolder.Instance.CloseDeviceOnPort(_comPortParameter.Text);
    }

    public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        float outValue;

        if (_isClassification)
        {
            var value = (int)sample.DescriptorHolder[_descriptorTreeNode.Id];
            // Class indexes past the end of the table are logged, and nothing is written for that
            // sample.
            if (value >= _listOfValues.Count)
            {
                Logger.Warn("Class outside of action list: " + value);
                return;
            }

            outValue = _listOfValues[value];
        }
        else
        {
            var value = sample.DescriptorHolder[_descriptorTreeNode.Id];
            if (value < _minInputValue)
            {
                // Out-of-range inputs clamp to the device limits, not to a range given after '='.
                outValue = _minOutputValue;
            }
            else if (value > _maxInputValue)
            {
                outValue = _maxOutputValue;
            }
            else
            {
                var rangeInput = _maxInputValue - _minInputValue;

                // Maps the input range linearly onto the specified output range. With input 0 to
                // 100, output 0 to 20 and value 25, the result is 20 × 0.25 + 0 = 5.
                outValue =((_specifiedMaxOutputValue - _specifiedMinOutputValue) * ((value - _minInputValue)/ rangeInput)) + _specifiedMinOutputValue;
            }
        }

        var device = LucidControlDeviceHolder.Instance.GetDevice(_comPortParameter.Text, false) as lucidio.LucidControlAO;
        
        lucidio.IoReturn state;

        // Current devices receive the value as ValueCUS2, others as ValueVOS4.
        if(_isCurrent)
            state = device.SetIo(_channel, new lucidio.ValueCUS2(outValue));
        else
            state = device.SetIo(_channel, new lucidio.ValueVOS4(outValue));

        if (state != lucidio.IoReturn.IoOk)
        {
            Logger.Warn($"Failed to set analog output value: {outValue} - state: {state.ToString()}");
        }
    }
}

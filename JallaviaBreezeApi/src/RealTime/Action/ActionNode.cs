/*
 * Makes a function tree node for actions: Perform hands each sample to its action function, and
 * the node and its function share one XML element.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class ActionNode : FunctionTreeNode
{
    /// <summary>
    /// Assumes Function is an AbstractActionFunction; any other function makes the cast throw.
    /// </summary>
    public void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        ((AbstractActionFunction)Function).Perform(node, sample, framesAndRefs, spatialObject);
    }

    public override void Parse(XmlNode functionElement)
    {
        base.Parse(functionElement);
        // The function reads its own settings from the element the base node has just parsed.
        Function.Parse(functionElement);
    }

    public override XmlNode Save(XmlNode node)
    {
        // Assumes base.Save returns an XmlElement; any other node kind makes this cast throw.
        var element = (XmlElement)base.Save(node);
        Function.Save(element);
        return element;
    }
}

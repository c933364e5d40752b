/*
 * Defines the base for functions in a function tree. Each function holds the info object that
 * creates it and its nodes, a list of named outputs, a list of parameters, and per-workflow state.
 * Init sets that state (module holder, workflow info, band names), and CleanUp releases it.
 * Parameters are read from XML and written back by name. Clone asks the info for a fresh function
 * and copies parameter values across by position. Node text comes from a subclass's Factor when
 * one is returned, otherwise from the output name.
 */
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.RtOptimizer;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util.Type;
using NLog;
using System.Text;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    public abstract class AbstractBreezeFunction : IOptimizer
    {
        
        /// <summary>
        /// Acts as the factory for Clone and CreateNode and supplies Name and InfoType, so it has
        /// to be set before any of those are used.
        /// </summary>
        private readonly AbstractBreezeFunctionInfo _info;

        protected AbstractBreezeFunction(AbstractBreezeFunctionInfo info)
        {
            _info = info;
        }


        public AbstractBreezeFunctionInfo Info => _info;
        public string Name => Info.Name;

        private readonly List<string> _outputList = new List<string>();

        public List<string> Outputs => _outputList;

        private readonly List<FunctionParameter> _parameterList = new List<FunctionParameter>();

        public IList<FunctionParameter> ParameterList => _parameterList;

        public RtModuleHolder Holder { get; private set; } = null;

        public WorkflowInfo WorkflowInfo { get; private set; }

        /// <summary>
        /// Returns 0 until Init has supplied a WorkflowInfo.
        /// </summary>
        public int CameraId
        {
            get
            {
                if (WorkflowInfo == null)
                {
                    return 0;
                }
                else
                {
                    return WorkflowInfo.CameraId;
                }
            }    
        }

        public virtual Analyse Analyse { get; set; }

        public virtual string AnalyseUid
        {
            get
            {
                return Analyse?.Uid;
            }
        }

        public virtual string AnalyseUidForHandler(int index)
        {
            return AnalyseUid;
        }

        /// <summary>
        /// Returning null makes GetName fall back to the output name for that index.
        /// </summary>
        public virtual Factor Factor(int index)
        {
            return null;
        }

        public BandNames BandNames
        {
            get; private set;
        }

        public int[] IncIdxArray { get; set; } = null;

        /// <summary>
        /// workflowInfo must not be null because BandNames is read from it. Overrides that skip the
        /// base call leave Holder, WorkflowInfo and BandNames unset.
        /// </summary>
        public virtual void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node,
            RtModuleHolder holder)
        {
            Holder = holder;
            WorkflowInfo = workflowInfo;
            BandNames = workflowInfo.BandNames;
        }

        /// <summary>
        /// Calling this a second time does nothing to the holder, because Holder is already null. A
        /// clone shares this Holder instance, so cleaning up either one cleans the holder both use.
        /// WorkflowInfo is left as it is.
        /// </summary>
        public virtual void CleanUp()
        {
            if(Holder != null)
            {
                Holder.CleanUp();
                Holder = null;
            }
            BandNames = null;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Values are copied by index, so CreateFunction must build parameters in the same order
        /// and at least as many, or the list indexer throws. Holder and BandNames are shared by
        /// reference. WorkflowInfo, Analyse, Node and IncIdxArray are not carried over.
        /// </summary>
        public AbstractBreezeFunction Clone()
        {
            var func = _info.CreateFunction();
            for (var i = 0; i < _parameterList.Count; i++)
            {
                func.GetParameterByIndex(i).Copy(_parameterList[i]);
            }
            func.Holder = Holder;
            func.BandNames = BandNames;

            return func;
        }

        public void AddOutput(string name)
        {
            _outputList.Add(name);
        }

        public void AddParameter(FunctionParameter parameter)
        {
            _parameterList.Add(parameter);
        }

        /// <summary>
        /// Links node and function both ways. Calling it again makes Node point to the newest node
        /// only.
        /// </summary>
        public FunctionTreeNode CreateNode()
        {
            var node = _info.CreateNode();
            node.Function = this;
            Node = node;
            return node;
        }

        public virtual CategoryFactor GetExtraClasses()
        {
            return null;
        }

        public string GetOutputString(int i)
        {
            return _outputList[i];
        }

        public FunctionParameter GetParameterByIndex(int index)
        {
            return _parameterList[index];
        }

        /// <summary>
        /// Names are matched ignoring case, and the first match wins if names repeat. A miss
        /// returns null and is logged at trace level, except for the exact, case-sensitive name
        /// "apply".
        /// </summary>
        public FunctionParameter GetParameterByName(string paramName)
        {
            foreach (var parameter in _parameterList)
            {
                if (parameter.Name.EqualsIgnoreCase(in paramName))
                {
                    return parameter;
                }
            }

            if(!paramName.Equals("apply"))
            {
                Logger.Trace("No such parameter: " + paramName + " for function " + Name);
            }

            return null;
        }

        /// <summary>
        /// A param element with an unknown name is skipped. Parameters with no element keep their
        /// current values.
        /// </summary>
        public virtual void Parse(XmlNode node)
        {
            var nodeList = node.GetNodeList("param");
            foreach(var paramNode in nodeList)
            {
                var paramName = paramNode.GetName();
                var parameter = GetParameterByName(paramName);
                parameter?.Parse(paramNode);
            }
        }

        /// <summary>
        /// Writes the function name as the type attribute, then lets each parameter add its own
        /// data to the same element in list order.
        /// </summary>
        public virtual void Save(XmlElement functionElement)
        {
            functionElement.SetAttribute("type", Name);
            foreach(var parameter in ParameterList)
            {
                parameter.Save(functionElement);
            }
        }

        public AbstractBreezeFunctionInfo.FunctionType InfoType => _info.Type();

        public virtual void AddObjectModes(ISet<ObjectMode> modes, int index)
        {
        }

        /// <summary>
        /// Builds the name followed by each parameter's string form after an '@'. For example,
        /// "Blur" with two parameters gives "Blur@&lt;first&gt;@&lt;second&gt;".
        /// </summary>
        public string FormatParams()
        {
            var sb = new StringBuilder(Info.Name);
            foreach(var parameter in _parameterList)
            {
                sb.Append('@');
                sb.Append(parameter);
            }
            return sb.ToString();
        }

        public virtual bool HasResult(int index)
        {
            return true;
        }

        public virtual bool HasThumbnail(int index)
        {
            return false;
        }

        public void Optimize(int[] optimizedIncIdxArray)
        {
        }

        public FunctionTreeNode Node { get; set; }

        public virtual bool AddAnalysisToOutput => true;

        public virtual bool CalculatePixel => true;

        /// <summary>
        /// The text a node shows: the function name, or for an output index that output's name.
        /// </summary>
        public virtual string GetNodeString(FunctionTreeNode node, int index, bool simple)
        {
            return index < 0 ? Name : GetName(index);
        }

        /// <summary>
        /// Without a factor, index must be a valid position in Outputs, or the list indexer throws.
        /// </summary>
        public virtual string GetName(int index)
        {
            var factor = Factor(index);
            if(factor != null)
            {
                return factor.Name;
            }
            return GetOutputString(index).InitialLetter();
        }
    }
}

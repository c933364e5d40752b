/*
 * Registers a descriptor named "VegetationIndex" whose behaviour comes entirely from
 * FunctionDescriptor. Its info class creates each new instance bound to that info.
 */
using System;using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;using Jallavia.Breeze.Api.Util;namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class VegetationIndexDescriptor: FunctionDescriptor
    {
        public VegetationIndexDescriptor(AbstractDescriptorInfo info) : base(info) { }
        public class VegetationIndexDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new VegetationIndexDescriptor(this);
            }
            public override string Name => "VegetationIndex";
        }
    }
}

using System;

namespace Jallavia.Breeze.Client.Core.Command
{
    /// <summary>
    /// Names the operation a client command object carries out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OperationMapAttribute(string operation) : Attribute
    {
        public string Operation { get; } = operation;
    }
}

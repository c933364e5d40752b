/*
 * Gives a type a settable child list with a count, and optionally a parent; ChildCount throws if
 * ChildList is null.
 */
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.Entry
{
    public class ObjectWithChildren<T>
    {
        public virtual IList<T> ChildList { get; set; }
        public int ChildCount => ChildList.Count;
    }

    public abstract class ObjectWithChildrenAndParent<TP, TC> : ObjectWithChildren<TC>
    {
        public abstract TP Parent { get; set; }
    }
}

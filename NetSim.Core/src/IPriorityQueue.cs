/*
 * Priority queue contract that is also a cloneable list; entries pair a comparable key with a
 * value and are themselves comparable.
 */
using System;
using System.Collections;

namespace NetSim.Core
{
    public interface IPriorityQueue : ICloneable, IList
    {
        int Push(IComparable key, object value);

        int Push(IPriorityQueueEntry entry);

        object Pop();

        object Peek();
    }

    public interface IPriorityQueueEntry : IComparable
    {
        IComparable Key { get; set; }
        object Value { get; set; }
    }
}

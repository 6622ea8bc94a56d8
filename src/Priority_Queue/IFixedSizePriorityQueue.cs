using System;
using UnityEngine;

namespace Priority_Queue
{
    /// <summary>
    /// A priority queue with a fixed capacity. MaxSize limits how many items it can hold, and
    /// Resize changes that limit.
    /// </summary>
    interface IFixedSizePriorityQueue<TItem, in TPriority> : IPriorityQueue<TItem, TPriority>
                                                            where TPriority : IComparable<TPriority>
    {
        /// <summary>
        /// Resize the queue so it can accept more nodes.  All currently enqueued nodes are remain.
        /// Attempting to decrease the queue size to a size too small to hold the existing nodes results in undefined behavior
        /// </summary>
        /// <param name="maxNodes">The new maximum node count</param>
        void Resize(int maxNodes);


        /// <summary>
        /// Returns the maximum number of items the queue can hold
        /// </summary>
        int MaxSize
        { get; }


        /// <summary>
        /// Resets the given node's queue state.
        /// </summary>
        /// <param name="node">The node to reset</param>
        void ResetNode(TItem node);
    }
}

/*
 * Keeps items in five FIFO queues indexed by the CorePriority value cast to int, each created on
 * its first Enqueue; Dequeue scans from index 4 down, so higher indices leave first, and one
 * counter tracks the total across all queues.
 */
using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
    public class PriorityQueue<T>
    {
        /// <summary>
        /// This must exceed the largest CorePriority int value, or Enqueue indexes past the array
        /// and throws.
        /// </summary>
        const int PriorityCount = 5;

        int count;

        Queue<T>[] innerQueues;

        public int Count
        {
            get { return count; }
            private set { count = value; }
        }

        public PriorityQueue()
        {
            innerQueues = new Queue<T>[PriorityCount];
        }

        public void Clear()
        {
            for (int i = 0; i < PriorityCount; i++)
            {
                if (innerQueues[i] != null && innerQueues[i].Count != 0)
                {
                    innerQueues[i].Clear();
                }
            }

            Count = 0;
        }

        public void Enqueue(T item, CorePriority priority)
        {
            if (innerQueues[(int)priority] == null)
            {
                innerQueues[(int)priority] = new Queue<T>();
            }

            innerQueues[(int)priority].Enqueue(item);

            Count++;
        }

        public T Dequeue()
        {
            for (int priority = 4; priority >= 0; priority--)
            {
                if (innerQueues[priority] != null && innerQueues[priority].Count != 0)
                {
                    Count--;

                    return innerQueues[priority].Dequeue();
                }
            }

            // This is reached only when every queue is absent or empty, which is when Count is
            // zero.
            throw new InvalidOperationException();
        }
    }
}

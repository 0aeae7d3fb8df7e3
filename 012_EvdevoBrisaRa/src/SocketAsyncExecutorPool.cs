/*
 * Hands out SocketAsyncExecutors, reusing returned ones first and otherwise creating new ones
 * whose buffers are slices of shared blocks. Each block holds itemCountPerBuffer slices of
 * bufferSizePerItem bytes, and a fresh block is allocated once the current one is used up.
 * allItems records every executor created, and GetAllItems returns a copy of that list.
 */
namespace Evdevo.BrisaRa
{
    using System.Collections.Generic;

    public class SocketAsyncExecutorPool
    {
        private int itemCountPerBuffer;
        private int bufferSizePerItem;

        private Queue<SocketAsyncExecutor> availableItems;
        private List<SocketAsyncExecutor> allItems;

        private byte[] currentBuffer;
        private int currentBufferIndex;

        public SocketAsyncExecutorPool(int itemCountPerBuffer, int bufferSizePerItem)
        {
            this.itemCountPerBuffer = itemCountPerBuffer;
            this.bufferSizePerItem = bufferSizePerItem;

            availableItems = new Queue<SocketAsyncExecutor>();
            allItems = new List<SocketAsyncExecutor>();
        }

        public SocketAsyncExecutor[] GetAllItems()
        {
            lock (allItems)
            {
                return allItems.ToArray();
            }
        }

        public SocketAsyncExecutor Borrow()
        {
            // Two locks are used: availableItems guards the free queue, while allItems guards
            // creation and the block cursor.
            lock (availableItems)
            {
                if (availableItems.Count != 0)
                {
                    return availableItems.Dequeue();
                }
            }

            lock (allItems)
            {
                // Example: with 4 items per block and 1024 bytes each, the fifth new executor
                // finds the index at 4, gets a new 4096-byte block and offset 0. Earlier blocks
                // stay referenced by their executors.
                if (currentBuffer == null || currentBufferIndex == itemCountPerBuffer)
                {
                    currentBuffer = new byte[itemCountPerBuffer * bufferSizePerItem];
                    currentBufferIndex = 0;
                }

                SocketAsyncExecutor item = new SocketAsyncExecutor(currentBuffer, currentBufferIndex * bufferSizePerItem, bufferSizePerItem);

                currentBufferIndex++;
                allItems.Add(item);

                return item;
            }
        }

        public void Return(SocketAsyncExecutor item)
        {
            // No Reset or duplicate check is done, so the next Borrow receives the item in
            // whatever state it was returned.
            lock (availableItems)
            {
                availableItems.Enqueue(item);
            }
        }
    }
}

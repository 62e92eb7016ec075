using System.Collections.Generic;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Is called when new data has been put into a queue.
    /// </summary>
    public delegate void ChangedDataDelegate();

    /// <summary>
    /// A thread-safe queue that notifies its owner each time an item is enqueued.
    /// </summary>
    /// <typeparam name="T">Type of the queued items.</typeparam>
    public class NotifyingQueue<T>
    {
        #region Members

        /// <summary>The queued items</summary>
        private Queue<T> m_queue = new Queue<T>();
        /// <summary>Called after each Enqueue</summary>
        private ChangedDataDelegate m_newData;

        #endregion Members

        /// <summary>Creates a queue that calls newData after each Enqueue</summary>
        /// <param name="newData">Method to call when an item has been enqueued, may be null</param>
        public NotifyingQueue(ChangedDataDelegate newData)
        {
            m_newData = newData;
        }

        /// <summary>Puts an item at the end of the queue and notifies the owner</summary>
        /// <param name="item">The item to enqueue</param>
        public void Enqueue(T item)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(item);
            }
            if (m_newData != null)
            {
                m_newData();
            }
        }

        /// <summary>Takes the first item out of the queue</summary>
        /// <param name="item">The item, or the default value if the queue is empty</param>
        /// <returns>True if an item was taken out, false if the queue is empty</returns>
        public bool TryDequeue(out T item)
        {
            lock (m_queue)
            {
                if (m_queue.Count == 0)
                {
                    item = default(T);
                    return false;
                }
                item = m_queue.Dequeue();
                return true;
            }
        }
    }
}

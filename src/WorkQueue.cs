/*
 * Keeps tasks in one process-wide, in-memory, first-in-first-out queue behind a lazily created
 * singleton. Both add and removeFirst lock the inner queue, so different threads can enqueue and
 * dequeue at the same time.
 */
using System.Collections.Generic;

namespace JalviNo.eShop.BaseLib
{
    /// <summary>
    /// 内存任务队列,由WorkTaskCenter的定时器消费
    /// </summary>
    public class WorkQueue
    {
        #region [ Singleton ]

        private static object _locker = new object();
        private static WorkQueue _workQueue = null;
        private readonly Queue<WorkTask> _queue = new Queue<WorkTask>();

        private WorkQueue()
        {
        }

        /// <summary>
        /// 类实例化入口
        /// </summary>
        public static WorkQueue Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each building a queue.
                if (_workQueue == null) lock (_locker) { if (_workQueue == null) { _workQueue = new WorkQueue(); } }
                return _workQueue;
            }
        }

        #endregion

        #region [ public operation ]

        /// <summary>
        /// 在队尾添加一个任务
        /// </summary>
        public void add(WorkTask task)
        {
            lock (_queue)
            {
                _queue.Enqueue(task);
            }
        }

        /// <summary>
        /// 取出最早的任务,队列为空时返回null
        /// </summary>
        public WorkTask removeFirst()
        {
            lock (_queue)
            {
                return _queue.Count > 0 ? _queue.Dequeue() : null;
            }
        }

        #endregion
    }
}

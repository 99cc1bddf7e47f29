using JetBrains.Annotations;
using System;
using System.Threading.Tasks;

namespace LormeDor.Front.Plugins.ACS.HikLock.Helpers
{
    /// <summary>
    /// Gives delayable tasks. Task won't execute until last task from this queue is executed
    /// Look http://stackoverflow.com/questions/12874111/executing-asynchronous-tasks-in-serial-order
    /// </summary>
    public class SerialQueue: IDisposable
    {
        private readonly object _locker = new object();
        /// <summary>
        /// Weak reference: once a finished task is collected, the next Enqueue starts a fresh
        /// Task.Run instead of chaining.
        /// </summary>
        private WeakReference<Task> _lastTask;

        /// <summary>
        /// Creates new task out of <paramref name="action"/> and starts it right away
        /// </summary>
        public Task Enqueue(Action action)
        {
            return Enqueue(() =>
                           {
                               action();
                               return null as object;
                           });
        }

        /// <summary>
        /// Creates new task out of <paramref name="function"/> and starts it right away
        /// </summary>
        public Task<T> Enqueue<T>(Func<T> function)
        {
            // Reading and replacing the last task happens under the lock, so two concurrent
            // callers never chain to the same predecessor.
            lock (_locker)
            {
                Task last;
                Task<T> current;
                if (_lastTask != null && _lastTask.TryGetTarget(out last))
                {
                    // ContinueWith without options runs whether the previous task succeeded,
                    // faulted or was cancelled, so one failing action does not stall the queue.
                    current = last.ContinueWith(_ => function());
                }
                else
                {
                    current = Task.Run(function);
                }

                _lastTask = new WeakReference<Task>(current);

                return current;
            }
        }

        public void Dispose()
        {
            Task task = null;
            lock (_locker)
            {
                _lastTask?.TryGetTarget(out task);
            }
            // Waits outside the lock so running actions that call Enqueue do not block forever.
            // Only the task that was last when the lock was held is awaited.
            task?.Wait();
        }
    }
}

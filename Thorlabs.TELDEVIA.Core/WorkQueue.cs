/*
 * A bounded producer and consumer queue. Callers add items with TryAdd, and one background worker
 * thread, started in the constructor, dequeues them in order and runs the handler on each item
 * outside the lock. All shared state is guarded by locking workItems: the queue itself and the
 * complete-for-adding, in-progress and disposed flags. Every change to that state is followed by
 * PulseAll, so waiters in WaitWhile and the worker recheck their conditions. To drain the queue, a
 * caller marks it complete and then waits until it is empty and idle; Dispose instead drops the
 * queued items, stops the worker and joins it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Thorlabs.TELDEVIA.CoreInterfaces;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// Hands the added items, one at a time and in order, to a handler that runs on the queue's own
    /// worker thread. A handler's exception goes to the message reporter.
    /// </summary>
    public class WorkQueue<T> : IWorkQueue<T>
    {
        public WorkQueue(string friendlyName, int maximumNumberOfWorkItems, IMessageReporter messageReporterOrNull, Action<IWorkQueue<T>, T> onDoWork)
        {
            // Only the handler is checked; with a null reporter, handler exceptions are caught and
            // dropped.
            Verify.IsNotNull(onDoWork, nameof(onDoWork));
            FriendlyName = friendlyName;
            this.maximumNumberOfWorkItems = maximumNumberOfWorkItems;
            this.messageReporterOrNull = messageReporterOrNull;
            this.onDoWork = onDoWork;
            // Being a background thread, the worker does not keep the process alive if Dispose is
            // never called.
            workerThread = new Thread(DoWork_runsOnWorkerThread) { IsBackground = true, Name = friendlyName };
            workerThread.Start();
        }

        public string FriendlyName { get; }

        public bool TryAdd(T item, int timeout_ms)
        {
            lock (workItems)
            {
                // Waits while the queue is full and still open, and gives false on timeout. The
                // second test refuses a queue marked complete before or during the wait, so
                // nothing is added after MarkCompleteForAdding. Example: with a maximum of 2, two
                // items queued and a timeout of 100, the call fails unless the worker takes an
                // item within 100 ms.
                if (!WaitWhile(() => !isCompleteForAdding && workItems.Count >= maximumNumberOfWorkItems, timeout_ms) || isCompleteForAdding)
                {
                    return false;
                }

                workItems.Enqueue(item);
                // Wakes the worker if it is waiting for an item.
                Monitor.PulseAll(workItems);
                return true;
            }
        }

        public void MarkCompleteForAdding()
        {
            lock (workItems)
            {
                isCompleteForAdding = true;
                Monitor.PulseAll(workItems);
            }
        }

        public void DiscardAllButGivenNumberOfWorkItems(int numberOfWorkItemsToKeep)
        {
            lock (workItems)
            {
                // The oldest items go first, so the newest ones are kept.
                while (workItems.Count > numberOfWorkItemsToKeep)
                {
                    workItems.Dequeue();
                }
                // Wakes producers that are blocked in TryAdd on a full queue.
                Monitor.PulseAll(workItems);
            }
        }

        public bool WaitUntilQueueIsMarkedCompleteAndEmpty(int timeout_ms)
        {
            lock (workItems)
            {
                // isWorkItemInProgress keeps this wait going through the handler of the last
                // dequeued item, not just until the queue is empty.
                return WaitWhile(() => !isCompleteForAdding || workItems.Count > 0 || isWorkItemInProgress, timeout_ms);
            }
        }

        public void Dispose()
        {
            lock (workItems)
            {
                isDisposed = true;
                workItems.Clear();
                Monitor.PulseAll(workItems);
            }

            // The handler itself may dispose the queue; the worker thread can't wait for itself.
            if (Thread.CurrentThread != workerThread)
            {
                workerThread.Join();
            }
        }

        /// <summary>
        /// Waits, with workItems locked, while the condition holds; false once timeout_ms has passed.
        /// </summary>
        private bool WaitWhile(Func<bool> condition, int timeout_ms)
        {
            var stopwatch = Stopwatch.StartNew();
            while (condition())
            {
                var remaining_ms = timeout_ms - (int)stopwatch.ElapsedMilliseconds;
                // A timeout of zero or less fails at once while the condition holds. Monitor.Wait
                // releases the lock while waiting and returns false if no pulse comes in time.
                if (remaining_ms <= 0 || !Monitor.Wait(workItems, remaining_ms))
                {
                    return false;
                }
            }
            return true;
        }

        private void DoWork_runsOnWorkerThread()
        {
            while (true)
            {
                T item;
                lock (workItems)
                {
                    // Clearing the flag and pulsing before the next wait lets
                    // WaitUntilQueueIsMarkedCompleteAndEmpty see that the previous item has
                    // finished.
                    isWorkItemInProgress = false;
                    Monitor.PulseAll(workItems);
                    while (!isDisposed && workItems.Count == 0)
                    {
                        Monitor.Wait(workItems);
                    }

                    // Disposal wins over any items still queued, which Dispose has already
                    // cleared.
                    if (isDisposed)
                    {
                        return;
                    }

                    item = workItems.Dequeue();
                    isWorkItemInProgress = true;
                }

                try
                {
                    // Runs outside the lock so producers can keep adding while an item is handled,
                    // and so the handler can call back into the queue.
                    onDoWork(this, item);
                }
                catch (Exception ex)
                {
                    messageReporterOrNull?.ReportMessage($"{FriendlyName}: {ex.Message}", ex.ToString(), MessageTypeHint.None);
                }
            }
        }

        private readonly Queue<T> workItems = new Queue<T>();
        private readonly int maximumNumberOfWorkItems;
        private readonly IMessageReporter messageReporterOrNull;
        private readonly Action<IWorkQueue<T>, T> onDoWork;
        private readonly Thread workerThread;
        private bool isCompleteForAdding;
        private bool isWorkItemInProgress;
        private bool isDisposed;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A worker thread with a queue of page-parse tasks, used by IDRFBinaryProcessor when
    /// BinaryProcessorDecoderMode.MultiThreaded is set: the processor makes one queue per thread
    /// (ThreadsCapacity), hands each compressed page to one of them with EnqueueTask, calls
    /// SignalNoMoreTasks on all of them when the whole buffer is read, and then waits on each
    /// queue's AutoResetEvent. The event is set exactly once, after SignalNoMoreTasks was called
    /// and every task enqueued before it has finished.
    /// </summary>
    internal class BinaryProcessorThreadQueue
    {
        /// <summary>
        /// Runs one task; false means the task failed (the processor records the failed page
        /// itself, see IDRFBinaryProcessor.ParseByteBufferThreaded).
        /// </summary>
        internal delegate bool ProcessorFunctionDlg(BinaryProcessorBlockParameters Parameters);

        #region Fields

        private readonly object m_lock = new object();
        private readonly Queue<BinaryProcessorBlockParameters> m_tasks = new Queue<BinaryProcessorBlockParameters>();
        private readonly ProcessorFunctionDlg m_function;
        private readonly AutoResetEvent m_done;
        private readonly CultureInfo m_culture;     // cultures of the creating thread, given to the worker.
        private readonly CultureInfo m_uiCulture;

        private Thread m_worker;        // started with the first task; null while no task came.
        private bool m_noMoreTasks;     // set by SignalNoMoreTasks.
        private bool m_failed;          // a task failed: the tasks still queued are dropped.

        #endregion

        /// <param name="Mode">The decoder mode of the parse the queue serves. Each task carries it
        /// in its parameters, so the queue keeps no reference of its own.</param>
        /// <param name="Function">Runs one task on the worker thread.</param>
        /// <param name="Done">Set once SignalNoMoreTasks was called and the queue is drained.</param>
        internal BinaryProcessorThreadQueue(BinaryProcessorDecoderMode Mode, ProcessorFunctionDlg Function, AutoResetEvent Done)
        {
            if (Function == null)
                throw new ArgumentNullException("Function");
            if (Done == null)
                throw new ArgumentNullException("Done");
            m_function = Function;
            m_done = Done;
            m_culture = Thread.CurrentThread.CurrentCulture;
            m_uiCulture = Thread.CurrentThread.CurrentUICulture;
        }

        /// <summary>
        /// Queues a task; the worker thread is started by the first one. Tasks run one after the
        /// other in the order they were queued.
        /// </summary>
        internal void EnqueueTask(BinaryProcessorBlockParameters Parameters)
        {
            lock (m_lock)
            {
                if (m_noMoreTasks)
                    throw new InvalidOperationException("A task was queued after SignalNoMoreTasks.");
                m_tasks.Enqueue(Parameters);
                if (m_worker == null)
                {
                    m_worker = new Thread(Run);
                    // A queue whose parse was abandoned before SignalNoMoreTasks must not keep the
                    // process alive.
                    m_worker.IsBackground = true;
                    m_worker.Name = "IDRF binary processor queue";
                    m_worker.CurrentCulture = m_culture;
                    m_worker.CurrentUICulture = m_uiCulture;
                    m_worker.Start();
                }
                else
                    Monitor.Pulse(m_lock);
            }
        }

        /// <summary>
        /// Tells the queue that no more tasks will come. The event is set when the last queued task
        /// has finished, or at once when no task was ever queued. Later calls do nothing.
        /// </summary>
        internal void SignalNoMoreTasks()
        {
            bool signalNow;
            lock (m_lock)
            {
                if (m_noMoreTasks)
                    return;
                m_noMoreTasks = true;
                signalNow = m_worker == null;
                Monitor.Pulse(m_lock);
            }
            if (signalNow)
                m_done.Set();
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    BinaryProcessorBlockParameters task;
                    bool skip;
                    lock (m_lock)
                    {
                        while (m_tasks.Count == 0 && !m_noMoreTasks)
                            Monitor.Wait(m_lock);
                        if (m_tasks.Count == 0)
                            break;
                        task = m_tasks.Dequeue();
                        skip = m_failed;
                    }
                    // After a failure the processor discards the whole parse, so the remaining
                    // pages are not parsed.
                    if (!skip && !RunTask(task))
                        lock (m_lock)
                            m_failed = true;
                }
            }
            finally
            {
                m_done.Set();
            }
        }

        /// <summary>
        /// Runs one task. Nothing it throws leaves the worker thread (an unhandled exception there
        /// would end the process): a self-abort, which the processor uses to stop the pages of a
        /// failed parse, is reset, and any other exception is traced; both count as failure.
        /// </summary>
        private bool RunTask(BinaryProcessorBlockParameters Task)
        {
            try
            {
                return m_function(Task);
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError("IDRF binary processor: a page parse task failed on thread \"{0}\": {1}",
                    Thread.CurrentThread.Name, ex);
                return false;
            }
        }
    }
}

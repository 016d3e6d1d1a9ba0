/*
 * Runs queued actions one at a time, in order, on a single background thread. AddTask counts and
 * enqueues an action. The worker polls the queue, runs each action, logs any exception through
 * Trace, and lowers the count only once the action has finished. Once the queue runs dry after at
 * least one task, it raises QueueEmpty from the worker thread. Start makes a new thread whenever
 * the old one can't be started again. Stop drops pending tasks and lets the loop end after the
 * current one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelriVik.Libraries.Utils
{
    public class TaskQueue
    {
        /// <summary>
        /// The worker loop compares itself with this field on every turn, so replacing the thread
        /// here makes an older loop exit.
        /// </summary>
        volatile Thread m_worker;
        volatile bool m_running = false;

        static TaskQueue m_instance = null;
        /// <summary>
        /// Made on first access and started at once, so tasks added through it run without calling
        /// Start.
        /// </summary>
        public static TaskQueue Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new TaskQueue(true);
                }
                return m_instance;
            }   
        }

        /// <summary>
        /// Set when a task runs and cleared when QueueEmpty is raised, so the event fires once per
        /// drained burst and not on every idle 1 ms poll.
        /// </summary>
        bool m_taskProcessed = false;
        /// <summary>
        /// Counts tasks added but not yet finished; a running task has already left m_taskQueue but
        /// is still counted here.
        /// </summary>
        int m_queueSize = 0;
        public bool IsRunning()
        {
            return m_running;
        }

        public event EventHandler QueueEmpty;

        void OnQueueEmpty()
        {
            if (this.QueueEmpty != null)
            {
                // Handlers run on the worker thread, and no further task starts until they return.
                QueueEmpty(this, null);
            }
        }

        public bool IsEmpty
        {
            // With one task running and none waiting, Count is 0 but m_queueSize is 1, so this is
            // false.
            get { return ((m_queueSize == 0) && (m_taskQueue.Count == 0)); }
        }
        ConcurrentQueue<Action> m_taskQueue = new ConcurrentQueue<Action>();

        public TaskQueue(bool start = false)
        {
            CreateWorker();
            if (start)
                Start();
        }

        void CreateWorker()
        {
            m_worker = new Thread(() =>
            {
                // A stopped worker that a later Start has replaced ends at its next turn.
                while (m_running && m_worker == Thread.CurrentThread)
                {
                    if (m_taskQueue.TryDequeue(out Action task))
                    {
                        m_taskProcessed = true;
                        try
                        {
                            if (task != null)
                                task();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceError("TaskQueue task failed: {0}", ex);
                        }
                        // Reached after a task throws as well, so the count still drops.
                        Interlocked.Decrement(ref m_queueSize);
                    }
                    else
                    {
                        if (m_taskProcessed)
                        {
                            m_taskProcessed = false;
                            OnQueueEmpty();
                        }
                        // An idle worker polls about once a millisecond instead of blocking.
                        Thread.Sleep(1);
                    }
                }
            });
            m_worker.Name = "TaskQueue";
        }
        public void Start()
        {
            // A Thread can be started only once, so a stopped thread that has already been started
            // is replaced with a fresh one.
            if (m_worker == null || (!m_running && (m_worker.ThreadState & ThreadState.Unstarted) == 0))
            {
                CreateWorker();
            }
            m_running = true;
            // A background thread does not keep the process alive at exit.
            m_worker.IsBackground = true;
            m_worker.Start();
        }

        public void Stop()
        {
            // The task in progress still completes; each dropped task lowers the count so IsEmpty
            // can become true.
            m_running = false;
            while (m_taskQueue.TryDequeue(out _))
                Interlocked.Decrement(ref m_queueSize);
        }

        public void StopAndJoin()
        {
            if (IsRunning())
            {
                Stop();
                // Waits until the current task ends and the loop sees m_running false.
                m_worker.Join();
            }
        }


        public void AddTask(Action task)
        {
            // Counting before enqueueing means the worker can't decrement for a task that hasn't
            // been counted yet.
            Interlocked.Increment(ref m_queueSize);
            m_taskQueue.Enqueue(task);
        }
    }
}

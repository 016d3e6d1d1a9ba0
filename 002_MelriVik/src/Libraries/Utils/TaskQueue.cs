using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelriVik.Libraries.Utils
{
    public class TaskQueue
    {
        Thread m_worker;
        bool m_running = false;

        static TaskQueue m_instance = null;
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

        bool m_taskProcessed = false;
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
                QueueEmpty(this, null);
            }
        }

        public bool IsEmpty
        {
            get { return ((m_queueSize == 0) && (m_taskQueue.Count == 0)); }
        }
        Queue<Action> m_taskQueue = new Queue<Action>();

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
                while (m_running)
                {
                    if (m_taskQueue.Count > 0)
                    {
                        m_taskProcessed = true;
                        Action task = m_taskQueue.Dequeue();
                        if (task != null)
                            task();
                        m_queueSize--;
                    }
                    else
                    {
                        if (m_taskProcessed)
                        {
                            m_taskProcessed = false;
                            OnQueueEmpty();
                        }
                        Thread.Sleep(1);
                    }
                }
                m_worker = null;
            });
            m_worker.Name = "TaskQueue";
        }
        public void Start()
        {
            if (m_worker == null)
            {
                CreateWorker();
            }
            m_running = true;
            m_worker.IsBackground = true;
            m_worker.Start();
        }

        public void Stop()
        {
            m_running = false;
            m_taskQueue.Clear();
        }

        public void StopAndJoin()
        {
            if (IsRunning())
            {
                Stop();
                m_worker.Join();
            }
        }


        public void AddTask(Action task)
        {
            m_queueSize++;
            m_taskQueue.Enqueue(task);
        }
    }
}

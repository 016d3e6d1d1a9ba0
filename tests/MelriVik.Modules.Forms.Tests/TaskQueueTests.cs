/*
 * Stress-tests TaskQueue with many concurrent adders, a task that throws, and a worker that ends
 * while StopAndJoin is running. These tests poll IsEmpty through WaitUntilEmpty instead of
 * subscribing to QueueEmpty.
 */
using System;
using System.Linq;
using System.Threading;
using MelriVik.Libraries.Utils;

namespace MelriVik.Modules.Forms.Tests
{
    public class TaskQueueTests
    {
        static bool WaitUntilEmpty(TaskQueue queue)
        {
            // Polls up to 500 times at 20 ms, about 10 seconds. It returns the final state, so the
            // caller's assert reports a timeout.
            for (int i = 0; i < 500 && !queue.IsEmpty; i++) Thread.Sleep(20);
            return queue.IsEmpty;
        }

        [Fact]
        public void TasksAddedFromSeveralThreadsAllRun()
        {
            var queue = new TaskQueue(true);
            int ran = 0;
            // Holds all four adders until every one has started, so their AddTask calls overlap.
            var go = new ManualResetEventSlim();
            var adders = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
            {
                go.Wait();
                for (int i = 0; i < 100000; i++) queue.AddTask(() => Interlocked.Increment(ref ran));
            })).ToList();
            adders.ForEach(t => t.Start());
            go.Set();
            adders.ForEach(t => t.Join());

            Assert.True(WaitUntilEmpty(queue));
            // 4 threads times 100000 adds gives 400000; any lost or duplicated task changes the
            // count.
            Assert.Equal(400000, ran);
            queue.StopAndJoin();
        }

        [Fact]
        public void AFailingTaskLeavesTheWorkerRunning()
        {
            var queue = new TaskQueue(true);
            var next = new ManualResetEventSlim();
            queue.AddTask(() => throw new InvalidOperationException("task failed"));
            // This task can only run if the worker goes on past the exception from the one before
            // it.
            queue.AddTask(() => next.Set());

            Assert.True(next.Wait(5000));
            Assert.True(WaitUntilEmpty(queue));
            queue.StopAndJoin();
        }

        [Fact]
        public void StopAndJoinWaitsForAWorkerThatEndsAtOnce()
        {
            // Repeated 300 times because the timing between stop and worker exit varies from run
            // to run.
            for (int i = 0; i < 300; i++)
            {
                var queue = new TaskQueue(true);
                var started = new ManualResetEventSlim();
                // The task returns the moment the queue stops, so the worker ends while StopAndJoin runs.
                queue.AddTask(() => { started.Set(); while (queue.IsRunning()) Thread.MemoryBarrier(); });
                // Waits until the task is running, so the stop lands while the worker is inside
                // it.
                Assert.True(started.Wait(5000));

                queue.StopAndJoin();
                Assert.False(queue.IsRunning());
            }
        }
    }
}

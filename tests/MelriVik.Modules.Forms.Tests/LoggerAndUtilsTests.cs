/*
 * Tests three shared utilities. The logger test puts a capturing adapter on the global Log and
 * resets it afterwards. The queue test uses the QueueEmpty event to know when the worker has
 * drained. The encryption test round-trips text through both overloads of Encrypt and Decrypt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MelriVik.Libraries.Logger;
using MelriVik.Libraries.Utils;
using MelriVik.NAV.Utils;

// Forms tests share the global logger and one UI thread's controls; run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVik.Modules.Forms.Tests
{
    public class LoggerAndUtilsTests
    {
        /// <summary>
        /// Keeps every written message in arrival order, so the asserts can check exact lines by
        /// index.
        /// </summary>
        class Lines : ISimpleLogAdapter
        {
            public readonly List<string> Written = new List<string>();
            public void Write(string message) => Written.Add(message);
        }

        [Fact]
        public void SimpleLoggerFormatsLinesAndDropsDebug()
        {
            var lines = new Lines();
            Log.SetSimpleLogAdapter(lines);
            try
            {
                Log.Instance.Debug("hidden");
                Log.Instance.Info("hello");
                Log.Instance.Error(new Exception("outer", new Exception("inner")), "failed");

                // Two lines, not three: the Debug call must write nothing through the simple
                // adapter.
                Assert.Equal(2, lines.Written.Count);
                // Expected shape is the level name, a four-digit field, more text, then "=> " and
                // the message.
                Assert.Matches(@"^Informational \d{4} .+ => hello$", lines.Written[0]);
                Assert.StartsWith("Error ", lines.Written[1]);
                // Each inner exception goes on its own line after an "Inner exception:" header,
                // indented by two spaces.
                Assert.Contains("=> failed" + Environment.NewLine + "Exception Message: outer" + Environment.NewLine
                    + "Inner exception:" + Environment.NewLine + "  Exception Message: inner", lines.Written[1]);
            }
            finally
            {
                // Sits in finally so the capturing adapter is replaced even when an assert fails.
                Log.SetLogger(null);
            }
        }

        [Fact]
        public void TaskQueueRunsTasksInOrderOnItsThread()
        {
            var queue = new TaskQueue(true);
            var ran = new List<string>();
            var drained = new ManualResetEventSlim();
            // Subscribed before any task is added, so a drain that happens at once can't be
            // missed.
            queue.QueueEmpty += (s, e) => drained.Set();
            for (int i = 1; i <= 3; i++)
            {
                // Copies the loop variable; a closure over i itself would read 4 once the loop
                // ends.
                int n = i;
                queue.AddTask(() => ran.Add(n + Thread.CurrentThread.Name));
            }

            Assert.True(drained.Wait(5000));
            Assert.Equal(new[] { "1TaskQueue", "2TaskQueue", "3TaskQueue" }, ran);
            Assert.True(queue.IsEmpty);
            queue.StopAndJoin();
            Assert.False(queue.IsRunning());
        }

        [Fact]
        public void EncryptionUtilRoundTrips()
        {
            string tripleDes = EncryptionUtil.Encrypt("secret text");
            string aes = EncryptionUtil.Encrypt("secret text", "pass phrase");

            Assert.NotEqual("secret text", tripleDes);
            Assert.Equal("secret text", EncryptionUtil.Decrypt(tripleDes));
            Assert.Equal("secret text", EncryptionUtil.Decrypt(aes, "pass phrase"));
            // A wrong phrase must still return a string, and it must differ from the original
            // text.
            Assert.NotEqual("secret text", EncryptionUtil.Decrypt(aes, "other phrase"));
        }
    }
}

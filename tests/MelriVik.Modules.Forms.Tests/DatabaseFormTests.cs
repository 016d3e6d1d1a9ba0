using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelriVik.Libraries.Logger;
using MelriVik.Libraries.Utils;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Winforms.Contrib.SQL;

namespace MelriVik.Modules.Forms.Tests
{
    public class DatabaseFormTests
    {
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Loads the form while the task queue is held by a slower task, as by an earlier attempt
        /// that has not finished, runs the edits, then lets the queue go and waits for it.
        /// </summary>
        static DatabaseForm EditWhileQueueIsBusy(string server, System.Action<DatabaseForm> edit)
        {
            var form = new DatabaseForm();
            var gate = new ManualResetEventSlim();
            TaskQueue.Instance.AddTask(() => gate.Wait());
            try
            {
                form.SetDataSourceAdapter(new DictionaryAdapter());
                form.SetDataSource(new Dictionary<string, object>
                {
                    [DatabaseForm.SERVER] = server, [DatabaseForm.DATABASE] = "Sales",
                    [DatabaseForm.USERNAME] = "sa", [DatabaseForm.PASSWORD] = "pw",
                });
                form.LoadData();
                edit(form);
            }
            finally
            {
                gate.Set();
                for (int i = 0; i < 1000 && !TaskQueue.Instance.IsEmpty; i++) Thread.Sleep(20);
            }
            return form;
        }

        [Fact]
        public void RetypedPasswordConnectsAgain()
        {
            SqlConnection first = null;
            EditWhileQueueIsBusy("127.0.0.1," + FreePort(), form =>
            {
                first = form.Connection;
                form.Password.Value = "";
                form.Init("Sales");
                form.Password.Value = "pw";
                form.Init("Sales");
                Assert.NotSame(first, form.Connection);
            });
        }

        class Lines : ISimpleLogAdapter
        {
            public readonly List<string> Written = new List<string>();
            public void Write(string message) => Written.Add(message);
        }

        [Fact]
        public void ReplacedAttemptIsNotMadeAndTheNewOneOnce()
        {
            var lines = new Lines();
            Log.SetSimpleLogAdapter(lines);
            try
            {
                string other = "127.0.0.1," + FreePort();
                EditWhileQueueIsBusy("127.0.0.1," + FreePort(), form =>
                {
                    form.Server.Value = other;
                    form.Init("Sales");
                });
                Assert.Single(lines.Written, l => l.StartsWith("Error "));
            }
            finally
            {
                Log.SetLogger(null);
            }
        }
    }
}

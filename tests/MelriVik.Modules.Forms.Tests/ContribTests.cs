/*
 * These tests exercise the contrib database, executable and Windows credentials forms. Most of
 * them load a dictionary through DictionaryAdapter and check what SaveData writes back. The SQL
 * tests point at a loopback port that was just released, so connection attempts fail. They wait
 * for TaskQueue.Instance, which every test shares, to empty before they assert.
 * EditWhileQueueIsBusy holds that queue with a blocking task so that the form edits happen before
 * any queued attempt runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MelriVik.Libraries.Logger;
using MelriVik.Libraries.Utils;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Winforms.Contrib.SQL;
using MelriVik.Modules.Forms.Winforms.Contrib.Windows;

namespace MelriVik.Modules.Forms.Tests
{
    public class ContribTests
    {
        /// <summary>
        /// The adapter and the data source must be set before LoadData reads the fields.
        /// </summary>
        static T Load<T>(T form, Dictionary<string, object> payload) where T : Form
        {
            form.SetDataSourceAdapter(new DictionaryAdapter());
            form.SetDataSource(payload);
            form.LoadData();
            return form;
        }

        /// <summary>
        /// Port 0 lets the system choose a free port. The listener is stopped at once, so nothing
        /// answers on it afterwards.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SqlConnectionStringsAreBuiltForBothLogins()
        {
            // The arguments are server, user, password and database, then a login mode and the
            // timeout 6, and SQL login is expected.
            var sql = DatabaseFormHelpers.GetConnectionString("db1", "sa", "pw", "Sales", "Default", 6);
            Assert.Equal(("db1", "sa", "pw", "Sales", 6, false),
                (sql.DataSource, sql.UserID, sql.Password, sql.InitialCatalog, sql.ConnectTimeout, sql.IntegratedSecurity));

            // An empty server gives "localhost", and without credentials the result uses
            // integrated security with the timeout 3.
            var windows = DatabaseFormHelpers.GetConnectionString("", timeout: 3);
            Assert.Equal(("localhost", "", 3, true), (windows.DataSource, windows.UserID, windows.ConnectTimeout, windows.IntegratedSecurity));
        }

        [Fact]
        public void SqlFormShowsTheFailureWhenNoServerAnswers()
        {
            var payload = new Dictionary<string, object>
            {
                [DatabaseForm.SERVER] = "127.0.0.1," + FreePort(), [DatabaseForm.DATABASE] = "Sales",
                [DatabaseForm.USERNAME] = "sa", [DatabaseForm.PASSWORD] = "pw",
            };
            var form = new DatabaseForm();
            using (var dialog = new TestDialog())
            {
                // LoadData starts the connection attempt, which fails before the dialog has a window.
                dialog.GenericInit("SQL", form, payload);
                // Wait up to 500 × 20 ms, that is 10 seconds, for the queued attempt to finish.
                for (int i = 0; i < 500 && !TaskQueue.Instance.IsEmpty; i++) Thread.Sleep(20);
                // The Server widget's panel holds exactly one button, which shows the connection
                // status.
                var status = form.Server.Widget.Panel.Controls.OfType<Button>().Single();
                dialog.ShowAndRun(() =>
                {
                    var clock = Stopwatch.StartNew();
                    // Pump messages for up to 30 seconds until the status shows "?", then close
                    // with Cancel.
                    while (status.Text != "?" && clock.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    dialog.Cancel.PerformClick();
                });
                Assert.Equal(DatabaseForm.AUTH_DB, form.Authentication.Value);
                // A failed attempt must leave "?" on a tomato background.
                Assert.Equal(("?", Color.Tomato), (status.Text, status.BackColor));
            }
        }

        [Fact]
        public void DatabaseFormLoadsAndSavesADictionaryPayload()
        {
            var payload = new Dictionary<string, object> { [DatabaseForm.DATABASE] = "Sales" };
            var form = new DatabaseForm();
            // With SetAlwaysSave, SaveData writes the payload back; the test then expects
            // SAVE_CREDENTIALS to be true.
            form.SetAlwaysSave();
            Load(form, payload);
            Assert.Equal(("Sales", DatabaseForm.AUTH_WIN), (form.Database.Value, form.Authentication.Value));
            form.SaveData();
            Assert.Equal(true, payload[DatabaseForm.SAVE_CREDENTIALS]);

            // With the box unchecked every value is cleared, and the result loads again.
            var unsaved = Load(new DatabaseForm(false), payload);
            unsaved.Username.Value = "sa";
            unsaved.SaveCredentials.Value = false;
            unsaved.SaveData();
            // Seven values are expected: six empty strings and false.
            Assert.Equal(new object[] { "", "", "", "", "", "", false }, payload.Values.ToArray());
            Assert.Equal(false, Load(new DatabaseForm(false), payload).SaveCredentials.Value);
        }

        [Fact]
        public void ExecutableFormLoadsAndSaves()
        {
            var payload = new Dictionary<string, object> { ["ExePath"] = "/usr/bin/env", ["Arguments"] = "-i", ["WaitForExit"] = true };
            var form = Load(new ExecutableForm(), payload);
            // The three payload keys map to the ExePath, Arguments and WaitForExit fields.
            Assert.Equal(new object[] { "/usr/bin/env", "-i", true }, new[] { form.ExePath.Value, form.Arguments.Value, form.WaitForExit.Value });

            form.Arguments.Value = "-0";
            form.WaitForExit.Value = false;
            form.SaveData();
            Assert.Equal(new object[] { "/usr/bin/env", "-0", false }, payload.Values.ToArray());
        }

        [Fact]
        public void WindowsCredentialsFormJoinsAndSplitsDomainUser()
        {
            var payload = new Dictionary<string, object> { ["Username"] = "jdoe", ["Domain"] = "CORP", ["Password"] = "pw", ["NetOnly"] = true };
            var form = Load(new WindowsCredentialsForm(), payload);
            Assert.Equal("CORP\\jdoe", form.Username.Value);
            Assert.Equal<object>(true, form.NetOnly.Value);

            form.Username.Value = "OTHER\\bob";
            // NetOnly is changed through its widget rather than the field's Value.
            form.NetOnly.Widget.SetValue(false);
            form.SaveData();
            // On save the user and domain are split apart again, and the password is left as
            // loaded.
            Assert.Equal(("bob", "OTHER", "pw", false), ((string)payload["Username"], (string)payload["Domain"], (string)payload["Password"], (bool)payload["NetOnly"]));
        }

        [Fact]
        public void WindowsCredentialsFormAppliesAskOnStartup()
        {
            // AskForCredentials set to true is expected to disable the password widget.
            var form = Load(new WindowsCredentialsForm(true), new Dictionary<string, object> { ["AskForCredentials"] = true });
            Assert.False(form.Password.Widget.Enabled);
        }
    

        /// <summary>
        /// Loads the form while the task queue is held by a slower task, as by an earlier attempt
        /// that has not finished, runs the edits, then lets the queue go and waits for it.
        /// </summary>
        static DatabaseForm EditWhileQueueIsBusy(string server, Action<DatabaseForm> edit)
        {
            var form = new DatabaseForm();
            // The gate task blocks the queue until Set. Anything LoadData or the edits queue waits
            // behind it, and the finally block releases it even if an assertion fails.
            var gate = new ManualResetEventSlim();
            TaskQueue.Instance.AddTask(() => gate.Wait());
            try
            {
                Load(form, new Dictionary<string, object>
                {
                    [DatabaseForm.SERVER] = server, [DatabaseForm.DATABASE] = "Sales",
                    [DatabaseForm.USERNAME] = "sa", [DatabaseForm.PASSWORD] = "pw",
                });
                edit(form);
            }
            finally
            {
                gate.Set();
                // Wait up to 1000 × 20 ms, that is 20 seconds, for the queue to drain.
                for (int i = 0; i < 1000 && !TaskQueue.Instance.IsEmpty; i++) Thread.Sleep(20);
            }
            return form;
        }

        [Fact]
        public void SqlFormConnectsAgainWhenThePasswordIsRetyped()
        {
            SqlConnection first = null;
            EditWhileQueueIsBusy("127.0.0.1," + FreePort(), form =>
            {
                // The connection is captured before the edits. Clearing the password, Init,
                // retyping it and Init again must yield a different Connection object.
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
        public void SqlFormSkipsAReplacedAttemptAndMakesTheNewOneOnce()
        {
            var lines = new Lines();
            // Collects every log line, so the count of "Error " lines can be checked.
            Log.SetSimpleLogAdapter(lines);
            try
            {
                string other = "127.0.0.1," + FreePort();
                EditWhileQueueIsBusy("127.0.0.1," + FreePort(), form =>
                {
                    // The server is changed while the first attempt is still queued. Exactly one
                    // error line is expected, so only one failing attempt runs.
                    form.Server.Value = other;
                    form.Init("Sales");
                });
                Assert.Single(lines.Written, l => l.StartsWith("Error "));
            }
            finally
            {
                // Resetting the logger keeps later tests from writing into this Lines instance.
                Log.SetLogger(null);
            }
        }
    }
}

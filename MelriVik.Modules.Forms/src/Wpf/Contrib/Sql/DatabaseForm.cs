/*
 * Collects SQL Server connection settings in a WPF form and checks them live. Edits to the server,
 * authentication or credentials clear the database list and, on a worker thread, open a connection
 * without a catalog to list the databases. Choosing a database opens a connection that includes
 * it. Results come back through the database combo box's dispatcher. They are dropped when the
 * connection string rebuilt from the current inputs no longer matches the one tested. So only the
 * latest inputs set the status icons and the ConnectedToServer and ConnectedToDatabase flags,
 * which derived widgets read in validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.Modules.Forms.Wpf.Widgets;
using MelriVik.Modules.Forms.Winforms.Contrib.SQL;

namespace MelriVik.Modules.Forms.Wpf.Contrib.Sql
{
    using System.Data.SqlClient;
    using System.Threading.Tasks;

    using MelriVik.Modules.Forms.Wpf.Widgets;

    public class DatabaseForm : Form
    {
        public Field<ConnectedWidget, string> Server { get; }
        public Field<ConnectedWidget, string> Database { get; }
        public Field<TextWidget, string> Username { get; }
        public Field<PasswordWidget, string> Password { get; }
        public Field<DropDownWidget, string> NetType { get; }
        public Field<DropDownWidget, string> Authentication { get; set; }

        /// <summary>
        /// Set true only by a check whose connection string still matches the inputs; each new
        /// check first resets its flag to false.
        /// </summary>
        public bool ConnectedToDatabase { get; set; } = false;
        public bool ConnectedToServer { get; set; } = false;

        #region Field Titles
        /// <summary>
        /// Read only by the constructor, so values assigned after construction do not rename the
        /// fields already built.
        /// </summary>
        public string FieldServerInstance { get; set; } = "ServerInstance";
        public string FieldDatabaseName { get; set; } = "DatabaseName";
        public string FieldUsername { get; set; } = "Username";
        public string FieldPassword { get; set; } = "Password";
        public string FieldNetType { get; set; } = "NetType";
        public string FieldAuthentication { get; set; } = "Authentication";
        #endregion

        /// <summary>
        /// Passed to every UI check and to every comparison of connection strings; a snapshot and
        /// the current string can only match because both use this same value.
        /// </summary>
        private int _uiConnectionTimeout = 2;
        public const string AuthWin = "Windows Authentication";
        public const string AuthDb = "Database Server Authentication";

        /// <summary>
        /// Drop-down entries; DatabaseWidget maps connection-string network libraries onto these
        /// same labels.
        /// </summary>
        private readonly List<string> _netTypes = new List<string>
                                                      {
                                                          "Default",
                                                          "Named Pipes",
                                                          "Shared Memory",
                                                          "TCP/IP"
                                                      };

        private readonly List<string> _authTypes = new List<string> { AuthWin, AuthDb };

        #region Constants
        private const string SERVER_STATUS_CONNECTED = "Connected.";
        private const string SERVER_STATUS_DISCONNECTED = "Disconnected.";
        private const string SERVER_STATUS_CONNECTING = "Connecting...";
        private const string DATABASE_STATUS_DOESNOTEXISTS = "Does not exists.";
        #endregion

        #region default data
        /// <summary>
        /// Names from the last successful listing, or null when there is none;
        /// UpdateDatabaseConnection checks the chosen name against it.
        /// </summary>
        private string[] _databaseList = null;
        #endregion
        public DatabaseForm(List<string> serversHistory = null)
        {
            Title = "Database connection";
            // The server combo starts with the list built from the given history.
            Server = AddField(new Field<ConnectedWidget, string>(FieldServerInstance, "SQL Server")
                                  {
                                      DataSource = DatabaseFormHelpers.GetServerList(serversHistory)
                                  });
            Database = AddField(new Field<ConnectedWidget, string>(FieldDatabaseName, "Database"));
            NetType = AddField(new Field<DropDownWidget, string>(FieldNetType, "Net Type") { DataSource = _netTypes });
            Authentication =
                AddField(
                    new Field<DropDownWidget, string>(FieldAuthentication, "Authentication")
                        {
                            DataSource = _authTypes,
                            InitialValue = AuthWin
                        });
            Username = AddField(new Field<TextWidget, string>(FieldUsername, "Username"));
            Password = AddField(new Field<PasswordWidget, string>(FieldPassword, "Password"));

            // Starting state before any check: the server is shown disconnected and the database
            // has no icon.
            ConnectedToServer = false;
            Server.Widget.SetConnection(ConnectedWidgetState.Disconnected, SERVER_STATUS_DISCONNECTED);
            Database.Widget.SetConnection(ConnectedWidgetState.None, null);

            // Toggles the credential widgets on every selection change, whether or not the user
            // made it.
            Authentication.Widget.ComboBox.SelectionChanged += (sender, args) => SetUserPassEnabled();

            // Username and Password are required only under database server authentication; an
            // empty string means the field passes.
            Username.RegisterValidationFunc(
                o => Authentication.Value == AuthDb && string.IsNullOrWhiteSpace(Username.Value)
                         ? "This field is required."
                         : string.Empty);
            Password.RegisterValidationFunc(
                o => Authentication.Value == AuthDb && string.IsNullOrWhiteSpace(Password.Value)
                         ? "This field is required."
                         : string.Empty);

            // Any change that alters the server-level connection string lists the databases again;
            // a database change only rechecks the chosen database.
            Server.Widget.ValueChangedByUser += Widget_ValueChangedByUser;
            Authentication.Widget.ValueChangedByUser += Widget_ValueChangedByUser;
            Username.Widget.ValueChangedByUser += Widget_ValueChangedByUser;
            Password.Widget.ValueChangedByUser += Widget_ValueChangedByUser;
            Database.Widget.ValueChangedByUser += Widget_DatabaseValueChangedByUser;
            DataLoaded += (sender, args) => InitData();
        }

        private void Widget_DatabaseValueChangedByUser(object sender, EventArgs e)
        {
            UpdateDatabaseConnection();
        }

        private async void Widget_ValueChangedByUser(object sender, EventArgs e)
        {
            await GetDatabaseList();
        }

        public void InitData()
        {
            // A stored username implies database server authentication, because Windows
            // authentication puts none into the connection string.
            if (!string.IsNullOrWhiteSpace(Username.Value))
                Authentication.Value = AuthDb;

            // Silent listing: no Connecting icon is shown, and a failure shows Disconnected rather
            // than Error. The task is not awaited, so InitData returns before the listing ends.
            GetDatabaseList(true);
            SetUserPassEnabled();
        }

        public string GetConnectionString(int? timeout = null, bool excludeDatabase = false)
        {
            // Under Windows authentication both stay null, which leaves credentials out of the
            // string; the password is taken from the widget as clear text.
            string username = null, password = null;
            if (Authentication.Value == AuthDb)
            {
                username = Username.Value;
                password = Password.Widget.GetClearTextValue();
            }

            // excludeDatabase gives an empty catalog, used for server-level checks and for
            // comparing server-level snapshots.
            return DatabaseFormHelpers.GetConnectionString(
                Server.Value,
                username,
                password,
                !excludeDatabase ? Database.Value : "",
                NetType.Value,
                timeout).ConnectionString;
        }

        /// <summary>
        /// True when a server is named and the chosen authentication has what it needs: nothing
        /// more for Windows, a non-blank username and password for database server authentication.
        /// Example: server set, database auth and a blank password give false, so no listing is
        /// tried.
        /// </summary>
        private bool IsServerSelectedAndAuth()
        {
            return !string.IsNullOrWhiteSpace(Server.Value) && (Authentication.Value == AuthWin ||
                                                                Authentication.Value == AuthDb
                                                                && !string.IsNullOrWhiteSpace(Username.Value)
                                                                && !string.IsNullOrWhiteSpace(Password.Value));
        }

        private async Task GetDatabaseList(bool silent = false)
        {
            // Reset first so a failed or skipped listing never leaves names or a Connected icon
            // from earlier inputs; a null connection string makes SetDatabaseList apply without a
            // staleness check.
            SetDatabaseList(null, null);
            Server.Widget.SetConnection(ConnectedWidgetState.Disconnected, SERVER_STATUS_DISCONNECTED);
            ConnectedToServer = false;

            if (!IsServerSelectedAndAuth()) return;

            // Snapshot of the inputs being tested; it is compared later with the current inputs to
            // discard stale results.
            var connectionString = GetConnectionString(_uiConnectionTimeout, excludeDatabase: true);

            if (!silent)
            {
                Server.Widget.SetConnection(ConnectedWidgetState.Connecting, SERVER_STATUS_CONNECTING);
            }

            // Opening a connection blocks, so it runs off the UI thread, and every UI update goes
            // back through the dispatcher.
            await Task.Run(
                async () =>
                    {
                        try
                        {
                            // DbWrapper opens the connection in its constructor, so an unreachable
                            // server throws here and lands in the catch.
                            using (var connection = new DbWrapper(connectionString))
                            {
                                var dbList = DatabaseFormHelpers.GetDatabases(connection.Connection);
                                await Database.Widget.ComboBox.Dispatcher.BeginInvoke(
                                    new Action(
                                        () =>
                                            {
                                                // A check for inputs changed since is dropped whole.
                                                if (connectionString != GetConnectionString(_uiConnectionTimeout, excludeDatabase: true))
                                                    return;
                                                SetDatabaseList(dbList, connectionString);
                                                Server.Widget.SetConnection(
                                                    ConnectedWidgetState.Connected,
                                                    SERVER_STATUS_CONNECTED);
                                                ConnectedToServer = true;
                                            }));
                            }
                        }
                        catch (Exception ex)
                        {
                            await Database.Widget.ComboBox.Dispatcher.BeginInvoke(
                                new Action(
                                    () =>
                                        {
                                            // Errors from superseded inputs are ignored too, which
                                            // leaves the newer check's status in place.
                                            if (connectionString != GetConnectionString(_uiConnectionTimeout, excludeDatabase: true))
                                                return;
                                            // Silent checks, as from InitData, report a failure as
                                            // Disconnected and user-started ones as Error; both
                                            // keep the message in the tooltip.
                                            if (silent)
                                            {
                                                Server.Widget.SetConnection(
                                                    ConnectedWidgetState.Disconnected,
                                                    $"Could not connect: {ex.Message}");
                                            }
                                            else
                                            {
                                                Server.Widget.SetConnection(
                                                    ConnectedWidgetState.Error,
                                                    $"Could not connect: {ex.Message}");
                                            }
                                            // Passes the snapshot, so the list is cleared only
                                            // while the inputs are unchanged.
                                            SetDatabaseList(null, connectionString);
                                        }));
                        }
                    });
        }

        /// <summary>
        /// A blank connectionString applies unconditionally; any other is applied only if it still
        /// equals the current server-level string. Each update re-evaluates the chosen database
        /// against the new list.
        /// </summary>
        private void SetDatabaseList(string[] databaseList, string connectionString)
        {
            var currentConnectionString = GetConnectionString(_uiConnectionTimeout, excludeDatabase: true);
            if (!string.IsNullOrWhiteSpace(connectionString) && connectionString != currentConnectionString)
                return;

            _databaseList = databaseList;
            Database.Widget.SetDataSource(databaseList);
            UpdateDatabaseConnection();
        }

        private void SetUserPassEnabled()
        {
            var authType = Authentication.Value;

            // Credentials can be edited only under database server authentication; any other
            // value, including null, disables them.
            Username.Widget.Enabled = authType == AuthDb;
            Password.Widget.Enabled = authType == AuthDb;
        }

        private async void UpdateDatabaseConnection()
        {
            // Cleared before every check, so the flag becomes true only after the latest chosen
            // database connects.
            ConnectedToDatabase = false;
            // An empty item list means no database listing is loaded, so no database status is
            // shown.
            if (Database.Widget.ComboBox.Items.Count > 0)
            {
                if (string.IsNullOrEmpty(Database.Value))
                    Database.Widget.SetConnection(ConnectedWidgetState.Disconnected, SERVER_STATUS_DISCONNECTED);
                else
                {
                    // Case-insensitive match against the listed names: with "Sales" and "HR"
                    // listed, typing "sales" matches and a connection is tried, while "Payroll" is
                    // reported as not existing without connecting. A null list also reports not
                    // existing.
                    var selectedDb = Database.Value.ToLower();
                    if (_databaseList?.FirstOrDefault(i => i.ToLower() == selectedDb) == null)
                        Database.Widget.SetConnection(ConnectedWidgetState.Disconnected, DATABASE_STATUS_DOESNOTEXISTS);
                    else
                    {
                        // This time the catalog is included, so a successful open shows the
                        // database is reachable with the given credentials.
                        var connectionString = GetConnectionString(_uiConnectionTimeout);
                        Database.Widget.SetConnection(ConnectedWidgetState.Connecting, SERVER_STATUS_CONNECTING);
                        await Task.Run(
                            () =>
                                {
                                    try
                                    {
                                        using (new DbWrapper(connectionString))
                                        {
                                            Database.Widget.ComboBox.Dispatcher.BeginInvoke(
                                                new Action(
                                                    () =>
                                                        {
                                                            // A check of a database chosen before the
                                                            // current one is dropped.
                                                            if (connectionString != GetConnectionString(_uiConnectionTimeout))
                                                                return;
                                                            Database.Widget.SetConnection(
                                                                ConnectedWidgetState.Connected,
                                                                SERVER_STATUS_CONNECTED);
                                                            ConnectedToDatabase = true;
                                                        }));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure shows Error only while the tested string is
                                        // still current; the flag stays false because it was
                                        // cleared at the start.
                                        Database.Widget.ComboBox.Dispatcher.BeginInvoke(
                                            new Action(
                                                () =>
                                                    {
                                                        if (connectionString == GetConnectionString(_uiConnectionTimeout))
                                                            Database.Widget.SetConnection(
                                                                ConnectedWidgetState.Error,
                                                                $"Could not connect: {ex.Message}");
                                                    }));
                                    }
                                });
                    }
                }
            }
            else
                Database.Widget.SetConnection(ConnectedWidgetState.None, null);
        }
    }

    /// <summary>
    /// Opens the connection when constructed and closes and disposes it when disposed, so a using
    /// block bounds the connection's life; a failed Open throws from the constructor.
    /// </summary>
    class DbWrapper : IDisposable
    {
        public SqlConnection Connection { get; }

        public DbWrapper(string connectionString)
            : this(new SqlConnection(connectionString))
        {
        }

        public DbWrapper(SqlConnection connection)
        {
            Connection = connection;
            // A connection that is already open is used as is.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                Connection.Open();
            }
        }

        public void Dispose()
        {
            // Closes before Dispose only when the connection is open; Dispose runs either way.
            if (Connection != null && Connection.State == System.Data.ConnectionState.Open)
            {
                Connection.Close();
            }

            Connection?.Dispose();
        }
    }
}

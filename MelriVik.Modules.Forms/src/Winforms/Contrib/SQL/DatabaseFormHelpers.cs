/*
 * Static helpers for picking and connecting to SQL Server. GetConnectionString turns form inputs
 * into a SqlConnectionStringBuilder, and GetDatabases lists the non-system databases on an already
 * open connection. GetServerList merges a saved server history with the local names that
 * GetServerNamesLocal reads from the registry, putting history first with its newest entry first.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MelriVik.Modules.Forms.Winforms.Contrib.SQL
{
    public static class DatabaseFormHelpers
    {
        public static SqlConnectionStringBuilder GetConnectionString(
            string server, string username = "", string password = "", 
            string database = "", string networkLibrary = "", int? timeout = null)
        {
            // A null or empty server defaults to localhost.
            if (string.IsNullOrEmpty(server))
            {
                server = "localhost";
            }

            // Build connection string
            // http://www.connectionstrings.com/sql?show=all
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();

            // Only the three display names listed are recognized; any other value leaves
            // NetworkLibrary unset, so the client default applies.
            switch (networkLibrary)
            {
                case "Named Pipes": connectionStringBuilder.NetworkLibrary = "dbnmpntw"; break;
                case "Shared Memory": connectionStringBuilder.NetworkLibrary = "dbmslpcn"; break;
                case "TCP/IP": connectionStringBuilder.NetworkLibrary = "dbmssocn"; break;
            }

            if (timeout.HasValue)
            {
                connectionStringBuilder.ConnectTimeout = timeout.Value;
            }

            connectionStringBuilder.DataSource = server;

            if (!string.IsNullOrEmpty(database))
            {
                connectionStringBuilder.InitialCatalog = database;
            }

            // With no username, integrated Windows authentication is used and the password
            // argument is ignored; otherwise a SQL Server login is set.
            if (string.IsNullOrEmpty(username))
            {
                connectionStringBuilder.IntegratedSecurity = true;
            }
            else
            {
                connectionStringBuilder.UserID = username;
                connectionStringBuilder.Password = password;
            }

            return connectionStringBuilder;
        }

        public static string[] GetDatabases(SqlConnection connection)
        {
            List<string> defaultDatabases = new List<string>()
            {
                "master",
                "tempdb",
                "model",
                "msdb"
            };

            // The caller must open the connection first; any state other than Open throws.
            if (connection.State != ConnectionState.Open)
            {
                throw new Exception("Database connection not open!");
            }

            DataTable dataTable = connection.GetSchema("Databases");
            List<string> userDatabases = new List<string>();

            foreach (var row in dataTable.Rows)
            {
                string databaseName = ((DataRow)row)["database_name"].ToString();
                // System databases and any name beginning with "ReportServer" are left out.
                if (!defaultDatabases.Contains(databaseName) && !databaseName.StartsWith("ReportServer"))
                {
                    userDatabases.Add(databaseName);
                }
            }

            userDatabases.Sort();
            // After sorting, an empty entry is put first so the list begins with a blank choice;
            // e.g. rows master, Sales and Archive give "", Archive, Sales.
            userDatabases.Insert(0, "");

            return userDatabases.ToArray();
        }

        public static List<string> GetServerNamesLocal()
        {
            // http://stackoverflow.com/questions/3335664/how-get-get-list-of-available-sql-server-instances-in-local-machine

            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            List<string> serverNames = new List<string>();
            // The bare machine name is always the first entry, even when the registry key is
            // missing.
            serverNames.Add(Environment.MachineName);

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                using RegistryKey instanceKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);
                if (instanceKey != null)
                {
                    // Each value name under the key is added as machine\name.
                    foreach (var instanceName in instanceKey.GetValueNames())
                    {
                        serverNames.Add(  Environment.MachineName + @"\" + instanceName);

                    }
                }
            }
            return serverNames;
        }

        public static List<string> GetServerList(List<string> serverHistory)
        {
            List<string> machines = GetServerNamesLocal();

            if (serverHistory == null)
            {
                return machines;
            }

            // The history is copied before it is reversed, so the caller's list is not changed and
            // its last entry becomes the first suggestion.
            List<string> history = new List<string>(serverHistory);
            history.Reverse();

            List<string> overlap = new List<string>();
            foreach (string h in machines)
            {
                if (history.Contains(h))
                {
                    overlap.Add(h);
                }
            }

            // Removing the overlaps from the machine list keeps each server only once, at its
            // history position.
            foreach (string o in overlap)
            {
                machines.Remove(o);
            }

            // Example: machines PC and PC\SQL with history PC\SQL, Srv give Srv, PC\SQL, PC.
            string[] sources = new string[machines.Count + history.Count];
            history.CopyTo(sources, 0);
            machines.CopyTo(sources, history.Count);

            return new List<string>(sources);
        }
    }
}

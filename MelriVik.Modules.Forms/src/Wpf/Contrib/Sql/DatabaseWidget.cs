/*
 * Exposes a DatabaseForm as one widget whose value is a connection string. SetValue parses the
 * string into the form's fields and reruns InitData, so authentication and the database listing
 * follow. GetValue builds a string back from the fields. Validate combines the form's own
 * validation with the base widget's messages.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using MelriVik.Modules.Forms.Wpf.Contrib.Sql;
using MelriVik.Modules.Forms.Winforms.Contrib.SQL;

namespace MelriVik.Modules.Forms.Wpf.Contrib.Sql
{
    public class DatabaseWidget : Widget
    {
        public DatabaseForm DatabaseForm => (DatabaseForm)Form;

        /// <summary>
        /// Keys are NetworkLibrary values from a parsed connection string; the empty key maps to
        /// Default and also serves as the fallback.
        /// </summary>
        private readonly Dictionary<string, string> _networkTypeMap = new Dictionary<string, string> {
                {"dbnmpntw", "Named Pipes"},
                {"dbmslpcn", "Shared Memory"},
                {"dbmssocn", "TCP/IP"},
                {"", "Default"}
        };

        public DatabaseWidget()
        {
            Form = new DatabaseForm();

            // Identity functions: the password goes into and out of the widget unchanged.
            DatabaseForm.Password.Widget.Decrypter = s => s;
            DatabaseForm.Password.Widget.Encrypter = s => s;
        }

        public void SetSqlServerHistory(List<string> sqlServerHistoryList)
        {
            DatabaseForm.Server.Widget.SetDataSource(DatabaseFormHelpers.GetServerList(sqlServerHistoryList));
        }

        /// <summary>
        /// obj must be a string or null. Authentication is left to InitData, which picks database
        /// authentication when a username was parsed. Example: "Data Source=srv;Initial
        /// Catalog=app;User ID=u;Password=p" sets server srv, database app, both credentials, and
        /// NetType Default.
        /// </summary>
        public override void SetValue(object obj)
        {
            var form = (DatabaseForm)Form;

            // Default
            var builder = new SqlConnectionStringBuilder((string)obj);

            if (obj != null)
            {
                form.Server.Value = builder.DataSource;
                form.Username.Value = builder.UserID;
                form.Password.Value = builder.Password;
                form.NetType.Value = GetNetworkType(builder.NetworkLibrary);
                form.Database.Value = builder.InitialCatalog;
            }
            else
            {
                form.Server.Value = null;
                form.Username.Value = null;
                form.Password.Value = null;
                form.NetType.Value = null;
                form.Database.Value = null;
            }

            form.InitData();
        }

        /// <summary>
        /// A blank server or database yields an empty string rather than a partial connection
        /// string.
        /// </summary>
        public override object GetValue()
        {
            if (string.IsNullOrWhiteSpace(DatabaseForm.Server.Value) || string.IsNullOrWhiteSpace(DatabaseForm.Database.Value))
                return string.Empty;

            return DatabaseForm.GetConnectionString();
        }

        /// <summary>
        /// An iterator: nothing here, including setting Required, runs until the result is
        /// enumerated. The generic message is added only when the form is invalid and the base
        /// gives none.
        /// </summary>
        public override IEnumerable<string> Validate(bool required)
        {
            //From field validation
            DatabaseForm.Database.Required = required;
            DatabaseForm.Server.Required = required;

            var isMainFormValid = DatabaseForm.IsValid();

            var errorMessages = base.Validate(required).ToList();
            
            if ((!isMainFormValid) && errorMessages.Count == 0)
            {
                yield return "This field is required";
            }

            foreach (var message in errorMessages)
            {
                yield return message;
            }
        }

        private string GetNetworkType(string value)
        {
            if (_networkTypeMap.ContainsKey(value))
                return _networkTypeMap[value];
            return _networkTypeMap[string.Empty];
        }
    }
}

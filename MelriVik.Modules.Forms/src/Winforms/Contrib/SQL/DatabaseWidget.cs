/*
 * Wraps a DatabaseForm as a single widget whose value is a SQL Server connection string. SetValue
 * parses a string into the form's server, login, network type and database fields. GetValue
 * rebuilds a string from those fields through DatabaseFormHelpers.GetConnectionString. Validate
 * marks the server and database as required when asked and reports the nested form's errors.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using MelriVik.Modules.Forms.Widgets;

namespace MelriVik.Modules.Forms.Winforms.Contrib.SQL
{
    public class DatabaseWidget : Widget
    {
        public DatabaseForm DatabaseForm {
            get { return (DatabaseForm)Form; }
        }

        /// <summary>
        /// Maps NetworkLibrary values back to the display names GetConnectionString accepts;
        /// GetNetworkType falls back to the empty key, "Default", for any value not listed.
        /// </summary>
        private Dictionary<string, string> _networkTypeMap = new Dictionary<string, string>()
        {
            { "dbnmpntw", "Named Pipes" },
            { "dbmslpcn", "Shared Memory" },
            { "dbmssocn", "TCP/IP" },
            { "", "Default" },
        };

        public DatabaseWidget()
        {
            Form = new DatabaseForm(true);

            // Identity functions leave the password unchanged as it passes through the password
            // widget.
            DatabaseForm.Password.Widget.Decrypter = s => s;
            DatabaseForm.Password.Widget.Encrypter = s => s;
        }

        public override void SetValue(object obj)
        {
            DatabaseForm form = (DatabaseForm)Form;
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder((string)obj);

            if (obj != null)
            {
                form.Server.Value = sb.DataSource;
                form.Username.Value = sb.UserID;
                form.Password.Value = sb.Password;
                form.NetType.Value = GetNetworkType(sb.NetworkLibrary);
                form.Database.Value = sb.InitialCatalog;

                // Init is called with the parsed database name only after the other fields are
                // filled.
                form.Init(sb.InitialCatalog);
            }
            else
            {
                form.Server.Value = null;
                form.Username.Value = null;
                form.Password.Value = null;
                form.NetType.Value = null;
                form.Database.Value = null;
            }
        }

        public override object GetValue()
        {
            DatabaseForm form = (DatabaseForm)Form;

            // Without both a server and a database, the value is an empty string rather than a
            // partial connection string.
            if (string.IsNullOrWhiteSpace(form.Server.Value) || string.IsNullOrWhiteSpace(form.Database.Value))
            {
                return string.Empty;
            }

            return DatabaseFormHelpers.GetConnectionString(
                form.Server.Value,
                form.Username.Value,
                form.Password.Value,
                form.Database.Value,
                form.NetType.Value
            ).ConnectionString;
        }

        public override IEnumerable<string> Validate(bool required)
        {
            // When the field is not required, nothing is checked and no errors are returned.
            if (required)
            {
                DatabaseForm.Database.Required = required;
                DatabaseForm.Server.Required = required;

                bool isValid = DatabaseForm.IsValid(); // Triggers validation
                List<string> errorMessages = new List<string>(base.Validate(required));

                // If the nested form is invalid but base validation gave no messages, one generic
                // message is returned so the failure is still reported.
                if (!isValid && errorMessages.Count == 0)
                {
                    yield return "This field is required";
                }

                foreach (string errorMessage in errorMessages)
                {
                    yield return errorMessage;
                }
            }
        }

        private string GetNetworkType(string value)
        {
            if (_networkTypeMap.ContainsKey(value))
            {
                return _networkTypeMap[value];
            }

            return _networkTypeMap[string.Empty];
        }
    }
}

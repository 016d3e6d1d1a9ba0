/*
 * Makes the database field name a new database. Validation fails when that name already connects,
 * or when the server is unreachable.
 */
using MelriVik.Modules.Forms.Wpf.Contrib.Sql;

namespace MelriVik.Modules.Forms.Wpf.Contrib.Sql
{
    public class NewDatabaseWidget : DatabaseWidget
    {
        public bool SkipServerValidation { get; set; }

        public NewDatabaseWidget()
        {
            DatabaseForm.Database.Title = "New Database";
            // SkipServerValidation bypasses only the server check.
            DatabaseForm.Database.RegisterValidationFunc(
                o => DatabaseForm.ConnectedToDatabase ? "Database already exists." :
                    (DatabaseForm.ConnectedToServer || SkipServerValidation ? string.Empty : "Can't connect to SQL Server"));
        }
    }
}

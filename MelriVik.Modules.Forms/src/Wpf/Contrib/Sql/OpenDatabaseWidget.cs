/*
 * Makes the database field name an existing database: a non-empty name fails validation until a
 * connection to it has succeeded.
 */
namespace MelriVik.Modules.Forms.Wpf.Contrib.Sql
{
    public class OpenDatabaseWidget : DatabaseWidget
    {
        public OpenDatabaseWidget()
        {
            DatabaseForm.Database.Title = "Open Database";
            DatabaseForm.Database.RegisterValidationFunc(
                o =>
                    {
                        // A null or non-string value counts as empty and passes.
                        var database = o as string ?? "";
                        return !string.IsNullOrEmpty(database) && !DatabaseForm.ConnectedToDatabase
                                   ? "Database does not exists."
                                   : string.Empty;
                    });
        }
    }
}

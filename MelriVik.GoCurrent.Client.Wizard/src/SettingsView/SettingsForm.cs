/*
 * Defines two settings forms on the forms module: one for file storage (cleanup interval and
 * storage directory) and one for the instances install directory. Each constructor adds a field
 * with AddField, keeps the returned field in a property, and then registers a validation function
 * on it. That function returns an error message, or null when the value is valid. The directory
 * fields use the same checks: null gives the required message, a string is passed to
 * ValidateHelpers.ValidateInstancesDirectory, and any other type gives "Unexpected value.".
 */
namespace MelriVik.GoCurrent.Client.Wizard.SettingsView
{
    using MelriVik.Modules.Forms;
    using MelriVik.Modules.Forms.Wpf.Widgets;
    using MelriVik.GoCurrent.Client.Common.Utils;

    /// <summary>
    /// It defines the file storage form view.
    /// </summary>
    public class FileStorageForm : Form
    {
        /// <summary>
        /// Number of days between file cleanups.
        /// </summary>
        public Field<TextWidget, string> FileCleanupIntervalDays { get; set; }

        /// <summary>
        /// Directory where file are stored.
        /// </summary>
        public Field<OpenFolderWidget, string> FileStorageDir { get; set; }

        public FileStorageForm()
        {
            FileCleanupIntervalDays = AddField<TextWidget, string>(new Field<TextWidget, string>("FileCleanupIntervalDays", "File Cleanup Interval Days")
            {
                HelpText = "Sets the cleanup interval days",
                Required = true
            });

            // Traced cases: "" gives required, "abc" gives not a number, "0" or "-3" gives not
            // positive, and "7" gives null (valid). An int 7 is valid and an int 0 is not. Any
            // other type, such as a long, reaches the default branch.
            FileCleanupIntervalDays.RegisterValidationFunc(value =>
            {
                switch (value)
                {
                    case string strVal:
                        if (string.IsNullOrWhiteSpace(strVal))
                        {
                            return "This field is required.";
                        }

                        // TryParse also fails on text beyond int range, such as "3000000000", so
                        // that gives the not-a-number message.
                        if (!int.TryParse(strVal, out var intVal))
                        {
                            return "Please enter a valid number.";
                        }

                        if (intVal <= 0)
                        {
                            return "The interval must be a positive number.";
                        }

                        break;
                    case int intValue:
                        if (intValue <= 0)
                        {
                            return "The interval must be a positive number.";
                        }

                        break;
                    default:
                        return "Unexpected value.";
                }

                return null;
            });

            FileStorageDir = AddField<OpenFolderWidget, string>(new Field<OpenFolderWidget, string>("FileStorageDirectory", "File Storage Directory")
            {
                HelpText = "Directory where new file are stored.",
                Required = true
            });

            FileStorageDir.RegisterValidationFunc(value =>
            {
                // Only a null value matches here, since value as string is then null as well; an
                // empty string goes on to the directory check below.
                if (value == null && string.IsNullOrEmpty(value as string))
                {
                    return "This field is required.";
                }

                if (value is string strVal)
                {
                    // The helper's result is returned unchanged, so its null or its message
                    // decides whether the field is valid.
                    return ValidateHelpers.ValidateInstancesDirectory(strVal);
                }

                return "Unexpected value.";
            });
        }
    }

    public class SettingsForm : Form
    {
        public Field<OpenFolderWidget, string> InstancesInstallDir { get; set; }

        public SettingsForm()
        {
            InstancesInstallDir = AddField<OpenFolderWidget, string>(new Field<OpenFolderWidget, string>("InstancesInstallDir", "Instances Install Directory")
            {
                HelpText = "Directory where new instances are installed.",
                Required = true
            });

            // Same rules as the storage directory field: null is required, a string goes to the
            // directory helper, and other types are rejected.
            InstancesInstallDir.RegisterValidationFunc(value =>
            {
                if (value == null && string.IsNullOrEmpty(value as string))
                {
                    return "This field is required.";
                }

                if (value is string strVal)
                {
                    return ValidateHelpers.ValidateInstancesDirectory(strVal);
                }

                return "Unexpected value.";
            });
        }
    }
}

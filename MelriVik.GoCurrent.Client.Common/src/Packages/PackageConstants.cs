/*
 * Enumerations for package button kinds, the commands an install step can run, and message
 * severity.
 */
using MelriVik.GoCurrent.Common;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    public enum PackageButtonType
    {
        None,
        Open,
        More
    }
    
    public enum CommandType
    {
        Install,
        Update,
        Remove,
        Rollback,
        Finalize,
        Skip,
        PreInstall,
        PreUpdate,
        PostInstall,
        PostUpdate,
        PreRemove,
        Cancel,
        RemoveInstanceFailed,
        Completed
    }

    public enum PackageMessageType
    {
        /// <summary>
        /// Numbering starts at 1, so default(PackageMessageType), which is 0, is not one of the
        /// named values.
        /// </summary>
        Info = 1,
        Warning = 2,
        Error = 3,
    }
}

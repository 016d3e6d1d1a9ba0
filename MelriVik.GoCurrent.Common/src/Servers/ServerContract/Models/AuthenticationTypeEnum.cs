namespace MelriVik.GoCurrent.Common.Servers.ServerContract.Models {
    /// <summary>
    /// Defines values for AuthenticationType.
    /// </summary>
    public enum AuthenticationTypeEnum {
        /// <summary>
        /// No authentication.
        /// </summary>
        None,
        Microsoft
    }
}

namespace MelriVik.GoCurrent.Common.Enums
{
    /// <summary>
    /// The input a manifest parameter is shown with; TextBox (0) is a plain text field.
    /// </summary>
    public enum WidgetEnum
    {
        TextBox = 0,
        Password = 1,
        ConnectionString = 2,
        SqlServerConnection = 3,
        FolderPicker = 4,
        FilePicker = 5,
        LicenseFile = 6,
        CertificateSelectFile = 7,
        SelectOne = 8
    }
}

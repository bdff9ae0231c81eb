namespace SolraVio.Downloader.Logic.Enums
{
    /// <summary>
    /// Global messages for downloader application
    /// </summary>
    public enum ApplicationGlobalMessage
    {
        /// <summary>
        /// Messages broadcast application-wide rather than to one component.
        /// </summary>
        ApplicationClosing,

        CheckForUpdates,

        UpdateLicenseStatus
    }
}

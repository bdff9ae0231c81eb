namespace FmUpdater
{
    /// <summary>
    /// What an update check found.
    /// </summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// No newer version, or the service could not be asked.
        /// </summary>
        None,

        /// <summary>
        /// A newer version is out: offer it to the user.
        /// </summary>
        Show
    }
}

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Brings the newest version of the application.
    /// </summary>
    public interface IUpdater
    {
        /// <summary>
        /// Starts the update.
        /// </summary>
        void Update();
    }
}

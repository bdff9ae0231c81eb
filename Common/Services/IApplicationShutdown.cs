namespace Common.Services
{
    /// <summary>
    /// Ends the running application.
    /// </summary>
    public interface IApplicationShutdown
    {
        /// <summary>
        /// Shuts the application down.
        /// </summary>
        void Execute();
    }
}

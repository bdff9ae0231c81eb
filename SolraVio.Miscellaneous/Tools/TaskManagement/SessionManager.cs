namespace SolraVio.Miscellaneous.Tools.TaskManagement
{
    /// <summary>
    /// Keeps one task manager running at a time: a new session cancels the one before.
    /// </summary>
    public class SessionManager
    {
        #region Fields

        private readonly object _lock = new object();
        private ITaskManager _current;

        #endregion

        #region Methods

        /// <summary>
        /// Cancels the current session and starts the manager as the new one.
        /// </summary>
        public void StartSession(ITaskManager taskManager)
        {
            lock (_lock)
            {
                CancelSession();
                _current = taskManager;
                _current.Start();
            }
        }

        /// <summary>
        /// Cancels the current session, if any.
        /// </summary>
        public void CancelSession()
        {
            lock (_lock)
            {
                if (_current != null)
                {
                    _current.Cancel();
                    _current = null;
                }
            }
        }

        #endregion
    }
}

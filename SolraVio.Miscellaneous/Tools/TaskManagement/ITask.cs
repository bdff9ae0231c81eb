namespace SolraVio.Miscellaneous.Tools.TaskManagement
{
    /// <summary>
    /// One step of a task manager's work.
    /// </summary>
    public interface ITask
    {
        /// <summary>
        /// Does the work on the calling thread.
        /// </summary>
        void Execute();

        /// <summary>
        /// Asks the work to end early; may be called from any thread.
        /// </summary>
        void Cancel();
    }
}

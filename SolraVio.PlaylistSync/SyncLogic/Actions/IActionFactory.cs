/*
 * Builds an action instance from the name string passed in.
 */
namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public interface IActionFactory
    {
        IAction Create(string name);
    }
}

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    /// <summary>
    /// Removes the element from the container; ActionsMerger weighs it against other actions.
    /// </summary>
    public interface IDeleteAction : IListAction
    {
    }
}

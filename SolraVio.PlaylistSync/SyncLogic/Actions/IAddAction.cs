namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    /// <summary>
    /// Adds the element to the container.
    /// </summary>
    public interface IAddAction : IListAction
    {
    }
}

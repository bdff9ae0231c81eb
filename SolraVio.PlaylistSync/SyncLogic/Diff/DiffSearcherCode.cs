/*
 * Status codes for a difference search: success, unsynced storages, null storage, unknown error.
 */
namespace SolraVio.PlaylistSync.SyncLogic.Diff
{
    public enum DiffSearcherCode
    {
        Succeeded = 0,
        StoragesContentWasNotSynced,
        NullStorage,
        UnknownError
    }
}

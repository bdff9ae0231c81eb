/*
 * Outcomes of merging two actions: no conflict, remove base, ignore target.
 */
namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public enum ActionMergeResult
    {
        NoConfilcts = 0,
        NeedRemoveBase,
        NeedIgnoreTarget
    }
}

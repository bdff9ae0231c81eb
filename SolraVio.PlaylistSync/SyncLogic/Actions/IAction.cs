/*
 * A timestamped sync operation that executes against a context object and merges with another.
 */
using System;

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public interface IAction
    {
        void Execute(object context);
        ActionMergeResult Merge(IAction target);

        DateTime TimeStamp { get; }
    }
}

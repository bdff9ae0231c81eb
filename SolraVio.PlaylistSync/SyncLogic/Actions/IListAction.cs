/*
 * An action on a list, naming its container and element by Guid.
 */
using System;

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public interface IListAction : IAction
    {
        Guid ContainerId { get; set; }
        Guid ElementId { get; set; }
    }
}

/*
 * An action that changes properties of one element identified by Guid.
 */
using System;

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public interface IPropertyChangeAction : IAction
    {
        Guid ElementId { get; }
    }
}

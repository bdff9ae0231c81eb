/*
 * Declares a read-only, untyped owner reference for implementing objects.
 */
using System;

namespace SolraVio.Playback.Playlists
{
    public interface IOwnedObject
    {
        Object Owner { get; }
    }
}

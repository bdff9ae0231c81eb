/*
 * Contract for objects that can be locked and later unlocked.
 */
namespace SolraVio.PlaylistSync.RemoteObjects
{
    public interface ILockableObject
    {
        void Lock();
        void Unlock();
    }
}

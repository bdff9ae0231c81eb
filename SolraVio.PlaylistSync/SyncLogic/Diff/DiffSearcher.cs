/*
 * Compares a destination storage with a source storage and returns the actions that would make the
 * destination match. For content, these are playlist adds, renames and deletes plus track adds and
 * deletes; for position, they are reorderings. Playlists and tracks are matched by Id only.
 * Entries that are null or have an empty Id are skipped by the content pass but make the move pass
 * throw StoragesContentWasNotSynced. The move pass expects both sides to already hold the same
 * items. Every action gets the source object's last modification time, or the shared clock's
 * current time when that is unset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SolraVio.Clock;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.ServiceClient;
using SolraVio.PlaylistSync.SyncLogic.Actions;
using SolraVio.PlaylistSync.SyncLogic.PlaylistActions;
using SyncPlaylistMySql.WCFService.Entities;

namespace SolraVio.PlaylistSync.SyncLogic.Diff
{
    public class DiffSearcher
    {
        /// <summary>
        /// Storage-level actions come first, then a track diff for each playlist found on both
        /// sides. Null storages throw NullStorage from the first call.
        /// </summary>
        public IEnumerable<IAction> GetContentActions (IRemoteStorage destinationStorage, IRemoteStorage sourceStorage)
        {
            // Create, rename and delete playlist actions
            var actions = GetStorageContentActions (destinationStorage, sourceStorage);
            var result = new List<IAction> (actions);

            // Add and delete track actions
            var sourcePlaylists = sourceStorage.GetItems ();
            foreach (var actualSourcePlaylist in sourcePlaylists) {
                if (actualSourcePlaylist == null || actualSourcePlaylist.Id == Guid.Empty) {
                    continue;
                }

                try {
                    var destinationPlaylist = destinationStorage.GetItem (actualSourcePlaylist.Id);
                    if (destinationPlaylist == null) {
                        // Missing from the destination: its tracks were already added along with
                        // its AddAction in GetStorageContentActions.
                        continue;
                    }
                    var playlistActions = GetPlaylistContentActions (destinationPlaylist, actualSourcePlaylist);
                    result.AddRange (playlistActions);
                }
                catch (SyncServiceOperationFailedException ex) {
                    // A playlist the service reports as not found is skipped; any other service
                    // failure propagates.
                    if (ex.ResponseCode != ResponseCodeType.PlaylistNotFound) {
                        throw;
                    }
                }
            }

            return result;
        }

        public IEnumerable<IAction> GetStorageContentActions (IRemoteStorage destinationStorage,
                                                              IRemoteStorage sourceStorage)
        {
            if (destinationStorage == null || sourceStorage == null) {
                throw new DiffSearcherException (DiffSearcherCode.NullStorage);
            }

            var result = new List<IAction> ();
            var destinationContentCollection = destinationStorage.GetItems ();
            // Keyed by Id, so two destination playlists with the same Id make ToDictionary throw
            // ArgumentException. Entries still in the dictionary after the source loop are the
            // ones to delete.
            var destinationPlaylistDictionary = destinationContentCollection
                .Where (destinationPlaylist => destinationPlaylist != null && destinationPlaylist.Id != Guid.Empty)
                .ToDictionary (destinationPlaylist => destinationPlaylist.Id);

            // add actions
            var sourceContentCollection = sourceStorage.GetItems ();
            foreach (var actualSourcePlaylist in sourceContentCollection) {
                if (actualSourcePlaylist == null || actualSourcePlaylist.Id == Guid.Empty) {
                    continue; // ignore invalid id's objects
                }

                // remove destination playlists what we find in source
                IRemotePlaylist actualDestinationPlaylist;
                // For example, destination {A "Rock", B} and source {A "Jazz", C} give Rename A to
                // "Jazz", Add C plus one Add per track of C, and Delete B.
                if (destinationPlaylistDictionary.TryGetValue (
                    actualSourcePlaylist.Id, out actualDestinationPlaylist)) {
                    if (actualSourcePlaylist.Name != actualDestinationPlaylist.Name) {
                        // The rename takes the source playlist's time, while the add below takes
                        // the source storage's time.
                        var timeStamp = GetLastModificationTime (actualSourcePlaylist);
                        var renamePlaylistAction = new RenamePlaylistAction (actualDestinationPlaylist.Id,
                                                                             actualSourcePlaylist.Name,
                                                                             timeStamp);
                        result.Add (renamePlaylistAction);
                    }
                    destinationPlaylistDictionary.Remove (actualDestinationPlaylist.Id);
                }
                else {
                    var timeStamp = GetLastModificationTime (sourceStorage);
                    // The storage Id is the container and the playlist Id is the item being added.
                    var addAction = new AddAction (destinationStorage.Id, actualSourcePlaylist.Id, timeStamp);
                    result.Add (addAction);

                    // The new playlist will carry the source Id, so its tracks are added under
                    // that Id.
                    var destinationPlaylistId = actualSourcePlaylist.Id;
                    var lastSourcePlaylistModificationTime = GetLastModificationTime (actualSourcePlaylist);
                    var items = actualSourcePlaylist.GetItems ()
                        .Where (sourceTrack => sourceTrack != null && sourceTrack.Id != Guid.Empty)
                        .Select (track => new AddAction (destinationPlaylistId, track.Id,
                                                         lastSourcePlaylistModificationTime));
                    result.AddRange (items);
                }
            }

            // remove actions
            var timeStampDelete = GetLastModificationTime (sourceStorage);
            // Select is lazy, but AddRange enumerates it at once, so the deletes reflect the
            // dictionary as it stands after the loop.
            var deleteActions = destinationPlaylistDictionary.Select (
                destinationPair => new DeleteAction (destinationStorage.Id, destinationPair.Key, timeStampDelete));
            result.AddRange (deleteActions);

            return result;
        }

        public IEnumerable<IAction> GetPlaylistContentActions (IRemotePlaylist destinationPlaylist,
                                                               IRemotePlaylist sourcePlaylist)
        {
            var result = new List<IAction> ();
            // add and delete actions
            var destinationPlaylistContent = destinationPlaylist != null
                                                 ? destinationPlaylist.GetItems ()
                                                 : new Collection<IRemoteTrack> ();
            var validDestinationPlaylistContent = destinationPlaylistContent
                .Where (destinationTrack => destinationTrack != null && destinationTrack.Id != Guid.Empty);
            // Duplicate destination track Ids make ToDictionary throw ArgumentException.
            var destinationPlaylistDictionary =
                validDestinationPlaylistContent.ToDictionary (destinationTrack => destinationTrack.Id);

            var sourcePlaylistContent = sourcePlaylist != null ? sourcePlaylist.GetItems () : new Collection<IRemoteTrack> ();
            foreach (var sourceTrack in sourcePlaylistContent) {

                if (sourceTrack != null && sourceTrack.Id != Guid.Empty) {
                    // Remove both tests for the track and consumes the match, so a track present
                    // on both sides is left alone. A second copy of the same Id in the source then
                    // gets an add. For example, destination [t1,t2] and source [t1,t3,t1] give Add
                    // t3, Add t1, then Delete t2.
                    if (destinationPlaylistDictionary.Remove (sourceTrack.Id)) {
                        continue;
                    }

                    // The time is read per track, so when the source time is unset, each add may
                    // get a slightly different clock time.
                    var timeStamp = GetLastModificationTime (sourcePlaylist);
                    // destinationPlaylist may be null here; the source playlist Id, which the
                    // destination shares, is then used for the add.
                    var addAction = new AddAction (destinationPlaylist != null ? destinationPlaylist.Id : sourcePlaylist.Id,
                                                   sourceTrack.Id, timeStamp);
                    result.Add (addAction);
                }
            }

            var timeStampDelete = GetLastModificationTime (sourcePlaylist);
            // When destinationPlaylist is null the dictionary is empty, so this lambda never runs
            // and its Id is never read.
            var deleteActions = destinationPlaylistDictionary.Select (destinationPair =>
                                                                      new DeleteAction (destinationPlaylist.Id,
                                                                                        destinationPair.Key,
                                                                                        timeStampDelete));
            result.AddRange (deleteActions);

            return result;
        }

        #region move actions

        public IEnumerable<IAction> GetMoveActions (IRemoteStorage destinationStorage, IRemoteStorage sourceStorage)
        {
            // Includes the track moves inside every playlist.
            var actions = GetStorageMoveActionsInternal (destinationStorage, sourceStorage, true);
            return actions;
        }

        public IEnumerable<IAction> GetStorageMoveActions (IRemoteStorage destinationStorage,
                                                           IRemoteStorage sourceStorage)
        {
            // Covers playlist order only; tracks inside playlists are not compared.
            var actions = GetStorageMoveActionsInternal (destinationStorage, sourceStorage, false);
            return actions;
        }

        public IEnumerable<IAction> GetPlaylistMoveActions (IRemotePlaylist destinationPlaylist,
                                                            IRemotePlaylist sourcePlaylist)
        {
            var result = new List<IAction> ();

            var destinationPlaylistContent = destinationPlaylist != null
                                                 ? destinationPlaylist.GetItems ()
                                                 : new Collection<IRemoteTrack> ();
            // A working copy that is reordered as moves are found, so each later index refers to
            // the order after the earlier moves.
            var newOrderDestinationPlaylistTracks = destinationPlaylistContent.ToArray ();

            var newOrderSourcePlaylistTracks = sourcePlaylist != null
                                                   ? sourcePlaylist.GetItems ()
                                                   : new Collection<IRemoteTrack> ();

            // Positions before currentIndex already hold the source's order.
            var currentIndex = 0;
            foreach (var sourceTrack in newOrderSourcePlaylistTracks) {
                if (sourceTrack == null || sourceTrack.Id == Guid.Empty) {
                    throw new DiffSearcherException (DiffSearcherCode.StoragesContentWasNotSynced);
                }

                var find = false;
                for (var i = 0;i < newOrderDestinationPlaylistTracks.Length;i++) {
                    if (newOrderDestinationPlaylistTracks[i] == null ||
                        newOrderDestinationPlaylistTracks[i].Id == Guid.Empty) {
                        throw new DiffSearcherException (DiffSearcherCode.StoragesContentWasNotSynced);
                    }

                    // Only a match at or after currentIndex counts, so an Id repeated in the
                    // source matches its next unplaced copy. After a match the loop goes on only
                    // to check the remaining entries for null or empty Ids.
                    if (!find && i >= currentIndex && sourceTrack.Id == newOrderDestinationPlaylistTracks[i].Id) {
                        if (currentIndex != i) {
                            if (currentIndex >= newOrderDestinationPlaylistTracks.Length) {
                                break;
                            }

                            // The working copy is swapped and a move from i to currentIndex is
                            // recorded. Example: destination [X,Y,Z], source [Z,X,Y]. Z at 2 gives
                            // a move from 2 to 0 and [Z,Y,X]; X at 2 gives a move from 2 to 1 and
                            // [Z,X,Y]; Y is already at 2, so there are two moves.
                            var trackTemp = newOrderDestinationPlaylistTracks[i];
                            newOrderDestinationPlaylistTracks[i] = newOrderDestinationPlaylistTracks[currentIndex];
                            newOrderDestinationPlaylistTracks[currentIndex] = trackTemp;

                            var timeStamp = GetLastModificationTime (sourcePlaylist);
                            var moveAction = new MoveAction (destinationPlaylist.Id,
                                                             i,
                                                             currentIndex,
                                                             timeStamp,
                                                             sourceTrack.Id);

                            result.Add (moveAction);
                        }

                        find = true;
                    }
                }

                // A source track with no unplaced match means the two sides differ. Destination
                // tracks beyond the source's count are left at the end without error.
                if (!find) {
                    throw new DiffSearcherException (DiffSearcherCode.StoragesContentWasNotSynced);
                }

                currentIndex++;
            }

            return result;
        }

        private IEnumerable<IAction> GetStorageMoveActionsInternal (IRemoteStorage destinationStorage,
                                                                    IRemoteStorage sourceStorage,
                                                                    bool generateNestedActions)
        {
            if (destinationStorage == null || sourceStorage == null) {
                throw new DiffSearcherException (DiffSearcherCode.NullStorage);
            }

            var result = new List<IAction> ();
            var destinationPlaylists = destinationStorage.GetItems ();
            var newOrderDestinationPlaylists = destinationPlaylists.ToArray ();
            var newOrderSourcePlaylists = sourceStorage.GetItems ();

            var currentIndex = 0;
            // Uses the same placement scheme as GetPlaylistMoveActions, applied to playlists,
            // except that the search stops at the first Id match at any index.
            foreach (var actualSourcePlaylist in newOrderSourcePlaylists) {
                if (actualSourcePlaylist == null || actualSourcePlaylist.Id == Guid.Empty) {
                    throw new DiffSearcherException (DiffSearcherCode.StoragesContentWasNotSynced);
                }

                IRemotePlaylist actualDestinationPlaylist = null;
                for (var i = 0;i < newOrderDestinationPlaylists.Length;i++) {
                    if (newOrderDestinationPlaylists[i] == null || newOrderDestinationPlaylists[i].Id == Guid.Empty) {
                        throw new DiffSearcherException (DiffSearcherCode.StoragesContentWasNotSynced);
                    }

                    if (actualSourcePlaylist.Id == newOrderDestinationPlaylists[i].Id) {
                        if (currentIndex != i) {
                            if (currentIndex >= newOrderDestinationPlaylists.Length) {
                                break;
                            }

                            var trackTemp = newOrderDestinationPlaylists[i];
                            newOrderDestinationPlaylists[i] = newOrderDestinationPlaylists[currentIndex];
                            newOrderDestinationPlaylists[currentIndex] = trackTemp;

                            var timeStamp = GetLastModificationTime (sourceStorage);
                            var moveAction = new MoveAction (destinationStorage.Id,
                                                             i,
                                                             currentIndex,
                                                             timeStamp,
                                                             actualSourcePlaylist.Id);

                            result.Add (moveAction);
                        }

                        // After any swap the matched playlist sits at currentIndex, so this is the
                        // destination counterpart of actualSourcePlaylist.
                        actualDestinationPlaylist = newOrderDestinationPlaylists[currentIndex];
                        break;
                    }
                }

                // Still null when no destination playlist had the source Id.
                if (actualDestinationPlaylist == null) {
                    throw new DiffSearcherException (DiffSearcherCode.StoragesContentWasNotSynced);
                }

                if (generateNestedActions) {
                    // Each playlist's track moves follow that playlist's own move in the result.
                    var nestedActions = GetPlaylistMoveActions (actualDestinationPlaylist, actualSourcePlaylist);
                    result.AddRange (nestedActions);
                }

                currentIndex++;
            }

            return result;
        }

        #endregion

        private DateTime GetLastModificationTime (IRemoteObject obj)
        {
            // DateTime.MinValue is treated as never set.
            if (obj != null && obj.LastModificationTime != DateTime.MinValue) {
                return obj.LastModificationTime;
            }

            // The fallback is read anew on every call.
            return DeltaClock.Instance.GetCurrentDateTime ().DateTime;
        }
    }
}

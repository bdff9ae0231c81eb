/*
 * Watches a local PlaylistStorage and turns user edits into sync actions appended to an ActionLog.
 * The constructor subscribes to the storage's playlist collection and to each existing playlist's
 * property and track events. LocalPlaylistsCollectionChanged hooks or unhooks playlists added or
 * removed later. Each handler maps one collection or property change to an AddAction,
 * DeleteAction, MoveAction or RenamePlaylistAction stamped with DeltaClock time, first giving
 * unidentified items a new Guid. Nothing is written while IsEnabled is false, which is its
 * starting value, but subscriptions are still kept up.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using SolraVio.Clock;
using SolraVio.PlaylistSync.SyncLogic.Actions;
using SolraVio.PlaylistSync.SyncLogic.PlaylistActions;
using SolraVio.Playback.Playlists;

namespace SolraVio.PlaylistSync.SyncLogic
{
    internal class StorageController
    {
        private bool _isEnabled;

        /// <summary>
        /// Storage is assigned before AttachToStorage because attaching reads it. Null arguments
        /// throw ArgumentException carrying the parameter name.
        /// </summary>
        public StorageController(PlaylistStorage storage, ActionLog actionLog)
        {
            if (storage == null)
            {
                throw new ArgumentException("storage");
            }
            if (actionLog == null)
            {
                throw new ArgumentException("actionLog");
            }
            Storage = storage;
            AttachToStorage();

            ActionLog = actionLog;
        }

        public PlaylistStorage Storage { get; private set; }

        public ActionLog ActionLog { get; private set; }

        /// <summary>
        /// Changing this only gates logging and Id assignment. It adds or removes no event
        /// subscription.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (value == _isEnabled)
                {
                    return;
                }
                _isEnabled = value;
            }
        }

        private void AttachToStorage()
        {
            Storage.Playlists.CollectionChanged += LocalPlaylistsCollectionChanged;

            foreach (Playlist playlist in Storage.Playlists)
            {
                AttachToPlaylist(playlist);
            }
        }

        private void AttachToPlaylist(Playlist playlist)
        {
            playlist.PropertyChanged += PlaylistPropertyChanged;
            playlist.Tracks.CollectionChanged += TracksCollectionChanged;
        }

        private void DeAttachFromPlaylist(Playlist playlist)
        {
            playlist.PropertyChanged -= PlaylistPropertyChanged;
            playlist.Tracks.CollectionChanged -= TracksCollectionChanged;
        }

        /// <summary>
        /// Only the first item of the change is examined, and NewItems is preferred over OldItems.
        /// Example: removing track T from playlist P raises Remove with OldItems [T]. P's id comes
        /// from T.Playlist or, failing that, from the sender's Owner, and DeleteAction(P.Id, T.Id,
        /// now) is logged. Replace and Reset produce no action.
        /// </summary>
        private void TracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsEnabled)
            {
                PlaylistTrack collectionTypeElement;
                if (e.NewItems != null)
                {
                    collectionTypeElement = e.NewItems[0] as PlaylistTrack;
                }
                else if (e.NewItems == null && e.OldItems != null)
                {
                    collectionTypeElement = e.OldItems[0] as PlaylistTrack;
                }
                else
                {
                    return;
                }

                if (collectionTypeElement != null)
                {
                    Guid ownerId;
                    Playlist owner = collectionTypeElement.Playlist;
                    if (owner != null)
                    {
                        ownerId = owner.Id;
                    }
                    else
                    {
                        var ownedObj = sender as IOwnedObject;
                        if (ownedObj != null)
                        {
                            Playlist ownerPlaylist = ownedObj.Owner as Playlist;
                            if (ownerPlaylist != null)
                            {
                                ownerId = ownerPlaylist.Id;
                            }
                            else
                            {
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }

                    // A track without an id gets one here before logging, so later actions on it
                    // use the same id. With no owner id, nothing is logged.
                    if (ownerId != Guid.Empty && collectionTypeElement.Id == Guid.Empty)
                    {
                        collectionTypeElement.Id = Guid.NewGuid();
                    }
                    else if (ownerId == Guid.Empty)
                    {
                        return;
                    }

                    if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        DeleteAction action = new DeleteAction(ownerId, collectionTypeElement.Id, GetTime());
                        WriteToActionLog(action);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Move)
                    {
                        MoveAction action = new MoveAction(ownerId, e.OldStartingIndex, e.NewStartingIndex, GetTime(), collectionTypeElement.Id);
                        WriteToActionLog(action);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        AddAction action = new AddAction(ownerId, collectionTypeElement.Id, GetTime());
                        WriteToActionLog(action);
                    }
                }
            }
        }

        /// <summary>
        /// Only Name changes are logged, and only while the storage itself has an id.
        /// </summary>
        private void PlaylistPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsEnabled)
            {
                if (e.PropertyName == "Name")
                {
                    Playlist playlist = sender as Playlist;
                    if (playlist != null)
                    {
                        if (Storage.Id != Guid.Empty && playlist.Id == Guid.Empty)
                        {
                            playlist.Id = Guid.NewGuid();
                        }
                        else if (Storage.Id == Guid.Empty)
                        {
                            return;
                        }

                        RenamePlaylistAction renamePlaylistAction = new RenamePlaylistAction(playlist.Id, playlist.Name, GetTime());
                        WriteToActionLog(renamePlaylistAction);
                    }
                }
            }
        }

        /// <summary>
        /// The sender must be owned by a PlaylistStorage with a non-empty id, or the change is
        /// ignored entirely, including the hooking of handlers below. Hooking runs even while
        /// IsEnabled is false, so playlists added while logging is off are still watched once it is
        /// turned on.
        /// </summary>
        private void LocalPlaylistsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Playlist playlist;
            if (e.NewItems != null)
            {
                playlist = e.NewItems[0] as Playlist;
            }
            else if (e.NewItems == null && e.OldItems != null)
            {
                playlist = e.OldItems[0] as Playlist;
            }
            else
            {
                return;
            }

            if (playlist != null)
            {
                var ownedObj = sender as IOwnedObject;
                if (ownedObj != null)
                {
                    var ownerStorage = ownedObj.Owner as PlaylistStorage;
                    if (ownerStorage == null || ownerStorage.Id == Guid.Empty)
                    {
                        return;
                    }

                }
                else
                {
                    return;
                }

                if (IsEnabled)
                {
                    if (Storage.Id != Guid.Empty && playlist.Id == Guid.Empty)
                    {
                        playlist.Id = Guid.NewGuid();
                    }
                    else if (Storage.Id == Guid.Empty)
                    {
                        return;
                    }
                }

                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    DeleteAction action = new DeleteAction(Storage.Id, playlist.Id, GetTime());
                    WriteToActionLog(action);
                    // Detaching stops a removed playlist's later changes from being logged.
                    DeAttachFromPlaylist(playlist);
                }
                else if (e.Action == NotifyCollectionChangedAction.Move)
                {
                    // Playlist moves carry no element id, so the MoveAction keeps Guid.Empty and
                    // is replayed by indices only.
                    MoveAction action = new MoveAction(Storage.Id, e.OldStartingIndex, e.NewStartingIndex, GetTime());
                    WriteToActionLog(action);
                }
                else if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    AddAction action = new AddAction(Storage.Id, playlist.Id, GetTime());
                    WriteToActionLog(action);
                    // Attaching after the add lets later renames and track edits of this playlist
                    // reach the log.
                    AttachToPlaylist(playlist);
                }
                else if (e.Action == NotifyCollectionChangedAction.Replace)
                {
                    // Replace logs nothing. It only moves the event handlers from the old playlist
                    // to the new one taken from NewItems.
                    Playlist oldPlaylist = e.OldItems != null ? e.OldItems[0] as Playlist : null;
                    if (oldPlaylist != null)
                    {
                        DeAttachFromPlaylist(oldPlaylist);
                    }
                    AttachToPlaylist(playlist);
                }
            }
        }

        private void WriteToActionLog(IAction action)
        {
            if (IsEnabled)
            {
                ActionLog.AppendAction(action);
            }
        }

        /// <summary>
        /// Uses the DateTime part of the shared DeltaClock's current value as the action timestamp,
        /// which ActionsMerger compares to settle conflicts.
        /// </summary>
        private DateTime GetTime()
        {
            return DeltaClock.Instance.GetCurrentDateTime().DateTime;
        }
    }
}

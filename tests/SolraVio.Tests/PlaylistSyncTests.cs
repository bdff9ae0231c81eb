/*
 * Exercises the playlist sync stack against an in-process SyncPlaylistService. Accounts are
 * created and confirmed through the link the service records in Mails, and a Manager logs in to
 * each. PlaylistSyncService writes to the remote storage only between Lock and Unlock, and
 * SyncController reconciles a local PlaylistStorage with the service in timed passes. ActionLog
 * and ActionsMerger are also checked on their own. Manager operations finish through its Completed
 * or ErrorOccured events, so every account step goes through Run. The controller test starts
 * DeltaClock on a fresh registry key before syncing, and stops it and deletes the key afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using SolraVio.Clock;
using SolraVio.Playback.Playlists;
using SolraVio.PlaylistSync.AccountManagement;
using SolraVio.PlaylistSync.LocalWrappers;
using SolraVio.PlaylistSync.PlaylistsSyncService;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.ServiceClient;
using SolraVio.PlaylistSync.SyncLogic;
using SolraVio.PlaylistSync.SyncLogic.Actions;
using SolraVio.PlaylistSync.SyncLogic.PlaylistActions;
using SyncPlaylistMySql.WCFService.Entities;
using SyncService;
using Xunit;

namespace SolraVio.Tests
{
    // DeltaClock is one per process and ClockTests starts and stops it: sharing ClockTests' default
    // collection keeps the two classes from running at the same time.
    [Collection("DeltaClock")]
    public class PlaylistSyncTests
    {
        #region Helpers

        /// <summary>
        /// Every account these tests create and log in to uses this one password; the failing-login
        /// check sends a different one.
        /// </summary>
        private const string Password = "5f933566e6a228758725650790720349";

        /// <summary>
        /// Runs one Manager operation and returns the error it reported, or null.
        /// </summary>
        private static Exception Run(Manager manager, Action operation)
        {
            // Written only by the ErrorOccured handler, and read after the wait, so null means
            // Completed fired first.
            Exception error = null;
            // Set by either handler, so the wait below ends on success or on failure alike.
            using (var done = new ManualResetEventSlim())
            {
                EventHandler completed = (s, e) => done.Set();
                Manager.ErrorEventHandler failed = (s, e) => { error = e; done.Set(); };
                // Both handlers are attached before the operation starts, so an event raised
                // before the operation returns is still seen.
                manager.Completed += completed;
                manager.ErrorOccured += failed;
                try
                {
                    operation();
                    // Waits up to ten seconds; if neither event fires, this assertion fails the
                    // test instead of letting it hang.
                    Assert.True(done.Wait(10000));
                }
                finally
                {
                    // Both handlers are removed before the event is disposed, so a later Run on
                    // the same Manager only sees its own completion.
                    manager.Completed -= completed;
                    manager.ErrorOccured -= failed;
                }
            }
            return error;
        }

        /// <summary>
        /// Creates and confirms an account, as the user following the mailed link.
        /// </summary>
        private static string CreateAccount(SyncPlaylistService service)
        {
            // A new random login per call keeps accounts from colliding within one service or
            // between tests; format N gives 32 hex digits with no hyphens.
            var login = Guid.NewGuid().ToString("N") + "@example.org";
            var manager = new Manager(new ConnectionProvider(service));
            Assert.Null(Run(manager, () => manager.CreateAccount(login, Password)));
            // The service keeps the mailed link keyed by login; the confirmation code is whatever
            // follows "code=".
            var link = service.Mails[login];
            // IndexOf finds the start of "code=", and adding 5 skips those five characters: for a
            // link ending "?code=abc", the code passed on is "abc".
            service.Confirm(login, link.Substring(link.IndexOf("code=") + 5));
            return login;
        }

        /// <summary>
        /// Each call builds its own Manager and ConnectionProvider, so logging in twice with one
        /// login gives two separate sessions, each with its own token.
        /// </summary>
        private static Manager LogIn(SyncPlaylistService service, string login)
        {
            var manager = new Manager(new ConnectionProvider(service));
            Assert.Null(Run(manager, () => manager.Login(login, Password)));
            return manager;
        }

        /// <summary>
        /// Remote writes are refused outside a lock (see the WriteOperationOnUnlockedToken check),
        /// and the finally unlocks even when the change throws.
        /// </summary>
        private static void Locked(IRemoteStorage storage, Action change)
        {
            storage.Lock();
            try
            {
                change();
            }
            finally
            {
                storage.Unlock();
            }
        }

        /// <summary>
        /// The playlist is appended at the end of the storage (index Count) before its tracks are
        /// added, and tracks go in at the end in argument order; callers must hold the lock unless
        /// they expect the write to be refused.
        /// </summary>
        private static IRemotePlaylist AddRemote(IRemotePlaylistsService sync, string name, params string[] tracks)
        {
            var playlist = sync.Factory.CreatePlaylist(Guid.NewGuid());
            playlist.Name = name;
            sync.RemotePlaylistStorage.Insert(sync.RemotePlaylistStorage.Count, playlist);
            foreach (var name2 in tracks)
            {
                var track = sync.Factory.CreateTrack(Guid.NewGuid());
                track.Name = name2;
                playlist.Insert(playlist.Count, track);
            }
            return playlist;
        }

        /// <summary>
        /// Every track gets the same artist, album year 2001 and a 200-second duration, which the
        /// controller test reads back from the service after the push.
        /// </summary>
        private static Playlist AddLocal(PlaylistStorage storage, string name, params string[] tracks)
        {
            var playlist = new Playlist { Name = name };
            foreach (var track in tracks)
            {
                playlist.Tracks.Add(new PlaylistTrack { Name = track, ArtistName = "Artist", AlbumYear = 2001, Duration = TimeSpan.FromSeconds(200) });
            }
            storage.Playlists.Add(playlist);
            return playlist;
        }

        /// <summary>
        /// Renders playlists sorted by name, with tracks in service order, as "Name:t1,t2;Name:t3",
        /// for example "L1:a,b;L2:c". The format matches LocalView, so one expected string checks
        /// both sides.
        /// </summary>
        private static string RemoteView(SyncPlaylistService service, string token)
        {
            return string.Join(";", service.GetPlaylists(token).Entry.OrderBy(x => x.Name).Select(x =>
                x.Name + ":" + string.Join(",", service.GetTracks(token, x.Guid).Entry.Select(t => t.Name))));
        }

        private static string LocalView(PlaylistStorage storage)
        {
            return string.Join(";", storage.Playlists.OrderBy(x => x.Name).Select(x =>
                x.Name + ":" + string.Join(",", x.Tracks.Select(t => t.Name))));
        }

        /// <summary>
        /// ActionLog.Bind receives this table to rebuild entries read back from its file; the keys
        /// are the names of the four action types the persistence test writes.
        /// </summary>
        private static ActionFactory Factory()
        {
            return new ActionFactory(new Dictionary<string, Func<IAction>>
            {
                { "AddAction", () => new AddAction() },
                { "DeleteAction", () => new DeleteAction() },
                { "MoveAction", () => new MoveAction() },
                { "RenamePlaylistAction", () => new RenamePlaylistAction() }
            });
        }

        #endregion

        /// <summary>
        /// A wrong password must fail with BadPassword and leave the manager logged out. A good one
        /// starts the private token-check timer, which logout stops while the service drops the
        /// token. Once the account is deleted, a new login fails with UserNotFound.
        /// </summary>
        [Fact]
        public void AccountsCreateLogInLogOutAndDelete()
        {
            var service = new SyncPlaylistService();
            var login = CreateAccount(service);
            var manager = new Manager(new ConnectionProvider(service));

            var error = Run(manager, () => manager.Login(login, "wrong"));
            Assert.Equal(ResponseCodeType.BadPassword, Assert.IsType<SyncServiceOperationFailedException>(error).ResponseCode);
            Assert.False(manager.IsLoggedIn);

            Assert.Null(Run(manager, () => manager.Login(login, Password)));
            Assert.True(manager.IsLoggedIn);
            Assert.Equal(login, manager.UserLogin);
            // Reads the private field by name through reflection; if the field is renamed,
            // GetValue gets a null FieldInfo and this line throws.
            var timer = (System.Timers.Timer)typeof(Manager).GetField("_checkTokenIsValidTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(manager);
            Assert.True(timer.Enabled);
            Assert.Equal(ResponseCodeType.Ok, service.GetLastModificationTime(manager.Token).Code);

            // Kept so the service can be asked about it after logout.
            var token = manager.Token;
            Assert.Null(Run(manager, manager.Logout));
            Assert.False(manager.IsLoggedIn);
            Assert.False(timer.Enabled);
            Assert.Equal(ResponseCodeType.TokenIsInvalid, service.GetLastModificationTime(token).Code);

            Assert.Null(Run(manager, () => manager.Login(login, Password)));
            Assert.Null(Run(manager, manager.DeleteAccount));
            Assert.False(manager.IsLoggedIn);
            error = Run(manager, () => manager.Login(login, Password));
            Assert.Equal(ResponseCodeType.UserNotFound, Assert.IsType<SyncServiceOperationFailedException>(error).ResponseCode);
        }

        [Fact]
        public void RemoteStorageChangesReachTheService()
        {
            var service = new SyncPlaylistService();
            var manager = LogIn(service, CreateAccount(service));
            var sync = new PlaylistSyncService(new ConnectionProvider(service), manager);
            var storage = sync.RemotePlaylistStorage;

            // Before any Lock, the very first Insert is refused.
            var denied = Assert.Throws<SyncServiceOperationFailedException>(() => AddRemote(sync, "Unlocked"));
            Assert.Equal(ResponseCodeType.WriteOperationOnUnlockedToken, denied.ResponseCode);

            // Trace: First holds a,b,c. Inserting d at 1 gives a,d,b,c; Move(0,3) gives d,b,c,a;
            // removing b gives d,c,a. The storage is First,Second, and Move(0,1) makes it
            // Second,First; Third is added and removed again. The service must hold Second and
            // Renamed, with d,c,a.
            Locked(storage, () =>
            {
                var first = AddRemote(sync, "First", "a", "b", "c");
                AddRemote(sync, "Second");
                var track = sync.Factory.CreateTrack(Guid.NewGuid());
                track.Name = "d";
                track.ArtistName = "Artist";
                track.Duration = TimeSpan.FromSeconds(95);
                first.Insert(1, track);
                first.Move(0, 3);
                first.Remove(first.GetItems().First(x => x.Name == "b"));
                first.Name = "Renamed";
                storage.Move(0, 1);
                var third = AddRemote(sync, "Third");
                storage.Remove(third.Id);
            });

            var playlists = service.GetPlaylists(manager.Token).Entry;
            Assert.Equal(new[] { "Second", "Renamed" }, playlists.Select(x => x.Name));
            var tracks = service.GetTracks(manager.Token, playlists[1].Guid).Entry;
            Assert.Equal(new[] { "d", "c", "a" }, tracks.Select(x => x.Name));
            // The service stores the duration as whole seconds, so the 95-second TimeSpan comes
            // back as 95.
            Assert.Equal(95, tracks[0].Duration);
            Assert.Equal("Artist", tracks[0].ArtistName);
        }

        [Fact]
        public void SyncControllerCarriesChangesBothWays()
        {
            // A unique key per run keeps the clock's registry state apart from other runs.
            var keyName = @"Software\SolraVioTests\PlaylistSync" + Guid.NewGuid().ToString("N");
            var key = Registry.CurrentUser.CreateSubKey(keyName);
            // The host starts the clock; no time to spend on NTP here, so it falls back at once.
            DeltaClock.Start(key, 0);
            SyncController controller = null;
            try
            {
                var service = new SyncPlaylistService();
                var login = CreateAccount(service);
                var manager = LogIn(service, login);
                // A second session on the same account plays the other side: it seeds and later
                // changes the remote playlists.
                var other = LogIn(service, login);
                var otherSync = new PlaylistSyncService(new ConnectionProvider(service), other);
                var remote = otherSync.RemotePlaylistStorage;
                Locked(remote, () =>
                {
                    AddRemote(otherSync, "R1", "r1");
                    AddRemote(otherSync, "R2", "r2");
                });

                var local = new PlaylistStorage { Id = Guid.NewGuid() };
                var l1 = AddLocal(local, "L1", "a", "b");
                var l2 = AddLocal(local, "L2", "c");

                controller = new SyncController(local, new PlaylistSyncService(new ConnectionProvider(service), manager));
                // A LastSyncTime change marks a finished sync pass, and an IsRunning change marks
                // a start or stop; each releases its own semaphore.
                var passes = new SemaphoreSlim(0);
                var stopped = new SemaphoreSlim(0);
                var errors = new List<Exception>();
                controller.OnError += (s, e) => errors.Add(e);
                controller.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "LastSyncTime")
                    {
                        passes.Release();
                    }
                    else if (e.PropertyName == "IsRunning")
                    {
                        stopped.Release();
                    }
                };

                controller.Start();
                // The first pass must merge both sides. If it times out, the failure message lists
                // the errors the controller reported.
                Assert.True(passes.Wait(30000), string.Join("\n", errors));
                Assert.Equal("L1:a,b;L2:c;R1:r1;R2:r2", RemoteView(service, other.Token));
                Assert.Equal("L1:a,b;L2:c;R1:r1;R2:r2", LocalView(local));
                // The local playlist's Id is used as its remote Guid, so the pushed copy is found
                // under l1.Id.
                var pushed = service.GetTracks(other.Token, l1.Id.ToString()).Entry[0];
                Assert.Equal(new object[] { "Artist", 2001, 200 }, new object[] { pushed.ArtistName, pushed.AlbumYear, pushed.Duration });

                // Drains any IsRunning signal left over from Start, so the next wait counts only
                // the Stop.
                stopped.Wait(0);
                controller.Stop();
                Assert.True(stopped.Wait(5000));
                controller.Start();

                // Through the other session, R1 is renamed and R2 deleted on the service.
                Locked(remote, () =>
                {
                    remote.GetItems().First(x => x.Name == "R1").Name = "R1 there";
                    remote.Remove(remote.GetItems().First(x => x.Name == "R2"));
                });
                // Remote changes first: a remote re-add of L2 carries the remote storage's time.
                Thread.Sleep(100);
                // Local edits: L1 is renamed, L2 is deleted, and track e is added to the local
                // copy of R1.
                l1.Name = "L1 here";
                local.Playlists.Remove(l2);
                local.Playlists.First(x => x.Name == "R1").Tracks.Add(new PlaylistTrack { Name = "e" });

                // After the next pass both sides must agree. L2 and R2 are gone, both renames
                // hold, and R1 keeps r1 with the local e appended.
                Assert.True(passes.Wait(30000), string.Join("\n", errors));
                Assert.Equal("L1 here:a,b;R1 there:r1,e", RemoteView(service, other.Token));
                Assert.Equal("L1 here:a,b;R1 there:r1,e", LocalView(local));
                Assert.Empty(errors);
            }
            finally
            {
                // Null when setup failed before the controller was built; the clock is stopped and
                // the key deleted in any case.
                if (controller != null)
                {
                    controller.Stop();
                }
                DeltaClock.Stop();
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
            }
        }

        /// <summary>
        /// Inside a second lock, Count must report the one playlist on the service, and a track
        /// removal must show at once in that playlist's items.
        /// </summary>
        [Fact]
        public void LockedStorageCountsAndCachesWhatTheServiceHolds()
        {
            var service = new SyncPlaylistService();
            var manager = LogIn(service, CreateAccount(service));
            var sync = new PlaylistSyncService(new ConnectionProvider(service), manager);
            var storage = sync.RemotePlaylistStorage;
            Locked(storage, () => AddRemote(sync, "P", "a", "b"));

            Locked(storage, () =>
            {
                Assert.Equal(1, storage.Count);
                var playlist = storage.GetItems().Single();
                playlist.Remove(playlist.GetItems().First(x => x.Name == "a"));
                Assert.Equal(new[] { "b" }, playlist.GetItems().Select(x => x.Name));
            });
        }

        /// <summary>
        /// LocalStorageWrapper refuses to remove the only playlist: the throw must be exactly
        /// Exception, and the playlist must still be the single one in the storage.
        /// </summary>
        [Fact]
        public void TheLocalStorageKeepsItsLastPlaylist()
        {
            var local = new PlaylistStorage();
            var only = AddLocal(local, "L1", "a");

            Assert.Throws<Exception>(() => new LocalStorageWrapper(local).Remove(only.Id));
            Assert.Same(only, Assert.Single(local.Playlists));
        }

        /// <summary>
        /// The log holds a rename at 10:00:00 and a delete at 10:00:02; a rename stamped 10:00:01
        /// is refused with ArgumentException, and both earlier entries stay.
        /// </summary>
        [Fact]
        public void ActionLogKeepsItsEntriesWhenAnOlderActionIsRefused()
        {
            var playlist = Guid.NewGuid();
            var time = new DateTime(2020, 5, 1, 10, 0, 0);
            var log = new ActionLog();
            log.AppendAction(new RenamePlaylistAction(playlist, "a", time));
            log.AppendAction(new DeleteAction(Guid.NewGuid(), Guid.NewGuid(), time.AddSeconds(2)));

            Assert.Throws<ArgumentException>(() => log.AppendAction(new RenamePlaylistAction(playlist, "b", time.AddSeconds(1))));
            Assert.Equal(2, log.Actions.Count());
        }

        [Fact]
        public void ActionLogKeepsPendingActionsInItsFile()
        {
            // A unique temp file per run; the finally deletes it even if an assertion fails.
            var path = Path.Combine(Path.GetTempPath(), "actionlog-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var container = Guid.NewGuid();
                var element = Guid.NewGuid();
                var time = new DateTime(2020, 5, 1, 10, 0, 0);
                var log = new ActionLog();
                // After Bind, each append is written to the file, so a fresh log bound to the same
                // path reads back the four actions with their types, timestamps and fields.
                log.Bind(path, Factory());
                log.AppendAction(new AddAction(container, element, time));
                log.AppendAction(new MoveAction(container, 0, 2, time.AddSeconds(1), element));
                log.AppendAction(new RenamePlaylistAction(container, "Name", time.AddSeconds(2)));
                log.AppendAction(new DeleteAction(container, Guid.NewGuid(), time.AddSeconds(3)));
                Assert.True(File.Exists(path));

                var reloaded = new ActionLog();
                reloaded.Bind(path, Factory());
                var actions = reloaded.Actions.ToList();
                Assert.Equal(new[] { typeof(AddAction), typeof(MoveAction), typeof(RenamePlaylistAction), typeof(DeleteAction) }, actions.Select(x => x.GetType()));
                Assert.Equal(log.Actions.Select(x => x.TimeStamp), actions.Select(x => x.TimeStamp));
                var move = (MoveAction)actions[1];
                Assert.Equal(new object[] { container, element, 0, 2 }, new object[] { move.ContainerId, move.ElementId, move.FromIndex, move.ToIndex });
                Assert.Equal("Name", ((RenamePlaylistAction)actions[2]).NewName);

                // The removal made through the reloaded log is written to the file too, so a third
                // log finds three actions.
                reloaded.RemoveAction(actions[0]);
                var third = new ActionLog();
                third.Bind(path, Factory());
                Assert.Equal(3, third.Actions.Count());
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Merge(first, second) returns NeedRemoveBase when the first action is the later one, and
        /// NeedIgnoreTarget when the first is the earlier one.
        /// </summary>
        [Fact]
        public void ActionsMergerDecidesBetweenTwoActionsOnOneElement()
        {
            var merger = ActionsMerger.Instance;
            var storage = Guid.NewGuid();
            var playlist = Guid.NewGuid();
            var track = Guid.NewGuid();
            var early = new DateTime(2020, 1, 1);
            var late = early.AddMinutes(1);

            // A delete against an add of the same element: the later one wins.
            Assert.Equal(ActionMergeResult.NeedRemoveBase, merger.Merge(new DeleteAction(storage, playlist, late), new AddAction(storage, playlist, early)));
            // Here the delete is earlier than the add, so it is the one ignored.
            Assert.Equal(ActionMergeResult.NeedIgnoreTarget, merger.Merge(new DeleteAction(storage, playlist, early), new AddAction(storage, playlist, late)));
            Assert.Equal(ActionMergeResult.NeedIgnoreTarget, merger.Merge(new AddAction(storage, playlist, early), new DeleteAction(storage, playlist, late)));
            Assert.Equal(ActionMergeResult.NeedRemoveBase, merger.Merge(new AddAction(storage, playlist, late), new DeleteAction(storage, playlist, early)));

            // A deleted playlist against a change inside it.
            Assert.Equal(ActionMergeResult.NeedIgnoreTarget, merger.Merge(new DeleteAction(storage, playlist, early), new AddAction(playlist, track, late)));
            Assert.Equal(ActionMergeResult.NoConfilcts, merger.Merge(new DeleteAction(storage, playlist, late), new AddAction(playlist, track, early)));
            Assert.Equal(ActionMergeResult.NeedIgnoreTarget, merger.Merge(new AddAction(playlist, track, early), new DeleteAction(storage, playlist, late)));

            // Renames of one playlist: the later wins; a rename against a delete of the playlist.
            Assert.Equal(ActionMergeResult.NeedIgnoreTarget, merger.Merge(new RenamePlaylistAction(playlist, "a", early), new RenamePlaylistAction(playlist, "b", late)));
            Assert.Equal(ActionMergeResult.NeedRemoveBase, merger.Merge(new RenamePlaylistAction(playlist, "a", late), new RenamePlaylistAction(playlist, "b", early)));
            Assert.Equal(ActionMergeResult.NeedIgnoreTarget, merger.Merge(new DeleteAction(storage, playlist, early), new RenamePlaylistAction(playlist, "b", late)));
            Assert.Equal(ActionMergeResult.NeedRemoveBase, merger.Merge(new RenamePlaylistAction(playlist, "a", late), new DeleteAction(storage, playlist, early)));

            // Different elements, and two deletes, never conflict.
            var another = Guid.NewGuid();
            Assert.Equal(ActionMergeResult.NoConfilcts, merger.Merge(new DeleteAction(storage, another, early), new RenamePlaylistAction(playlist, "b", late)));
            Assert.Equal(ActionMergeResult.NoConfilcts, merger.Merge(new RenamePlaylistAction(another, "a", late), new DeleteAction(storage, playlist, early)));
            Assert.Equal(ActionMergeResult.NoConfilcts, merger.Merge(new AddAction(storage, playlist, early), new DeleteAction(playlist, track, late)));
            Assert.Equal(ActionMergeResult.NoConfilcts, merger.Merge(new DeleteAction(storage, playlist, late), new DeleteAction(storage, playlist, early)));

            // The log applies the decision: the newer delete replaces the add.
            var log = new ActionLog();
            log.AppendAction(new AddAction(storage, playlist, early));
            log.AppendAction(new DeleteAction(storage, playlist, late));
            Assert.IsType<DeleteAction>(Assert.Single(log.Actions));
        }
    }
}

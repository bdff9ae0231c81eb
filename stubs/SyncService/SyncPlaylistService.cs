// Stand-in for the maker's playlist sync service (the WCF service behind ISyncPlaylistService):
// keeps accounts, tokens, the write lock and each account's ordered playlists and tracks in
// memory. Entities pass through the DataContractSerializer on the way in and out, as they would
// over the wire.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SyncPlaylistMySql.WCFService.Entities;
using SyncPlaylistMySql.WCFService.Infrastructure;
using Playlist = SyncPlaylistMysql.Domain.Entities.Playlist;
using Track = SyncPlaylistMysql.Domain.Entities.Track;
using User = SyncPlaylistMysql.Domain.Entities.User;

namespace SyncService
{
    /// <summary>
    /// An in-memory playlist sync service. Reads need a valid token; writes to playlists and
    /// tracks, and deleting the account, also need the account's lock held by that token.
    /// </summary>
    public class SyncPlaylistService : ISyncPlaylistService
    {
        #region Nested types

        private class Account
        {
            public User User;
            public string ConfirmCode;
            public string LockToken;
            public readonly List<Playlist> Playlists = new List<Playlist>();
            public readonly List<Track> Tracks = new List<Track>();
        }

        #endregion

        #region Fields

        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _tokens = new Dictionary<string, Account>();
        private readonly Dictionary<string, string> _mails = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Properties

        /// <summary>
        /// The last mail "sent" to each login (the confirmation link, or the recovered password).
        /// </summary>
        public IDictionary<string, string> Mails
        {
            get
            {
                lock (_syncRoot)
                {
                    return new Dictionary<string, string>(_mails, StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        #endregion

        #region Accounts

        /// <summary>
        /// Opens a session: a new token for a confirmed user with the right password.
        /// </summary>
        public ResponseMessageToken Login(string login1, string password)
        {
            lock (_syncRoot)
            {
                Account account;
                if (login1 == null || !_accounts.TryGetValue(login1, out account))
                {
                    return new ResponseMessageToken { Code = ResponseCodeType.UserNotFound };
                }
                if (account.User.Password != password)
                {
                    return new ResponseMessageToken { Code = ResponseCodeType.BadPassword };
                }
                if (account.User.IsConfirmed != 1)
                {
                    return new ResponseMessageToken { Code = ResponseCodeType.EmailNotConfirmed };
                }
                var token = Guid.NewGuid().ToString();
                _tokens.Add(token, account);
                return new ResponseMessageToken { Code = ResponseCodeType.Ok, Entry = new Token { Guid = token } };
            }
        }

        /// <summary>
        /// The user of the token with the number of playlists, without the password.
        /// </summary>
        public ResponseMessageUser GetUserInfo(string token)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, false, out account);
                if (code != ResponseCodeType.Ok)
                {
                    return new ResponseMessageUser { Code = code };
                }
                var user = Copy(account.User);
                user.Password = null;
                user.PlaylistCount = account.Playlists.Count;
                return new ResponseMessageUser { Code = ResponseCodeType.Ok, Entry = user };
            }
        }

        /// <summary>
        /// Creates a confirmed account at once.
        /// </summary>
        public ResponseMessage CreateUser(User createdUser)
        {
            return new ResponseMessage { Code = AddUser(createdUser, true) };
        }

        /// <summary>
        /// Creates an unconfirmed account and mails the link that confirms it.
        /// </summary>
        public ResponseMessageEmailConfirm CreateUserConfirm(User user)
        {
            lock (_syncRoot)
            {
                var code = AddUser(user, false);
                if (code != ResponseCodeType.Ok)
                {
                    return new ResponseMessageEmailConfirm { Code = code };
                }
                var account = _accounts[user.Login];
                account.User.AuthUrl = string.Format("Confirm?login={0}&code={1}", Uri.EscapeDataString(user.Login), account.ConfirmCode);
                _mails[user.Login] = account.User.AuthUrl;
                return new ResponseMessageEmailConfirm { Code = ResponseCodeType.Ok, AuthUrl = account.User.AuthUrl };
            }
        }

        /// <summary>
        /// Confirms an account with the code of its mail and returns the page text.
        /// </summary>
        public string Confirm(string login, string code)
        {
            lock (_syncRoot)
            {
                Account account;
                if (login == null || !_accounts.TryGetValue(login, out account) || account.ConfirmCode == null || account.ConfirmCode != code)
                {
                    return "The confirmation link is not valid.";
                }
                account.User.IsConfirmed = 1;
                account.ConfirmCode = null;
                return "The account is confirmed.";
            }
        }

        /// <summary>
        /// Removes an account that was never confirmed.
        /// </summary>
        public ResponseMessage DeleteUnconfirmUser(string login)
        {
            lock (_syncRoot)
            {
                Account account;
                if (login == null || !_accounts.TryGetValue(login, out account) || account.User.IsConfirmed == 1)
                {
                    return new ResponseMessage { Code = ResponseCodeType.UserNotFound };
                }
                _accounts.Remove(login);
                return new ResponseMessage { Code = ResponseCodeType.Ok };
            }
        }

        /// <summary>
        /// Changes the password of the token's user; the login itself can't change.
        /// </summary>
        public ResponseMessage UpdateUserInfo(string token, User newUserInfo)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, false, out account);
                if (code == ResponseCodeType.Ok && !string.Equals(newUserInfo.Login, account.User.Login, StringComparison.OrdinalIgnoreCase))
                {
                    code = ResponseCodeType.TryUpdateDifferentLogin;
                }
                if (code == ResponseCodeType.Ok)
                {
                    account.User.Password = newUserInfo.Password;
                    Touch(account, null);
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Deletes the account with its playlists and ends all its sessions.
        /// </summary>
        public ResponseMessage DeleteUser(string token)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, true, out account);
                if (code == ResponseCodeType.Ok)
                {
                    _accounts.Remove(account.User.Login);
                    foreach (var session in _tokens.Where(x => x.Value == account).Select(x => x.Key).ToList())
                    {
                        _tokens.Remove(session);
                    }
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Ends the session of the token and frees the lock it holds.
        /// </summary>
        public ResponseMessage Logout(string token)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, false, out account);
                if (code == ResponseCodeType.Ok)
                {
                    _tokens.Remove(token);
                    if (account.LockToken == token)
                    {
                        account.LockToken = null;
                    }
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Mails the password to a confirmed user.
        /// </summary>
        public ResponseMessageRecoveryPassword RecoveryPassword(string login)
        {
            lock (_syncRoot)
            {
                Account account;
                if (login == null || !_accounts.TryGetValue(login, out account))
                {
                    return new ResponseMessageRecoveryPassword { Code = ResponseCodeType.UserNotFound };
                }
                if (account.User.IsConfirmed != 1)
                {
                    return new ResponseMessageRecoveryPassword { Code = ResponseCodeType.EmailNotConfirmed };
                }
                _mails[login] = account.User.Password;
                return new ResponseMessageRecoveryPassword { Code = ResponseCodeType.EmailSuccessfullySend };
            }
        }

        #endregion

        #region Lock

        /// <summary>
        /// Takes the account's write lock for the token; only one session holds it at a time.
        /// </summary>
        public ResponseMessage Lock(string token)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, false, out account);
                if (code == ResponseCodeType.Ok && account.LockToken != null)
                {
                    code = ResponseCodeType.TokenAlreadyLocked;
                }
                if (code == ResponseCodeType.Ok)
                {
                    account.LockToken = token;
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Frees the write lock the token holds.
        /// </summary>
        public ResponseMessage Unlock(string token)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, false, out account);
                if (code == ResponseCodeType.Ok && account.LockToken != token)
                {
                    code = ResponseCodeType.TryUnlockNotLockedToken;
                }
                if (code == ResponseCodeType.Ok)
                {
                    account.LockToken = null;
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// When the account's playlists last changed, in milliseconds since 1970 (UTC).
        /// </summary>
        public ResponseMessageLastModified GetLastModificationTime(string token)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, false, out account);
                if (code != ResponseCodeType.Ok)
                {
                    return new ResponseMessageLastModified { Code = code };
                }
                return new ResponseMessageLastModified { Code = ResponseCodeType.Ok, LastModificationTime = account.User.LastModificationTime };
            }
        }

        #endregion

        #region Playlists

        /// <summary>
        /// The playlists of the token's user in their order.
        /// </summary>
        public ResponseMessagePlaylistList GetPlaylists(string token)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, false, out account);
                if (code != ResponseCodeType.Ok)
                {
                    return new ResponseMessagePlaylistList { Code = code };
                }
                return new ResponseMessagePlaylistList { Code = ResponseCodeType.Ok, Entry = account.Playlists.Select(x => OutPlaylist(account, x)).ToArray() };
            }
        }

        /// <summary>
        /// One playlist of the token's user.
        /// </summary>
        public ResponseMessagePlaylist GetPlaylist(string token, string playlistGuid)
        {
            lock (_syncRoot)
            {
                Account account;
                Playlist playlist;
                var code = FindPlaylist(token, false, playlistGuid, out account, out playlist);
                if (code != ResponseCodeType.Ok)
                {
                    return new ResponseMessagePlaylist { Code = code };
                }
                return new ResponseMessagePlaylist { Code = ResponseCodeType.Ok, Entry = OutPlaylist(account, playlist) };
            }
        }

        /// <summary>
        /// Deletes a playlist with its tracks.
        /// </summary>
        public ResponseMessage DeletePlaylist(string token, string playlistGuid)
        {
            lock (_syncRoot)
            {
                Account account;
                Playlist playlist;
                var code = FindPlaylist(token, true, playlistGuid, out account, out playlist);
                if (code == ResponseCodeType.Ok)
                {
                    account.Playlists.Remove(playlist);
                    account.Tracks.RemoveAll(x => SameGuid(x.PlaylistID, playlist.Guid));
                    Touch(account, null);
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Renames a playlist.
        /// </summary>
        public ResponseMessage UpdatePlaylist(string token, string playlistGuid, Playlist newPlaylistInfo)
        {
            lock (_syncRoot)
            {
                Account account;
                Playlist playlist;
                var code = FindPlaylist(token, true, playlistGuid, out account, out playlist);
                if (code == ResponseCodeType.Ok)
                {
                    playlist.Name = newPlaylistInfo.Name;
                    Touch(account, playlist);
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Inserts a new playlist at the index (0 to the number of playlists).
        /// </summary>
        public ResponseMessage InsertPlaylist(string token, int index, Playlist newPlaylistInfo)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, true, out account);
                if (code == ResponseCodeType.Ok && (index < 0 || index > account.Playlists.Count))
                {
                    code = ResponseCodeType.InsertInWrongPosition;
                }
                else if (code == ResponseCodeType.Ok && (!IsGuid(newPlaylistInfo.Guid) || account.Playlists.Any(x => SameGuid(x.Guid, newPlaylistInfo.Guid))))
                {
                    code = ResponseCodeType.OperationFailed;
                }
                if (code == ResponseCodeType.Ok)
                {
                    var playlist = Copy(newPlaylistInfo);
                    account.Playlists.Insert(index, playlist);
                    Touch(account, playlist);
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Moves the playlist at indexFrom so that it ends up at indexTo.
        /// </summary>
        public ResponseMessage MovePlaylist(string token, int indexFrom, int indexTo)
        {
            lock (_syncRoot)
            {
                Account account;
                var code = Check(token, true, out account);
                if (code == ResponseCodeType.Ok)
                {
                    code = Move(account.Playlists, indexFrom, indexTo);
                }
                if (code == ResponseCodeType.Ok)
                {
                    Touch(account, null);
                }
                return new ResponseMessage { Code = code };
            }
        }

        #endregion

        #region Tracks

        /// <summary>
        /// The tracks of a playlist in their order.
        /// </summary>
        public ResponseMessageTrackList GetTracks(string token, string playlistGuid)
        {
            lock (_syncRoot)
            {
                Account account;
                Playlist playlist;
                var code = FindPlaylist(token, false, playlistGuid, out account, out playlist);
                if (code != ResponseCodeType.Ok)
                {
                    return new ResponseMessageTrackList { Code = code };
                }
                return new ResponseMessageTrackList { Code = ResponseCodeType.Ok, Entry = TracksOf(account, playlist).Select(Copy).ToArray() };
            }
        }

        /// <summary>
        /// One track of the token's user, whatever playlist holds it.
        /// </summary>
        public ResponseMessageTrack GetTrack(string token, string trackGuid)
        {
            lock (_syncRoot)
            {
                Account account;
                Track track;
                var code = FindTrack(token, false, trackGuid, out account, out track);
                if (code != ResponseCodeType.Ok)
                {
                    return new ResponseMessageTrack { Code = code };
                }
                return new ResponseMessageTrack { Code = ResponseCodeType.Ok, Entry = Copy(track) };
            }
        }

        /// <summary>
        /// Deletes a track from its playlist.
        /// </summary>
        public ResponseMessage DeleteTrack(string token, string trackGuid)
        {
            lock (_syncRoot)
            {
                Account account;
                Track track;
                var code = FindTrack(token, true, trackGuid, out account, out track);
                if (code == ResponseCodeType.Ok)
                {
                    account.Tracks.Remove(track);
                    Touch(account, account.Playlists.First(x => SameGuid(x.Guid, track.PlaylistID)));
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Inserts a new track into a playlist at the index (0 to the number of its tracks).
        /// </summary>
        public ResponseMessage InsertTrack(string token, string playlistGuid, int index, Track newTrackInfo)
        {
            lock (_syncRoot)
            {
                Account account;
                Playlist playlist;
                var code = FindPlaylist(token, true, playlistGuid, out account, out playlist);
                var tracks = code == ResponseCodeType.Ok ? TracksOf(account, playlist) : null;
                if (code == ResponseCodeType.Ok && (index < 0 || index > tracks.Count))
                {
                    code = ResponseCodeType.InsertInWrongPosition;
                }
                else if (code == ResponseCodeType.Ok && (!IsGuid(newTrackInfo.Guid) || account.Tracks.Any(x => SameGuid(x.Guid, newTrackInfo.Guid))))
                {
                    code = ResponseCodeType.OperationFailed;
                }
                if (code == ResponseCodeType.Ok)
                {
                    var track = Copy(newTrackInfo);
                    track.PlaylistID = playlist.Guid;
                    track.Playlist = null;
                    // Tracks of all playlists share one list; the new one goes before the track
                    // now at the index, or after the playlist's last one.
                    var position = index < tracks.Count ? account.Tracks.IndexOf(tracks[index]) : account.Tracks.Count;
                    account.Tracks.Insert(position, track);
                    Touch(account, playlist);
                }
                return new ResponseMessage { Code = code };
            }
        }

        /// <summary>
        /// Moves the track at indexFrom of a playlist so that it ends up at indexTo.
        /// </summary>
        public ResponseMessage MoveTrack(string token, string playlistGuid, int indexFrom, int indexTo)
        {
            lock (_syncRoot)
            {
                Account account;
                Playlist playlist;
                var code = FindPlaylist(token, true, playlistGuid, out account, out playlist);
                if (code == ResponseCodeType.Ok)
                {
                    var tracks = TracksOf(account, playlist);
                    code = Move(tracks, indexFrom, indexTo);
                    if (code == ResponseCodeType.Ok)
                    {
                        account.Tracks.RemoveAll(x => SameGuid(x.PlaylistID, playlist.Guid));
                        account.Tracks.AddRange(tracks);
                        Touch(account, playlist);
                    }
                }
                return new ResponseMessage { Code = code };
            }
        }

        #endregion

        #region Helpers

        private ResponseCodeType AddUser(User user, bool confirmed)
        {
            lock (_syncRoot)
            {
                var login = user == null ? null : user.Login;
                var at = login == null ? -1 : login.IndexOf('@');
                if (at <= 0 || at == login.Length - 1)
                {
                    return ResponseCodeType.InvalidEmail;
                }
                if (_accounts.ContainsKey(login))
                {
                    return ResponseCodeType.UserAlreadyExist;
                }
                var account = new Account { User = Copy(user), ConfirmCode = confirmed ? null : Guid.NewGuid().ToString("N") };
                account.User.IsConfirmed = confirmed ? 1 : 0;
                _accounts.Add(login, account);
                Touch(account, null);
                return ResponseCodeType.Ok;
            }
        }

        private ResponseCodeType Check(string token, bool write, out Account account)
        {
            if (token == null || !_tokens.TryGetValue(token, out account))
            {
                account = null;
                return ResponseCodeType.TokenIsInvalid;
            }
            if (write && account.LockToken != token)
            {
                return ResponseCodeType.WriteOperationOnUnlockedToken;
            }
            return ResponseCodeType.Ok;
        }

        private ResponseCodeType FindPlaylist(string token, bool write, string guid, out Account account, out Playlist playlist)
        {
            var code = Check(token, write, out account);
            playlist = code == ResponseCodeType.Ok ? account.Playlists.FirstOrDefault(x => SameGuid(x.Guid, guid)) : null;
            return code == ResponseCodeType.Ok && playlist == null ? ResponseCodeType.PlaylistNotFound : code;
        }

        private ResponseCodeType FindTrack(string token, bool write, string guid, out Account account, out Track track)
        {
            var code = Check(token, write, out account);
            track = code == ResponseCodeType.Ok ? account.Tracks.FirstOrDefault(x => SameGuid(x.Guid, guid)) : null;
            return code == ResponseCodeType.Ok && track == null ? ResponseCodeType.TrackNotFound : code;
        }

        private static List<Track> TracksOf(Account account, Playlist playlist)
        {
            return account.Tracks.Where(x => SameGuid(x.PlaylistID, playlist.Guid)).ToList();
        }

        private static ResponseCodeType Move<T>(List<T> items, int indexFrom, int indexTo)
        {
            if (indexFrom < 0 || indexFrom >= items.Count || indexTo < 0 || indexTo >= items.Count)
            {
                return ResponseCodeType.MoveInWrongPosition;
            }
            var item = items[indexFrom];
            items.RemoveAt(indexFrom);
            items.Insert(indexTo, item);
            return ResponseCodeType.Ok;
        }

        /// <summary>
        /// Stamps a change on the account and, if given, on the playlist it touched.
        /// </summary>
        private static void Touch(Account account, Playlist playlist)
        {
            var now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            account.User.LastModificationTime = Math.Max(now, account.User.LastModificationTime);
            if (playlist != null)
            {
                playlist.LastModificationTime = account.User.LastModificationTime;
            }
        }

        private static Playlist OutPlaylist(Account account, Playlist playlist)
        {
            var result = Copy(playlist);
            result.Number = account.Playlists.IndexOf(playlist);
            result.TrackCount = TracksOf(account, playlist).Count;
            return result;
        }

        private static bool SameGuid(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGuid(string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid);
        }

        /// <summary>
        /// Copies an entity through the DataContractSerializer, as the wire does.
        /// </summary>
        private static T Copy<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        #endregion
    }
}

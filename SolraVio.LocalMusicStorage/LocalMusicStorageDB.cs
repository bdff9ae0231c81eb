/*
 * Keeps an index of music folders and audio files in a local SQLite file, with each file's tags,
 * duration, bitrate, size and modification time, and ranks stored files against an
 * artist/album/title/duration query. Callers get one shared instance from Create and must release
 * it with Dispose; a static counter tracks live users under a lock. The constructor finds or moves
 * the database file, deletes files from older indexed names, opens the connection, creates the
 * schema when the file is empty and then starts one transaction. That transaction stays open for
 * every later insert, update and delete, and the last Dispose commits it. Paths are stored
 * lowercased, so every lookup lowercases its argument before comparing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Reflection;
using SolraVio.Tools;
using SolraVio.PlaylistParser;

namespace SolraVio.LocalMusicStorage
{
    /// <summary>
    /// Shared handle to the track index. Every successful Create must be matched by exactly one
    /// Dispose, because the connection closes and pending writes commit only when the count returns
    /// to zero.
    /// </summary>
    public class LocalMusicStorageDB : IDisposable
    {
        /// <summary>
        /// One search hit from GetTracks: the stored path, the duration rebuilt from stored ticks,
        /// the bitrate, and the weighted score computed in that method.
        /// </summary>
        public class LocalTrackDB
        {
            public string Path;
            public TimeSpan Duration;
            public int Bitrate;
            /// <summary>
            /// Equals FuzzyCompareRankWeight times the mean artist/title score plus
            /// DurationRankWeight times the duration score. For example, a mean of 0.85 and a
            /// duration score of 0.95 give 0.9.
            /// </summary>
            public double Rank;
        }
        
        /// <summary>
        /// Folder name from an older layout under LocalApplicationData. The constructor moves the
        /// database out of it, then deletes the whole folder.
        /// </summary>
        private const string DefaultDBPathOld = "DravotoMusicBox";
        private const string DefaultDBPath = "Dravoto Music Box";
        private const string DefaultDBName = "LocalMusicStorage";
        private const string DefaultDBExt = ".db3";
        private const string DefaultDBExtJournal = "-journal";
        /// <summary>
        /// Builds the current file name, LocalMusicStorage8.db3. Files with the bare name or with
        /// indices 0 to 7 are deleted at startup, so raising this number discards the previous
        /// database.
        /// </summary>
        private const int DefaultDBIndex = 8;
        private const string SchemaResourceName = "SolraVio.LocalMusicStorage.Resources.LocalMusicStorageSchema.txt";

        /// <summary>
        /// Number of callers holding the shared instance. It is changed only inside the lock on
        /// _lockThis.
        /// </summary>
        private static int _ref;
        /// <summary>
        /// The single shared instance. It is null before the first Create, after a failed
        /// construction, and after the last Dispose.
        /// </summary>
        private static LocalMusicStorageDB _inst;
        /// <summary>
        /// Lock object that guards _ref and _inst. It is set in the static constructor, which runs
        /// before Create can use it.
        /// </summary>
        private static object _lockThis;
        private readonly string _dbPath;

        /// <summary>
        /// Begun once in the constructor and left open until the count reaches zero. Because SQLite
        /// transactions belong to the connection, every write made through Connection waits for
        /// that final commit.
        /// </summary>
        private readonly DbTransaction _transaction;

        public DbProviderFactory Factory { get; private set; }
        public DbConnection Connection { get; private set; }

        /// <summary>
        /// A row is dropped when the mean of its artist and title scores is below this. A mean of
        /// 0.79 is skipped and 0.8 is kept.
        /// </summary>
        private const double MinFuzzyCompareRank = 0.8;
        /// <summary>
        /// This weight and DurationRankWeight add up to 1.0, so Rank stays on the same scale as its
        /// two inputs.
        /// </summary>
        private const double FuzzyCompareRankWeight = 0.5;
        private const double DurationRankWeight = 0.5;

        /// <summary>
        /// Returns the shared instance and counts one more user, or returns null if building the
        /// database throws. On failure the counter is not raised, so a null result needs no
        /// Dispose.
        /// </summary>
        public static LocalMusicStorageDB Create()
        {
            lock (_lockThis)
            {
                // Only the first user builds the connection. Later callers just raise the count
                // and get the same object.
                if (_ref == 0)
                {
                    try
                    {
                        _inst = new LocalMusicStorageDB();
                    }
                    catch (Exception)
                    {
                        // Any exception from the constructor (folder creation, file moves, the
                        // connection or the schema) ends here. The next Create retries from
                        // scratch because _ref is still zero.
                        _inst = null;

                        return _inst;
                    }
                }

                // Runs only after construction succeeded, or when an instance already exists.
                _ref++;
            }

            return _inst;
        }

        /// <summary>
        /// Sets up the shared state before any Create call can take the lock.
        /// </summary>
        static LocalMusicStorageDB()
        {
            _ref = 0;
            _inst = null;
            _lockThis = new object();
        }

        /// <summary>
        /// Private, so the only way in is through Create. The steps are ordered: the path must be
        /// fixed before the connection opens, and Factory must be set before CreateConnection uses
        /// it.
        /// </summary>
        private LocalMusicStorageDB()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            path = Path.Combine(path, DefaultDBPath);

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            // With the constants above this is "LocalMusicStorage8.db3" inside the application
            // folder.
            string dname = DefaultDBName + DefaultDBIndex + DefaultDBExt;

            _dbPath = Path.Combine(path, dname);

            // перемещение файла БД
            try
            {
                // The move only happens when the new location has no file yet, so an existing
                // current database is never overwritten. The old folder is then deleted
                // recursively either way. Every error in this block is swallowed.
                string opath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultDBPathOld);

                if (Directory.Exists(opath))
                {
                    string bdfp = Path.Combine(opath, dname);
                    if (File.Exists(bdfp) && !File.Exists(_dbPath))
                        File.Move(bdfp, _dbPath);

                    // Deletes the whole old folder with its contents, including files that were
                    // not moved.
                    Directory.Delete(opath, true);
                }
            }
            catch { }

            // удаление файла БД предыдущей версии
            string dfp = Path.Combine(path, DefaultDBName + DefaultDBExt);
            // The file name without an index, plus the same name with "-journal" added. The +=
            // changes dfp before the second File.Exists check.
            if (File.Exists(dfp))
                File.Delete(dfp);

            // SQLite's rollback journal sits next to the database under the database name plus
            // "-journal", so the two are deleted together.
            if (File.Exists(dfp += DefaultDBExtJournal))
                File.Delete(dfp);

            // удаление файлов БД предыдущих версий
            for (int i = 0, count = DefaultDBIndex - 1; i <= count; i++)
            {
                // Index i runs from 0 to DefaultDBIndex - 1 (0 to 7), which deletes every older
                // numbered file and its journal but leaves the current index alone.
                dfp = Path.Combine(path, DefaultDBName + i + DefaultDBExt);

                if (File.Exists(dfp))
                    File.Delete(dfp);

                if (File.Exists(dfp += DefaultDBExtJournal))
                    File.Delete(dfp);
            }

            // Must be assigned before CreateConnection, which builds the connection through it.
            Factory = new SQLiteFactory();

            // Opens the file and, if it is empty, creates the schema in its own short transaction.
            // That must happen before the long transaction below starts, since one connection
            // cannot nest transactions.
            Connection = CreateConnection();

            // Every later command on Connection runs inside this transaction until the final
            // Dispose commits it.
            _transaction = Connection.BeginTransaction();
        }

        /// <summary>
        /// Drops one user. Only the last one commits the shared transaction, closes the connection
        /// and clears _inst, so the next Create builds a fresh instance.
        /// </summary>
        public void Dispose()
        {
            lock (_lockThis)
            {
                --_ref;

                // An earlier Dispose leaves the connection open for the remaining users, who share
                // this same object.
                if (_ref == 0)
                {
                    if (_transaction != null)
                    {
                        // Commit happens before the connection closes. Without it, everything
                        // written since construction would be lost.
                        _transaction.Commit();
                        _transaction.Dispose();
                    }

                    if (Connection != null)
                    {
                        Connection.Close();
                        Connection.Dispose();
                    }

                    // Clearing the instance makes the next Create (with _ref back at zero) open a
                    // new connection and transaction.
                    _inst = null;
                }
            }
        }

        /// <summary>
        /// Stores the folder with the directory's current UTC write time and its parent's id. A
        /// failed insert is silently ignored.
        /// </summary>
        public void AddFolder(string path)
        {
            AddFolder(path, Directory.GetLastWriteTimeUtc(path));
        }

        /// <summary>
        /// Inserts the folder with DateTime.MinValue as its modified time instead of the real one.
        /// It returns the new row id, or -1 when the insert affected no rows or the id query
        /// failed.
        /// </summary>
        public long AddFolderWithWrongDate(string path)
        {
            long rid = -1;

            string dpath = path;
            // This value is stored in place of the directory's real write time.
            DateTime wmodified = DateTime.MinValue;

            // AddFolder returns the affected row count, and 0 when it caught an exception, so the
            // row id is only read after a real insert.
            if (AddFolder(dpath, wmodified.ToUniversalTime()) != 0)
            {
                try
                {
                    using (DbCommand command = Connection.CreateCommand())
                    {
                        // Returns the rowid of the most recent insert on this connection. That is
                        // the folder just added, because nothing else runs on the connection in
                        // between.
                        command.CommandText = "SELECT last_insert_rowid()";
                        object res = command.ExecuteScalar();
                        if (res != null)
                            rid = (long)res;
                    }
                }
                catch (Exception)
                {
                    rid = -1;
                }
            }

            return rid;
        }

        /// <summary>
        /// Reads the file's tags and metadata and inserts one row. Any failure, such as an
        /// unreadable file or a null tag that makes ToLower throw, leaves the file out without any
        /// signal to the caller.
        /// </summary>
        public void AddFile(string path)
        {
            try
            {
                // Stored lowercased so that later lookups by path, which also lowercase, match
                // this row.
                path = path.ToLower();

                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO files (parent_id,path,modified,ar,al,t,artist,album,title,duration,bitrate,size) VALUES (?,?,?,?,?,?,?,?,?,?,?,?)";
                    // Parameters bind by position, so they must follow the column list order. The
                    // parent id is -1 when the containing folder is not in the folders table.
                    command.AddParameter(GetParentFolderId(path));
                    command.AddParameter(path);
                    FileInfo finfo = new FileInfo(path);
                    command.AddParameter(finfo.LastWriteTimeUtc);
                    
                    LocalTrack track = new LocalTrack(path);
                    FileTagParser.Parse(track);

                    command.AddParameter(track.Artist);
                    command.AddParameter(track.Album);
                    command.AddParameter(track.Title);

                    // ar, al and t receive the tags as read. artist, album and title receive
                    // invariant-lowercased copies, which GetTracks compares against its lowercased
                    // query.
                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = track.Artist.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = track.Album.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = track.Title.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    // Duration is stored as ticks, and GetTracks rebuilds it with new
                    // TimeSpan(ticks).
                    dparam.Value = track.Duration.Ticks;
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = track.Bitrate;
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = finfo.Length;
                    command.Parameters.Add(dparam);

                    // The row stays pending inside the shared transaction until the final Dispose
                    // commits it.
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The id goes directly into the SQL text. Unlike the path overloads, exceptions here reach
        /// the caller.
        /// </summary>
        public void RemoveFolder(long id)
        {
            using (DbCommand command = Connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM folders WHERE id=" + id;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the folder row whose stored path equals the lowercased argument. Null or empty
        /// paths do nothing, and a missing row or any error is ignored.
        /// </summary>
        public void RemoveFolder(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;

            using (DbCommand command = Connection.CreateCommand())
            {
                try
                {
                    command.CommandText = "DELETE FROM folders WHERE path=?";
                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();
                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs the same delete as RemoveFolder(string): no matching row simply deletes nothing,
        /// and errors are swallowed.
        /// </summary>
        public void RemoveFolderIfExist(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;

            using (DbCommand command = Connection.CreateCommand())
            {
                try
                {
                    command.CommandText = "DELETE FROM folders WHERE path=?";
                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();
                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deletes by numeric id spliced into the SQL. Exceptions propagate to the caller.
        /// </summary>
        public void RemoveFile(long id)
        {
            using (DbCommand command = Connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM files WHERE id=" + id;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the file row matching the lowercased path. Null or empty input is ignored, and
        /// so are errors.
        /// </summary>
        public void RemoveFile(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;

            using (DbCommand command = Connection.CreateCommand())
            {
                try
                {
                    command.CommandText = "DELETE FROM files WHERE path=?";

                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();

                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }

        public void RemoveFileIfExist(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;

            using (DbCommand command = Connection.CreateCommand())
            {
                try
                {
                    command.CommandText = "DELETE FROM files WHERE path=?";

                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();

                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Refreshes only the stored modified time, taken from the directory at path, for the row
        /// with this id. Tags and parent are not touched, and errors are swallowed.
        /// </summary>
        public void UpdateFolder(long id, string path)
        {
            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "UPDATE folders SET modified=? WHERE id=" + id;
                    DbParameter dparam = Factory.CreateParameter();
                    // The time is read from the directory on disk, not passed in by the caller.
                    dparam.Value = Directory.GetLastWriteTimeUtc(path);
                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same refresh as the id overload, but it finds the row by lowercased path, with the time
        /// read from that same path.
        /// </summary>
        public void UpdateFolder(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "UPDATE folders SET modified=? WHERE path=?";
                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = Directory.GetLastWriteTimeUtc(path);
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();
                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Re-reads tags, duration, bitrate, size and write time for the file at path and writes
        /// them over row id. A negative id or an empty path returns without touching the database.
        /// </summary>
        public void UpdateFile(long id, string path)
        {
            // Negative ids, such as the -1 that GetFileId returns for an unknown path, are
            // rejected here.
            if (String.IsNullOrEmpty(path) || id < 0)
                return;

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    // The placeholder order is modified, the three raw tags, the three lowercased
                    // tags, duration, bitrate and size. The parameters added below must follow
                    // exactly this order.
                    command.CommandText = "UPDATE files SET modified=?,ar=?,al=?,t=?,artist=?,album=?,title=?,duration=?,bitrate=?,size=? WHERE id=" + id;
                    FileInfo finfo = new FileInfo(path);
                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = finfo.LastWriteTimeUtc;
                    command.Parameters.Add(dparam);

                    LocalTrack track = new LocalTrack(path);
                    FileTagParser.Parse(track);

                    command.AddParameter(track.Artist);
                    command.AddParameter(track.Album);
                    command.AddParameter(track.Title);

                    DbParameter dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Artist.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam2);

                    dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Album.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam2);

                    dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Title.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam2);

                    dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Duration.Ticks;
                    command.Parameters.Add(dparam2);

                    dparam = Factory.CreateParameter();
                    dparam.Value = track.Bitrate;
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = finfo.Length;
                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refreshes the row found by lowercased path with data read from the file. It uses the
        /// same column set and parameter order as the id overload, with the path added last for the
        /// WHERE clause.
        /// </summary>
        public void UpdateFile(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "UPDATE files SET modified=?,ar=?,al=?,t=?,artist=?,album=?,title=?,duration=?,bitrate=?,size=? WHERE path=?";
                    FileInfo finfo = new FileInfo(path);
                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = finfo.LastWriteTimeUtc;
                    command.Parameters.Add(dparam);

                    LocalTrack track = new LocalTrack(path);
                    FileTagParser.Parse(track);

                    command.AddParameter(track.Artist);
                    command.AddParameter(track.Album);
                    command.AddParameter(track.Title);

                    DbParameter dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Artist.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam2);

                    dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Album.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam2);

                    dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Title.ToLower(CultureInfo.InvariantCulture);
                    command.Parameters.Add(dparam2);

                    dparam2 = Factory.CreateParameter();
                    dparam2.Value = track.Duration.Ticks;
                    command.Parameters.Add(dparam2);

                    dparam = Factory.CreateParameter();
                    dparam.Value = track.Bitrate;
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = finfo.Length;
                    command.Parameters.Add(dparam);

                    // This is the last parameter because WHERE path=? is the final placeholder. It
                    // is lowercased to match the way AddFile stores paths.
                    dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();
                    command.Parameters.Add(dparam);

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// An empty suffix selects every folder row.
        /// </summary>
        public List<FileCheckInfo> GetFolders()
        {
            return GetFileCheckInfoFromFolders("");
        }

        /// <summary>
        /// Returns the direct children of one folder. Top-level folders have parent_id -1, so
        /// passing -1 lists them.
        /// </summary>
        public List<FileCheckInfo> GetFolders(long parentFolderId)
        {
            return GetFileCheckInfoFromFolders(" WHERE parent_id=" + parentFolderId);
        }

        /// <summary>
        /// Prefix search on stored folder paths. It returns an empty list for null or empty input,
        /// and any rows read before an error.
        /// </summary>
        public List<FileCheckInfo> GetFoldersContains(string path)
        {
            List<FileCheckInfo> fileCheckInfos = new List<FileCheckInfo>();

            if (String.IsNullOrEmpty(path))
                return fileCheckInfos;

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,parent_id,path,modified FROM folders WHERE path LIKE ?";

                    DbParameter dparam = Factory.CreateParameter();
                    // The trailing % makes LIKE match any stored path starting with the lowercased
                    // argument. For example, "c:\music" matches itself and "c:\music\rock".
                    dparam.Value = path.ToLower() + "%";

                    command.Parameters.Add(dparam);

                    using (DbDataReader dreader = command.ExecuteReader())
                    {
                        // Folders have no size column, so 0 is passed as the size.
                        while (dreader.Read())
                            fileCheckInfos.Add(new FileCheckInfo(dreader.GetInt64(0), dreader.GetString(2), dreader.GetDateTime(3).ToUniversalTime(), dreader.GetInt64(1), 0));
                    }
                }
            }
            catch (Exception)
            {
            }

            return fileCheckInfos;
        }

        public List<FileCheckInfo> GetFiles()
        {
            return GetFileCheckInfoFromFiles("");
        }

        public List<FileCheckInfo> GetFiles(long folderId)
        {
            return GetFileCheckInfoFromFiles(" WHERE parent_id=" + folderId);
        }

        /// <summary>
        /// Looks up one folder by lowercased path. Empty input or any failure returns a placeholder
        /// with id -1, parent -1 and a null path.
        /// </summary>
        public FileCheckInfo GetFolder(string path)
        {
            if (String.IsNullOrEmpty(path))                
                return new FileCheckInfo(-1, null, DateTime.MinValue.ToUniversalTime(), -1, 0);

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,parent_id,path,modified FROM folders WHERE path=?";

                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();

                    command.Parameters.Add(dparam);

                    using (DbDataReader dreader = command.ExecuteReader())
                    {
                        // The Read result is not checked. When nothing matches, reading the
                        // columns fails and the catch returns the -1 placeholder.
                        dreader.Read();
                        return new FileCheckInfo(dreader.GetInt64(0), dreader.GetString(2), dreader.GetDateTime(3).ToUniversalTime(), dreader.GetInt64(1), 0);
                    }
                }
            }
            catch
            {
                return new FileCheckInfo(-1, null, DateTime.MinValue.ToUniversalTime(), -1, 0);
            }
        }

        /// <summary>
        /// Returns the stored id for the lowercased path, or -1 when the path is empty, unknown or
        /// the query fails.
        /// </summary>
        public long GetFolderId(string path)
        {
            if (String.IsNullOrEmpty(path))
                return -1;

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT id FROM folders WHERE path=?";

                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();

                    command.Parameters.Add(dparam);

                    object res = command.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches, which is mapped to -1.
                    return (res == null) ? -1 : (long)res;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Finds the id of the folder that contains path, or -1 when that parent is not stored.
        /// AddFile and AddFolder use it to fill parent_id.
        /// </summary>
        public long GetParentFolderId(string path)
        {
            // A trailing separator is removed first. Otherwise "c:\music\rock\" would give
            // "c:\music\rock" as its own parent instead of "c:\music".
            if (!String.IsNullOrEmpty(path) && path[path.Length - 1] == Path.DirectorySeparatorChar)
                return GetFolderId(Path.GetDirectoryName(path.Remove(path.Length - 1)));
            
            // For "c:\music\song.mp3" this looks up "c:\music". For null, GetDirectoryName yields
            // null and GetFolderId returns -1.
            return GetFolderId(Path.GetDirectoryName(path));
        }

        /// <summary>
        /// Same lookup as GetFolderId, but against the files table. Unknown, empty or failing paths
        /// return -1.
        /// </summary>
        public long GetFileId(string path)
        {
            if (String.IsNullOrEmpty(path))
                return -1;

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT id FROM files WHERE path=?";

                    DbParameter dparam = Factory.CreateParameter();
                    dparam.Value = path.ToLower();

                    command.Parameters.Add(dparam);

                    object res = command.ExecuteScalar();
                    return (res == null) ? -1 : (long)res;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Scores every stored file against the query and returns the rows that pass the
        /// artist/title threshold, in SQL order and not sorted by Rank. On error it returns
        /// whatever was collected so far.
        /// </summary>
        public List<LocalTrackDB> GetTracks(string artist, string album, string title, TimeSpan duration)
        {
            List<LocalTrackDB> result = new List<LocalTrackDB>();

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT path,duration,bitrate,FuzzyCompare(artist,?) as art,FuzzyCompare(title,?) as tit,FuzzyCompare(album,?) as alb FROM files DESC ORDER BY art DESC,tit DESC,alb DESC,bitrate DESC";

                    DbParameter dparam = Factory.CreateParameter();
                    // Null query fields are replaced with empty strings. Values are lowercased
                    // with the invariant culture to match the lowercased columns written by
                    // AddFile.
                    dparam.Value = artist == null ? string.Empty : artist.ToLower(CultureInfo.InvariantCulture);

                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = title == null ? string.Empty : title.ToLower(CultureInfo.InvariantCulture);

                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = album == null ? string.Empty : album.ToLower(CultureInfo.InvariantCulture);

                    command.Parameters.Add(dparam);

                    using (DbDataReader dreader = command.ExecuteReader())
                    {
                        // Rows arrive sorted by artist score first, then title score. The loop
                        // skips every row whose mean artist/title score is under
                        // MinFuzzyCompareRank.
                        while (dreader.Read())
                        {
                            double artrank = dreader.GetDouble(3);
                            double titrank = dreader.GetDouble(4);
                            // The album score in column 5 only affects row order and is not part
                            // of this mean or of Rank.
                            double primary = (artrank + titrank) / 2;
                            if (primary < MinFuzzyCompareRank)
                                continue;

                            // Duration is stored as ticks, so it is rebuilt directly into a
                            // TimeSpan.
                            TimeSpan d = new TimeSpan(dreader.GetInt64(1));
                            double total = duration.TotalSeconds;
                            double abs = Math.Abs(total - d.TotalSeconds);
                            // Closeness of durations in the range 0 to 1. For a 200 s query and a
                            // 190 s file, abs is 10 and the score is 1 - 10/200 = 0.95. A gap of
                            // 200 s or more, or a zero query duration, gives 0.
                            double timerank = abs >= total ? 0 : 1 - abs / total;

                            // Example: artist 0.9 and title 0.8 give a mean of 0.85. With a
                            // duration score of 0.95, Rank is 0.5*0.85 + 0.5*0.95 = 0.9.
                            double rank = FuzzyCompareRankWeight * primary + DurationRankWeight * timerank;
                            result.Add(new LocalTrackDB { Path = dreader.GetString(0), Duration = d, Bitrate = dreader.GetInt32(2), Rank = rank });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Opens the connection to _dbPath. A zero-length file is treated as new and gets the
        /// schema before the connection is returned.
        /// </summary>
        private DbConnection CreateConnection()
        {
            DbConnection connection = Factory.CreateConnection();
            connection.ConnectionString = "Data Source=" + _dbPath;
            connection.Open();

            FileInfo finfo = new FileInfo(_dbPath);
            // Zero length means nothing has been written yet, so the tables must be created before
            // any query.
            if (finfo.Length == 0)
                CreateSchema(connection);

            return connection;
        }

        /// <summary>
        /// Runs the whole embedded schema text as one command inside its own committed transaction.
        /// It must finish before the constructor begins the long transaction.
        /// </summary>
        private void CreateSchema(DbConnection connection)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (Stream stream = assembly.GetManifestResourceStream(SchemaResourceName))
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Committing here makes the tables permanent independently of the shared
                        // transaction opened afterwards.
                        using (DbTransaction transaction = connection.BeginTransaction())
                        {
                            command.Transaction = transaction;
                            command.CommandText = sr.ReadToEnd();
                            command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads folder rows, with the argument appended directly after the FROM clause as a
        /// filter. Errors give an empty or partial list.
        /// </summary>
        private List<FileCheckInfo> GetFileCheckInfoFromFolders(string afterFromStatment)
        {
            List<FileCheckInfo> fileCheckInfos = new List<FileCheckInfo>();

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,parent_id,path,modified FROM folders" + afterFromStatment;

                    using (DbDataReader dreader = command.ExecuteReader())
                    {
                        while (dreader.Read())
                            fileCheckInfos.Add(new FileCheckInfo(dreader.GetInt64(0), dreader.GetString(2), dreader.GetDateTime(3).ToUniversalTime(), dreader.GetInt64(1), 0));
                    }
                }
            }
            catch (Exception)
            {
            }

            return fileCheckInfos;
        }

        /// <summary>
        /// Same as the folder reader, but it also reads the size column and passes it as the last
        /// FileCheckInfo argument.
        /// </summary>
        private List<FileCheckInfo> GetFileCheckInfoFromFiles(string afterFromStatment)
        {
            List<FileCheckInfo> fileCheckInfos = new List<FileCheckInfo>();

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,parent_id,path,modified,size FROM files" + afterFromStatment;

                    using (DbDataReader dreader = command.ExecuteReader())
                    {
                        while (dreader.Read())
                            fileCheckInfos.Add(new FileCheckInfo(dreader.GetInt64(0), dreader.GetString(2), dreader.GetDateTime(3).ToUniversalTime(), dreader.GetInt64(1), dreader.GetInt64(4)));                           
                    }
                }
            }
            catch (Exception)
            {
            }

            return fileCheckInfos;
        }

        /// <summary>
        /// Inserts one folder row with a lowercased path and its parent id. It returns the affected
        /// row count, or 0 on any exception.
        /// </summary>
        private int AddFolder(string path, DateTime modified)
        {
            path = path.ToLower();

            try
            {
                using (DbCommand command = Connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO folders (parent_id,path,modified) VALUES (?,?,?)";

                    DbParameter dparam = Factory.CreateParameter();
                    // The parent is looked up using the already lowercased path. A folder whose
                    // parent is not stored gets parent_id -1.
                    dparam.Value = GetParentFolderId(path);
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = path;
                    command.Parameters.Add(dparam);

                    dparam = Factory.CreateParameter();
                    dparam.Value = modified;
                    command.Parameters.Add(dparam);

                    // The count tells AddFolderWithWrongDate whether a row was actually inserted.
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // An insert failure, such as a constraint error, is reported as 0 rows and not
                // thrown.
                return 0;
            }
        }
    }
}

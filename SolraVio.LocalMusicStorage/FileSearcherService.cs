/*
 * Keeps one shared, reference-counted service that scans folders recorded in a local music
 * database on a background thread and answers track lookups from that database. Create and Dispose
 * count callers under a static lock, and the last Dispose stops the scan and disposes the database
 * and the searcher. Start records either a given test directory or any fixed drive not yet in the
 * database, then runs the searcher's CheckModify on a new thread. That thread clears the running
 * flag and raises UpdateCompletedEvent when it finishes. GetTracks starts a new scan when a
 * returned path no longer exists on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;

namespace SolraVio.LocalMusicStorage
{
    /// <summary>
    /// File checking info
    /// </summary>
    public struct FileCheckInfo
    {
        /// <summary>
        /// SetBaseSearchDir treats an Id of -1 from the database as meaning the folder is not
        /// recorded.
        /// </summary>
        public long Id;
        public string Path;
        public DateTime ModifyDate;
        public long ParentId;
        public long Size;

        public FileCheckInfo(long id, string path, DateTime modifyDate, long parentId, long size)
        {
            this.Id = id;
            this.Path = path;
            this.ModifyDate = modifyDate;
            this.ParentId = parentId;
            this.Size = size;
        }
    }

    public class FileSearcherService : IDisposable
    {
        #region Consts

        /// <summary>
        /// The last Dispose uses this as the Join timeout for the scan thread, so a scan still
        /// running after 5000 ms is aborted.
        /// </summary>
        const int DisposeTimeoutInMilliseconds = 5000;

        #endregion Consts
        
        #region Events

        /// <summary>
        /// Occurs when update completed
        /// </summary>
        public event EventHandler UpdateCompletedEvent;

        #endregion Events

        #region Fields

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filled once in the static constructor and compared case-insensitively, so a fixed drive
        /// attached after that is never added by SetBaseSearchDir.
        /// </summary>
        private static readonly HashSet<string> LocalDrives;

        private static FileSearcherService _instance;
        
        /// <summary>
        /// Counts Create calls not yet matched by a Dispose; it is read and changed only under
        /// _lockThis.
        /// </summary>
        private static int _ref;

        /// <summary>
        /// True from Start until Stop, or until the scan thread finishes; GetTracks reads it so it
        /// does not start a second scan.
        /// </summary>
        private bool _serviceIsRun;

        private SimpleFileSearcher _simpleSearcher;

        private Thread _simpleSearcherThread;

        private LocalMusicStorageDB _db;

        private string _testSearchDir;

        #endregion Fields

        #region Methodes

        #region IDisposable impl.

        /// <summary>
        /// The first call, or the first after the count returned to zero, builds a new instance,
        /// and later calls return that same object. For example, two Create calls and one Dispose
        /// leave the count at 1 and the instance alive, so each caller must call Dispose exactly
        /// once.
        /// </summary>
        public static FileSearcherService Create()
        {
            lock (_lockThis)
            {
                if (_ref == 0)
                {
                    _instance = new FileSearcherService();
                }
                _ref++;
            }

            return _instance;
        }

        /// <summary>
        /// _lockThis is created here, so it exists before any Create call takes the lock.
        /// </summary>
        static FileSearcherService()
        {
            LocalDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.DriveType == DriveType.Fixed)
                {
                    LocalDrives.Add(di.Name);
                }
            }

            _instance = null;
            _ref = 0;
            _lockThis = new object();
        }

        /// <summary>
        /// Private constructor
        /// </summary>
        private FileSearcherService()
        {
            this._serviceIsRun = false;
            this._simpleSearcherThread = null;
            this._testSearchDir = "";

            // The searcher and the database are created once per instance and live until the last
            // Dispose.
            this._simpleSearcher = SimpleFileSearcher.Create();
            this._db = LocalMusicStorageDB.Create();
        }

        /// <summary>
        /// When the count reaches zero, Stop runs first so the scan thread is finished or aborted
        /// before the database and searcher it uses are disposed. Clearing _instance makes the next
        /// Create build a fresh object.
        /// </summary>
        public void Dispose()
        {
            lock (_lockThis)
            {
                _ref--;
                if (_ref == 0)
                {
                    this.Stop(DisposeTimeoutInMilliseconds);
                    if (_db != null)
                    {
                        this._db.Dispose();
                        this._db = null;
                    }
                    if (_simpleSearcher != null)
                    {
                        this._simpleSearcher.Dispose();
                        this._simpleSearcher = null;
                    }
                    _instance = null;
                }
            }
        }

        #endregion IDisposable impl.

        /// <summary>
        /// Start file searching and fixing
        /// </summary>
        /// <param name="testSearchDir">Dir to scan. If dir not defined then all disks will be scanned.</param>
        public void Start(string testSearchDir = "")
        {
            // The check runs before taking the lock, so the scan thread can neither join itself
            // nor wait on the lock that Stop holds while joining it.
            ThrowExceptionIfInSimpleFileSearcherThread("Start()");
            
            lock (_lockThis)
            {
                // A second Start while a scan runs is ignored, including a different
                // testSearchDir.
                if (!this._serviceIsRun)
                {
                    this._serviceIsRun = true;
                    this._testSearchDir = testSearchDir;
                    // The folders are written to the database before the scan thread is started.
                    SetBaseSearchDir();
                    this._simpleSearcherThread = new Thread(this.SimpleSearcherThread);
                    this._simpleSearcherThread.Start();
                }
            }
        }

        /// <summary>
        /// Stop file searching and fixing
        /// </summary>
        /// <param name="timeoutToWaitSimpleSearcher">
        /// Timeout in milliseconds to wait stopping thread of execution simple searcher. 
        /// If the thread has not stopped within this time, it will be force-terminated; -1 waits without limit.
        /// </param>
        public void Stop(int timeoutToWaitSimpleSearcher = -1)
        {
            ThrowExceptionIfInSimpleFileSearcherThread("Stop()");
            
            lock (_lockThis)
            {
                if (this._serviceIsRun)
                {
                    this._serviceIsRun = false;
                    // Cancellation is requested before the join. With -1 the join waits without
                    // limit, and on timeout Abort raises the ThreadAbortException caught in
                    // SimpleSearcherThread. The lock is held throughout.
                    this._simpleSearcher.CancelModify();
                    if (!this._simpleSearcherThread.Join(timeoutToWaitSimpleSearcher))
                    { // force terminate thread
                        this._simpleSearcherThread.Abort();
                    }
                }
            }
        }
        
        /// <summary>
        /// Get local tracks from local storage by by artist-album-title-duration keys
        /// </summary>
        /// <param name="artist"></param>
        /// <param name="album"></param>
        /// <param name="title"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public List<LocalMusicStorageDB.LocalTrackDB> GetTracks(string artist, string album, string title, TimeSpan duration)
        {
            ThrowExceptionIfInSimpleFileSearcherThread("GetTracks()");
            
            lock (_lockThis)
            {
                // Results come from the database as they are, so entries whose files were deleted
                // are still returned.
                var result = this._db.GetTracks(artist, album, title, duration);
                // A scan starts only when some path is missing and none is running. An empty
                // result passes All, so it triggers no scan.
                if (!result.All(track => File.Exists(track.Path)) && !this._serviceIsRun)
                {
                    // The lock is reentrant for this thread, so taking it again inside Start does
                    // not block. The last test directory is reused, and an empty one means the
                    // fixed drives.
                    this.Start(_testSearchDir);
                }

                return result;
            }
        }

        /// <summary>
        /// Add local tracks to DB if they do not exist in DB
        /// </summary>
        /// <param name="tracks"></param>
        public void AddLocalTracks(IEnumerable<SolraVio.PlaylistParser.LocalTrack> tracks)
        {
            // For each track whose file exists, its folder is added when GetFolderId is negative
            // and the file when GetFileId is negative. An exception is logged and the loop moves
            // on to the next track.
            foreach(var track in tracks){
                try
                {
                    if (System.IO.File.Exists(track.Path))
                    {
                        string folderPath = System.IO.Path.GetDirectoryName(track.Path);
                        if (this._db.GetFolderId(folderPath) < 0)
                        {
                            this._db.AddFolderWithWrongDate(folderPath);
                        }
                        if (this._db.GetFileId(track.Path) < 0)
                        {
                            this._db.AddFile(track.Path);
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    Logger.Error("Track {0} was not loaded. Exception has occurred in loading process: {1}", track.Path, ex.Message);
                }

            }
        }

        #endregion Methodes

        /// <summary>
        /// Set base dir to Simple Searche by info from Local Storage DB
        /// </summary>
        private void SetBaseSearchDir()
        {
            // An empty test directory selects the fixed drives. Any other value is added without
            // checking whether it is already recorded.
            if (this._testSearchDir != String.Empty)
            {
                this._db.AddFolderWithWrongDate(this._testSearchDir); // only for test!!!
            }
            else
            {
                foreach (string drive in LocalDrives)
                {
                    FileCheckInfo fci = this._db.GetFolder(drive);
                    if (fci.Id == -1)
                    {
                        this._db.AddFolderWithWrongDate(drive);
                    }
                }
            }
        }

        /// <summary>
        /// Simple searcher thread
        /// </summary>
        private void SimpleSearcherThread()
        {
            try
            {
                // Blocks this thread until the searcher finishes or Stop calls CancelModify.
                this._simpleSearcher.CheckModify();
                // No lock here: Stop holds the lock while joining this thread.
                this._serviceIsRun = false;
                if (UpdateCompletedEvent != null)
                {
                    // Raised on the scan thread with a null sender, so handlers must not call
                    // Start, Stop or GetTracks, which throw there.
                    UpdateCompletedEvent(null, new EventArgs());
                }
            }
            catch (ThreadAbortException ex)
            {
                Logger.Error("Thread was force-terminated, exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Checks current thread is not SimpleFileSearcher's thread, throw exception if it is SimpleFileSearcher's thread;
        /// </summary>
        private void ThrowExceptionIfInSimpleFileSearcherThread(string callerName)
        {
            // Before the first Start the field is null, so the comparison is false on every
            // thread.
            if (Thread.CurrentThread == this._simpleSearcherThread)
            {
                var message = String.Format("Attempt to exeute {0} in SimpleFileSearcher's thread context", callerName);
                Logger.Error(message);
                throw new Exception(message);
            }
        }

        private static object _lockThis;
    }
}

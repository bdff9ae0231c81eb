/*
 * Keeps the local music database in step with the file system. One shared, reference-counted
 * instance walks the folders and files stored in the database and removes entries whose paths no
 * longer exist. For folders whose last write time changed, it adds new subfolder trees and new
 * supported files. CheckModify runs the folder pass before the file pass, and every loop polls a
 * volatile cancel flag, so CancelModify from another thread stops the scan at its next check. All
 * references share one database handle, disposed when the last reference is released.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security;
using SolraVio.BassPlayer.Properties;

namespace SolraVio.LocalMusicStorage
{
    // Class performs checking file system for changes: deleted files, folders, added folders
    // It can be used with a gui or without

    public class SimpleFileSearcher : IDisposable
    {
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Entries come from a '|'-separated resource string and are compared with
        /// FileInfo.Extension ignoring case, so each entry needs its leading dot, e.g. ".mp3".
        /// </summary>
        public static readonly HashSet<String> SupportedFileTypes = new HashSet<string>(Resources.iWillPlayExtensions.Split('|'), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// _instance and _ref are only read or changed under _lockThis; _ref counts Create calls
        /// not yet matched by Dispose.
        /// </summary>
        static SimpleFileSearcher _instance = null;
        static int _ref = 0;
        static object _lockThis = new object();

        private LocalMusicStorageDB _db = null;
        /// <summary>
        /// Starts true, so no scan runs until CheckModify clears it; volatile so a cancel set on
        /// another thread is seen by the scanning loops.
        /// </summary>
        private volatile bool _checkCanceled = true;

        /// <summary>
        /// Matched by exact full path, ignoring case; AddDirectoryTree neither records nor descends
        /// into a listed folder, so its subfolders are skipped too.
        /// </summary>
        private static HashSet<String> _excludeFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static SimpleFileSearcher()
        {
            // ProgramFiles(x86) exists only on 64-bit Windows, where ProgramW6432 names the 64-bit
            // program folder; otherwise ProgramFiles is the only program folder.
            String progFiles = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            
            if(String.IsNullOrEmpty(progFiles))
            {
                progFiles = System.Environment.GetEnvironmentVariable("ProgramFiles");
                if(!String.IsNullOrEmpty(progFiles))
                    _excludeFolders.Add(progFiles);
            }
            else
            {
                _excludeFolders.Add(progFiles);
                String prog64Files = System.Environment.GetEnvironmentVariable("ProgramW6432");
                if (!String.IsNullOrEmpty(prog64Files))
                    _excludeFolders.Add(prog64Files);
            }

            String winInfo = System.Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!String.IsNullOrEmpty(winInfo))
                _excludeFolders.Add(winInfo);

            String commonApp = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!String.IsNullOrEmpty(commonApp))
                _excludeFolders.Add(commonApp);

            // Removing "\Roaming" turns the roaming application-data path into its parent, e.g.
            // ...\AppData\Roaming becomes ...\AppData, so the whole AppData tree is excluded.
            String commonAppData = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("\\Roaming", string.Empty);
            if (!String.IsNullOrEmpty(commonAppData))
                _excludeFolders.Add(commonAppData);
        }

        public static SimpleFileSearcher Create()
        {
            lock (_lockThis)
            {
                // The first Create after all references were released builds a fresh instance with
                // a new database handle; later calls return the same instance and raise the count.
                if(_ref == 0)
                {
                    _instance = new SimpleFileSearcher();
                }

                ++_ref;

                return _instance;
            }
        }

        private SimpleFileSearcher()
        {
            _db = LocalMusicStorageDB.Create();
            _checkCanceled = true;
        }

        public void Dispose()
        {
            lock (_lockThis)
            {
                // Each Dispose drops one reference; only the last disposes the database and clears
                // the instance so the next Create starts over.
                --_ref;
                
                if(_ref == 0)
                {
                    if(_db != null)
                    {
                        _db.Dispose();
                        _db = null;
                    }

                    _instance = null;
                }
            }
        }

        // Call this to start checking
        public void CheckModify()
        {
            // Clearing the flag is what allows the loops to run; the file pass reads its list only
            // after the folder pass has finished adding entries.
            _checkCanceled = false;

            CheckModifyFolders();
            CheckModifyFiles();
        }

        public void CancelModify()
        {
            // Only sets the flag; the running scan stops at its next check, and a later
            // CheckModify clears it again.
            _checkCanceled = true;
        }

       

        private void CheckModifyFolders()
        {
            // For every folder in database compare fields with folder on a file system
            // Folders from database could be deleted or modified
            // If folder has not been deleted and modify dates of file system folder and database folder are equal then folder was not modified
            // Otherwise compare content of folders and update database

            List<FileCheckInfo> folders = _db.GetFolders();

            foreach (var folderFromDb in folders)
            {
                if (_checkCanceled) break;

                DirectoryInfo folder = null;
                try
                {
                    folder = new DirectoryInfo(folderFromDb.Path);
                }
                catch(System.IO.PathTooLongException ex)
                {
                    folder = null; 
                    _logger.Info("Path \"{0}\" too long. Exception: {1}", folderFromDb.Path, ex.Message);
                }

                // A path too long to build a DirectoryInfo is handled like a deleted folder and
                // its database entry is removed.
                if (folder == null || (!folder.Exists))
                {                    
                    _db.RemoveFolder(folderFromDb.Id);                    
                }
                else if (folderFromDb.ModifyDate != folder.LastWriteTimeUtc)
                {
                    UpdateFolders(folderFromDb, folder);
                    UpdateFiles(folderFromDb, folder);

                    // UpdateFolder is skipped when the scan was cancelled partway through this
                    // folder, whose children may be only partly added.
                    if (_checkCanceled == false)
                    {
                        _db.UpdateFolder(folderFromDb.Id, folderFromDb.Path);
                    }
                }
            }
      
        }

        private void CheckModifyFiles()
        {
            // For every file in database compare fields with file system
            // Files from database could be deleted or modified

            List<FileCheckInfo> files = _db.GetFiles();

            foreach (var fileFromDb in files)
            {
                if (_checkCanceled) break;

                FileInfo file = null;
                try
                {
                    file = new FileInfo(fileFromDb.Path);
                }
                catch (System.IO.PathTooLongException ex)
                {
                    file = null; 
                    _logger.Info("Path \"{0}\" too long. Exception: {1}", fileFromDb.Path, ex.Message);
                }


                if (file == null || (!file.Exists))
                {                    
                    _db.RemoveFile(fileFromDb.Id);                    
                }
                else if (fileFromDb.ModifyDate != file.LastWriteTimeUtc)
                {
                    // A file whose last write time differs is passed to UpdateFile with its stored
                    // path.
                    _db.UpdateFile(fileFromDb.Id, fileFromDb.Path);
                }
            }
        }        
      
      
        /// <summary>
        /// Only adds: subfolders that are on disk but not in the database for this folder id are
        /// added with their whole subtree.
        /// </summary>
        private void UpdateFolders(FileCheckInfo folder, DirectoryInfo dirInfo)
        {
            // For the folder with modification update all folders in a database

            HashSet<String> dbFolders = new HashSet<String>(_db.GetFolders(folder.Id).Select(x => x.Path), StringComparer.InvariantCultureIgnoreCase);
            
            foreach (var folderFromFS in GetFolderFolders(dirInfo))
            {
                if (_checkCanceled) break;

                try
                {
                    // Reading FullName can throw PathTooLongException; it is caught below, logged,
                    // and the loop goes on with the next entry.
                    if (!dbFolders.Contains(folderFromFS.FullName))
                    {
                        AddDirectoryTree(folderFromFS);
                    }
                }
                catch (System.IO.PathTooLongException ex)
                {
                    LogFileTooLongException(ex, folderFromFS, dirInfo);
                }
            }
        }

        private void UpdateFiles(FileCheckInfo folder, DirectoryInfo dirInfo)
        {
            // For the folder with modification update all files in a database

            HashSet<String> dbFiles = new HashSet<string>(_db.GetFiles(folder.Id).Select(x => x.Path), StringComparer.InvariantCultureIgnoreCase);
                                                
            foreach (var fileFromFS in GetFolderFiles(dirInfo))
            {
                if (_checkCanceled) break;

                try
                {
                    if (!dbFiles.Contains(fileFromFS.FullName))
                    {
                        _db.AddFile(fileFromFS.FullName);
                    }
                }
                catch (System.IO.PathTooLongException ex)
                {
                    LogFileTooLongException(ex, fileFromFS, dirInfo);
                }
            }

        }

       

        private static IEnumerable<FileInfo> GetFolderFiles(DirectoryInfo folder)
        {
            // return all supported files from the particular folder
            try
            {
                // GetFiles runs inside the try, so access and missing-folder errors yield an empty
                // list; reparse points and unsupported extensions are filtered out.
                return folder.GetFiles().Where(x => ((x.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint) && SupportedFileTypes.Contains(x.Extension));
            }
            catch (UnauthorizedAccessException)
            {
                return new FileInfo[0];
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return new FileInfo[0];
            }
            catch (SecurityException)
            {
                return new FileInfo[0];
            }
        }

        private static IEnumerable<DirectoryInfo> GetFolderFolders(DirectoryInfo folder)
        {
             // return all folders from the particular folder
            try
            {
                // Reparse points are skipped so the tree walk does not follow junctions or
                // symbolic links.
                return folder.GetDirectories().Where(x => (x.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint);
            }
            catch (UnauthorizedAccessException)
            {
                return new DirectoryInfo[0];
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return new DirectoryInfo[0];
            }
            catch (SecurityException)
            {
                return new DirectoryInfo[0];
            }

        }

        /// <summary>
        /// Breadth-first walk with a queue: each dequeued folder is recorded, its supported files
        /// added, then its non-excluded subfolders enqueued; a cancel stops it between folders or
        /// entries.
        /// </summary>
        private void AddDirectoryTree(DirectoryInfo root)
        {
            // Implement BFS alghorithm to search the whole directory tree
            // http://msdn.microsoft.com/en-us/library/2fb8818d%28v=vs.110%29.aspx#Y4428
            Queue<DirectoryInfo> nextDirs = new Queue<DirectoryInfo>();
            nextDirs.Enqueue(root);
            while (nextDirs.Count != 0)
            {
                if (_checkCanceled) break;

                DirectoryInfo dequed = nextDirs.Dequeue();
                IEnumerable<FileInfo> files = GetFolderFiles(dequed);

                if (_excludeFolders.Contains(dequed.FullName))
                    continue;

                _db.AddFolder(dequed.FullName);
                
                foreach (var file in files)
                {
                    if (_checkCanceled) break;
                    try
                    {
                        _db.AddFile(file.FullName);
                    }
                    catch (System.IO.PathTooLongException ex)
                    {
                        LogFileTooLongException(ex, file, dequed);
                    }
                }

                IEnumerable<DirectoryInfo> folders = GetFolderFolders(dequed);

                foreach (var dirInfo in folders)
                {
                    if (_checkCanceled) break;
                    if (_excludeFolders.Contains(dirInfo.FullName))
                        continue;

                    try
                    {
                        // The length check reads FullName inside the try, so a subfolder whose
                        // path is too long is logged and never enqueued.
                        if (dirInfo.FullName.Length == 0)
                            continue;
                    }
                    catch (System.IO.PathTooLongException ex)
                    {
                        LogFileTooLongException(ex, dirInfo, dequed);
                        continue;
                    }

                    nextDirs.Enqueue(dirInfo);
                }   
            }

            nextDirs.Clear();
        }

        private void LogFileTooLongException(System.IO.PathTooLongException ex, FileSystemInfo objectWithLongPath, FileSystemInfo parent)
        {
            // Both FullName and Name are read in their own try blocks because they may throw for
            // long paths, and the log line falls back to placeholder text.
            String parentDirPath;
            try
            {
                parentDirPath = parent.FullName;
            }
            catch
            {
                parentDirPath = "<Unable to get path>";
            }

            String dirName;
            try
            {
                dirName = objectWithLongPath.Name;
            }
            catch
            {
                dirName = "<Unable to get name>";
            }

            _logger.Info("Path \"{0}\\{1}\" too long. Exception: {2}", parentDirPath, dirName, ex.Message);
        }


    }
}

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.PlaylistParser
{
    /// <summary>
    /// Base of the playlist parsers: opens the playlist, runs <see cref="Parse"/> on a thread of its
    /// own and reports the result through <see cref="Completed"/> or <see cref="ErrorOccurred"/>.
    /// </summary>
    public abstract class BaseParser : IPlaylistParser
    {
        #region Fields

        private const string FileUriPrefix = "file:";

        private readonly object _lock = new object();
        private volatile bool _threadIsWorking;
        private string _playlistName;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a parser of the playlist file.
        /// </summary>
        /// <param name="filePath">The path of the playlist.</param>
        protected BaseParser(string filePath)
        {
            PlaylistPath = filePath;
            Tracks = new ObservableCollection<LocalTrack>();
            _playlistName = Path.GetFileNameWithoutExtension(filePath);
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when parsing process has finished.
        /// </summary>
        public event PlaylistParserCompletedEventHandler Completed;

        /// <summary>
        /// Occurs when an error was occurred during parsing process.
        /// </summary>
        public event PlaylistParserErrorOccurredEventHandler ErrorOccurred;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the path of the playlist.
        /// </summary>
        public string PlaylistPath { get; private set; }

        /// <summary>
        /// Gets the list of parsed tracks.
        /// </summary>
        public ObservableCollection<LocalTrack> Tracks { get; private set; }

        /// <summary>
        /// Gets the playlist name: the file name unless the playlist names itself.
        /// </summary>
        public string PlaylistName
        {
            get { return _playlistName; }
            protected set
            {
                _playlistName = value;
                EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs("PlaylistName"));
            }
        }

        /// <summary>
        /// The open playlist file while <see cref="Parse"/> runs.
        /// </summary>
        protected Stream FileReader { get; private set; }

        /// <summary>
        /// True while parsing runs and has not been cancelled.
        /// </summary>
        protected bool ThreadIsWorking
        {
            get { return _threadIsWorking; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts the playlist parsing process.
        /// </summary>
        /// <returns>Returns true if the process was started.</returns>
        public bool Start()
        {
            lock (_lock)
            {
                if (_threadIsWorking)
                {
                    return false;
                }

                _threadIsWorking = true;
                Tracks.Clear();
                new Thread(Run) { IsBackground = true }.Start();
                return true;
            }
        }

        /// <summary>
        /// Cancels the playlist parsing process.
        /// </summary>
        /// <returns>Returns true if the process was canceled.</returns>
        public bool Cancel()
        {
            lock (_lock)
            {
                if (!_threadIsWorking)
                {
                    return false;
                }

                _threadIsWorking = false;
                return true;
            }
        }

        /// <summary>
        /// Reads the tracks from <see cref="FileReader"/> into <see cref="Tracks"/>.
        /// </summary>
        protected abstract void Parse();

        /// <summary>
        /// Turns a track path of the playlist into a full path: a <c>file:</c> URI gives its path and
        /// a relative path is taken from the playlist's folder.
        /// </summary>
        /// <returns>The full path, or null when the string is no usable path.</returns>
        protected string GetFullUriPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            try
            {
                path = path.Trim();
                if (path.StartsWith(FileUriPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    Uri uri;
                    if (path.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(path, UriKind.Absolute, out uri))
                    {
                        path = uri.LocalPath;
                    }
                    else
                    {
                        path = path.Substring(FileUriPrefix.Length);
                        if (path.StartsWith("//"))
                        {
                            path = path.Substring(2);
                        }
                    }
                }

                path = path.Replace('\\', Path.DirectorySeparatorChar);
                if (path.Length == 0)
                {
                    return null;
                }

                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PlaylistPath)), path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Run()
        {
            PlaylistParserStatus status = PlaylistParserStatus.Succeeded;
            try
            {
                if (!File.Exists(PlaylistPath))
                {
                    throw new PlaylistParserException(PlaylistParserStatus.PlaylistDoesntExist, PlaylistPath);
                }

                try
                {
                    FileReader = File.Open(PlaylistPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception ex)
                {
                    throw new PlaylistParserException(PlaylistParserStatus.PlaylistUnableToRead, ex.Message);
                }

                using (FileReader)
                {
                    Parse();
                }

                if (!_threadIsWorking)
                {
                    status = PlaylistParserStatus.Canceled;
                }
                else if (Tracks.Count == 0)
                {
                    status = PlaylistParserStatus.NoSupportedTracksInPlaylist;
                }
            }
            catch (PlaylistParserException ex)
            {
                status = ex.Status;
            }
            catch (Exception)
            {
                status = PlaylistParserStatus.Unexpected;
            }
            finally
            {
                FileReader = null;
                _threadIsWorking = false;
            }

            if (status == PlaylistParserStatus.Succeeded)
            {
                EventsHelper.Raise(Completed, this);
            }
            else
            {
                EventsHelper.Raise(ErrorOccurred, this, new PlaylistParserErrorOccurredEventArgs(status));
            }
        }

        #endregion
    }
}

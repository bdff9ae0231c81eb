using System;
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.History
{
    /// <summary>
    /// A downloaded track's file, as the download history keeps it; played and searched as content
    /// of the history storage provider.
    /// </summary>
    public class LocalContentInfo : ILocalContentInfo
    {
        #region Constants

        /// <summary>
        /// The provider id of content kept by the download history.
        /// </summary>
        public const string HistoryStorageProviderId = "HistoryStorageProvider";

        #endregion

        #region Constructors

        /// <summary>
        /// Describes the file at the path.
        /// </summary>
        public LocalContentInfo(string path, long size, TimeSpan duration)
        {
            Path = path;
            Size = size;
            Duration = duration;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Always the history storage provider.
        /// </summary>
        public object ProviderId
        {
            get { return HistoryStorageProviderId; }
        }

        /// <summary>
        /// The file on disk is the best source a track can have.
        /// </summary>
        public double Rank
        {
            get { return 1.0; }
        }

        /// <summary>
        /// The file size in bytes.
        /// </summary>
        public long Size { get; private set; }

        /// <summary>
        /// The duration of the track.
        /// </summary>
        public TimeSpan Duration { get; private set; }

        /// <summary>
        /// The full path of the file.
        /// </summary>
        public string Path { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Never raised: the information does not change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}

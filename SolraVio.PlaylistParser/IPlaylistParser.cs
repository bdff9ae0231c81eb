using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SolraVio.PlaylistParser
{
    /// <summary>
    /// Describles how the result of returned playlist-parsing thread characters.
    /// </summary>
    public enum PlaylistParserStatus
    {
        /// <summary>
        /// Indicates that specified playlist was succesfully parsed.
        /// </summary>
        Succeeded,
        /// <summary>
        /// Indicates that the result of Playlist-Parser is undefined.
        /// </summary>
        Unexpected,
        /// <summary>
        /// Indicates that playlist parsing process was canceled.
        /// </summary>
        Canceled,
        /// <summary>
        /// Indicates that specified playlist file doesn't exist.
        /// </summary>
        PlaylistDoesntExist,
        /// <summary>
        /// Indicates that specified playlist is unable to be read.
        /// </summary>
        PlaylistUnableToRead,
        /// <summary>
        /// Indicates that pointed playlist has an invalid format.
        /// </summary>
        InvalidFormat,
        /// <summary>
        /// Indicates that Bass failed to execute.
        /// </summary>
        BassFailed,
        /// <summary>
        /// Indicates that there isn't any supported track in playlist.
        /// </summary>
        NoSupportedTracksInPlaylist
    }

    /// <summary>
    /// Describles the result of parsing a file tag.
    /// </summary>
    public enum FileTagParserStatus
    {
        /// <summary>
        /// Indicates that the file tag was parsed successfully.
        /// </summary>
        Succeeded,
        /// <summary>
        /// Indicates that the result of the tag parser is undefined.
        /// </summary>
        Unexpected,
        /// <summary>
        /// Indicates that the file tag was not parsed yet.
        /// </summary>
        NotParsedYet,
        /// <summary>
        /// Indicates that the file does not exist.
        /// </summary>
        FileDoesntExist,
        /// <summary>
        /// Indicates that the file exists but is unable to open.
        /// </summary>
        FileUnableToRead,
        /// <summary>
        /// Indicates that the file exists but is in an invalid format.
        /// </summary>
        InvalidFormat,
        /// <summary>
        /// Indicates that specified file format is not supported.
        /// </summary>
        NotSupported
    }

    /// <summary>
    /// Describles an args for PlaylistParserErrorOccurredEventHandler.
    /// </summary>
    public class PlaylistParserErrorOccurredEventArgs : EventArgs
    {
        /// <summary>
        /// Set only in the constructor, so the status cannot change after the event is raised.
        /// </summary>
        private PlaylistParserStatus _status;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaylistParserErrorOccurredEventArgs"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        public PlaylistParserErrorOccurredEventArgs(PlaylistParserStatus status)
        {
            _status = status;
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        public PlaylistParserStatus Status
        {
            // Carries the reason the parse stopped; handlers read it to tell cancellation, missing
            // files and format errors apart.
            get { return _status; }
        }
    }

    /// <summary>
    /// The event handle of Completed event in IPlaylistParser instances.
    /// </summary>
    /// <param name="sender">The parser.</param>
    public delegate void PlaylistParserCompletedEventHandler(object sender);

    /// <summary>
    /// The event handle of ErrorOccured event in IPlaylistParser instances.
    /// </summary>
    /// <param name="sender">The parser.</param>
    /// <param name="e">The e.</param>
    public delegate void PlaylistParserErrorOccurredEventHandler(object sender, PlaylistParserErrorOccurredEventArgs e);

    /// <summary>
    /// IPlaylistParseris an interface of all parsers, located in PlaylistParser namespaces.
    /// </summary>
    public interface IPlaylistParser : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when parsing process has finished.
        /// </summary>
        event PlaylistParserCompletedEventHandler Completed;

        /// <summary>
        /// Occurs when an error was occurred during parsing process.
        /// </summary>
        event PlaylistParserErrorOccurredEventHandler ErrorOccurred;

        /// <summary>
        /// Gets the list of parsed tracks.
        /// </summary>
        ObservableCollection<LocalTrack> Tracks { get; }

        /// <summary>
        /// Gets the playlist name.
        /// </summary>
        string PlaylistName { get; }

        /// <summary>
        /// Starts the playlist parsing process.
        /// </summary>
        /// <returns>Returns true if the process was started.</returns>
        bool Start();

        /// <summary>
        /// Cancels the playlist parsing process.
        /// </summary>
        /// <returns>Returns true if the process was canceled.</returns>
        bool Cancel();
    }
}

using System;

namespace SolraVio.PlaylistParser
{
    /// <summary>
    /// A track of a playlist or a local file, with the names and length read from the playlist or
    /// from the file's tags.
    /// </summary>
    public class LocalTrack
    {
        #region Constructors

        /// <summary>
        /// Initializes a track known by its path only; its tags are not parsed yet.
        /// </summary>
        /// <param name="path">The path of the track's file.</param>
        public LocalTrack(string path)
        {
            Path = path;
            TagParserStatus = FileTagParserStatus.NotParsedYet;
        }

        /// <summary>
        /// Initializes a track with all its values.
        /// </summary>
        public LocalTrack(string path, TimeSpan duration, string artist, string album, string title, int bitrate, object tag, FileTagParserStatus tagParserStatus)
        {
            Path = path;
            SetAll(duration, artist, album, title, bitrate, tag, tagParserStatus, false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The path of the track's file.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The artist.
        /// </summary>
        public string Artist { get; set; }

        /// <summary>
        /// The title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The album.
        /// </summary>
        public string Album { get; set; }

        /// <summary>
        /// The length of the track.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The bitrate in kbit/s; 0 while unknown.
        /// </summary>
        public int Bitrate { get; set; }

        /// <summary>
        /// Any object the caller attaches to the track.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// True when the values were edited by the user rather than read from a playlist or file.
        /// </summary>
        public bool IsEdited { get; set; }

        /// <summary>
        /// The result of reading the file's tags.
        /// </summary>
        public FileTagParserStatus TagParserStatus { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Sets every value of the track but its path.
        /// </summary>
        public void SetAll(TimeSpan duration, string artist, string album, string title, int bitrate, object tag, FileTagParserStatus tagParserStatus, bool isEdited)
        {
            Duration = duration;
            Artist = artist;
            Album = album;
            Title = title;
            Bitrate = bitrate;
            Tag = tag;
            TagParserStatus = tagParserStatus;
            IsEdited = isEdited;
        }

        #endregion
    }
}

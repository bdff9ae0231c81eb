using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.History
{
    /// <summary>
    /// The download history: the downloaded tracks, newest first, each with its file. Once bound to
    /// a file, the history is read from it and every change is written back to it as XML.
    /// </summary>
    public class HistoryStorage : IHistoryStorage
    {
        #region Fields

        /// <summary>
        /// Guards _entries, Tracks and the file, and every public method takes it. Tracks raises
        /// its change events while the lock is held.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Every track in Tracks has exactly one entry here, and every entry belongs to a track in
        /// Tracks. Save looks up each track in Tracks and relies on this.
        /// </summary>
        private readonly Dictionary<ITrack, Entry> _entries = new Dictionary<ITrack, Entry>();
        private string _filePath;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an empty history that is kept in memory until it is bound to a file.
        /// </summary>
        public HistoryStorage()
        {
            Tracks = new ObservableCollection<ITrack>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The downloaded tracks, newest first.
        /// </summary>
        public ObservableCollection<ITrack> Tracks { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Reads the history kept in the file (when it exists) and keeps every later change there.
        /// </summary>
        public void BindToFile(string path)
        {
            lock (_lock)
            {
                // The path is kept even when the file does not exist yet, so the first Add or
                // Remove creates the file.
                _filePath = path;
                if (!File.Exists(path))
                {
                    return;
                }

                // Tracks are appended in file order, which Save wrote newest first. Path, Size,
                // Duration and Date must be present, because their explicit casts throw on a
                // missing attribute. A missing Artist, Album, Name, Year or CoverUrl reads as
                // null.
                foreach (var element in XDocument.Load(path).Root.Elements("Track"))
                {
                    var track = new Track
                    {
                        ArtistName = (string)element.Attribute("Artist"),
                        AlbumName = (string)element.Attribute("Album"),
                        TrackName = (string)element.Attribute("Name"),
                        AlbumYear = (int?)element.Attribute("Year"),
                        CoverUrl = (string)element.Attribute("CoverUrl"),
                        Duration = TimeSpan.FromSeconds((double)element.Attribute("Duration"))
                    };
                    var info = new LocalContentInfo((string)element.Attribute("Path"), (long)element.Attribute("Size"), track.Duration);
                    _entries.Add(track, new Entry { Info = info, Date = (DateTime)element.Attribute("Date") });
                    Tracks.Add(track);
                }
            }
        }

        /// <summary>
        /// Records a downloaded track; an earlier record of the same track is replaced.
        /// </summary>
        public void Add(ITrack track, IContentInfo contentInfo, string path)
        {
            lock (_lock)
            {
                // Looks up the same object first, then a track with the same artist, album and
                // name ignoring case. Re-adding a song under a new ITrack object therefore
                // replaces the old record.
                var old = FindStoredTrack(track);
                if (old != null)
                {
                    _entries.Remove(old);
                    Tracks.Remove(old);
                }

                // A copy is stored, so later changes to the caller's track reach neither Tracks
                // nor the file.
                var stored = new Track
                {
                    ArtistName = track.ArtistName,
                    AlbumName = track.AlbumName,
                    TrackName = track.TrackName,
                    AlbumYear = track.AlbumYear,
                    CoverUrl = track.CoverUrl,
                    Duration = track.Duration
                };
                // The size comes from the file on disk when the file exists, otherwise from
                // contentInfo, otherwise 0.
                var size = File.Exists(path) ? new FileInfo(path).Length : (contentInfo != null ? contentInfo.Size : 0);
                _entries.Add(stored, new Entry { Info = new LocalContentInfo(path, size, track.Duration), Date = DateTime.Now });
                // Inserting at 0 keeps Tracks newest first.
                Tracks.Insert(0, stored);
                Save();
            }
        }

        /// <summary>
        /// Forgets a track and deletes its file.
        /// </summary>
        public void Remove(ITrack track)
        {
            lock (_lock)
            {
                var stored = FindStoredTrack(track);
                if (stored == null)
                {
                    return;
                }

                // The file is deleted before the record is dropped. If Delete throws, the track
                // stays in the history.
                var path = _entries[stored].Info.Path;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                _entries.Remove(stored);
                Tracks.Remove(stored);
                Save();
            }
        }

        /// <summary>
        /// The file of a track with the same artist, album and name, or null when there is none or
        /// its file is gone.
        /// </summary>
        public LocalContentInfo Find(ITrack track)
        {
            lock (_lock)
            {
                var stored = FindStoredTrack(track);
                // A record whose file has gone returns null here, but the record itself is kept.
                if (stored == null || !File.Exists(_entries[stored].Info.Path))
                {
                    return null;
                }

                return _entries[stored].Info;
            }
        }

        #endregion

        #region Private methods

        private ITrack FindStoredTrack(ITrack track)
        {
            if (track == null)
            {
                return null;
            }

            if (_entries.ContainsKey(track))
            {
                return track;
            }

            // Null names count as empty, so a track with a null album matches one whose album is
            // "".
            return Tracks.FirstOrDefault(t => SameName(t.ArtistName, track.ArtistName) &&
                                              SameName(t.AlbumName, track.AlbumName) &&
                                              SameName(t.TrackName, track.TrackName));
        }

        private static bool SameName(string first, string second)
        {
            return string.Equals(first ?? string.Empty, second ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private void Save()
        {
            // Before BindToFile is called, changes are kept in memory only.
            if (_filePath == null)
            {
                return;
            }

            var root = new XElement("History",
                Tracks.Select(track =>
                {
                    var entry = _entries[track];
                    return new XElement("Track",
                        new XAttribute("Artist", track.ArtistName ?? string.Empty),
                        new XAttribute("Album", track.AlbumName ?? string.Empty),
                        new XAttribute("Name", track.TrackName ?? string.Empty),
                        track.AlbumYear.HasValue ? new XAttribute("Year", track.AlbumYear.Value) : null,
                        track.CoverUrl != null ? new XAttribute("CoverUrl", track.CoverUrl) : null,
                        new XAttribute("Duration", track.Duration.TotalSeconds.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("Path", entry.Info.Path ?? string.Empty),
                        new XAttribute("Size", entry.Info.Size),
                        new XAttribute("Date", entry.Date));
                }));

            // GetFullPath comes first because a bare name such as "history.xml" has an empty
            // directory name, and CreateDirectory throws on an empty path.
            var folder = Path.GetDirectoryName(Path.GetFullPath(_filePath));
            Directory.CreateDirectory(folder);
            // The whole file is rewritten on every change.
            new XDocument(root).Save(_filePath);
        }

        #endregion

        #region Nested types

        private class Entry
        {
            public LocalContentInfo Info;
            public DateTime Date;
        }

        #endregion
    }
}

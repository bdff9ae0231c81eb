/*
 * Fills missing artist covers from each artist's stored cover URL, with no more than a set number
 * of downloads running at once. ScheduleTasks picks artists that have no cover, have a non-empty
 * URL and have no fetch in flight. It counts them in _activeDownloads and _currentArtists and
 * starts a background task for each. Each task hands its image, or the default cover after an
 * exception, to the GUI thread, where the slot is released and ScheduleTasks runs again. Unlike
 * the album manager, there is no URL lookup and no resizing.
 */
using SolraVio.Downloader.Logic.Images;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Threading;

namespace SolraVio.Downloader.Logic.Covers
{
    public class ArtistCoverValidationManager
    {
        private int _maxSimultaneusDownloads;
        private int _activeDownloads;
        private bool _isEnabled;
        private IImage _defaultCover;
        private ImageDownloader _imageDownloader;
        private ObservableCollection<Artist> _artists;
        private List<Artist> _currentArtists;

        public ArtistCoverValidationManager(IImage defaultCover, int maxSimultaneusDownloads = 3)
        {
            if (defaultCover == null)
                throw new ArgumentNullException("defaultCover");

            if (maxSimultaneusDownloads <= 0)
                throw new ArgumentOutOfRangeException("maxSimultaneusDownloads");

            _defaultCover = defaultCover;
            _maxSimultaneusDownloads = maxSimultaneusDownloads;

            _imageDownloader = new ImageDownloader();
            _currentArtists = new List<Artist>();
        }

        public ObservableCollection<Artist> Artists
        {
            get
            {
                return _artists;
            }
            set
            {
                if (_artists == value)
                    return;

                // The handler moves from the old collection to the new one, so only the current
                // collection can trigger scheduling.
                if (_artists != null)
                {
                    _artists.CollectionChanged -= OnArtistsCollectionChanged;
                }

                _artists = value;

                if (_artists != null)
                {
                    _artists.CollectionChanged += OnArtistsCollectionChanged;
                }

                ScheduleTasks();
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value)
                    return;

                _isEnabled = value;

                // Disabling stops new downloads only; those already running still update their
                // artists.
                if (_isEnabled)
                {
                    ScheduleTasks();
                }
            }
        }

        private void ScheduleTasks()
        {
            if (_artists == null || !_isEnabled)
                return;

            while (_activeDownloads < _maxSimultaneusDownloads)
            {
                // Artists without a CoverUrl are skipped rather than failed, so they keep a null
                // Cover; once any cover is set, the artist is not picked again.
                var artistToValidate = _artists.FirstOrDefault(x => x.Cover == null && !string.IsNullOrEmpty(x.CoverUrl) && !_currentArtists.Contains(x));
                if (artistToValidate == null)
                    break;

                // The artist is added before its task starts, so the next loop pass does not
                // choose it again.
                _currentArtists.Add(artistToValidate);
                _activeDownloads++;

                StartArtistCoverValidation(artistToValidate);
            }
        }

        private void OnArtistsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Remove and Move are ignored, since they bring in no artist needing a cover.
            if (args.Action == NotifyCollectionChangedAction.Add ||
                args.Action == NotifyCollectionChangedAction.Replace ||
                args.Action == NotifyCollectionChangedAction.Reset)
            {
                ScheduleTasks();
            }
        }

        private void StartArtistCoverValidation(Artist artist)
        {
            Task.Factory.StartNew(() => ValidateArtistCover(artist));
        }

        private void ValidateArtistCover(Artist artist)
        {
            try
            {
                // Any exception, including the downloader's rethrow after its last attempt, leads
                // to the default cover instead.
                var image = _imageDownloader.Download(artist.CoverUrl);

                ProcessValidationSuccess(artist, image);
            }
            catch (Exception)
            {
                ProcessValidationError(artist);
            }
        }

        private void ProcessValidationError(Artist artist)
        {
            // State is changed only on the GUI thread; a call from a worker thread queues itself
            // there and returns.
            if (Thread.CurrentThread != GuiThreadDispatcher.Instance.GuiThread)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => ProcessValidationError(artist));
                return;
            }

            try
            {
                artist.Cover = _defaultCover;
            }
            finally
            {
                // The slot is released in finally, so a throwing Cover setter cannot hold it
                // forever.
                _activeDownloads--;
                _currentArtists.Remove(artist);
                ScheduleTasks();
            }
        }

        private void ProcessValidationSuccess(Artist artist, IImage cover)
        {
            if (Thread.CurrentThread != GuiThreadDispatcher.Instance.GuiThread)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => ProcessValidationSuccess(artist, cover));
                return;
            }

            try
            {
                artist.Cover = cover;
            }
            finally
            {
                _activeDownloads--;
                _currentArtists.Remove(artist);
                ScheduleTasks();
            }
        }
    }
}

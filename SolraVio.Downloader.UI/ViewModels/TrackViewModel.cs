/*
 * Presents one track for display and sharing. The constructor copies the track's name and
 * duration, builds the playback and download child view models from the same context, track and
 * analytics sender, and takes a one-time copy of the file size from the download model. It mirrors
 * the album cover by listening to the album's PropertyChanged event. Every property setter raises
 * a change notification only when the new value differs. The share commands open an external
 * target through the shell, log a warning if that fails and send an analytics event either way.
 */
using System;
using System.Windows.Input;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Annotations;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Sharing;
using SolraVio.Downloader.UI.Tools;
using Microsoft.Win32;

namespace SolraVio.Downloader.UI.ViewModels
{
    public class TrackViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// Shared by all instances and used only by the share commands to record launches that
        /// failed.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once in the constructor from TrackDownloadViewModel.FileSize and not refreshed later
        /// by this class.
        /// </summary>
        private double _fileSize;
        private long _bitrate;
        private TimeSpan _duration;

        private readonly IApplicationContext _applicationContext;
        private Track _track;
        private string _artistName;
        private readonly Album _album;
        private readonly IBoomAnalyticsSender _analyticsSender;
        private System.Drawing.Bitmap _albumCover;
        private TrackDownloadViewModel _trackDownloadViewModel;


        /// <summary>
        /// Initializes a new instance of the <see cref="TrackViewModel"/> class.
        /// </summary>
        public TrackViewModel([NotNull] IApplicationContext applicationContext, [NotNull] Track track, [NotNull] string artistName, [NotNull] Album album, IHistoryViewModel historyViewModel, IBoomAnalyticsSender analyticsSender)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            // Track and applicationContext are rejected here with ArgumentNullException; the
            // remaining parameters are stored as given.
            if (track == null)
                throw new ArgumentNullException("track");

            if (applicationContext == null)
                throw new ArgumentNullException("applicationContext");

            _applicationContext = applicationContext;
            _track = track;
            _artistName = artistName;
            _album = album;

            _analyticsSender = analyticsSender;

            // Subscribing keeps AlbumCover in step with later cover changes, and the read below
            // covers a cover that already exists. The as cast yields null when NativeImage is not
            // a Bitmap, so the view then shows no cover.
            _album.PropertyChanged += OnAlbumPropertyChanged;
            if (_album.Cover != null)
                AlbumCover = _album.Cover.NativeImage as System.Drawing.Bitmap;
            else
                AlbumCover = null;

            Name = track.Name;
            Duration = track.Duration;
            // Both child view models get the same context, track and analytics sender; only the
            // download model also receives the history view model.
            TrackPlaybackViewModel = new TrackPlaybackViewModel(applicationContext, track, analyticsSender);
            TrackDownloadViewModel = new TrackDownloadViewModel(applicationContext, track, historyViewModel, analyticsSender);

            // Must run after TrackDownloadViewModel is assigned, because the size is read from it.
            FileSize = this.TrackDownloadViewModel.FileSize;
        }

        /// <summary>
        /// Only a change named Cover is acted on, and it repeats the constructor's null check and
        /// Bitmap cast; any other property name falls through the switch and is ignored.
        /// </summary>
        private void OnAlbumPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Cover":
                    if (_album.Cover != null)
                        AlbumCover = _album.Cover.NativeImage as System.Drawing.Bitmap;
                    else
                        AlbumCover = null;
                    break;
            }
        }

        /// <summary>
        /// Gets or sets the album cover.
        /// </summary>
        /// <value>The album cover.</value>
        public System.Drawing.Bitmap AlbumCover
        {
            get { return _albumCover; }
            set
            {
                // Bitmap uses reference equality here, so assigning the same instance raises
                // nothing, while a different Bitmap with identical pixels still notifies.
                if (_albumCover == value)
                    return;
                
                _albumCover = value;
                NotifyPropertyChanged("AlbumCover");
            }
        }

        public string ArtistName
        {
            get { return _artistName; }
            set
            {
                // String == compares contents, so assigning an equal but separate string raises no
                // notification.
                if (_artistName == value)
                    return;

                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        /// <summary>
        /// Gets the track.
        /// </summary>
        /// <value>The track.</value>
        public Track Track
        {
            get { return _track; }
            private set
            {
                if (_track == value)
                    return;

                _track = value;
                NotifyPropertyChanged("Track");
            }
        }

        /// <summary>
        /// Gets the Download view model.
        /// </summary>
        /// <value>The Download view model.</value>
        public TrackDownloadViewModel TrackDownloadViewModel
        {
            get { return _trackDownloadViewModel; }
            private set
            {
                if (_trackDownloadViewModel == value)
                    return;

                _trackDownloadViewModel = value;
                NotifyPropertyChanged("TrackDownloadViewModel");
            }
        }

        private TrackPlaybackViewModel _trackPlaybackViewModel;

        /// <summary>
        /// Gets the playback view model.
        /// </summary>
        /// <value>The Playback view model.</value>
        public TrackPlaybackViewModel TrackPlaybackViewModel
        {
            get { return _trackPlaybackViewModel; }
            private set
            {
                if (_trackPlaybackViewModel == value)
                    return;

                _trackPlaybackViewModel = value;
                NotifyPropertyChanged("TrackPlaybackViewModel");
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so setting a null track name still counts as
        /// a change and notifies.
        /// </summary>
        private string _name = string.Empty;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _name; }
            private set
            {
                if (_name == value)
                    return;

                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Compared by reference, so a new sequence holding the same words still raises a
        /// notification.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> _wordsToHighlight;
        /// <summary>
        /// Gets the highlighted words.
        /// </summary>
        /// <value>The words to highlight.</value>
        public System.Collections.Generic.IEnumerable<string> WordsToHighlight
        {
            get { return _wordsToHighlight; }
            set
            {
                if (_wordsToHighlight == value)
                    return;

                _wordsToHighlight = value;
                NotifyPropertyChanged("WordsToHighlight");
            }
        }

        /// <summary>
        /// Gets the bitrate.
        /// </summary>
        /// <value>The bitrate.</value>
        public long Bitrate
        {
            get { return _bitrate; }
            private set
            {
                if (value == _bitrate)
                    return;

                _bitrate = value;
                NotifyPropertyChanged("Bitrate");
            }
        }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        /// <value>The size of the file.</value>
        public double FileSize
        {
            get { return _fileSize; }
            private set
            {
                // Plain double equality is used; because NaN never equals itself, assigning NaN
                // would notify every time.
                if (value == _fileSize)
                    return;

                _fileSize = value;
                NotifyPropertyChanged("Filesize");
            }
        }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <value>The duration.</value>
        public TimeSpan Duration
        {
            get { return _duration; }
            private set
            {
                if (value == _duration)
                    return;

                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }


        #region Share

        /// <summary>
        /// Each command is created on first access of its property and the same instance is
        /// returned afterwards.
        /// </summary>
        private ICommand _shareOnFacebookCommand;
        private ICommand _shareOnTwitterCommand;
        private ICommand _shareOnMailCommand;

        public ICommand ShareOnFacebookCommand
        {
            get { return _shareOnFacebookCommand ?? (_shareOnFacebookCommand = new DelegateCommand(ShareOnFacebookCommandExecute)); }
        }

        public ICommand ShareOnTwitterCommand
        {
            get { return _shareOnTwitterCommand ?? (_shareOnTwitterCommand = new DelegateCommand(ShareOnTwitterCommandExecute)); }
        }

        public ICommand ShareOnMailCommand
        {
            get { return _shareOnMailCommand ?? (_shareOnMailCommand = new DelegateCommand(ShareOnMailCommandExecute)); }
        }

        private void ShareOnFacebookCommandExecute()
        {
            try
            {
                // Process.Start hands the string to the shell, which opens it with the registered
                // handler; any failure is only logged.
                System.Diagnostics.Process.Start("http://www.facebook.com/ExampleMusicApp");
            }
            catch (Exception ex)
            {
                _logger.WarnException("Cannot open Facebook page", ex);
            }
            // Sits after the try/catch, so the event is sent even when the page could not be
            // opened.
            _analyticsSender.SendEventFacebooked();
        }

        private void ShareOnTwitterCommandExecute()
        {
            try
            {
                // A new bag and reader are built on every execution; TakeNext receives the artist
                // and track names, and its result is what gets launched.
                var sharingMessagesBag = new SharingMessagesBag(new ResourceTwitterSharingMessageReader());

                System.Diagnostics.Process.Start(sharingMessagesBag.TakeNext(_artistName, _name));
            }
            catch (Exception ex)
            {
                _logger.WarnException("Cannot open Twitter page", ex);
            }
            // Sent whether or not the launch succeeded.
            _analyticsSender.SendEventTwitted();
        }

        private void ShareOnMailCommandExecute()
        {
            try
            {
                // Same flow as the Twitter command but with the mail message reader, so the
                // launched string goes to whatever the shell uses for it.
                var sharingMessagesBag = new SharingMessagesBag(new ResourceMailSharingMessageReader());

                System.Diagnostics.Process.Start(sharingMessagesBag.TakeNext(_artistName, _name));
            }
            catch (Exception ex)
            {
                _logger.WarnException("Cannot open Mail", ex);
            }
            _analyticsSender.SendEventMailed();

        }

        /// <summary>
        /// Static, so the view can check for a mail handler before any track exists. It reads the
        /// default value of the mailto open command key and takes the text between the first pair
        /// of double quotes as the program path. For example, "C:\app\mail.exe" /m "%1" splits into
        /// an empty string, C:\app\mail.exe, and further parts, so index 1 is the path, which is
        /// then checked with File.Exists.
        /// </summary>
        public static bool MailAgentExists
        {
            get
            {
                try
                {
                    // If the value is missing, GetValue returns NotExist, which contains no quote,
                    // so index 1 is out of range. If the key itself is absent, null comes back and
                    // ToString throws. Both end in the catch below.
                    var answer =
                        Registry.GetValue(@"HKEY_CLASSES_ROOT\mailto\shell\open\command", "", "NotExist")
                            .ToString()
                            .Split('"')[1];

                    return System.IO.File.Exists(answer);
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch (Exception)
                {
                }
                // Reached after any exception in the lookup, so a missing or unparsable
                // registration reads as no mail agent.
                return false;
            }
        }

        #endregion

    }
}

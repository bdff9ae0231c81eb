/*
 * Gets a sharing link for one track from a SharingClient and opens it through the shell. Process
 * marks the view busy and creates the client on first use. If the client already holds a link,
 * Process opens it at once. Otherwise it attaches handlers and asks the client for a link, passing
 * a YouTube-derived url. The client answers by raising PropertyChanged for SharingLink, which
 * stores and opens the link, or by raising ErrorOccurred, which sets IsError. TryAgainCommand then
 * runs Process again. Deinitialize detaches the handlers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Sharing;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.YoutubeContentSearcher;


namespace SolraVio.Downloader.UI.ViewModels
{
    public class ShareTracksViewModel : UiSyncedViewModel
    {
        #region Constants

        #region Strings

        /// <summary>
        /// Base address handed to SharingClient; OpenShareLink appends ShareLinkEnding to whatever
        /// link the client produces.
        /// </summary>
        private const String ShareLinkBase = "http://www.musicshare.example/share/";
        private const String ShareLinkEnding = "&share";

        private const String SharedTrackLinkBase = "http://www.musicshare.example/?id="; 

        #endregion

        #endregion

        #region Private Fields

        private IApplicationContext _applicationContext;
        private readonly Track _track; 

        #endregion


        private bool _isBusy;
        private bool _isError;
        private bool _isDone;

        private String _sharingLink;
        /// <summary>
        /// Created by the first Process call and kept for later calls, so a link it already holds
        /// is reused.
        /// </summary>
        private SharingClient _sharingClient;
        private DelegateCommand _tryAgainCommand;

        public ShareTracksViewModel(IApplicationContext applicationContext, Track track)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            _applicationContext = applicationContext;
            _track = track;
        }

		#region Properties

        public String SharingLink
        {
            get
            {
                return _sharingLink;
            }
            private set
            {
                if (value == _sharingLink)
                {
                    return;
                }

                _sharingLink = value;

                NotifyPropertyChanged("SharingLink");
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                if (value == _isBusy)
                {
                    return;
                }

                _isBusy = value;

                NotifyPropertyChanged("IsBusy");
            }
        }
        public bool IsError
        {
            get
            {
                return _isError;
            }
            set
            {
                if (value == _isError)
                {
                    return;
                }

                _isError = value;

                NotifyPropertyChanged("IsError");
            }
        }
        public bool IsDone
        {
            get
            {
                return _isDone;
            }
            set
            {
                if (value == _isDone)
                {
                    return;
                }

                _isDone = value;

                NotifyPropertyChanged("IsDone");
            }
        }

        #endregion

        #region Commands

        public ICommand TryAgainCommand
        {
            get
            {
                if (_tryAgainCommand == null)
                {
                    _tryAgainCommand = new DelegateCommand(TryAgainCommandExecute);
                }

                return _tryAgainCommand;
            }
        }
        private void TryAgainCommandExecute()
        {
            // IsBusy is cleared only by the error handler, so a retry is possible only after a
            // reported error.
            if (!IsBusy && IsError)
            {
                IsError = false;
                Process();
            }
        }

        #endregion

        public void Process()
        {
            IsBusy = true;
            IsDone = false;

            if (_sharingClient == null)
            {
                _sharingClient = new SharingClient(ShareLinkBase);
            }


            // If the client already holds a link from an earlier run, it is opened at once and no
            // new request is made.
            if (!string.IsNullOrEmpty(_sharingClient.SharingLink))
            {
                OpenShareLink(_sharingClient.SharingLink);
                return;
            }

            // Detaching before attaching keeps exactly one subscription of each handler when
            // Process runs again on the same client.
            _sharingClient.PropertyChanged -= OnSharingClientPropertyChanged;
            _sharingClient.ErrorOccurred -= OnSharingClientErrorOccurred;
            _sharingClient.PropertyChanged += OnSharingClientPropertyChanged;
            _sharingClient.ErrorOccurred += OnSharingClientErrorOccurred;


            // Uses the first YouTube content info only. Without one, or without entries, the link
            // is requested with a null url.
            YoutubeContentInfo youtubeInfo = _track.ContentInfos.FirstOrDefault(x => x is YoutubeContentInfo) as YoutubeContentInfo;
            if (youtubeInfo == null || youtubeInfo.YoutubeEntries == null || youtubeInfo.YoutubeEntries.Length == 0)
            {
                _sharingClient.UpdateSharingLink(_track, null);
                return;
            }

            // Uses only the first entry, and removes the "/watch?v=" segment from its url before
            // passing the rest to the client.
            String url = youtubeInfo.YoutubeEntries[0].Url.Replace("/watch?v=", String.Empty);

            _sharingClient.UpdateSharingLink(_track, url);

        }
        /// <summary>
        /// Call this only after Process, since it detaches from the client that Process creates.
        /// </summary>
        public void Deinitialize()
        {
            _sharingClient.PropertyChanged -= OnSharingClientPropertyChanged;
            _sharingClient.ErrorOccurred -= OnSharingClientErrorOccurred;
        }
        private void OnSharingClientErrorOccurred(Object sender, ErrorEventArgs e)
        {
            IsBusy = false;
            IsError = true;
        }
        private void OnSharingClientPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SharingLink")
            {
                SharingClient client = (sender as SharingClient);

                if (client != null)
                {
                    // An empty or null link is ignored, so the view stays busy until another
                    // change or an error arrives.
                    if (!string.IsNullOrEmpty(client.SharingLink))
                    {
                        SharingLink = client.SharingLink;

                        OpenShareLink(client.SharingLink);
                    }
                }
            }
        }

        private void OpenShareLink(string url)
        {
            // Opens the link with ShareLinkEnding appended. IsDone is set only if Process.Start
            // returns without throwing; any exception propagates to the caller.
            System.Diagnostics.Process.Start(url + ShareLinkEnding);
            IsDone = true;
        }
    }
}

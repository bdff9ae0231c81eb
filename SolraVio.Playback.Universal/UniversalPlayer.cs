/*
 * Plays a track token through a BASS-based wrapper, choosing how to open its URL by the token's
 * content provider. DoInitialize builds a fresh wrapper for the current token, subscribes to its
 * events, and copies volume and duration into the base player. YouTube pages are first resolved to
 * a direct link by the hybrid parser, while other URLs are opened as direct links. The play,
 * pause, stop and seek overrides forward to the wrapper and do nothing while none exists, and
 * DoReset stops and disposes it. Wrapper events feed position, download progress, finish and error
 * state back into the base player's properties.
 */
using System;
using SolraVio.BassPlayer;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Interface;

namespace SolraVio.Playback.Universal
{
    /// <summary>
    /// Universal player.
    /// </summary>
    public class UniversalPlayer : BaseTrackTokenPlayer
    {
        #region Private fields

        /// <summary>
        /// Compared by exact string equality with the token's ContentProviderId; any other value,
        /// including one differing only in case, takes the direct-link path.
        /// </summary>
        private const string YouTubeContentProviderId = "youtube.com";
        private readonly HybridYoutubeParser _hybridYoutubeParser;
        /// <summary>
        /// Null until DoInitialize succeeds, and null again after DoReset; the playback overrides
        /// check it before use.
        /// </summary>
        private BassPlayerWrapper _bassPlayerWrapper;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="UniversalPlayer"/> class.
        /// </summary>
        public UniversalPlayer(HybridYoutubeParser hybridYoutubeParser)
        {
            _hybridYoutubeParser = hybridYoutubeParser;
            _bassPlayerWrapper = null;
        }

        #endregion

        #region Override protected methods

        protected override void DoInitialize()
        {
            // Tells the base player that loading is in progress; it is cleared at the end even
            // when an exception is caught, because the catch does not rethrow.
            IsInitialization = true;
            try
            {
                // If the current token is not a TrackToken, nothing is loaded and no error is
                // reported.
                var trackToken = CurrentToken as TrackToken;

                if(trackToken != null)
                {
                    // The previous wrapper is disposed before a new one is created, so at most one
                    // is held at a time.
                    if(_bassPlayerWrapper != null)
                    {
                        _bassPlayerWrapper.Dispose();
                        _bassPlayerWrapper = null;
                    }

                    string urlToPlay = String.Empty;

                    if (trackToken.ContentProviderId == YouTubeContentProviderId)
                    {                        
                        // The YouTube page URL is resolved to a direct media link, which the
                        // wrapper then opens as archived content rather than as a plain direct
                        // link.
                        urlToPlay = _hybridYoutubeParser.GetContentDirectLink(trackToken.Url);

                        _bassPlayerWrapper = new BassPlayerWrapper(urlToPlay, BassPlayerWrapper.UriType.ArchivedContent);
                    }
                    else
                    {
                        _bassPlayerWrapper = new BassPlayerWrapper(trackToken.Url, BassPlayerWrapper.UriType.DirectLink);
                    }

                    _bassPlayerWrapper.PlayPositionChanged += OnBassPlayerWrapperPlayPositionChanged;
                    _bassPlayerWrapper.DownloadPositionChanged += OnBassPlayerWrapperDownloadPositionChanged;
                    _bassPlayerWrapper.PlayFinished += OnBassPlayerWrapperPlayFinished;
                    _bassPlayerWrapper.ErrorOccurred += OnBassPlayerWrapperErrorOccurred;
                    // Volume is cast to the float the wrapper takes, and Duration is read once,
                    // right after the wrapper is created.
                    _bassPlayerWrapper.Volume = (float)Volume;
                    Duration = _bassPlayerWrapper.Duration;
                    IsInitialized = true;

                    if (!IsInitialized)
                    {
                        NotifyOnError(new TrackPlayerErrorEventArgs(TrackPlayerErrorEventArgs.ErrorKind.TrackNotLoaded));
                    }
                }
            }
            catch
            {
                // Any exception from link resolution or wrapper creation leaves the player
                // uninitialized and is reported as a track that could not be loaded.
                IsInitialized = false;
                NotifyOnError(new TrackPlayerErrorEventArgs(TrackPlayerErrorEventArgs.ErrorKind.TrackNotLoaded));
            }

            IsInitialization = false;
        }

        protected override void DoPlay()
        {
            // Before a successful DoInitialize, or after DoReset, there is no wrapper, so the
            // command is silently ignored.
            if (_bassPlayerWrapper == null)
            {
                return;
            }

            _bassPlayerWrapper.Play();
        }

        protected override void DoPause()
        {
            if (_bassPlayerWrapper == null)
            {
                return;
            }

            _bassPlayerWrapper.Pause();
        }

        protected override void DoStop()
        {
            if (_bassPlayerWrapper == null)
            {
                return;
            }

            _bassPlayerWrapper.Stop();
        }

        protected override void DoSeek(TimeSpan position)
        {
            if (_bassPlayerWrapper == null)
            {
                return;
            }

            _bassPlayerWrapper.Seek(position);
        }

        protected override void DoReset()
        {
            if (_bassPlayerWrapper == null)
            {
                return;
            }
            // The field is nulled after disposal, so later commands hit the null guards and the
            // next DoInitialize starts fresh.
            _bassPlayerWrapper.Stop();
            _bassPlayerWrapper.Dispose();
            _bassPlayerWrapper = null;
        }

        protected override void UpdateVolume()
        {
            // Volume is pushed only when a track is loaded; a new wrapper picks up the current
            // Volume during DoInitialize.
            if (!IsInitialized)
            {
                return;
            }

            _bassPlayerWrapper.Volume = (float)Volume;
        }

        #endregion

        #region Bass events handler

        private void OnBassPlayerWrapperPlayPositionChanged(object sender, EventArgs eventArgs)
        {
            // Each handler reads the value back through the wrapper field rather than from the
            // sender or the event arguments.
            Position = _bassPlayerWrapper.PlayPosition;
        }

        private void OnBassPlayerWrapperDownloadPositionChanged(object sender, EventArgs eventArgs)
        {
            Downloaded = _bassPlayerWrapper.DownloadPosition;
        }

        private void OnBassPlayerWrapperPlayFinished(object sender, EventArgs eventArgs)
        {
            IsFinished = true;
        }

        private void OnBassPlayerWrapperErrorOccurred(object sender, ErrorEventArgs errorEventArgs)
        {           
            // A playback failure is reported as PlayerError, distinct from the TrackNotLoaded kind
            // used for load failures, and also marks the track finished.
            NotifyOnError(new TrackPlayerErrorEventArgs(TrackPlayerErrorEventArgs.ErrorKind.PlayerError));
            IsFinished = true;
        }

        #endregion
    }
}

/*
 * Runs a web video page inside an Awesomium WebControl as a track player, turning the base class's
 * play, pause, stop, seek and volume requests into JavaScript calls on the page's webpageplayer
 * object. Loading runs on a thread-pool worker. It navigates to the token's URL, waits for
 * injected script to report readiness through a JS callback, runs a setup script, waits again, and
 * only then marks the player initialized. A cancel event or an auth-required event can interrupt
 * any of these waits. While a page loads, the resource filter drops images and answers the first
 * stylesheet and first script with embedded resources; that script answer also registers the
 * callbacks. A half-second timer then polls position, duration and download progress into
 * base-class properties, and errors reach listeners through NotifyOnError.
 */
namespace SolraVio.Playback.Web {
    using System;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Timers;

    using Awesomium.Core;
    using Awesomium.Windows.Controls;

    using SolraVio.AwesomiumUtils;
    using SolraVio.Interface;

    using NLog;

    using Timer = System.Timers.Timer;

    /// <summary>
    /// Browser calls go through the control's Dispatcher with Invoke, because loading, polling and
    /// callbacks run off the UI thread. Invoke blocks the calling thread until the UI thread has
    /// run the action, so each JavaScript call has finished when the Do methods return.
    /// </summary>
    public class WebTrackTokenPlayer : BaseTrackTokenPlayer {
        #region Static Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Constants

        /// <summary>
        ///     The waiting timeout.
        /// </summary>
        private const int WaitingTimeout = 10000;

        /// <summary>
        ///     The you tube core js loading timeout.
        /// </summary>
        private const int YouTubeCoreJSLoadingTimeout = 5000;

        /// <summary>
        ///     The scripts path.
        /// </summary>
        private const string ScriptsPath = "SolraVio.Playback.Web.ytResources.";

        #endregion

        #region Fields

        /// <summary>
        ///     The target control.
        /// </summary>
        private readonly WebControl _targetControl;

        /// <summary>
        ///     The auth mode.
        /// </summary>
        private bool _authMode;

        /// <summary>
        ///     The stage completed.
        /// </summary>
        private readonly EventWaitHandle _stageCompleted;

        /// <summary>
        ///     The cancel operation.
        /// </summary>
        private readonly EventWaitHandle _cancelOperation;

        /// <summary>
        ///     The auth required.
        /// </summary>
        private readonly EventWaitHandle _authRequired;

        /// <summary>
        ///     The loading mutex.
        /// </summary>
        private readonly Mutex _loadingMutex;

        /// <summary>
        ///     The css replaced.
        /// </summary>
        private bool _cssReplaced;

        /// <summary>
        ///     The player ready replaced.
        /// </summary>
        private bool _playerReadyReplaced;

        /// <summary>
        ///     The first pause.
        /// </summary>
        private bool _firstPause;

        /// <summary>
        ///     The updater.
        /// </summary>
        private readonly Timer _updater;

        /// <summary>
        ///     The yt css.
        /// </summary>
        private string _ytCss;

        /// <summary>
        ///     The yt login.
        /// </summary>
        private string _ytLogin;

        /// <summary>
        ///     The yt replace ready.
        /// </summary>
        private string _ytReplaceReady;

        /// <summary>
        ///     The yt setup.
        /// </summary>
        private string _ytSetup;

        /// <summary>
        ///     The yt update quality.
        /// </summary>
        private string _ytUpdateQuality;

        /// <summary>
        ///     The _token.
        /// </summary>
        private TrackToken _token;

        /// <summary>
        /// Holds the mode of the load request that is waiting for a worker. Null means no request
        /// is pending, so the next LoadAsync call must queue a worker; a value means a worker is
        /// already queued and will read the value.
        /// </summary>
        private bool? _isReset;

        /// <summary>
        /// Guards every read and write of _isReset between callers of LoadAsync and the worker that
        /// takes the pending request.
        /// </summary>
        private object _queueLock = new object();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebTrackTokenPlayer" /> class.
        /// </summary>
        /// <param name="targetWebControl">
        ///     The target web control.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        public WebTrackTokenPlayer(WebControl targetWebControl) {
            if (targetWebControl == null) {
                throw new ArgumentNullException("targetWebControl");
            }

            // Auto-reset, so each Set releases one WaitAny and clears itself. A readiness signal
            // is therefore used up by the stage that waits for it, and the next stage needs a
            // fresh signal.
            _stageCompleted = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Manual-reset, so once set it stays set for every later cancel check in the running
            // load, until the next worker resets it.
            _cancelOperation = new EventWaitHandle(false, EventResetMode.ManualReset);
            _authRequired = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Serializes loads so that only one worker runs Load at a time; a worker queued later
            // blocks until the current one releases the mutex.
            _loadingMutex = new Mutex();
            _targetControl = targetWebControl;
            // Subscribed before any navigation, so the first page load and its resource requests
            // already pass through the handlers below.
            _targetControl.LoadCompleted += OnPageLoadCompleted;
            _targetControl.ResourceRequest += OnPageResourceRequest;
            // The interval is in milliseconds, so polling runs twice a second while enabled.
            _updater = new Timer {
                                     Interval = 500
                                 };
            _updater.Elapsed += OnUpdate;
            // The timer starts at once only when WebCore auto-update is off; SetupPlayer turns it
            // on in every case once a player is set up.
            _updater.Enabled = !WebCore.IsAutoUpdateEnabled;
            // Reads the embedded scripts before anything can use them; a failure here makes the
            // constructor throw PlayerErrorException.
            LoadScripts();
            Reset();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The do initialize.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// </exception>
        protected override void DoInitialize() {
            // Accepts only a TrackToken; null or any other token type is rejected before a load is
            // queued.
            _token = CurrentToken as TrackToken;

            if (_token == null) {
                throw new ArgumentException("Empty or unsupported token", "CurrentToken");
            }

            // Returns right away. Initialization finishes later on the worker, and failures come
            // back through NotifyOnError, not through this call.
            LoadAsync(false);
        }

        /// <summary>
        /// The do play.
        /// </summary>
        protected override void DoPlay() {
            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        _targetControl.ExecuteJavascript("webpageplayer.playVideo();");
                    }));
        }

        /// <summary>
        /// The do pause.
        /// </summary>
        protected override void DoPause() {
            // _firstPause is set again by each LoadPage, so the extra seek to the current time
            // runs only on the first pause after a page load.
            if (_firstPause) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.ExecuteJavascript("webpageplayer.seekTo( webpageplayer.getCurrentTime() );");
                        }));
                _firstPause = false;
            }

            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        _targetControl.ExecuteJavascript("webpageplayer.pauseVideo();");
                    }));
        }

        /// <summary>
        /// The do stop.
        /// </summary>
        protected override void DoStop() {
            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        // Stopping leaves the page loaded and rewinds to zero, so a later DoPlay
                        // starts from the beginning without reloading.
                        _targetControl.ExecuteJavascript("webpageplayer.pauseVideo();webpageplayer.seekTo( 0 );");
                    }));
        }

        /// <summary>
        /// The do seek.
        /// </summary>
        /// <param name="position">
        /// The position.
        /// </param>
        protected override void DoSeek(TimeSpan position) {
            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        // The position is passed in seconds. For example, a TimeSpan of 1 min 30.5
                        // s is sent as seekTo(90.5).
                        _targetControl.ExecuteJavascript(string.Format("webpageplayer.seekTo({0});", position.TotalSeconds));
                    }));
        }

        /// <summary>
        /// The do reset.
        /// </summary>
        protected override void DoReset() {
            // Cancels any running load and clears the track before the blank-page load is queued.
            ResetState();
            LoadAsync(true);
        }

        /// <summary>
        /// The update volume.
        /// </summary>
        protected override void UpdateVolume() {
            // Scales Volume by 100 and truncates toward zero. For example, 0.755 gives 75.5, which
            // becomes 75. The 1D factor forces the multiplication into double arithmetic.
            int volume = (int) (Volume * 1D * 100);
            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        _targetControl.ExecuteJavascript(string.Format("webpageplayer.setVolume({0});", volume));
                    }));
        }

        /// <summary>
        /// The load scripts.
        /// </summary>
        /// <exception cref="PlayerErrorException">
        /// </exception>
        private void LoadScripts() {
            // A missing resource makes GetManifestResourceStream return null, which StreamReader
            // rejects with an exception that the catch below turns into one error kind.
            try {
                Assembly execAssembly = Assembly.GetExecutingAssembly();

                // _ytCss is served unchanged by the resource filter.
                var resReader = new StreamReader(execAssembly.GetManifestResourceStream(ScriptsPath + "ytCss.css"));
                _ytCss = resReader.ReadToEnd();
                resReader.Close();

                // _ytLogin, _ytSetup and _ytUpdateQuality are later used as string.Format
                // templates, so any braces in them must be valid format placeholders.
                // _ytReplaceReady is appended raw.
                resReader = new StreamReader(execAssembly.GetManifestResourceStream(ScriptsPath + "ytLogin.js"));
                _ytLogin = resReader.ReadToEnd();
                resReader.Close();

                resReader = new StreamReader(execAssembly.GetManifestResourceStream(ScriptsPath + "ytReplaceReady.js"));
                _ytReplaceReady = resReader.ReadToEnd();
                resReader.Close();

                resReader = new StreamReader(execAssembly.GetManifestResourceStream(ScriptsPath + "ytSetup.js"));
                _ytSetup = resReader.ReadToEnd();
                resReader.Close();

                resReader = new StreamReader(execAssembly.GetManifestResourceStream(ScriptsPath + "ytUpdateQuality.js"));
                _ytUpdateQuality = resReader.ReadToEnd();
                resReader.Close();
            }
            catch (Exception) {
                // Every failure, whichever file caused it, becomes ResourseLoadingError, and the
                // original exception is dropped.
                throw new PlayerErrorException(WebPlayerErrorKind.ResourseLoadingError);
            }
        }

        /// <summary>
        /// The load async.
        /// </summary>
        /// <param name="isReset">
        /// The is reset.
        /// </param>
        private void LoadAsync(bool isReset) {
            // Requests are merged. Only the first caller after the pending value was cleared
            // queues a worker, and later callers only overwrite the mode. For example, DoReset
            // followed quickly by DoInitialize queues one worker that runs a single non-reset
            // load.
            var isNeedStart = false;
            lock (_queueLock) {
                isNeedStart = !_isReset.HasValue;
                _isReset = isReset;
            }
            if (isNeedStart) {
                ThreadPool.QueueUserWorkItem(
                    (object arg) => {
                        try {
                            // Taken and released on the same pool thread inside this delegate,
                            // which the thread affinity of Mutex requires.
                            _loadingMutex.WaitOne();
                            // Cleared only after the mutex is held, so a cancel aimed at the
                            // previous load cannot abort this one.
                            _cancelOperation.Reset();
                            // If no value is pending, the load runs as a non-reset load.
                            var isReset2 = false;
                            lock (_queueLock) {
                                if (_isReset.HasValue) {
                                    isReset2 = _isReset.Value;
                                    _isReset = null;
                                }
                            }
                            Load(isReset2);
                        }
                        finally {
                            _loadingMutex.ReleaseMutex();
                        }
                    });
            }
        }

        /// <summary>
        /// The load.
        /// </summary>
        /// <param name="isReset">
        /// The is reset.
        /// </param>
        /// <param name="forceAuthorize">
        /// The force authorize.
        /// </param>
        /// <param name="skipFindingTracks">
        /// The skip finding tracks.
        /// </param>
        private void Load(bool isReset, bool forceAuthorize = false, bool skipFindingTracks = false) {
            // While this is true, CancelLoading will raise the cancel event; it is cleared at the
            // end of this method.
            IsInitialization = true;
            _authMode = false;
            try {
                // Clears a readiness signal left over from an earlier page, so the waits below
                // react only to signals from this load.
                _stageCompleted.Reset();

                // A reset load only navigates to the blank page and does not wait for it.
                // IsInitialized stays as ResetState left it, false.
                if (isReset) {
                    _targetControl.Dispatcher.Invoke(
                        new Action(
                            () => {
                                _targetControl.LoadURL("about:blank");
                            }));
                }
                else {
                    // When sign-in is forced, it runs before the token page, so the page loads
                    // with the session already signed in.
                    if (forceAuthorize) {
                        Authorize();
                    }

                    // The order matters. The page must report readiness before the setup script
                    // runs, and UpdateVolume comes after setup so the volume reaches the freshly
                    // set-up player.
                    LoadPage();
                    SetupPlayer();
                    UpdateVolume();

                    // A cancel raised after the last wait in SetupPlayer still keeps this load
                    // from being marked initialized.
                    if (_cancelOperation.WaitOne(0)) {
                        throw new OperationCanceledException();
                    }

                    IsInitialized = true;
                }
            }
            catch (PlayerErrorException e) {
                // An authentication failure outside login mode triggers one retry with forced
                // sign-in. During that retry forceAuthorize is set, so a second failure goes to
                // ProcessError instead of recursing again. The retry returns early, and its own
                // pass clears IsInitialization.
                if (e.Error == WebPlayerErrorKind.AuthenticationError && !_authMode && !forceAuthorize) {
                    Load(isReset, forceAuthorize: true, skipFindingTracks: true);
                    return;
                }

                // Any other player error, or a second authentication failure, is reported to
                // listeners, and IsInitialized stays false.
                ProcessError(e.Error);
            }
            catch (OperationCanceledException) {
            }

            // Reached after success, a reported error or a silent cancellation. An exception of
            // any other type skips this line.
            IsInitialization = false;
        }

        /// <summary>
        /// The load page.
        /// </summary>
        /// <exception cref="PlayerErrorException">
        /// </exception>
        private void LoadPage() {
            if (_cancelOperation.WaitOne(0)) {
                throw new OperationCanceledException();
            }

            // Re-arms the resource filter so the new page again gets the replacement stylesheet
            // and script and registers its callbacks.
            _cssReplaced = _playerReadyReplaced = false;
            _firstPause = true;

            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        // A null token, as left by ResetState with track info cleared, loads the
                        // blank page.
                        _targetControl.LoadURL(_token == null ? "about:blank" : _token.Url);
                    }));
            // WaitAny returns the array index of the signalled handle: 0 for ready, 1 for cancel,
            // 2 for auth required. It returns WaitTimeout after 10000 ms. If several handles are
            // already set, the lowest index wins, so readiness takes priority over a cancel.
            int wait = WaitHandle.WaitAny(
                new EventWaitHandle[] {
                                          _stageCompleted, _cancelOperation, _authRequired
                                      }, WaitingTimeout);

            // Navigation is halted before the timeout is reported, so the page does not keep
            // loading after the failure.
            if (wait == WaitHandle.WaitTimeout) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new PlayerErrorException(WebPlayerErrorKind.PlayerPageLoadingTimeout);
            }

            if (wait == 1) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new OperationCanceledException();
            }

            // An auth-required signal becomes AuthenticationError, which Load answers with one
            // forced sign-in retry.
            if (wait == 2) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new PlayerErrorException(WebPlayerErrorKind.AuthenticationError);
            }
        }

        /// <summary>
        /// The setup player.
        /// </summary>
        /// <exception cref="PlayerErrorException">
        /// </exception>
        private void SetupPlayer() {
            if (_cancelOperation.WaitOne(0)) {
                throw new OperationCanceledException();
            }

            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        // Fills the setup template with the control's Width, Height and the number
                        // 1000 as arguments 0, 1 and 2. They are read on the UI thread inside
                        // Invoke.
                        _targetControl.ExecuteJavascript(
                            string.Format(_ytSetup, _targetControl.Width, _targetControl.Height, 1000));
                    }));

            // Expects a second readiness signal, raised by PlayerReadyCallback after setup.
            // LoadPage already consumed the first one. The auth handle is not watched at this
            // stage.
            int wait = WaitHandle.WaitAny(new EventWaitHandle[] {_stageCompleted, _cancelOperation}, WaitingTimeout);

            if (wait == WaitHandle.WaitTimeout) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new PlayerErrorException(WebPlayerErrorKind.PlayerPageLoadingTimeout);
            }

            if (wait == 1) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new OperationCanceledException();
            }

            _targetControl.Dispatcher.Invoke(new Action(() => {
                // Sends the quality template with "large"; OnUpdate repeats this on every tick.
                _targetControl.ExecuteJavascript(string.Format(_ytUpdateQuality, "large"));
            }));

            // Polling starts only once setup has completed. OnUpdate switches the timer off again
            // once IsInitialized is false.
            _updater.Enabled = true;
        }

        /// <summary>
        /// The reset state.
        /// </summary>
        private void ResetState(bool resetTrackInfo=true) {
            // Cancels before stopping, so a load still in progress exits at its next check instead
            // of racing the reset.
            CancelLoading();
            if (IsPlayed) {
                Stop();
            }

            IsPlayed = false;
            Position = TimeSpan.Zero;
            Duration = TimeSpan.Zero;
            Downloaded = TimeSpan.Zero;
            IsFinished = false;
            // Passing false keeps the token, so a later load can reopen the same track; DoReset
            // uses the default and clears it.
            if (resetTrackInfo) {
                _token = null;
                CurrentToken = null;
            }

            IsInitialized = false;
        }

        /// <summary>
        /// The cancel loading.
        /// </summary>
        private void CancelLoading() {
            // The event is raised only while a load is running. The next worker resets it in any
            // case before loading.
            if (!IsInitialization) {
                return;
            }

            // The event stays set until the next worker resets it, so every remaining check in the
            // current load sees it.
            _cancelOperation.Set();
        }

        /// <summary>
        /// The authorize.
        /// </summary>
        private void Authorize() {
            // In auth mode, OnPageLoadCompleted treats any finished page as a completed stage and
            // stops flagging the sign-in path as auth-required.
            _authMode = true;
            LoadLoginPage();

            Login( "player.account@mail.example", "YOUR_PASSWORD");
            // Reached only when sign-in succeeds. If an exception leaves this flag true, Load's
            // catch skips the retry, and the next Load clears the flag on entry.
            _authMode = false;
        }

        /// <summary>
        /// The login.
        /// </summary>
        /// <param name="email">
        /// The email.
        /// </param>
        /// <param name="password">
        /// The password.
        /// </param>
        /// <exception cref="PlayerErrorException">
        /// </exception>
        private void Login(string email, string password) {
            if (_cancelOperation.WaitOne(0)) {
                throw new OperationCanceledException();
            }

            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        // The login template receives the email as argument 0 and the password as
                        // argument 1.
                        _targetControl.ExecuteJavascript(string.Format(_ytLogin, email, password));
                    }));
            // Success is the page load that follows the submitted sign-in, reported by
            // OnPageLoadCompleted in auth mode. A failure arrives through the authError callback
            // or a flagged page path on the auth handle.
            int wait = WaitHandle.WaitAny(
                new EventWaitHandle[] {
                                          _stageCompleted, _cancelOperation, _authRequired
                                      }, WaitingTimeout);

            if (wait == WaitHandle.WaitTimeout) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                // Sign-in stages report AuthentificationTimeout, not the page-loading timeout, so
                // listeners can tell where the wait expired.
                throw new PlayerErrorException(WebPlayerErrorKind.AuthentificationTimeout);
            }

            if (wait == 1) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new OperationCanceledException();
            }

            if (wait == 2) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new PlayerErrorException(WebPlayerErrorKind.AuthenticationError);
            }
        }

        /// <summary>
        /// The load login page.
        /// </summary>
        /// <exception cref="PlayerErrorException">
        /// </exception>
        private void LoadLoginPage() {
            if (_cancelOperation.WaitOne(0)) {
                throw new OperationCanceledException();
            }

            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        // Opens the account sign-in page. Because _authMode is already true, its
                        // completion signals the stage instead of auth-required.
                        _targetControl.LoadURL("https://accounts.google.com/ServiceLogin");
                    }));
            // The auth handle is left out here, since only the later login step can report a
            // sign-in failure.
            int wait = WaitHandle.WaitAny(new EventWaitHandle[] {_stageCompleted, _cancelOperation}, WaitingTimeout);

            if (wait == WaitHandle.WaitTimeout) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new PlayerErrorException(WebPlayerErrorKind.AuthentificationTimeout);
            }

            if (wait == 1) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.Stop();
                        }));
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// The on page resource request.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        /// <returns>
        /// The <see cref="ResourceResponse"/>.
        /// </returns>
        private ResourceResponse OnPageResourceRequest(object sender, ResourceRequestEventArgs e) {
            // Image requests are cancelled by substring match anywhere in the URL. Execution then
            // continues, so the same URL is still checked against the rules below.
            if (e.Request.Url.IndexOf(".jpg") != -1 || e.Request.Url.IndexOf(".png") != -1) {
                e.Request.Cancel();
            }

            // Only the first stylesheet request after each LoadPage is answered with the embedded
            // CSS, encoded as UTF-8; every later stylesheet on the page is cancelled.
            if (e.Request.Url.IndexOf(".css") != -1) {
                if (!_cssReplaced) {
                    var encoding = new UTF8Encoding();
                    _cssReplaced = true;
                    return new ResourceResponse(encoding.GetBytes(_ytCss), "text/css");
                }

                e.Request.Cancel();
            }

            if (e.Request.Url.IndexOf(".js") != -1) {
                // The first script request after each LoadPage registers the callback object and
                // its four handlers on the UI thread, then answers with the replacement script.
                if (!_playerReadyReplaced) {
                    var encoding = new UTF8Encoding();
                    _targetControl.Dispatcher.Invoke(
                        new Action(
                            () => {
                                _targetControl.CreateObject("callback");
                                _targetControl.SetObjectCallback("callback", "playerReady", PlayerReadyCallback);
                                _targetControl.SetObjectCallback(
                                    "callback", "playerChangeState", PlayerChangeStateCallback);
                                _targetControl.SetObjectCallback("callback", "playerError", PlayerErrorCallback);
                                _targetControl.SetObjectCallback(
                                    "callback", "authRequered", OnAuthentificationRequered);
                            }));
                    // Set before the download below, so a failed download does not make a later
                    // script request take this path again for the same page.
                    _playerReadyReplaced = true;

                    string oldJs = "";

                    // Only a first script whose URL contains www-watch-core is fetched and kept.
                    // For any other URL the answer holds only the replacement script.
                    if (e.Request.Url.Contains("www-watch-core")) {
                        try {
                            var request = (HttpWebRequest) WebRequest.Create(e.Request.Url);
                            // Both the connection timeout and the read timeout are 5000 ms.
                            request.Timeout = YouTubeCoreJSLoadingTimeout;
                            request.ReadWriteTimeout = YouTubeCoreJSLoadingTimeout;
                            using (WebResponse webData = request.GetResponse()) {
                                using (var read = new StreamReader(webData.GetResponseStream())) {
                                    oldJs = read.ReadToEnd();
                                }
                            }
                        }
                        catch (Exception) {
                            // A failed download cancels this request, and the rest of the page
                            // gets no replacement script.
                            e.Request.Cancel();
                            return null;
                        }
                    }

                    // The original code comes first and the replacement follows, so the
                    // replacement runs after the original's definitions exist.
                    return new ResourceResponse(encoding.GetBytes(oldJs + _ytReplaceReady), "text/javascript");
                }

                // Every script after the first on the page is cancelled, so only the answered
                // script runs.
                e.Request.Cancel();
            }

            // Requests not answered above return null, and those cancelled above stay cancelled.
            return null;
        }

        /// <summary>
        /// The player error callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void PlayerErrorCallback(object sender, JSCallbackEventArgs e) {
            WebPlayerErrorKind errorKind = WebPlayerErrorKind.UnknownError;
            // A missing or non-integer argument is reported as UnknownError.
            if (e.Arguments != null && e.Arguments.Length > 0 && e.Arguments[0].Type == JSValueType.Integer) {
                int err = e.Arguments[0].ToInteger();
                errorKind = ErrorCodeToPlayerError(err);
            }

            ProcessError(errorKind);
        }

        /// <summary>
        /// The player change state callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void PlayerChangeStateCallback(object sender, JSCallbackEventArgs e) {
            // Values other than 0, 1 and 2 leave the state unchanged.
            if (e.Arguments.Length > 0) {
                switch (e.Arguments[0].ToInteger()) {
                    // State 0 marks the track finished as well as not playing.
                    case 0:
                        IsPlayed = false;
                        IsFinished = true;
                        break;
                    case 1:
                        IsPlayed = true;
                        break;
                    case 2:
                        IsPlayed = false;
                        break;
                }
            }
        }

        /// <summary>
        /// The player ready callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void PlayerReadyCallback(object sender, JSCallbackEventArgs e) {
            // Each call releases one waiting stage: first LoadPage, then SetupPlayer.
            _stageCompleted.Set();
        }

        /// <summary>
        /// The on authentification required.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnAuthentificationRequered(object sender, JSCallbackEventArgs e) {
            _authRequired.Set();
        }

        /// <summary>
        /// The on page load completed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="args">
        /// The args.
        /// </param>
        private void OnPageLoadCompleted(object sender, EventArgs args) {
            // Paths containing /verify_age or /oops, or the sign-in path outside auth mode, make a
            // waiting LoadPage or Login raise AuthenticationError.
            if (_targetControl.Source.AbsolutePath.IndexOf("/verify_age") != -1 ||
                _targetControl.Source.AbsolutePath.IndexOf("/oops") != -1 ||
                (_targetControl.Source.AbsolutePath.IndexOf("/ServiceLogin") != -1 && !_authMode)) {
                _authRequired.Set();
            }

            // In auth mode every finished page completes the stage. An authError callback is also
            // registered, so the login script can report a failed sign-in through JSAuthFailed.
            if (_authMode) {
                _targetControl.Dispatcher.Invoke(
                    new Action(
                        () => {
                            _targetControl.CreateObject("callback");
                            _targetControl.SetObjectCallback("callback", "authError", JSAuthFailed);
                        }));

                _stageCompleted.Set();
            }
        }

        /// <summary>
        /// The js auth failed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void JSAuthFailed(object sender, JSCallbackEventArgs e) {
            // Routed to the same handle as other auth signals, so Login turns it into
            // AuthenticationError.
            _authRequired.Set();
        }

        /// <summary>
        /// The on update.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="args">
        /// The args.
        /// </param>
        private void OnUpdate(object sender, ElapsedEventArgs args) {
            // Elapsed events of System.Timers.Timer fire on pool threads and can overlap, so the
            // timer is paused while one poll runs.
            _updater.Enabled = false;

            _targetControl.Dispatcher.Invoke(
                new Action(
                    () => {
                        try {
                            // Each script query gets 300 ms to return a result.
                            Position = Utils.GetSafeTimeSpanValue(
                                () =>
                                _targetControl.ExecuteJavascriptWithResult(
                                    " (function () { return webpageplayer.getCurrentTime(); })()", 300));
                            // Duration is fetched only while it is zero. ResetState sets it back
                            // to zero, so each new track reads it again.
                            if (Duration == TimeSpan.Zero) {
                                Duration =
                                    Utils.GetSafeTimeSpanValue(
                                        () =>
                                        _targetControl.ExecuteJavascriptWithResult(
                                            "(function () { return webpageplayer.getDuration(); })()", 300));
                            }

                            // The fraction is (start bytes + loaded bytes) / total bytes, computed
                            // in the page script.
                            var durProgressStr =
                                Utils.GetSafeDoubleValue(
                                    () =>
                                    _targetControl.ExecuteJavascriptWithResult(
                                        " (function () {  var progress= webpageplayer.getVideoStartBytes()+webpageplayer.getVideoBytesLoaded();  progress/=webpageplayer.getVideoBytesTotal(); return progress; })()", 300));

                            // Skips values that are not finite, such as 0/0 when the page script
                            // has no byte totals yet. For example, a fraction of 0.25 with a 200 s
                            // duration gives Downloaded = 50 s.
                            if (!double.IsNaN(durProgressStr) && !double.IsInfinity(durProgressStr)) {
                                var remains = durProgressStr * Duration.TotalSeconds;
                                Downloaded = TimeSpan.FromSeconds(remains);
                            }

                            // Requests the "large" quality again on every tick.
                            _targetControl.ExecuteJavascript(string.Format(_ytUpdateQuality, "large"));
                        }
                        catch (Exception) {
                        }
                    }));
            // Polling continues only while the player is initialized, so the first tick after
            // ResetState switches it off.
            _updater.Enabled = IsInitialized;
        }

        /// <summary>
        /// The error code to player error.
        /// </summary>
        /// <param name="errorCode">
        /// The error code.
        /// </param>
        /// <returns>
        /// The <see cref="WebPlayerErrorKind"/>.
        /// </returns>
        private WebPlayerErrorKind ErrorCodeToPlayerError(int errorCode) {
            // Codes 101 and 150 map to EmbedingNotAllowed, 100 to VideoNotFound and -1 to
            // JavascriptInjectionError; any other code stays UnknownError.
            var error = WebPlayerErrorKind.UnknownError;
            if (errorCode == 101 || errorCode == 150) {
                error = WebPlayerErrorKind.EmbedingNotAllowed;
            }
            else if (errorCode == 100) {
                error = WebPlayerErrorKind.VideoNotFound;
            }
            else if (errorCode == -1) {
                error = WebPlayerErrorKind.JavascriptInjectionError;
            }

            return error;
        }

        /// <summary>
        /// The process error.
        /// </summary>
        /// <param name="error">
        /// The error.
        /// </param>
        private void ProcessError(WebPlayerErrorKind error) {
            // Callers include Load's error path and the page's error callback, which runs outside
            // any load.
            NotifyOnError(new ErrorArgs(error));
        }

        #endregion

        /// <summary>
        /// The error args.
        /// </summary>
        public class ErrorArgs : TrackPlayerErrorEventArgs {
            /// <summary>
            /// The base class receives the generic kind from ToErrorKind, and the specific kind is
            /// kept in WebPlayerError.
            /// </summary>
            public ErrorArgs(WebPlayerErrorKind webPlayerError)
                : base(ToErrorKind(webPlayerError)) {
                WebPlayerError = webPlayerError;
            }

            /// <summary>
            /// Gets the player error.
            /// </summary>
            public WebPlayerErrorKind WebPlayerError { get; private set; }

            #region Methods

            /// <summary>
            /// The to error kind.
            /// </summary>
            /// <param name="error">
            /// The error.
            /// </param>
            /// <returns>
            /// The <see cref="ErrorKind"/>.
            /// </returns>
            private static ErrorKind ToErrorKind(WebPlayerErrorKind error) {
                // Every value maps to ErrorKind.UnknownError, so listeners must read
                // WebPlayerError to tell errors apart.
                return ErrorKind.UnknownError;
            }

            #endregion
        }

        /// <summary>
        /// The player error exception.
        /// </summary>
        public class PlayerErrorException : Exception {
            #region Constructors and Destructors

            /// <summary>
            /// Initializes a new instance of the <see cref="PlayerErrorException"/> class.
            /// </summary>
            /// <param name="error">
            /// The error.
            /// </param>
            public PlayerErrorException(WebPlayerErrorKind error) {
                // Carries the error kind from the stage that failed to Load's catch, which either
                // retries sign-in or reports it.
                Error = error;
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets the error.
            /// </summary>
            public WebPlayerErrorKind Error { get; private set; }

            #endregion
        }

        /// <summary>
        /// Types of possible errors
        /// </summary>
        public enum WebPlayerErrorKind {
            /// <summary>
            ///     The unknown error.
            /// </summary>
            UnknownError, 
            /// <summary>
            /// The file finding timeout.
            /// </summary>
            FileFindingTimeout, 
            /// <summary>
            /// The file quality receiving timeout.
            /// </summary>
            FileQualityReceivingTimeout, 
            /// <summary>
            /// The player page loading timeout.
            /// </summary>
            PlayerPageLoadingTimeout, 
            /// <summary>
            /// The cut page timeout.
            /// </summary>
            CutPageTimeout, 
            /// <summary>
            /// The authentification timeout.
            /// </summary>
            AuthentificationTimeout, 
            /// <summary>
            /// The video not found.
            /// </summary>
            VideoNotFound, 
            /// <summary>
            /// The embeding not allowed.
            /// </summary>
            EmbedingNotAllowed, 
            /// <summary>
            /// The authentication error.
            /// </summary>
            AuthenticationError, 
            /// <summary>
            /// The video version not found.
            /// </summary>
            VideoVersionNotFound, 
            /// <summary>
            /// The resourse loading error.
            /// </summary>
            ResourseLoadingError, 
            /// <summary>
            /// The javascript injection error.
            /// </summary>
            JavascriptInjectionError
        }
    }
}

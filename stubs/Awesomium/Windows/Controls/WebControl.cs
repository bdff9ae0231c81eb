// Stand-in for the Awesomium browser engine (Awesomium.Windows.Controls): the WPF browser control.
// It is a plain stand-in: it renders nothing, loads no page and runs no script, so it raises none
// of its events.
using System;
using System.Windows.Controls;
using Awesomium.Core;

namespace Awesomium.Windows.Controls
{
    /// <summary>
    /// A WPF control showing a web page.
    /// </summary>
    public class WebControl : Control
    {
        #region Events

        public event EventHandler<BeginLoadingEventArgs> BeginLoading;
        public event EventHandler<BeginNavigationEventArgs> BeginNavigation;
        public event EventHandler Crashed;
        public event EventHandler<ChangeCursorEventArgs> CursorChanged;
        public event EventHandler DomReady;
        public event EventHandler<UrlEventArgs> Download;
        public event EventHandler<GetFindResultsEventArgs> FindResultsReceived;
        public event EventHandler<ChangeHistoryEventArgs> HistoryChanged;
        public event EventHandler<UpdateImeEventArgs> ImeUpdated;
        public event EventHandler IsDirtyChanged;
        public event EventHandler<JSConsoleMessageEventArgs> JSConsoleMessageAdded;
        public event EventHandler<ChangeKeyboardFocusEventArgs> KeyboardFocusChanged;
        public event EventHandler LoadCompleted;
        public event EventHandler<LoginRequestEventArgs> LoginRequest;
        public event EventHandler<MoveEventArgs> Move;
        public event EventHandler<OpenExternalLinkEventArgs> OpenExternalLink;
        public event EventHandler<GetPageContentsEventArgs> PageContentsReceived;
        public event EventHandler<PluginCrashedEventArgs> PluginCrashed;
        public event EventHandler<ResizeEventArgs> ResizeComplete;
        public event ResourceRequestEventHandler ResourceRequest;
        public event EventHandler<ResourceResponseEventArgs> ResourceResponse;
        public event EventHandler<WebSelectionEventArgs> SelectionChanged;
        public event EventHandler<SelectLocalFilesEventArgs> SelectLocalFiles;
        public event ContextMenuEventHandler ShowContextMenu;
        public event EventHandler<JavascriptDialogEventArgs> ShowJavascriptDialog;
        public event EventHandler<UrlEventArgs> TargetUrlChanged;
        public event EventHandler<ReceiveTitleEventArgs> TitleReceived;
        public event EventHandler<ChangeToolTipEventArgs> ToolTipChanged;

        #endregion

        #region Properties

        /// <summary>
        /// The address of the page last asked for.
        /// </summary>
        public Uri Source { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Navigates to the address; the stand-in only keeps it as <see cref="Source"/>.
        /// </summary>
        public void LoadURL(string url)
        {
            Source = new Uri(url);
        }

        /// <summary>
        /// Stops loading the page.
        /// </summary>
        public void Stop()
        {
        }

        /// <summary>
        /// Runs a script in the page; the stand-in runs none.
        /// </summary>
        public void ExecuteJavascript(string javascript)
        {
        }

        /// <summary>
        /// Runs a script in the page and returns its value, waiting at most timeout ms; the
        /// stand-in runs none and returns the null value, as the engine does when no value came.
        /// </summary>
        public JSValue ExecuteJavascriptWithResult(string javascript, int timeout)
        {
            return new JSValue();
        }

        /// <summary>
        /// Creates a global JavaScript object in the page; the stand-in has no page.
        /// </summary>
        public void CreateObject(string objectName)
        {
        }

        /// <summary>
        /// Binds a .NET method to a function of a global JavaScript object; the stand-in runs no
        /// script, so nothing calls it.
        /// </summary>
        public void SetObjectCallback(string objectName, string callbackName, JSCallback callback)
        {
        }

        #endregion
    }
}

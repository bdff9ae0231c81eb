// Stand-in for the Awesomium browser engine (Awesomium.Core): the arguments of the web control's
// events that the debug log window (006) reads. The stand-in engine loads no page, so it raises
// none of them.
using System;

namespace Awesomium.Core
{
    /// <summary>
    /// A frame begins to load.
    /// </summary>
    public class BeginLoadingEventArgs : EventArgs
    {
        public string Url { get; internal set; }

        public string MimeType { get; internal set; }

        public string FrameName { get; internal set; }

        public int StatusCode { get; internal set; }
    }

    /// <summary>
    /// The control begins to navigate.
    /// </summary>
    public class BeginNavigationEventArgs : EventArgs
    {
        public string Url { get; internal set; }
    }

    /// <summary>
    /// An event about a URL (a target URL, a download).
    /// </summary>
    public class UrlEventArgs : EventArgs
    {
        public string Url { get; internal set; }
    }

    /// <summary>
    /// The page changed the cursor.
    /// </summary>
    public class ChangeCursorEventArgs : EventArgs
    {
        public string CursorType { get; internal set; }
    }

    /// <summary>
    /// Results of a search in the page.
    /// </summary>
    public class GetFindResultsEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The navigation history changed.
    /// </summary>
    public class ChangeHistoryEventArgs : EventArgs
    {
        public int BackCount { get; internal set; }

        public int ForwardCount { get; internal set; }
    }

    /// <summary>
    /// The input method state changed.
    /// </summary>
    public class UpdateImeEventArgs : EventArgs
    {
        public string State { get; internal set; }
    }

    /// <summary>
    /// A message the page wrote to the JavaScript console.
    /// </summary>
    public class JSConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; internal set; }

        public int LineNumber { get; internal set; }

        public string Source { get; internal set; }
    }

    /// <summary>
    /// The page's keyboard focus changed.
    /// </summary>
    public class ChangeKeyboardFocusEventArgs : EventArgs
    {
        public bool IsFocused { get; internal set; }
    }

    /// <summary>
    /// A server asks for a login.
    /// </summary>
    public class LoginRequestEventArgs : EventArgs
    {
        public string RequestURL { get; internal set; }

        public string Scheme { get; internal set; }

        public string Realm { get; internal set; }
    }

    /// <summary>
    /// The view moved.
    /// </summary>
    public class MoveEventArgs : EventArgs
    {
        public int X { get; internal set; }

        public int Y { get; internal set; }
    }

    /// <summary>
    /// The page opens a link in a new window.
    /// </summary>
    public class OpenExternalLinkEventArgs : EventArgs
    {
        public string Source { get; internal set; }

        public string Url { get; internal set; }
    }

    /// <summary>
    /// The text of the page was received.
    /// </summary>
    public class GetPageContentsEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A plug-in crashed.
    /// </summary>
    public class PluginCrashedEventArgs : EventArgs
    {
        public string PluginName { get; internal set; }
    }

    /// <summary>
    /// The view was resized.
    /// </summary>
    public class ResizeEventArgs : EventArgs
    {
        public int Width { get; internal set; }

        public int Height { get; internal set; }
    }

    /// <summary>
    /// The selected part of a page.
    /// </summary>
    public class WebSelection
    {
        public string Text { get; internal set; }
    }

    /// <summary>
    /// The selection in the page changed.
    /// </summary>
    public class WebSelectionEventArgs : EventArgs
    {
        public WebSelection Selection { get; internal set; }
    }

    /// <summary>
    /// The page asks to choose local files.
    /// </summary>
    public class SelectLocalFilesEventArgs : EventArgs
    {
        public string Title { get; internal set; }
    }

    /// <summary>
    /// The page shows a JavaScript dialog.
    /// </summary>
    public class JavascriptDialogEventArgs : EventArgs
    {
        public string FrameURL { get; internal set; }
    }

    /// <summary>
    /// The page's title was received.
    /// </summary>
    public class ReceiveTitleEventArgs : EventArgs
    {
        public string Title { get; internal set; }

        public string FrameName { get; internal set; }
    }

    /// <summary>
    /// The page's tooltip changed.
    /// </summary>
    public class ChangeToolTipEventArgs : EventArgs
    {
        public string ToolTip { get; internal set; }
    }
}

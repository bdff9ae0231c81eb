/*
 * A WPF window that keeps a timestamped text log of events raised by an Awesomium WebControl. The
 * constructor subscribes one handler to each of 28 control events, and each handler writes a line
 * only when both the master btnEnabled toggle and that event's own toggle are checked. The text
 * helpers share tbLog: BeginWrite starts a stamped line, ContinueWrite appends to it, and EndWrite
 * or Endl closes it. Toggle states, window placement and the master switch are saved to fixed
 * files on close and read back on load, and filter sets can also be saved to or loaded from chosen
 * files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Awesomium.Core;
using Awesomium.Windows.Controls;
using Microsoft.Win32;

namespace SolraVio.AwUtils
{
    /// <summary>
    /// Interaction logic for AwesomiumLog.xaml
    /// </summary>
    public partial class AwesomiumLog : Window
    {
        /// <summary>
        /// The WebControl whose events are logged; set once in the constructor and used only to
        /// attach handlers.
        /// </summary>
        private WebControl _control;

        /// <summary>
        /// The whole accumulated log text, read straight from the text box, so it includes
        /// everything not yet cleared with btnCLear.
        /// </summary>
        public string Log
        {
            get { return tbLog.Text; }
        }

        /// <summary>
        /// Identical to BeginWrite: it stamps and appends without ending the line, so later text
        /// continues on the same line.
        /// </summary>
        public void Write(string message = "")
        {            
            BeginWrite(message);
        }
        /// <summary>
        /// Writes a complete stamped line. The handlers call this first and then use ContinueWrite
        /// for extra detail, so that detail lands on the next line without a timestamp.
        /// </summary>
        public void WriteLn(string message = "")
        {
            BeginWrite(message);
            Endl();
        }
        public void BeginWrite(string message = "")
        {
            // Time parts are not zero-padded: at 9 h 5 min 3 s 7 ms the prefix is "[9:5:3:7] | ",
            // so prefixes vary in width from line to line.
            string sposl = "[" + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" +
                           DateTime.Now.Second + ":" + DateTime.Now.Millisecond + "] | ";
            sposl += message;
            tbLog.AppendText(sposl);
        }
        public void ContinueWrite(string message = "")
        {
            // Appends with no timestamp and no newline; the caller must end the line with Endl or
            // EndWrite.
            tbLog.AppendText(message);
        }
        public void EndWrite(string message = "")
        {
            // Appends text with no timestamp and then ends the line.
            tbLog.AppendText(message);
            Endl();
        }
        public void Endl()
        {
            // Every finished line passes through here, so the view scrolls to the newest entry
            // after each one.
            tbLog.AppendText(Environment.NewLine);
            tbLog.ScrollToEnd();
        }

        public AwesomiumLog(WebControl target)
        {
            // InitializeComponent must run first, because the handlers and WriteLn below use the
            // XAML-created btn* toggles and tbLog.
            InitializeComponent();
            _control = target;
            // Handlers stay attached for the control's lifetime; the window never detaches them,
            // so logging stops only through the toggles.
            _control.BeginLoading += ControlOnBeginLoading;
            _control.BeginNavigation += ControlOnBeginNavigation;
            _control.Crashed += ControlOnCrashed;
            _control.CursorChanged += ControlOnCursorChanged;
            _control.DomReady += ControlOnDomReady;
            _control.Download += ControlOnDownload;
            _control.FindResultsReceived += ControlOnFindResultsReceived;
            _control.HistoryChanged += ControlOnHistoryChanged;
            _control.ImeUpdated += ControlOnImeUpdated;
            _control.IsDirtyChanged += ControlOnIsDirtyChanged;
            _control.JSConsoleMessageAdded += ControlOnJsConsoleMessageAdded;
            _control.KeyboardFocusChanged += ControlOnKeyboardFocusChanged;
            _control.LoadCompleted += ControlOnLoadCompleted;
            _control.LoginRequest += ControlOnLoginRequest;
            _control.Move += ControlOnMove;
            _control.OpenExternalLink += ControlOnOpenExternalLink;
            _control.PageContentsReceived += ControlOnPageContentsReceived;
            _control.PluginCrashed += ControlOnPluginCrashed;
            _control.ResizeComplete += ControlOnResizeComplete;
            _control.ResourceRequest += ControlOnResourceRequest;
            _control.ResourceResponse += ControlOnResourceResponse;
            _control.SelectionChanged += ControlOnSelectionChanged;
            _control.SelectLocalFiles += ControlOnSelectLocalFiles;
            _control.ShowContextMenu += ControlOnShowContextMenu;
            _control.ShowJavascriptDialog += ControlOnShowJavascriptDialog;
            _control.TargetUrlChanged += ControlOnTargetUrlChanged;
            _control.TitleReceived += ControlOnTitleReceived;
            _control.ToolTipChanged += ControlOnToolTipChanged;
            // The first log line reports the result of FlashChecker.Check as OK or Not Installed.
            WriteLn("FlashPlayer: " + (FlashChecker.Check() ? "OK" : "Not Installed"));
        }

        private void ControlOnToolTipChanged(object sender, ChangeToolTipEventArgs changeToolTipEventArgs)
        {
            // IsChecked is a nullable bool, so comparing with true treats an unset (null) toggle
            // as off; both the master switch and the per-event toggle must be on.
            if (btnEnabled.IsChecked == true && btnToolTipChanged.IsChecked == true)
            {
                WriteLn("ToolTipChanged | ToolTip: " + changeToolTipEventArgs.ToolTip);
            }
        }

        private void ControlOnTitleReceived(object sender, ReceiveTitleEventArgs receiveTitleEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnTitleReceived.IsChecked == true)
            {
                WriteLn("TitleReceived | Title: " + receiveTitleEventArgs.Title);
                // Printed on a second, unstamped line indented with two tabs, then closed with
                // Endl.
                ContinueWrite("\t\t FrameName: " + receiveTitleEventArgs.FrameName);
                Endl();
            }
        }

        private void ControlOnTargetUrlChanged(object sender, UrlEventArgs urlEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnTargetUrlChanged.IsChecked == true)
            {
                WriteLn("TargetUrlChanged | Url: " + urlEventArgs.Url);
            }
        }

        private void ControlOnShowJavascriptDialog(object sender,
                                                   JavascriptDialogEventArgs javascriptDialogEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnShowJavascriptDialog.IsChecked == true)
            {
                WriteLn("ShowJavascriptDialog | FrameUrl: " + javascriptDialogEventArgs.FrameURL);
            }
        }

        private void ControlOnShowContextMenu(object sender, ContextMenuEventArgs contextMenuEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnShowContextMenu.IsChecked == true)
            {
                // No event arguments are printed for this event, only the fixed message.
                WriteLn("ShowContextMenu | Порядочно аргументов сомнительной для отладки важности");
            }
        }

        private void ControlOnSelectLocalFiles(object sender, SelectLocalFilesEventArgs selectLocalFilesEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnSelectLocalFiles.IsChecked == true)
            {
                WriteLn("SelectLocalFiles | Title: " + selectLocalFilesEventArgs.Title);
            }
        }

        private void ControlOnSelectionChanged(object sender, WebSelectionEventArgs webSelectionEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnSelectionChanged.IsChecked == true)
            {
                // Selection is dereferenced directly to read its Text.
                WriteLn("SelectionChanged | Selection.Text:" + webSelectionEventArgs.Selection.Text);
            }
        }

        private void ControlOnResourceResponse(object sender, ResourceResponseEventArgs resourceResponseEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnResourceResponse.IsChecked == true)
            {
                WriteLn("ResourceResponse | Url: " + resourceResponseEventArgs.Url + " MimeType: "
                        + resourceResponseEventArgs.MimeType + " StatusCode: " + resourceResponseEventArgs.StatusCode);
                // The second line holds cache status and expected size, then Endl closes it.
                ContinueWrite("\t\t WasCashed: " + resourceResponseEventArgs.WasCached + " ExpectedContentSize: " +
                              resourceResponseEventArgs.ExpectedContentSize);
                Endl();
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one returns a value. It returns null in every case, so
        /// the log never supplies a ResourceResponse of its own.
        /// </summary>
        private ResourceResponse ControlOnResourceRequest(object sender,
                                                          ResourceRequestEventArgs resourceRequestEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnResourceRequest.IsChecked == true)
            {
                // Produces three lines: the stamped URL, an unstamped method/referrer line closed
                // by EndWrite, and an ExtraHeaders line.
                WriteLn("ResourceRequest | Url: " + resourceRequestEventArgs.Request.Url);
                EndWrite("\t\t Method: " + resourceRequestEventArgs.Request.Method + " Referrer: " +
                         resourceRequestEventArgs.Request.Referrer);
                string extraHeaders = resourceRequestEventArgs.Request.ExtraHeaders;
                ContinueWrite("\t\t ExtraHeaders: " + extraHeaders);
                // Header text that already ends in '\n' ends the line itself, so Endl is skipped
                // to avoid a blank line; empty or null headers, or headers not ending in '\n', get
                // Endl. With "A: b\n" no Endl runs; with "" one does.
                if (string.IsNullOrEmpty(extraHeaders) || extraHeaders[extraHeaders.Length - 1] != '\n')
                {
                    Endl();
                }
            }
            return null;
        }

        private void ControlOnResizeComplete(object sender, ResizeEventArgs resizeEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnResizeComplete.IsChecked == true)
            {
                WriteLn("ResizeComplete | Width: " + resizeEventArgs.Width + " Height: " + resizeEventArgs.Height);
            }
        }

        private void ControlOnPluginCrashed(object sender, PluginCrashedEventArgs pluginCrashedEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnPluginCrashed.IsChecked == true)
            {
                WriteLn("PluginCrashed | PluginName: " + pluginCrashedEventArgs.PluginName);
            }
        }

        private void ControlOnPageContentsReceived(object sender,
                                                   GetPageContentsEventArgs getPageContentsEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnPageContentsReceived.IsChecked == true)
            {
                // Only the event name is logged; the page contents in the arguments are not
                // printed.
                WriteLn("PageContentsReceived |");
            }
        }

        private void ControlOnOpenExternalLink(object sender, OpenExternalLinkEventArgs openExternalLinkEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnOpenExternalLink.IsChecked == true)
            {
                WriteLn("OpenExternalLink | Source: " + openExternalLinkEventArgs.Source + " Url: " +
                        openExternalLinkEventArgs.Url);
            }
        }

        private void ControlOnMove(object sender, MoveEventArgs moveEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnMove.IsChecked == true)
            {
                WriteLn("Move | X: " + moveEventArgs.X + " Y: " + moveEventArgs.Y);
            }
        }

        private void ControlOnLoginRequest(object sender, LoginRequestEventArgs loginRequestEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnLoginRequest.IsChecked == true)
            {
                // No separator follows "Request Url", so the URL is joined straight onto the label
                // text.
                WriteLn("LoginRequest | Request Url" + loginRequestEventArgs.RequestURL);
                // EndWrite closes this second, unstamped line holding scheme and realm.
                EndWrite("\t\t Scheme: " + loginRequestEventArgs.Scheme + " Realm: " + loginRequestEventArgs.Realm);
            }
        }

        private void ControlOnLoadCompleted(object sender, EventArgs eventArgs)
        {
            if (btnEnabled.IsChecked == true && btnLoadCompleted.IsChecked == true)
            {
                WriteLn("LoadCompleted | ");
            }
        }

        private void ControlOnKeyboardFocusChanged(object sender,
                                                   ChangeKeyboardFocusEventArgs changeKeyboardFocusEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnKeyboardFocusChanged.IsChecked == true)
            {
                WriteLn("KeyboardFocusChanged | IsFocused: " + changeKeyboardFocusEventArgs.IsFocused);
            }
        }

        private void ControlOnJsConsoleMessageAdded(object sender, JSConsoleMessageEventArgs jsConsoleMessageEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnJSConsoleMessageAdded.IsChecked == true)
            {
                // Source and line go on the stamped line. The message goes between two dashed
                // marker lines because it may itself span several lines.
                WriteLn("JSConsoleMessageAdded | Source: " + jsConsoleMessageEventArgs.Source + " Line: " +
                        jsConsoleMessageEventArgs.LineNumber);
                // The newline after the header puts the message body on its own line, and Endl
                // then ends the body's last line.
                ContinueWrite("-------- Message: --------" + Environment.NewLine + jsConsoleMessageEventArgs.Message);
                Endl();
                EndWrite("--------          --------");
            }
        }

        private void ControlOnIsDirtyChanged(object sender, EventArgs eventArgs)
        {
            if (btnEnabled.IsChecked == true && btnIsDirtyChanged.IsChecked == true)
            {
                WriteLn("IsDirtyChanged | ");
            }
        }

        private void ControlOnImeUpdated(object sender, UpdateImeEventArgs updateImeEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnImeUpdated.IsChecked == true)
            {
                WriteLn("ImeUpdated | State: " + updateImeEventArgs.State);
            }
        }

        private void ControlOnHistoryChanged(object sender, ChangeHistoryEventArgs changeHistoryEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnHistoryChanged.IsChecked == true)
            {
                // BackCount and ForwardCount from the history change are printed on a single line.
                WriteLn("HistoryChanged | BackCount: " + changeHistoryEventArgs.BackCount + " ForvardCount: " +
                        changeHistoryEventArgs.ForwardCount);
            }
        }

        private void ControlOnFindResultsReceived(object sender, GetFindResultsEventArgs getFindResultsEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnFindResultsReceived.IsChecked == true)
            {
                // Only the event name is logged; no search-result details are printed.
                WriteLn("FindResultsReceived |");
            }
        }

        private void ControlOnDownload(object sender, UrlEventArgs urlEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnDownload.IsChecked == true)
            {
                WriteLn("Download | Url: " + urlEventArgs.Url);
            }
        }

        private void ControlOnDomReady(object sender, EventArgs eventArgs)
        {
            if (btnEnabled.IsChecked == true && btnDomReady.IsChecked == true)
            {
                WriteLn("DomReady |");
            }
        }

        private void ControlOnCursorChanged(object sender, ChangeCursorEventArgs changeCursorEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnCursorChanged.IsChecked == true)
            {
                WriteLn("CursorChanged | " + changeCursorEventArgs.CursorType);
            }
        }

        private void ControlOnCrashed(object sender, EventArgs eventArgs)
        {
            if (btnEnabled.IsChecked == true && btnCrashed.IsChecked == true)
            {
                // Logged only if btnCrashed is on, like every other event, so a crash is not
                // recorded when that toggle or the master switch is off.
                WriteLn("ControlCrashed | !ERROR! Нету больше контрола...");
            }
        }

        private void ControlOnBeginNavigation(object sender, BeginNavigationEventArgs beginNavigationEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnBeginNavigation.IsChecked == true)
            {
                WriteLn("BeginNavigation | Url: " + beginNavigationEventArgs.Url);
            }
        }


        private void ControlOnBeginLoading(object sender, BeginLoadingEventArgs beginLoadingEventArgs)
        {
            if (btnEnabled.IsChecked == true && btnBeginLoading.IsChecked == true)
            {
                // Url and MIME type go on the stamped line; frame name and status code follow on
                // an indented line closed by Endl.
                WriteLn("BeginLoading | Url: " + beginLoadingEventArgs.Url + " MIME: " + beginLoadingEventArgs.MimeType);
                ContinueWrite("\t\t FrameName: " + beginLoadingEventArgs.FrameName + " StatusCode: " +
                              beginLoadingEventArgs.StatusCode);
                Endl();
            }
        }

        /// <summary>
        /// Fixed folder that holds both log.settings and log.filter; the close and load code builds
        /// both file paths from this prefix.
        /// </summary>
        private string settings_store = @"C:\Awdebug_settings\";

        private void AwesomiumLog_OnClosing(object sender, CancelEventArgs e)
        {
            // The format is Top|Left|Width|Height|IsChecked, e.g. "100|200|800|600|True".
            // Window_Loaded splits it on '|' and reads the five fields in this order.
            string settings = "" + Top + "|" + Left + "|" + Width + "|" + Height + "|" + btnEnabled.IsChecked;
            string filters = "";
            // Builds one character per ToggleButton in pnlEventFilter child order, '1' for checked
            // and '0' otherwise. Children that are not ToggleButtons add nothing.
            for (int i = 0; i < pnlEventFilter.Children.Count; i++)
            {
                if (pnlEventFilter.Children[i] is ToggleButton)
                {
                    filters += ((pnlEventFilter.Children[i] as ToggleButton).IsChecked == true ? "1" : "0");
                }

            }
            // FileMode.Create overwrites each file. If the folder is missing or a write fails, the
            // empty catch drops the error and the window still closes.
            try
            {
                using (StreamWriter sw = new StreamWriter(new FileStream(settings_store + "log.settings", FileMode.Create)))
                {
                    sw.Write(settings);
                    sw.Flush();
                }
                using (StreamWriter sw = new StreamWriter(new FileStream(settings_store + "log.filter", FileMode.Create)))
                {
                    sw.Write(filters);
                    sw.Flush();
                }
            }
            catch
            {
            }
        }

        private void btnEnabled_Click(object sender, RoutedEventArgs e)
        {
            // Only the caption changes here; the handlers read IsChecked directly on each event.
            btnEnabled.Content = btnEnabled.IsChecked == true ? "Enabled" : "Enable";
        }

        private void btnCLear_Click(object sender, RoutedEventArgs e)
        {
            // Clears the visible log, and with it the Log property, since both share tbLog.
            tbLog.Clear();
        }

        private void btnSaveToFile_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dial = new SaveFileDialog();
            // ShowDialog returns a nullable bool; only an explicit true, the user confirming,
            // leads to a write.
            if (dial.ShowDialog() == true)
            {
                string save_path = dial.FileName;
                try
                {
                    using (StreamWriter sw = new StreamWriter(new FileStream(save_path, FileMode.Create)))
                    {
                        // WriteLine adds one trailing newline after the log text. FileMode.Create
                        // replaces any existing file.
                        sw.WriteLine(tbLog.Text);
                    }
                }
                catch (Exception)
                {
                    // A failed save is reported inside the log itself, not in a dialog.
                    WriteLn("Error writing log! FilePath: " + save_path);
                }
            }
        }

        private void btnSaveFilters_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same '1'/'0' format as the close handler, so a saved file can be fed back
            // through btnLoadFilters.
            string filters = "";
            for (int i = 0; i < pnlEventFilter.Children.Count; i++)
            {
                if (pnlEventFilter.Children[i] is ToggleButton)
                {
                    filters += ((pnlEventFilter.Children[i] as ToggleButton).IsChecked == true ? "1" : "0");
                }
            }
            SaveFileDialog dial = new SaveFileDialog();
            if (dial.ShowDialog() == true)
            {
                string save_path = dial.FileName;
                try
                {
                    using (StreamWriter sw = new StreamWriter(new FileStream(save_path, FileMode.Create)))
                    {
                        sw.WriteLine(filters);
                    }
                }
                catch (Exception)
                {
                    WriteLn("Error writing filter! FilePath: " + save_path);
                }
            }
        }

        private void btnLoadFilters_Click(object sender, RoutedEventArgs e)
        {
            // If the dialog is cancelled or the read fails, filters stays empty, and the length
            // check below logs a mismatch and returns without changing any toggle.
            string filters = "";
            OpenFileDialog dial = new OpenFileDialog();
            if (dial.ShowDialog() == true)
            {
                string save_path = dial.FileName;
                try
                {
                    using (StreamReader sr = new StreamReader(new FileStream(save_path, FileMode.Open)))
                    {
                        filters = sr.ReadToEnd();
                    }
                    // Printed as soon as the file is read, before the length check below runs.
                    WriteLn("Loaded Events Filter: " + save_path);
                }
                catch (Exception)
                {
                    WriteLn("!Error reading filters! FilePath: " + save_path);
                }
            }
            // This check requires more characters than pnlEventFilter has children; a string whose
            // length only equals the child count is rejected and every toggle is left as it was.
            if (filters.Length <= pnlEventFilter.Children.Count)
            {
                WriteLn("!Error reading filters! Count missmatch");
                return;
            }
            // The filter character is chosen by child index i, so child i takes filters[i]; a
            // trailing newline from btnSaveFilters is simply never read.
            for (int i = 0; i < pnlEventFilter.Children.Count; i++)
            {
                if (pnlEventFilter.Children[i] is ToggleButton)
                {
                    (pnlEventFilter.Children[i] as ToggleButton).IsChecked = filters[i] == '1';
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Stays empty if log.filter is missing or unreadable, because the catch below swallows
            // the error.
            string filters = "";
            try
            {
                using (StreamReader sr = new StreamReader(new FileStream(settings_store + "log.filter", FileMode.Open)))
                {
                    filters = sr.ReadToEnd();
                }
            }
            catch { }
            // An early return here also skips the settings read below, so the window keeps its
            // XAML position, size and master-switch state.
            if (filters.Length < pnlEventFilter.Children.Count)
            {
                WriteLn("!Error reading filters! Count missmatch");
                return;
            }
            // Applies the saved characters by child index, the same way btnLoadFilters does, so
            // toggle order in pnlEventFilter must match the order used when saving.
            for (int i = 0; i < pnlEventFilter.Children.Count; i++)
            {
                if (pnlEventFilter.Children[i] is ToggleButton)
                {
                    (pnlEventFilter.Children[i] as ToggleButton).IsChecked = filters[i] == '1';
                }
            }
            // Any missing file or parse failure from Convert is swallowed, leaving whatever was
            // already applied in place.
            try
            {
                using (StreamReader sr = new StreamReader(new FileStream(settings_store + "log.settings", FileMode.Open)))
                {
                    string[] all_data = sr.ReadToEnd().Split('|');
                    // A file with fewer than five '|' fields is ignored entirely.
                    if (all_data.Length < 5) return;
                    Top = Convert.ToDouble(all_data[0]);
                    Left = Convert.ToDouble(all_data[1]);
                    this.Width = Convert.ToDouble(all_data[2]);
                    this.Height = Convert.ToDouble(all_data[3]);
                    // The saved text is bool.ToString output such as "True"; only IsChecked is
                    // restored, so the button caption stays as set in XAML until the next click.
                    btnEnabled.IsChecked = Convert.ToBoolean(all_data[4]);
                }

            }
            catch { }
        }
    }
}

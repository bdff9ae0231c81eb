/*
 * Base type for search requests that tracks queued and processing state, raising PropertyChanged
 * for each actual change, and exposes completion, cancellation, dequeue and error events. Whoever
 * runs a request moves it through Enqueue, StartProcessing and EndProcessing, and reports outcomes
 * through the Notify methods.
 */
namespace SolraVio.Downloader.Logic.Search.Requests {
    using System;
    using System.ComponentModel;
    using SolraVio.Downloader.PluginCommons;
    using SolraVio.Miscellaneous.Tools;

    public class SearchRequest: INotifyPropertyChanged {
        #region Fields

        private bool _isProcessing;

        private bool _isQueued;

        #endregion


        #region Properties

        public bool IsProcessing {
            get { return _isProcessing; }
            private set {
                // Comparing first means a repeated call, such as a second Enqueue, raises no
                // PropertyChanged.
                if (_isProcessing == value)
                    return;
                _isProcessing = value;

                NotifyPropertyChanged("IsProcessing");
            }
        }

        public bool IsQueued {
            get { return _isQueued; }
            private set {
                if (_isQueued == value)
                    return;
                _isQueued = value;

                NotifyPropertyChanged("IsQueued");
            }
        }

        #endregion


        #region Events

        /// <summary>
        /// The bool argument tells handlers whether more results remain.
        /// </summary>
        public event GenericEventHandler<SearchRequest, bool> Completed;

        public event GenericEventHandler<SearchRequest> Cancelled;

        public event GenericEventHandler<SearchRequest> Dequeued;

        public event GenericEventHandler<SearchRequest, Exception> ErrorOccurred;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion


        #region Methods

        public void Enqueue() {
            IsQueued = true;
        }

        public void Dequeue() {
            IsQueued = false;
        }

        public void StartProcessing() {
            // Clearing IsQueued before setting IsProcessing keeps listeners from seeing both flags
            // true during this call.
            IsQueued = false;
            IsProcessing = true;
        }

        public void EndProcessing() {
            IsQueued = false;
            IsProcessing = false;
        }

        /// <summary>
        /// The Notify methods only raise events and leave both state flags alone, so callers update
        /// state separately.
        /// </summary>
        public void NotifyOnCompleted(bool hasMoreResults) {
            EventsHelper.Raise(Completed, this, hasMoreResults);
        }

        public void NotifyOnCancelled() {
            EventsHelper.Raise(Cancelled, this);
        }

        public void NotifyOnDequeued() {
            EventsHelper.Raise(Dequeued, this);
        }

        public void NotifyOnErrorOccurred(Exception exception) {
            EventsHelper.Raise(ErrorOccurred, this, exception);
        }
        protected void NotifyPropertyChanged(String propertyName) {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Subclasses override this so that visitor overload selection uses their own type; here
        /// the visitor receives a plain SearchRequest.
        /// </summary>
        public virtual void Visit(ISearchRequestVisitor visitor) {
            visitor.Visit(this);
        }

        #endregion
    }
}

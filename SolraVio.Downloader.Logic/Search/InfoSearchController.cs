/*
 * Runs search requests from a queue on a fixed pool of five slots, with one searcher per slot
 * built by the factory. Enqueue and re-enabling hand queued requests to free slots. A searcher's
 * completed, cancelled or error event frees its slot, ends the request and dispatches the next
 * one. Tracks added to a searcher's result collection are merged into the SearchResult given to
 * Initialize. Initialize must be called after construction and after every Reset, because Reset
 * clears it. All shared state is guarded by one lock, and request notifications and ErrorOccurred
 * are raised after it is released.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.Logic.Search
{
    public class InfoSearchController : IInfoSearchController
    {
		/// <summary>
		/// State of one pool slot. Id is the slot index. Searcher and Result are non-null only
		/// while the slot is running a request. IsRelevant is the flag passed to
		/// SearchResult.AppendTrack for this slot's tracks.
		/// </summary>
		private class InfoSearcherContext
		{
			public int Id = -1;
			public IInfoSearcher Searcher;
			public ISearchResult Result;
			public SearchRequest Request;
			public bool IsRelevant;
		}

		/// <summary>
		/// Maximum number of requests processed at the same time, because each slot holds one
		/// searcher.
		/// </summary>
		private const int InfoSearchersPoolSize = 5;

		private readonly IInfoSearcherFactory _infoSearcherFactory;
        private InfoSearcherContext[] _infoSearchersPool;
		/// <summary>
		/// Set by a general, top-artist or YouTube request and kept after it completes. Only Reset
		/// or a failed start clears it, so only one of these three kinds runs per Reset, and
		/// continue requests read its Query.
		/// </summary>
		private GeneralSearchRequest _generalSearchRequest;
		private ContinueSearchRequest _continueSearchRequest;
		/// <summary>
		/// HasMoreResults from the last completed general or continue request. A continue request
		/// is refused while it is false.
		/// </summary>
		private bool _hasMoreResults;
		private SearchResult _searchResult;
		/// <summary>
		/// Result of the last general or top-artist request. A continue search is initialized from
		/// it so it resumes where that search stopped.
		/// </summary>
		private ISearchResult _previousSearchResult;
		/// <summary>
		/// Maps each running searcher to its slot so event handlers can find the slot from the
		/// event sender. ContextFromInfoSearcher removes the entry on the first event.
		/// </summary>
		private Dictionary<IInfoSearcher, InfoSearcherContext> _infoSearchers = new Dictionary<IInfoSearcher, InfoSearcherContext>();
	    /// <summary>
	    /// Maps each running result collection to its slot so the CollectionChanged handler can
	    /// find the slot from the sender.
	    /// </summary>
	    private readonly Dictionary<ObservableCollection<ITrack>, InfoSearcherContext> _infoSearcherResults = new Dictionary<ObservableCollection<ITrack>, InfoSearcherContext>();
	    /// <summary>
	    /// Pending requests in dispatch order. High-priority requests go to the front.
	    /// </summary>
	    private readonly LinkedList<SearchRequest> _requestsQueue = new LinkedList<SearchRequest>();
	    private bool _isEnabled = true;
		private readonly object _thisLock = new object();
	    /// <summary>
	    /// Albums present in _searchResult when the current continue request delivered its first
	    /// track. Continue tracks from these albums are dropped.
	    /// </summary>
	    private Album[] _lastSearchAlbums;
	    private SearchRequest _currentContinueSearchRequest;

	    public InfoSearchController(IInfoSearcherFactory infoSearcherFactory)
	    {
		    if (infoSearcherFactory == null)
		    {
			    throw new ArgumentNullException("infoSearcherFactory");
		    }

		    _infoSearcherFactory = infoSearcherFactory;

			Reset();
	    }

	    public void Initialize(SearchResult searchResult)
	    {
		    if (searchResult == null)
		    {
			    throw new ArgumentNullException("searchResult");
		    }

			_searchResult = searchResult;
	    }

	    public void Reset()
	    {
			lock (_thisLock)
			{
				// Queued requests that never started are marked dequeued before the queue is
				// emptied.
				foreach (var request in _requestsQueue.Where(request => request != null))
				{
					request.Dequeue();
				}
				_requestsQueue.Clear();

				// The pool is null only on the first call, which comes from the constructor.
				if (_infoSearchersPool != null)
				{
					foreach (var context in _infoSearchersPool)
					{
						if (context.Request != null)
						{
							context.Request.EndProcessing();
						}

						if (context.Searcher != null)
						{
							context.Searcher.Stop();
						}
					}
				}

				_infoSearchersPool = new InfoSearcherContext[InfoSearchersPoolSize];
				for (int i = 0; i < InfoSearchersPoolSize; i++)
				{
					_infoSearchersPool[i] = new InfoSearcherContext
					{
						Id = i
					};
				}

				// Forgetting the general and continue requests lets a new general request be
				// scheduled after Reset.
				_generalSearchRequest = null;
				_continueSearchRequest = null;
				_hasMoreResults = false;
				_searchResult = null;

				_isEnabled = true;
			}
	    }

		#region Requests scheduling

	    public IEnumerable<SearchRequest> Queue
	    {
		    get { return _requestsQueue; }
	    }

		/// <summary>
		/// Throws if Initialize has not been called since construction or the last Reset. This
		/// check happens before the lock is taken.
		/// </summary>
		public void Enqueue(SearchRequest request, bool highPriority = false)
	    {
		    if (request == null)
		    {
			    throw new ArgumentNullException("request");
		    }

			if (_searchResult == null)
			{
				throw new Exception(typeof(InfoSearchController).Name + " should be initialized");
			}

		    lock (_thisLock)
		    {
				request.Enqueue();
				if (highPriority)
				{
					_requestsQueue.AddFirst(request);
				}
				else
				{
					_requestsQueue.AddLast(request);					
				}

				// The request starts at once if a slot is free and the controller is enabled.
				// Otherwise it waits until a searcher finishes or IsEnabled is set back to true.
				GiveWorkForFreeSearchers();
		    }
	    }

		/// <summary>
		/// Removes a request that is still waiting in the queue and notifies it as dequeued; a
		/// request already taken by a searcher is left alone.
		/// </summary>
		public void Dequeue(SearchRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			lock (_thisLock)
			{
				if (!_requestsQueue.Remove(request))
				{
					return;
				}

				request.Dequeue();
			}

			// Raised after the lock is released, so subscriber code does not run while the
			// controller's state is locked.
			request.NotifyOnDequeued();
		}

	    public bool IsEnabled
	    {
		    get { return _isEnabled; }
		    // Setting false only stops new dispatch, and running searches continue. Setting true
		    // dispatches queued requests to any free slots.
		    set
		    {
				lock (_thisLock)
				{
					if (_isEnabled == value)
					{
						return;
					}

					_isEnabled = value;
					if (_isEnabled)
					{
						GiveWorkForFreeSearchers();
					}
				}
		    }
	    }

		#endregion Requests scheduling

		public event GenericEventHandler<Exception> ErrorOccurred;

	    /// <summary>
	    /// Detaches the controller from the slot's searcher and result collection. Setting Searcher
	    /// to null is what marks the slot free for GiveWorkForFreeSearchers. Request is left as it
	    /// is.
	    /// </summary>
	    private void ClearContext(InfoSearcherContext context)
	    {
		    if (context.Result != null)
		    {
				context.Result.Results.CollectionChanged -= OnSearcherResultsCollectionChanged;
			    context.Result = null;
		    }
			if (context.Searcher != null)
			{
				context.Searcher.Completed -= OnSearcherCompleted;
				context.Searcher.Cancelled -= OnSearcherCancelled;
				context.Searcher.ErrorOccurred -= OnSearcherErrorOccurred;

				context.Searcher = null;
			}
		    context.IsRelevant = false;
	    }

	    /// <summary>
	    /// Returns the sender's slot and drops both map entries for it. A second event from the
	    /// same searcher then finds nothing and is ignored.
	    /// </summary>
	    private InfoSearcherContext ContextFromInfoSearcher(object infoSearcher)
	    {
		    var searcher = infoSearcher as IInfoSearcher;
		    if (searcher == null)
		    {
			    return null;
		    }

		    InfoSearcherContext context;
		    if (!_infoSearchers.TryGetValue(searcher, out context))
		    {
			    return null;
		    }

			_infoSearchers.Remove(searcher);
			if (context.Result != null && _infoSearcherResults.ContainsKey(context.Result.Results))
			{
				_infoSearcherResults.Remove(context.Result.Results);
			}

		    return context;
	    }

	    private InfoSearcherContext ContextFromInfoSearcherResults(object infoSearcherResults)
	    {
			var results = infoSearcherResults as ObservableCollection<ITrack>;
			if (results == null)
			{
				return null;
			}

			InfoSearcherContext context;
			if (!_infoSearcherResults.TryGetValue(results, out context))
			{
				return null;
			}

			return context;
	    }

		#region Parallel searchers management

	    /// <summary>
	    /// Gives the queue head to each free slot in index order and stops when the queue is empty.
	    /// For example, with slots 0 to 2 busy and four queued requests, slots 3 and 4 take the
	    /// first two and two stay queued. An exception from ProcessSearchRequest goes to the caller
	    /// after that request has already left the queue.
	    /// </summary>
	    private void GiveWorkForFreeSearchers()
	    {
		    if (!_isEnabled)
		    {
			    return;
		    }

			foreach (var context in _infoSearchersPool)
			{
				if (context.Searcher != null)
				{
					continue;
				}

				if (_requestsQueue.Count == 0)
				{
					return;
				}

				var request = _requestsQueue.First.Value;
				_requestsQueue.RemoveFirst();

				ProcessSearchRequest(context, request);
			}
	    }

		/// <summary>
		/// Creates and starts a searcher for the request in the given free slot. On any failure the
		/// slot is cleared and the exception is rethrown.
		/// </summary>
		private void ProcessSearchRequest(InfoSearcherContext context, SearchRequest request)
		{
			try
			{
				context.Request = request;

				// In case of continue we should use searcher of original request
				if (context.Request is ContinueSearchRequest && _generalSearchRequest != null)
				{
					context.Searcher = _infoSearcherFactory.Create(_generalSearchRequest);
				}
				else
				{
					context.Searcher = _infoSearcherFactory.Create(request);
				}

				context.Searcher.Completed += OnSearcherCompleted;
				context.Searcher.Cancelled += OnSearcherCancelled;
				context.Searcher.ErrorOccurred += OnSearcherErrorOccurred;

				// The request is matched on its exact runtime type name, so a type whose name is
				// not listed goes to the default case.
				switch (context.Request.GetType().Name)
				{
					// Claims the general slot and marks this slot's tracks relevant. A second
					// general-type request throws until Reset.
					case "GeneralSearchRequest":
						if (_generalSearchRequest != null)
						{
							throw new Exception("General request was already scheduled. Unable to schedule many general requests.");
						}

						_generalSearchRequest = context.Request as GeneralSearchRequest;
						context.IsRelevant = true;
						context.Result = context.Searcher.Initialize(_generalSearchRequest.Query);

						_previousSearchResult = context.Result;
						break;
					// A continue request needs a general request that has finished, no other
					// continue request running, and a last completion that reported more results.
					case "ContinueSearchRequest":
						if (_generalSearchRequest == null)
						{
							throw new InvalidOperationException("General request was not processed. Unable to schedule continue request without general request completed.");
						}
						if (_generalSearchRequest.IsProcessing)
						{
							throw new InvalidOperationException("General request was not finished. Unable to schedule general and continue requests at the same time.");
						}
						if (_continueSearchRequest != null)
						{
							throw new InvalidOperationException("Continue request was already scheduled. Unable to schedule many continue requests at the same time.");
						}
						if (!_hasMoreResults)
						{
							throw new InvalidOperationException("Unable to schedule continue search because there are no search results");
						}

						_continueSearchRequest = context.Request as ContinueSearchRequest;
						context.IsRelevant = true;
						context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, _previousSearchResult);
						break;
					// Album searches touch no shared request state, so several can run beside a
					// general search. IsRelevant stays false, as ClearContext left it.
					case "AlbumSearchRequest":
						var albumSearchRequest = context.Request as AlbumSearchRequest;
						context.Result = context.Searcher.Initialize(albumSearchRequest.Artist, albumSearchRequest.Album, albumSearchRequest.Tracks);
						break;
					// Claims the general slot like a general request, but its tracks are appended
					// through the top-artist rules in AppendTrack.
					case "TopArtistTracksSearchRequest":
						if (_generalSearchRequest != null)
						{
							throw new Exception("General request was already scheduled. Unable to schedule many general requests.");
						}

						_generalSearchRequest = context.Request as GeneralSearchRequest;
						context.IsRelevant = false;
						context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, SearchType.TopArtistTracks);

						_previousSearchResult = context.Result;
						break;
					case "TopArtistTracksContinueSearchRequest":
						if (_generalSearchRequest == null)
						{
							throw new InvalidOperationException("General request was not processed. Unable to schedule continue request without general request completed.");
						}
						if (_generalSearchRequest.IsProcessing)
						{
							throw new InvalidOperationException("General request was not finished. Unable to schedule general and continue requests at the same time.");
						}
						if (_continueSearchRequest != null)
						{
							throw new InvalidOperationException("Continue request was already scheduled. Unable to schedule many continue requests at the same time.");
						}
						if (!_hasMoreResults)
						{
							throw new InvalidOperationException("Unable to schedule continue search because there are no search results");
						}

						_continueSearchRequest = context.Request as ContinueSearchRequest;
						context.IsRelevant = false;
						context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, SearchType.TopArtistTracks, _previousSearchResult);
						break;
					// Also claims the general slot, which blocks other general-type requests until
					// Reset.
					case "YoutubeUrlSearchRequest":
						if (_generalSearchRequest != null)
						{
							throw new Exception("General request was already scheduled. Unable to schedule many general requests.");
						}

						var youtubeUrlSearchRequest = context.Request as YoutubeUrlSearchRequest;
						_generalSearchRequest = youtubeUrlSearchRequest;
						context.IsRelevant = false;
						context.Result = context.Searcher.Initialize(youtubeUrlSearchRequest.VideoId);
						break;
					default:
						throw new InvalidOperationException(String.Format("Request has unknown type name \"{0}\"", context.Request.GetType().Name));
				}

				// Subscriptions and map entries are set up before Start, so events raised as soon
				// as the searcher starts can find their slot.
				context.Result.Results.CollectionChanged += OnSearcherResultsCollectionChanged;

			    _infoSearchers.Add(context.Searcher, context);
				_infoSearcherResults.Add(context.Result.Results, context);

				context.Request.StartProcessing();
				context.Searcher.Start();
		    }
			catch
			{
				// The shared slot is forgotten only if this request claimed it. A general request
				// rejected because another was already scheduled leaves the existing one in place.
				if (context.Request != null)
				{
					context.Request.EndProcessing();
					if (context.Request == _generalSearchRequest)
					{
						_generalSearchRequest = null;
					}
					else if (context.Request == _continueSearchRequest)
					{
						_continueSearchRequest = null;
					}
				}
				ClearContext(context);
				throw;
			}
		}

		/// <summary>
		/// Returns an exception instead of throwing it, so the callback can still notify the
		/// request after leaving the lock. The exception can come from EndProcessing or from
		/// starting the next queued request.
		/// </summary>
		private Exception FinalizeSearchRequestProcessing(InfoSearcherContext context)
		{
			try
			{
				context.Request.EndProcessing();
				// Freeing the continue slot allows the next continue request. The general request
				// stays recorded.
				if (context.Request == _continueSearchRequest)
				{
					_continueSearchRequest = null;
				}

				ClearContext(context);
				GiveWorkForFreeSearchers();

				return null;
			}
			catch (Exception e)
			{
				return e;
			}
		}

	    #endregion Parallel searchers management

		#region Searcher callbacks

		private void OnSearcherCompleted(object sender, InfoSearcherCompletedEventArgs eventArgs)
		{
			InfoSearcherContext context = null;
			SearchRequest request = null;
			Exception exception = null;
			lock (_thisLock)
			{
				context = ContextFromInfoSearcher(sender);
				if (context == null)
				{
					return;
				}
				request = context.Request;

				// Only general and continue requests decide whether another continue request may
				// run.
				if (context.Request is GeneralSearchRequest || context.Request is ContinueSearchRequest)
				{
					_hasMoreResults = eventArgs.HasMoreResults;				
				}
				
				exception = FinalizeSearchRequestProcessing(context);
			}

			// The request is notified outside the lock, and any finalization error is reported
			// afterwards.
			request.NotifyOnCompleted(eventArgs.HasMoreResults);

			if (exception != null)
			{
				EventsHelper.Raise(ErrorOccurred, exception);
			}
		}

		private void OnSearcherCancelled(object sender, EventArgs eventArgs)
		{
			InfoSearcherContext context = null;
			SearchRequest request = null;
			Exception exception = null;
			lock (_thisLock)
			{
				context = ContextFromInfoSearcher(sender);
				if (context == null)
				{
					return;
				}

				request = context.Request;
				exception = FinalizeSearchRequestProcessing(context);
			}

			request.NotifyOnCancelled();

			if (exception != null)
			{
				EventsHelper.Raise(ErrorOccurred, exception);
			}
		}

		private void OnSearcherErrorOccurred(object sender, ErrorOccurredEventArgs args)
		{
			InfoSearcherContext context = null;
			SearchRequest request = null;
			Exception exception = null;
			lock (_thisLock)
			{
				context = ContextFromInfoSearcher(sender);
				if (context == null)
				{
					return;
				}

				request = context.Request;
				exception = FinalizeSearchRequestProcessing(context);
			}

			request.NotifyOnErrorOccurred(args.Exception);

			if (exception != null)
			{
				EventsHelper.Raise(ErrorOccurred, exception);
			}			
		}

		/// <summary>
		/// Merges only added tracks, and only while the slot's request is processing and its
		/// searcher is still searching. Exceptions thrown during the merge are caught and dropped.
		/// </summary>
		private void OnSearcherResultsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			if (args.Action != NotifyCollectionChangedAction.Add)
			{
				return;
			}

			lock (_thisLock)
			{
				var context = ContextFromInfoSearcherResults(sender);
				if (context == null)
				{
					return;
				}

				try
				{
					if (context.Request == null || !context.Request.IsProcessing || !context.Searcher.IsSearching)
					{
						return;
					}

					foreach (ITrack track in args.NewItems)
					{
						AppendTrack(track, context);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// On the first track of each new continue request, the current albums are saved.
		/// Top-artist tracks are appended as relevant when their album is unknown or has fewer than
		/// four tracks. Continue tracks from an album saved at the snapshot are dropped. For
		/// example, a top-artist track whose album already has 4 tracks skips the first two
		/// branches and, unless the continue check drops it, is appended with the slot's
		/// IsRelevant, which is false for top-artist slots.
		/// </summary>
		private void AppendTrack(ITrack track, InfoSearcherContext context)
		{
			SearchRequest request = context.Request;

			if (request != null && request is ContinueSearchRequest && !ReferenceEquals(_currentContinueSearchRequest, request))
			{
				_lastSearchAlbums = _searchResult.Albums.ToArray();
				_currentContinueSearchRequest = request;				
			}

			var track_album = _searchResult.FindAlbumForTrack(track);
			if (request != null && request is TopArtistTracksSearchRequest && track_album == null)
			{
				_searchResult.AppendTrack(track, true);
			}
			else if (request != null && request is TopArtistTracksSearchRequest && track_album != null && track_album.Tracks.Count < 4)
			{
				_searchResult.AppendTrack(track, true);
			}
			else if (request != null && request is TopArtistTracksContinueSearchRequest && track_album == null)
			{
				_searchResult.AppendTrack(track, true);
			}
			else if (request != null && request is TopArtistTracksContinueSearchRequest && track_album != null && track_album.Tracks.Count < 4)
			{
				_searchResult.AppendTrack(track, true);
			}
			else if (request != null && request is ContinueSearchRequest && _lastSearchAlbums.Contains(track_album))
			{
				
			}
			else
			{
				_searchResult.AppendTrack(track, context.IsRelevant);
			}
		}

		#endregion Searcher callbacks
    }
}

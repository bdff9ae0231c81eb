using System;
using System.Collections.Generic;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// Controller for searching queue.
    /// </summary>
    public interface IInfoSearchController
    {
        /// <summary>
        /// Contains all tracks in search queue
        /// </summary>
        IEnumerable<SearchRequest> Queue { get; }

        /// <summary>
        /// Initializes queue by one search request with corresponding result
        /// </summary>
        /// <param name="searchResult">empty search result</param>
        void Initialize(SearchResult searchResult);

        /// <summary>
        /// Reset SearchService.
        /// </summary>
        void Reset();

        /// <summary>
        /// Removes request from queue.
        /// </summary>
        void Dequeue(SearchRequest request);

        /// <summary>
        /// Enqueues request with specifier priority
        /// </summary>
        /// <param name="request">request to enqueue</param>
        /// <param name="highPriority">is high priority</param>
        void Enqueue(SearchRequest request, bool highPriority = false);
        
        /// <summary>
        /// Queue will be evaluated only with this property is true
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Unhandled error occured
        /// </summary>
        event GenericEventHandler<Exception> ErrorOccurred;
    }
}

/*
 * Bundles one search's state so a later Initialize can resume it: the tracks found so far, plus
 * the cancellation source, web context and provider used to read them.
 */
using System.Collections.ObjectModel;
using System.Threading;
using SolraVio.Downloader.PluginCommons;
using static SolraVio.Miscellaneous.Tools.WebHelper;

namespace SolraVio.Downloader.Logic.Search.Apple
{
    public class AppleTunesSearchResult : ISearchResult
    {
        public AppleTunesSearchResult(CancellationTokenSource cancellationSource, WebContext webContext, AppleTunesTracksProvider tracksProvider)
        {
            Results = new ObservableCollection<ITrack>();

            CancellationSource = cancellationSource;
            WebContext = webContext;

            TracksProvider = tracksProvider;
        }

        /// <summary>
        /// Starts empty. The searcher adds to it from its background task, so change notifications
        /// fire on that thread.
        /// </summary>
        public ObservableCollection<ITrack> Results { get; private set; }

        public CancellationTokenSource CancellationSource { get; private set; }
        
        public WebContext WebContext { get; private set; }

        public AppleTunesTracksProvider TracksProvider { get; private set; }
    }
}

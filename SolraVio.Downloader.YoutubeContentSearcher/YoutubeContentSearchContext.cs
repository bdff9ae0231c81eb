/*
 * Builds the providers the searcher uses: a switcher over two YouTube video-entry providers, a
 * provider for direct video ids, and an iTunes standard-entry provider. Three of these share one
 * infrastructure that has both process and network parts. Parsing issues from both direct-link
 * parsers built here surface through the context's own ParsingIssueOccured event. The settings
 * only decide what goes into the switcher's first slot.
 */
using System;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.AudioExtractor.Youtube;
using SolraVio.Downloader.Infrastructure.Implementation;
using SolraVio.Downloader.YoutubeContentSearcher.YoutubeSorted;
using SolraVio.Downloader.YoutubeContentSearcher.YoutubeVideoPage;
using Common.Tools;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class YoutubeContentSearchContext
	{
		public event Action<Uri, YoutubeIssueTypes> ParsingIssueOccured;

		public IYoutubeVideoEntriesProvider YoutubeVideoEntriesProvider { get; private set; }

		public IYoutubeVideoEntriesProvider YoutubeDirectVideoIdEntriesProvider { get; private set; }

		public IStandardEntryProvider StandardEntryProvider { get; private set; }

		public IYoutubeParser YoutubeParser { get; private set; }

		public static YoutubeContentSearchContext CreateDefault(ContextSearchSettings contextSearchSettings)
		{
			var context = new YoutubeContentSearchContext();

			var infrasrtucture = new Infrastructure.Implementation.Infrastructure(new ProcessInfrastructure(), new NetworkInfrastructure());

			context.YoutubeParser = new YoutubeDirectLinkParser(null);
			// The handler reads the context event at the moment an issue is raised, so subscribers
			// added after CreateDefault still receive it, and nothing happens while there are
			// none.
			context.YoutubeParser.ParsingIssueOccured += (url, type) =>
			{
				context.ParsingIssueOccured?.Invoke(url, type);
			};

			#region Youtube Video Entries Providers

			var youtubeApiVideoEntriesProvider = new YoutubeApiVideoEntriesProvider(new YoutubeApiRequester());
			var apiVideoEntriesProvider = new YoutubeApiSortedVideoEntriesProvider(youtubeApiVideoEntriesProvider, new YoutubeVideoPageParser());

			var directLinkParser = new YoutubeDirectLinkParser(null);

			directLinkParser.ParsingIssueOccured += (url, type) =>
			{
				context.ParsingIssueOccured?.Invoke(url, type);
			};

			IYoutubeVideoEntriesProvider preferApiVideoEntriesProvider;
			IYoutubeVideoEntriesProvider preferNonApiVideoEntriesProvider;

			// With the setting on, both slots get separate playable-provider instances over the
			// same API provider and parser; otherwise the first slot uses the sorted provider with
			// YoutubeParser.
			if (contextSearchSettings.UseOnlyPlayableYoutubeEntriesProvider)
			{
				preferApiVideoEntriesProvider = new YoutubePlayableVideoEntriesProvider(apiVideoEntriesProvider, directLinkParser);
				preferNonApiVideoEntriesProvider = new YoutubePlayableVideoEntriesProvider(apiVideoEntriesProvider, directLinkParser);
			}
			else
			{
				preferApiVideoEntriesProvider = new YoutubeSortedVideoEntriesProvider(infrasrtucture, context.YoutubeParser);
				preferNonApiVideoEntriesProvider = new YoutubePlayableVideoEntriesProvider(apiVideoEntriesProvider, directLinkParser);
			}

			context.YoutubeVideoEntriesProvider = new YoutubeVideoEntriesProviderSwitcher(preferApiVideoEntriesProvider, preferNonApiVideoEntriesProvider);

			// This provider makes its own parser on each call, so its parsing issues are not
			// forwarded to ParsingIssueOccured.
			context.YoutubeDirectVideoIdEntriesProvider = new YoutubeDirectVideoIdEntriesProvider(infrasrtucture);

			#endregion

			context.StandardEntryProvider = new ItunesStandardEntryProvider(infrasrtucture);

			return context;
		}
	}
}

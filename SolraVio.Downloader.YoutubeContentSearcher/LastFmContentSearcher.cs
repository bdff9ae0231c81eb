/*
 * Resolves a track to YouTube content on a background task and reports the outcome through events.
 * Start returns at once, and the task sets IsSearching while it runs. For a LastFmTrack with an
 * extractable video id, it fetches entries from the direct video id provider and raises Completed
 * with one YoutubeContentInfo. Any other track, or one without a video id, completes with a null
 * result, and exceptions are reported through ErrorOccured.
 */
using System;
using SolraVio.Downloader.PluginCommons;
using HtmlAgilityPack;
using SolraVio.Downloader.Logic.Search;
using System.Threading.Tasks;
using System.Collections.Generic;
using GoCartMonad;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher;
using System.Text.RegularExpressions;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class LastFmContentSearcher : IContentSearcher
	{
		private readonly YoutubeContentSearchContext _searchContext;

		public LastFmContentSearcher(YoutubeContentSearchContext searchContext)
		{
			_searchContext = searchContext;
		}

		#region IContentSearcher
		public void Start(ITrack track)
		{
			new TaskFactory().StartNew(() =>
				{
					// IsSearching is reset after the catch, so it returns to false whether the
					// search completed or failed.
					IsSearching = true;

					try
					{
						Maybe.Return(track as LastFmTrack)
							.Do(
							lastFmTrack => StartSearchLastFmTrack(lastFmTrack),
							() => StartSearchRegularTrack(track));
					}
					catch (Exception ex)
					{
						NotifyErrorOccured(ex, track);
					}

					IsSearching = false;
				});
		}

		private void StartSearchRegularTrack(ITrack track)
		{
			OnCompleted(track, null);
		}

		private void StartSearchLastFmTrack(LastFmTrack lastFmTrack)
		{
			lastFmTrack.ExtractVideoId().Do(
				videoId =>
				{
					var entries = _searchContext.YoutubeDirectVideoIdEntriesProvider.GetEntries(new YoutubeUrlTrack { VideoId = videoId }, 0, 0);
					OnCompleted(lastFmTrack, new[] { new YoutubeContentInfo("youtube.com", 0.99, 0, TimeSpan.Zero, null, entries) });
				},
				() =>
				{
					OnCompleted(lastFmTrack, null);
				});
		}
		#endregion

		private static HtmlDocument LoadLastFmPage(LastFmTrack lastFmTrack)
		{
			var document = new HtmlDocument();
			// The page content is fetched through a new UrlSourceRequester on every call.
			document.LoadHtml(lastFmTrack.GetLastFmPageContent(new UrlSourceRequester()));
			return document;
		}

		private static Maybe<HtmlNode> ExtractEmbedElement(HtmlDocument document)
		{
			var bodyNodeMaybe = new Maybe<HtmlNode>(document.DocumentNode);
			bodyNodeMaybe = bodyNodeMaybe.With(node => node.SelectSingleNode("//section[@class=\"track-video\"]/div"));
			return bodyNodeMaybe.With(node => node.SelectSingleNode("//embed"));
		}

		private static string GetYoutubeIdFromEmbedElement(HtmlNode embed)
		{
			// Takes the text between "/v/" and the next "?" in the src attribute, so
			// ".../v/abc123?version=3" yields "abc123"; with no match the group value is empty.
			return new Regex(".*?/v/(.*?)\\?").Match(embed.Attributes["src"].Value).Groups[1].Value;
		}

		#region IContentSearcher Members

		public bool IsSearching { get; private set; }

		public event GenericEventHandler<IContentSearcher, ITrack, System.Collections.Generic.IEnumerable<IContentInfo>> Completed;

		/// <summary>
		/// Stop has no effect, so a search that has already started runs to completion.
		/// </summary>
		public void Stop()
		{
		}

		public event EventHandler Cancelled;

		public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

		private void NotifyErrorOccured(Exception exception, ITrack track)
		{
			EventsHelper.Raise(ErrorOccured, this, exception, track);
		}

		#endregion

		private void OnCompleted(ITrack track, IEnumerable<IContentInfo> result)
		{
			EventsHelper.Raise(Completed, this, track, result);
		}
	}
}

/*
 * Looks up songs matching a track's artist and title through the iTunes search endpoint, parses
 * the JSON reply and ranks the results by how close their track name is to the requested one.
 * GetEntry and GetEntries share one path. GetResponseResult fetches the raw text,
 * GetSortedResultsArray reads its "results" array and orders it through
 * GetTracksSortedByNameSimilarity, and GetItunesStandardEntries turns the ordered objects into
 * entries that hold a preview URL and a duration. The infrastructure and the metric are set once
 * and are only read after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using SolraVio.Downloader.Infrastructure.Abstract;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SharpJSON;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class ItunesStandardEntriesProvider
	{
		private const string BaseITunesUrl = @"https://itunes.apple.com/search?entity=song&term=";
		private const int WaitingTimeout = 10000;
		private const string ITunesUserAgent = "iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";
		private readonly IInfrastructure _infrastructure;
		/// <summary>
		/// The metric scores track names only, so the artist name in a result never affects the
		/// ordering in this class.
		/// </summary>
		private AbstractStringMetric _metric = new Levenstein();

		public ItunesStandardEntriesProvider(IInfrastructure infrastructure)
		{
			_infrastructure = infrastructure;
		}

		public ItunesStandardEntry GetEntry(ITrack track)
		{
			var output = GetSortedResultsArray(track);
			if (output == null)
			{
				return null;
			}
			// This returns null in two cases: when the search has no results at all, and when
			// results exist but none survives filtering, because FirstOrDefault of an empty array
			// is null.
			return GetItunesStandardEntries(output, true).FirstOrDefault();
		}

		public ItunesStandardEntry[] GetEntries(Track track)
		{
			var output = GetSortedResultsArray(track);
			if (output == null)
			{
				return null;
			}
			// Unlike GetEntry, this returns an empty array rather than null when every result was
			// filtered out.
			return GetItunesStandardEntries(output, false);
		}

		private JSONObject[] GetSortedResultsArray(ITrack track)
		{
			string response = GetResponseResult(track);
			var jsonObject = new JSONObject(response);
			var result = jsonObject.Get("results") as JSONArray;
			// Null is used only for an empty "results" array; a non-empty array can still sort
			// down to zero items.
			if (result.Length == 0)
			{
				return null;
			}
			return GetTracksSortedByNameSimilarity(track, result);
		}

		/// <summary>
		/// With needReturnFirst set, the loop stops after the first usable object, so GetEntry
		/// converts only the best-ranked result.
		/// </summary>
		private ItunesStandardEntry[] GetItunesStandardEntries(JSONObject[] sortedArray, bool needReturnFirst = true)
		{
			string previewUrlString = string.Empty;
			TimeSpan duration = new TimeSpan();

			var itunesStandardEntryList = new List<ItunesStandardEntry>();
			for (int i = 0; i < sortedArray.Length; i++)
			{
				var entry = new ItunesStandardEntry();

				// If reading either field throws, both values are cleared, so an object without
				// trackTimeMillis is dropped even when it has a preview URL; for example 215000 ms
				// becomes a duration of 3:35.
				try
				{
					previewUrlString = sortedArray[i].GetString("previewUrl");
					double trackTimeMillis = sortedArray[i].GetInt("trackTimeMillis");
					duration = TimeSpan.FromMilliseconds(trackTimeMillis);
				}
				catch (Exception)
				{
					previewUrlString = string.Empty;
					duration = TimeSpan.Zero;
				}

				if (string.IsNullOrEmpty(previewUrlString))
				{
					continue;
				}

				entry.Url = previewUrlString;
				entry.Duration = duration;
				itunesStandardEntryList.Add(entry);

				if (needReturnFirst)
				{
					break;
				}
			}

			return itunesStandardEntryList.ToArray();
		}

		private string GetResponseResult(ITrack track)
		{
			// Trim(' ') strips spaces only; each part is escaped on its own and joined with a
			// literal '+', so artist "A B" and track "C" give term=A%20B+C.
			string artistName = Uri.EscapeDataString(track.ArtistName.Trim(' '));
			string trackName = Uri.EscapeDataString(track.TrackName.Trim(' '));
			string requestUrl = BaseITunesUrl + artistName + "+" + trackName;
			IHttpWebRequest httpWebRequest = _infrastructure.NetworkInfrastructure.Create(requestUrl);
			httpWebRequest.Timeout = WaitingTimeout;
			httpWebRequest.UserAgent = ITunesUserAgent;
			String responseString = String.Empty;
			using (var webResponse = httpWebRequest.GetResponse() as HttpWebResponse)
			{
				using (var reader = new StreamReader(webResponse.GetResponseStream()))
				{
					responseString = reader.ReadToEnd();
				}
			}
			return responseString;
		}

		private JSONObject[] GetTracksSortedByNameSimilarity(ITrack track, JSONArray inputArray)
		{
			var resultDictionary = new Dictionary<JSONObject, double>();

			for (int i = 0; i < inputArray.Length; i++)
			{
				var jsonObject = inputArray.Get(i) as JSONObject;

				// Objects without a preview are left out before scoring, so they never take part
				// in the ranking.
				if (string.IsNullOrEmpty(jsonObject.GetStringDefault("previewUrl")))
				{
					continue;
				}

				var trackName = jsonObject.GetString("trackName");
				if (string.IsNullOrEmpty(trackName))
				{
					continue;
				}

				double similarity = _metric.GetSimilarity(trackName.ToLower(), track.TrackName.ToLower());
				resultDictionary.Add(jsonObject, similarity);
			}

			var resultArray = new JSONObject[resultDictionary.Count];
			// The highest similarity comes first; OrderByDescending is stable, so ties keep the
			// order in which they were added.
			var sortedItems = resultDictionary.OrderByDescending(x => x.Value);
			for (int i = 0; i < resultDictionary.Count; i++)
				resultArray[i] = sortedItems.ElementAt(i).Key;
			return resultArray;
		}
	}
}
